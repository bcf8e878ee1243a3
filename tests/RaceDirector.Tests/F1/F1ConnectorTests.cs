/*
 * Feeds F1 game packets built by the F1Packets helpers to the F23, F25 and F26 connectors and
 * checks the values parsed for the player's car or a chosen car. The F23 tests go through a real
 * UDP socket on a free port and await each event, as packets are parsed away from the test's
 * thread. The F25 and F26 tests call ProcessPacket directly; its events have fired by the time it
 * returns, so plain variables hold the results.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using Xunit;
using static RaceDirector.Tests.F1.F1Packets;

namespace RaceDirector.Tests.F1
{
    public class F1ConnectorTests
    {
        [Fact]
        public void F23ConnectorRaisesTelemetryLapDataAndStartLightsFromUdp()
        {
            var connector = new F23.F23Connector();
            var telemetry = Expect<F23.CarTelemetryPacket>();
            var lap = Expect<F23.LapDataPacket>();
            var lights = Expect<F23.EventPacket>();
            connector.TelemetryUpdated += (_, e) => telemetry.TrySetResult(e);
            connector.LapDataUpdated += (_, e) => lap.TrySetResult(e);
            connector.EventDataUpdated += (_, e) => lights.TrySetResult(e);
            int port = FreePort();
            connector.StartConnector(port);
            try
            {
                // One telemetry, one lap-data and one event packet, sent in that order; the STLG
                // event carries the number of start lights, here 4.
                Send(port, Telemetry(2023, 22, 60, 287, 7, 11250), LapData(2023, 22, 91234, 3, 4), Event(2023, "STLG", 4));

                // Read from the player's slot of the 22 cars in the packet.
                var car = Await(telemetry).Telemetry.m_carTelemetryData[Player];
                Assert.Equal((287, (sbyte)7, 11250), (car.m_speed, car.m_gear, car.m_engineRPM));
                var lapData = Await(lap).LapData.m_lapData[Player];
                Assert.Equal((91234u, (byte)3, (byte)4), (lapData.m_lastLapTimeInMS, lapData.m_carPosition, lapData.m_currentLapNum));
                var startLights = Await(lights).EventData;
                Assert.Equal("STLG", Encoding.ASCII.GetString(startLights.m_eventStringCode));
                Assert.Equal(4, startLights.m_eventDetails.startLights.numLights);
            }
            finally
            {
                // Stopped in finally so the connector does not stay running after a failed
                // assertion.
                connector.StopConnector();
            }
        }

        // Final classification (id 8) is 1020 bytes in F1 23: 45 bytes a car, best lap time uint32 at 6.
        [Fact]
        public void F23ConnectorParsesFinalClassificationOfSpecSize()
        {
            var connector = new F23.F23Connector();
            var received = Expect<F23.FinalClassificationPacket>();
            connector.FinalClassificationsUpdated += (_, e) => received.TrySetResult(e);
            // 1020 = 29-byte header + 1 count byte + 22 cars × 45 bytes; packet[29] is that count
            // byte, set to 20.
            var packet = Packet(2023, 8, 1020);
            packet[29] = 20;
            // Car 1's entry starts at 30 + 45 = 75, so its best lap time sits at 75 + 6 = 81 and
            // its tyre-stint count at 75 + 20 = 95.
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(30 + 1 * 45 + 6), 90123);
            packet[30 + 1 * 45 + 20] = 2; // number of tyre stints
            int port = FreePort();
            connector.StartConnector(port);
            try
            {
                Send(port, packet);

                var result = Await(received).FinalClassificationData;
                // The count byte is read as 20 even though 22 entries fit, and car 1's fields come
                // back from the offsets they were written at.
                Assert.Equal(20, result.m_numCars);
                Assert.Equal(90123u, result.m_classificationData[1].m_bestLapTimeInMS);
                Assert.Equal(2, result.m_classificationData[1].m_numTyreStints);
            }
            finally
            {
                connector.StopConnector();
            }
        }

        [Fact]
        public void F25ProcessPacketRaisesTelemetryLapDataAndStartLights()
        {
            var connector = new F25.F25Connector();
            F25.CarTelemetryPacket telemetry = null;
            F25.LapDataPacket lap = null;
            F25.EventPacket lights = null;
            connector.TelemetryUpdated += (_, e) => telemetry = e;
            connector.LapDataUpdated += (_, e) => lap = e;
            connector.EventDataUpdated += (_, e) => lights = e;

            // Each call parses one packet; the handlers above have run by the time it returns.
            connector.ProcessPacket(Telemetry(2025, 22, 60, 301, 8, 11800));
            connector.ProcessPacket(LapData(2025, 22, 88001, 2, 6));
            connector.ProcessPacket(Event(2025, "STLG", 5));

            var car = telemetry.Telemetry.m_carTelemetryData[Player];
            Assert.Equal((301, (sbyte)8, 11800), (car.m_speed, car.m_gear, car.m_engineRPM));
            Assert.Equal((88001u, (byte)2, (byte)6), (lap.LapData.m_lapData[Player].m_lastLapTimeInMS, lap.LapData.m_lapData[Player].m_carPosition, lap.LapData.m_lapData[Player].m_currentLapNum));
            Assert.Equal(5, lights.EventData.m_eventDetails.startLights.numLights);
        }

        // The 2026 format carries 24 cars, and a car's telemetry is 59 bytes (engine temperature uint8): the last
        // car only parses right when both hold.
        [Fact]
        public void F26ProcessPacketReadsThe2026LayoutUpToTheLastCar()
        {
            var connector = new F26.F26Connector();
            F26.CarTelemetryPacket telemetry = null;
            F26.LapDataPacket lap = null;
            connector.TelemetryUpdated += (_, e) => telemetry = e;
            connector.LapDataUpdated += (_, e) => lap = e;

            // 24 cars of 59 bytes with the player in slot 23, the last: a wrong car size or car
            // count would shift that slot or cut it off.
            connector.ProcessPacket(Telemetry(2026, 24, 59, 312, 6, 10900, player: 23));
            connector.ProcessPacket(LapData(2026, 24, 87654, 1, 9, player: 23));

            // Read by index 23 rather than through Player, since the player here is the last car.
            var car = telemetry.Telemetry.m_carTelemetryData[23];
            Assert.Equal((312, (sbyte)6, 10900), (car.m_speed, car.m_gear, car.m_engineRPM));
            Assert.Equal((87654u, (byte)9), (lap.LapData.m_lapData[23].m_lastLapTimeInMS, lap.LapData.m_lapData[23].m_currentLapNum));
        }
    }
}
