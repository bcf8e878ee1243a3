/*
 * Drives each F1 connector end to end over loopback UDP. A test takes a free port and either
 * stores it in the active settings before Connect or passes it to StartConnector. It then sends
 * datagrams built by F1Packets and polls the shared SimConnectorManager record until a marker
 * speed appears. Each sequence ends with telemetry at a new speed, so seeing that speed shows the
 * earlier lap data, events and motion were handled first. Every test disconnects in finally, so
 * the next test can listen on its own port.
 */
using System;
using System.Diagnostics;
using System.Threading;
using RaceDirector.Classes;
using RaceDirector.Classes.Sims;
using SimDataStruct;
using Xunit;
using static RaceDirector.Tests.F1.F1Packets;

namespace RaceDirector.Tests.F1
{
    // The F1 sims as the program runs them: Connect listens on the settings' UDP port, and each telemetry packet
    // writes the record into SimConnectorManager.
    public class F1SimTests
    {
        [Fact]
        public void F24ConnectorRaisesTelemetryLapDataAndStartLightsFromUdp()
        {
            // The bare connector is used here, without a sim class. Its three events complete
            // TaskCompletionSources, so Await can block until each packet type has been parsed.
            var connector = new F24.F24Connector();
            var telemetry = Expect<F24.CarTelemetryPacket>();
            var lap = Expect<F24.LapDataPacket>();
            var lights = Expect<F24.EventPacket>();
            connector.TelemetryUpdated += (_, e) => telemetry.TrySetResult(e);
            connector.LapDataUpdated += (_, e) => lap.TrySetResult(e);
            connector.EventDataUpdated += (_, e) => lights.TrySetResult(e);
            int port = FreePort();
            // This connector listens on the port passed in, not on the settings port.
            connector.StartConnector(port);
            try
            {
                // Telemetry is sent for 22 cars at 60 bytes each, then lap data in the 57-byte
                // layout, then a start-lights event with 3 lights. In all three the player is car
                // index 5.
                Send(port, Telemetry(2024, 22, 60, 295, 8, 11600), LapData(2024, 22, 89500, 2, 5), Event(2024, "STLG", 3));

                var car = Await(telemetry).Telemetry.m_carTelemetryData[Player];
                Assert.Equal((295, (sbyte)8, 11600), (car.m_speed, car.m_gear, car.m_engineRPM));
                // Await(lap) has already completed the task when the later reads run, so they use
                // lap.Task.Result directly.
                Assert.Equal((89500u, (byte)2, (byte)5), (Await(lap).LapData.m_lapData[Player].m_lastLapTimeInMS, lap.Task.Result.LapData.m_lapData[Player].m_carPosition, lap.Task.Result.LapData.m_lapData[Player].m_currentLapNum));
                Assert.Equal(3, Await(lights).EventData.m_eventDetails.startLights.numLights);
            }
            finally
            {
                connector.StopConnector();
            }
        }

        // Telemetry can arrive before the first lap data (the listener starts mid-frame); F1_23 must not fail on it.
        [Fact]
        public void F1_23FillsTheRecordFromUdpTelemetryAndLapData()
        {
            var sim = new F1_23();
            // The port must be in the settings before Connect, because Connect listens on f1Udp.
            int port = ListenOnFreePort();
            sim.Connect().Wait();
            try
            {
                Send(port, Telemetry(2023, 22, 60, 250, 6, 10500));
                // This telemetry arrives before any lap data; waiting for speed 250 proves it was
                // handled without failing before lap data is sent.
                WaitForRecord(d => d.speed == 250);
                Send(port, LapData(2023, 22, 91234, 3, 4));
                // The pause lets the lap data be processed before the next telemetry, because only
                // telemetry writes the record.
                Thread.Sleep(200);
                Send(port, Telemetry(2023, 22, 60, 287, 7, 11250));

                var record = WaitForRecord(d => d.speed == 287);
                // Gear arrives as int8 7 and is stored as the string "7"; the RPM of 11250 becomes
                // a float.
                Assert.Equal(("F1 2023", "7", 11250f), (record.runningSim, record.gear, record.RPM));
                // The lap time of 91234 ms reads back as 91.234 s. Position 3 and lap 4 are the
                // bytes at offsets 30 and 31 of the 50-byte lap layout.
                Assert.Equal((91.234f, 3, 4), (record.lastLapTime, record.position, record.currentLap));
            }
            finally
            {
                sim.Disconnect().Wait();
            }
        }

        [Fact]
        public void F1_24FillsTheRecordFromUdpTelemetryAndLapData()
        {
            var sim = new F1_24();
            int port = ListenOnFreePort();
            sim.Connect().Wait();
            try
            {
                // Lap data goes first, so the single telemetry after the pause carries it into the
                // record; 89500 ms reads back as 89.5 s.
                Send(port, LapData(2024, 22, 89500, 2, 5));
                Thread.Sleep(200);
                Send(port, Telemetry(2024, 22, 60, 295, 8, 11600));

                var record = WaitForRecord(d => d.speed == 295);
                Assert.Equal(("F1 2024", "8", 11600f), (record.runningSim, record.gear, record.RPM));
                Assert.Equal((89.5f, 2), (record.lastLapTime, record.position));
            }
            finally
            {
                sim.Disconnect().Wait();
            }
        }

        // F1_25 reads both formats on one port: 2025 packets through F25, 2026 packets through F1_26. A car status
        // before the first telemetry is read, and during a red flag only a start-lights event ends it, not a
        // fastest lap of car 1.
        [Fact]
        public void F1_25FillsTheRecordFromBoth2025And2026Packets()
        {
            var sim = new F1_25();
            int port = ListenOnFreePort();
            sim.Connect().Wait();
            try
            {
                // Packet id 7 is an all-zero car status for 22 cars of 55 bytes. RDFL sets the red
                // flag, and FTLP with detail 1 is a fastest lap by car 1, which must leave the
                // flag set.
                Send(port, LapData(2025, 22, 88001, 2, 6), Packet(2025, 7, 29 + 22 * 55), Event(2025, "RDFL", 0), Event(2025, "FTLP", 1));
                Thread.Sleep(200);
                Send(port, Telemetry(2025, 22, 60, 301, 8, 11800));
                var record = WaitForRecord(d => d.speed == 301);
                Assert.Equal(("F1 2025", "8", 11800f, 88.001f, 2), (record.runningSim, record.gear, record.RPM, record.lastLapTime, record.position));
                Assert.True(record.redActive);

                // A start-lights event with one light ends the red flag; the next telemetry, at
                // speed 302, shows it cleared.
                Send(port, Event(2025, "STLG", 1));
                Thread.Sleep(200);
                Send(port, Telemetry(2025, 22, 60, 302, 8, 11900));
                Assert.False(WaitForRecord(d => d.speed == 302).redActive);

                // The 2026 packets carry 24 cars with the player at index 23, and telemetry uses
                // 59 bytes a car. Reading them with the 2025 sizes would land on the wrong car's
                // bytes.
                Send(port, LapData(2026, 24, 87654, 1, 9, player: 23));
                Thread.Sleep(200);
                Send(port, Telemetry(2026, 24, 59, 312, 6, 10900, player: 23));
                record = WaitForRecord(d => d.speed == 312);
                Assert.Equal(("F1 2026", "6", 10900f, 87.654f, 1), (record.runningSim, record.gear, record.RPM, record.lastLapTime, record.position));
            }
            finally
            {
                sim.Disconnect().Wait();
            }
        }

        // A short datagram parses as an empty packet; F1_23 skips it, as F1_24 and F1_25 do, and reads the next.
        [Fact]
        public void F1_23SkipsAShortDatagram()
        {
            var sim = new F1_23();
            int port = ListenOnFreePort();
            sim.Connect().Wait();
            try
            {
                // The two 40-byte datagrams carry the lap-data and telemetry ids but hold far
                // fewer bytes than 22 cars need. The full pair after them must still reach the
                // record, with position 6 from that lap data.
                Send(port, Packet(2023, 2, 40), Packet(2023, 6, 40), LapData(2023, 22, 92000, 6, 2), Telemetry(2023, 22, 60, 263, 5, 9800));

                var record = WaitForRecord(d => d.speed == 263);
                Assert.Equal((9800f, 6), (record.RPM, record.position));
            }
            finally
            {
                sim.Disconnect().Wait();
            }
        }

        // Side detection reads world X and Z (Y is up, the track flat here): a car 50 m ahead is not alongside.
        [Theory]
        [InlineData(2024, 271)]
        [InlineData(2025, 272)]
        public void F1_24And25FlagOnlyTheCarAlongside(ushort format, ushort speed)
        {
            // The player sits at the origin because its motion bytes stay zero. Car 1 is 3 m to
            // the side but 50 m along Z; car 2 is at X -3 and Z 1, the only one alongside, and the
            // test expects it on the right.
            SimConnector sim = format == 2024 ? new F1_24() : new F1_25();
            int port = ListenOnFreePort();
            sim.Connect().Wait();
            try
            {
                Send(port, LapData(format, 22, 90000, 4, 3));
                Thread.Sleep(200);
                // Motion is sent before telemetry, because telemetry is the packet that writes the
                // side flags into the record.
                Send(port, Motion(format, (1, 3, 50), (2, -3, 1)), Telemetry(format, 22, 60, speed, 7, 11000));

                var record = WaitForRecord(d => d.speed == speed);
                Assert.Equal((false, true), (record.carLeftActive, record.carRightActive));
            }
            finally
            {
                sim.Disconnect().Wait();
            }
        }

        /// <summary>
        /// Takes a loopback port and stores it as f1Udp; callers run this before Connect.
        /// </summary>
        private static int ListenOnFreePort()
        {
            int port = FreePort();
            SettingsManager.ActiveSettings.f1Udp = port;
            return port;
        }

        /// <summary>
        /// Polls the shared record every 20 ms until the predicate holds and fails the test after 5
        /// s. The record is read again on return, so a later packet may already have changed it.
        /// </summary>
        private static DataStruct WaitForRecord(Func<DataStruct, bool> reached)
        {
            var clock = Stopwatch.StartNew();
            while (!reached(SimConnectorManager.SimDataStruct))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), "the packet did not reach the record");
                Thread.Sleep(20);
            }
            return SimConnectorManager.SimDataStruct;
        }
    }
}
