using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace RaceDirector.Tests.F1
{
    // Builds F1 UDP datagrams byte by byte from the published specifications' offsets (not from the structs under
    // test), and sends them to a connector on this machine.
    internal static class F1Packets
    {
        /// <summary>
        /// Car index every builder writes its car at unless a caller passes another; Telemetry and
        /// LapData put the player's car at its offset, and the tests read that car back by the same
        /// index.
        /// </summary>
        public const byte Player = 5;

        /// <summary>
        /// Header layout: format (uint16 little-endian) at 0, its last two digits at 2, packet id
        /// at 6, player car index at 27, and 255 at 28. Car data starts at 29, after the header.
        /// </summary>
        public static byte[] Packet(ushort format, byte packetId, int size, byte player = Player)
        {
            var data = new byte[size];
            BinaryPrimitives.WriteUInt16LittleEndian(data, format);
            // For example, 2024 % 100 gives 24.
            data[2] = (byte)(format % 100);
            data[6] = packetId;
            data[27] = player;
            data[28] = 255;
            return data;
        }

        // Car telemetry: speed (uint16) at 0, throttle (float) at 2, gear (int8) at 15, engine RPM (uint16) at 16.
        public static byte[] Telemetry(ushort format, int cars, int stride, ushort speed, sbyte gear, ushort rpm, byte player = Player)
        {
            // A 29-byte header, one stride per car and 3 trailing bytes: 22 cars of 60 bytes make
            // 29 + 1320 + 3 = 1352.
            var data = Packet(format, 6, 29 + cars * stride + 3, player);
            // With player 5 and stride 60, the car starts at 29 + 300 = 329.
            int car = 29 + player * stride;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(car), speed);
            // Throttle is always 1.0; the tests do not read it back.
            BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(car + 2), 1.0f);
            data[car + 15] = (byte)gear;
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(car + 16), rpm);
            return data;
        }

        // Lap data: last lap time (uint32) at 0; car position and current lap number at 30/31 (F1 23, 50 bytes a car)
        // or 32/33 (F1 24 on, 57 bytes a car).
        public static byte[] LapData(ushort format, int cars, uint lastLapMs, byte position, byte lapNum, byte player = Player)
        {
            int stride = format == 2023 ? 50 : 57;
            int positionAt = format == 2023 ? 30 : 32;
            // 22 cars at 57 bytes make 29 + 1254 + 2 = 1285 bytes; at 50 bytes, 1131.
            var data = Packet(format, 2, 29 + cars * stride + 2, player);
            int car = 29 + player * stride;
            BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(car), lastLapMs);
            data[car + positionAt] = position;
            data[car + positionAt + 1] = lapNum;
            data[car + positionAt + 12] = 4; // driver status: on track
            return data;
        }

        // Car motion (22 cars, 60 bytes a car): world position X, Y (up) and Z (floats) at 0, 4, 8; the rest at 0.
        public static byte[] Motion(ushort format, params (byte car, float x, float z)[] cars)
        {
            // Motion has no player argument, so the header names the default player.
            var data = Packet(format, 0, 29 + 22 * 60);
            foreach (var (car, x, z) in cars)
            {
                BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(29 + car * 60), x);
                BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(29 + car * 60 + 8), z);
            }
            return data;
        }

        // Event: 4-byte code at 29, details at 33 (start lights: numLights).
        public static byte[] Event(ushort format, string code, byte detail)
        {
            var data = Packet(format, 3, 45);
            // The code needs at least 4 characters or GetBytes throws; only its first 4 are
            // written.
            Encoding.ASCII.GetBytes(code, 0, 4, data, 29);
            data[33] = detail;
            return data;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the probe is disposed on return so the
            // connector can bind it.
            using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        public static void Send(int port, params byte[][] datagrams)
        {
            using var sender = new UdpClient();
            foreach (var datagram in datagrams)
            {
                // Each datagram goes out on its own, in the order given.
                sender.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
            }
        }

        public static T Await<T>(TaskCompletionSource<T> received)
        {
            // Fails after 5 s with a message instead of blocking the test run.
            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(5)), "no packet reached the event");
            return received.Task.Result;
        }

        /// <summary>
        /// RunContinuationsAsynchronously keeps waiters' continuations off the connector's receive
        /// thread when it calls TrySetResult.
        /// </summary>
        public static TaskCompletionSource<T> Expect<T>() => new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
