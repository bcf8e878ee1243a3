/*
 * Tests SimConnectorManager's static machinery: process matching, the recorder and the replay
 * decoder, the virtual connector, the SDK wrapper with no sim, and log sessions. Private members
 * of SimConnectorManager and SimReplayConnector are reached by reflection, so renaming them breaks
 * these tests at run time rather than at compile time. Tests that start the virtual connector stop
 * it and stop simulator polling in finally, so the shared state is empty for the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using RaceDirector.Classes;
using RaceDirector.Classes.Sims;
using SimDataStruct;
using Xunit;

namespace RaceDirector.Tests.Sims
{
    // One class: the tests share SimConnectorManager's static state.
    public class SimsTests
    {
        /// <summary>
        /// Every private member reached by reflection here is static.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

        // SearchForRunningSims' matching: the running process names against each polled connector's names.
        [Fact]
        public void RunningProcessNameSelectsItsConnectorAmongThePolledSims()
        {
            // A copy of the sleep binary named acr is made executable and run for 30 s, so a
            // process with that name exists while matching runs; this needs a Unix host with
            // /bin/sleep.
            string dir = Directory.CreateTempSubdirectory().FullName;
            string exe = Path.Combine(dir, "acr");
            File.Copy("/bin/sleep", exe);
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            using var sim = Process.Start(exe, "30");
            try
            {
                // The name set ignores case, so a name matches however it is cased.
                var running = new HashSet<string>(Process.GetProcesses().Select(p => p.ProcessName), StringComparer.OrdinalIgnoreCase);

                var found = SimConnectorManager.SimConnectors.Where(s => s.SearchForProcess(running)).ToList();

                // Exactly one polled connector must claim the name, and the search must have
                // marked it as running.
                Assert.IsType<AssettoCorsaRally>(Assert.Single(found));
                Assert.True(found[0].IsRunning);
            }
            finally
            {
                sim.Kill();
                Directory.Delete(dir, true);
            }
        }

        // Recorder: SimDataStruct writes while recording; replay: SimReplayConnector's decoding of that file
        // (its Connect picks the file in an OpenFileDialog, a WPF type that does not load here).
        [Fact]
        public void RecordedSessionReplaysIntoTheTelemetryRecord()
        {
            SimConnectorManager.RunVirtualConnector(new VirtualConnector());
            // Recording is switched on before the assignment, so the setter writes this record to
            // the recording stream.
            typeof(SimConnectorManager).GetField("_isRecordingEnabled", Private).SetValue(null, true);
            string file;
            try
            {
                SimConnectorManager.SimDataStruct = new DataStruct { RPM = 7123, gear = "4", speed = 212 };
            }
            finally
            {
                typeof(SimConnectorManager).GetField("_isRecordingEnabled", Private).SetValue(null, false);
                // The stream is removed from the manager before it is disposed, so no later write
                // reaches it; its Name gives the file to read back.
                var stream = (FileStream)typeof(SimConnectorManager).GetField("_writerFileStream", Private).GetValue(null);
                typeof(SimConnectorManager).GetField("_writerFileStream", Private).SetValue(null, null);
                file = stream.Name;
                stream.Dispose();
                SimConnectorManager.StopVirtualConnector();
                SimConnectorManager.StopSimulatorPolling();
            }

            byte[] recording = File.ReadAllBytes(file);
            File.Delete(file);
            // The delimiter follows the header, and FindDelimiter returns its index within the
            // packet bytes, which marks where the first packet ends.
            byte[] delimiter = { 0xFE, 0x52, 0x44, 0xFF };
            int headerSize = Marshal.SizeOf<RecordingHeader>();
            // The generic decode turns the header bytes into a RecordingHeader; runningSim must
            // name the virtual connector's mode.
            var header = (RecordingHeader)Replay("GetStructFromBytes", typeof(RecordingHeader), recording[..headerSize]);
            Assert.Equal("Simulation Mode", header.runningSim);
            Assert.Equal(delimiter, recording[headerSize..(headerSize + 4)]);

            byte[] packets = recording[(headerSize + 4)..];
            int end = (int)Replay("FindDelimiter", null, packets, delimiter);
            // The non-generic decode needs Ptr set to a buffer the size of DataStruct.
            typeof(SimReplayConnector).GetField("Ptr", Private).SetValue(null, Marshal.AllocHGlobal(Marshal.SizeOf<DataStruct>()));
            // The bytes up to the delimiter are decompressed first and then decoded into the
            // record.
            var replayed = (DataStruct)Replay("GetStructFromBytes", null, (byte[])Replay("DecompressData", null, packets[..end]));

            Assert.Equal((7123f, "4", 212.0), (replayed.RPM, replayed.gear, (double)replayed.speed));
        }

        [Fact]
        public void VirtualConnectorFeedsTheTelemetryRecordUntilStopped()
        {
            var connector = new VirtualConnector();
            SimConnectorManager.RunVirtualConnector(connector);
            try
            {
                Assert.True(SimConnectorManager.IsSimRunning);

                VirtualConnector.UpdateSimDataStruct(new DataStruct { RPM = 6500, yellowActive = true });

                Assert.Equal((6500f, true), (SimConnectorManager.SimDataStruct.RPM, SimConnectorManager.SimDataStruct.yellowActive));
            }
            finally
            {
                SimConnectorManager.StopVirtualConnector();
                SimConnectorManager.StopSimulatorPolling();
            }
            // Once stopped, no connector is active and the record is back to its defaults, so RPM
            // 6500 and the yellow flag are gone.
            Assert.Null(SimConnectorManager.ActiveSimConnector);
            Assert.Equal((0f, false), (SimConnectorManager.SimDataStruct.RPM, SimConnectorManager.SimDataStruct.yellowActive));
        }

        [Fact]
        public void IRacingWrapperReportsNotConnectedWhereNoSimRuns()
        {
            var wrapper = new iRacingSdkWrapper.SdkWrapper();
            bool connected = false;
            wrapper.Connected += (_, _) => connected = true;
            // With no sim running, 300 ms after Start must raise no Connected event and leave the
            // SDK uninitialised.
            wrapper.Start();
            Thread.Sleep(300);
            wrapper.Stop();

            Assert.False(connected || wrapper.IsConnected || wrapper.Sdk.IsInitialized);
        }

        [Fact]
        public void LogSessionManagerReadsBackTheSessionAndUploadItWrote()
        {
            LogSessionManager.Initialise();
            LogSessionManager.RecordSim("iRacing");
            // The session is closed before the upload is recorded. RecordUpload writes into the
            // session's own directory with testMode set, and GetSessions reads that back as
            // UploadTestMode.
            LogSessionManager.Close();
            LogSessionManager.RecordUpload(LogSessionManager.SessionDirectory, "RD-1234", 2048, testMode: true);

            var session = LogSessionManager.GetSessions().Single(s => s.Name == LogSessionManager.SessionName);

            Assert.True(session.End.HasValue);
            Assert.Contains("iRacing", session.Sims);
            Assert.Equal(typeof(LogSessionManager).Assembly.GetName().Version.ToString(), session.RdVersion);
            Assert.Equal(("RD-1234", true), (session.UploadCode, session.UploadTestMode));
            Assert.NotNull(session.UploadedAt);
        }

        /// <summary>
        /// Finds the single private static method of SimReplayConnector with this name, choosing
        /// the generic or the non-generic one by whether a type is given, and invokes it with args.
        /// Single throws if more than one method of that kind matches.
        /// </summary>
        private static object Replay(string method, Type generic, params object[] args)
        {
            var candidates = typeof(SimReplayConnector).GetMethods(Private).Where(m => m.Name == method && m.IsGenericMethod == (generic != null));
            var target = candidates.Single();
            return (generic != null ? target.MakeGenericMethod(generic) : target).Invoke(null, args);
        }
    }
}
