using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RaceDirector.Classes;
using RaceDirector.Hardware.Miscellaneous;
using Xunit;

namespace RaceDirector.Tests.Dds
{
    /// <summary>Starts the solo-api-server stand-in on a free local port, as RaceDirector starts the real one.</summary>
    public sealed class SoloServerFixture : IDisposable
    {
        /// <summary>
        /// A field initializer, so the port is chosen before the constructor starts the server on
        /// it.
        /// </summary>
        public readonly int Port = FreePort();
        private readonly Process _server;

        public SoloServerFixture()
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "solo-api-server.dll");
            // Under a test runner DOTNET_HOST_PATH names the dotnet host; when it is unset,
            // "dotnet" is looked up on the path. The loopback address and port go to the server
            // with -u.
            _server = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                $"\"{dll}\" -u 127.0.0.1:{Port}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Polls every 100 ms for up to 15 seconds until a TCP connection succeeds; the first
            // success ends the constructor, otherwise TimeoutException is thrown and no test runs
            // against a server that never came up.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
            throw new TimeoutException("solo-api-server stand-in did not start");
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port; the listener is stopped again so the
            // port can be handed on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Errors from killing a process that has already exited are swallowed, and the wait is
            // capped at 3 seconds.
            try { _server.Kill(); _server.WaitForExit(3000); } catch { }
            _server.Dispose();
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same running server.
    /// </summary>
    public class SoloManagerTests : IClassFixture<SoloServerFixture>
    {
        private readonly SoloServerFixture _server;

        public SoloManagerTests(SoloServerFixture server)
        {
            _server = server;
        }

        private async Task ConnectAsync()
        {
            // Written before each connect, since ServerNotAnsweringGivesNoValue changes the port
            // and the static settings outlive a single test.
            SettingsManager.ActiveSettings.SoloApiPort = _server.Port;
            await SoloManager.InitializeAsync();
            Assert.True(await SoloManager.ConnectPortAsync("COM7"));
        }

        // The download list's build "001004" names the package DD350390_DD001004 (hex, as the firmware files are
        // named); the server's package of that name is picked, and its number is the release's.
        [Fact]
        public void ReleaseFromTheDownloadListIsPickedFromTheServerPackages()
        {
            var list = new[] { new FirmwareVersion { DeviceType = "dds39", Build = "001004", Filehash = "ab" } };
            var release = DDS.FindRelease(DDS.Hardware39, list);

            Assert.Equal("DD350390_DD001004", release.Package);
            // Of the two server packages, only the one named after the release is picked; DD000FFF
            // differs in its build part.
            Assert.Equal(release.Package, DDS.PickFirmwarePackage(new[] { "DD350390_DD000FFF", release.Package }, DDS.Hardware39));
            // Parsing the package name yields the same number the release carries.
            Assert.Equal(release.Number, SoloManager.ParseSoloFirmwareNumber(release.Package));
        }

        [Fact]
        public async Task WrittenParameterIsReadBack()
        {
            await ConnectAsync();

            // The value read back comes as an object, and TryToDouble turns it into the 12.5
            // written.
            Assert.True(await SoloManager.WriteParameterAsync("0x03", 12.5, "SFXT"));
            object value = await SoloManager.ReadParameterAsync("0x03", "SFXT");

            Assert.True(SoloManager.TryToDouble(value, out double current));
            Assert.Equal(12.5, current);
        }

        [Fact]
        public async Task ReadAllHoldsEveryWrittenParameter()
        {
            await ConnectAsync();
            await SoloManager.WriteParameterAsync("0x21", 250, "SFXT");
            await SoloManager.WriteParameterAsync("0x31", 450, "UINT32");

            // Keys come back without the 0x prefix: the parameters written as "0x21" and "0x31"
            // are found under "21" and "31".
            Dictionary<string, object> all = await SoloManager.ReadAllParametersAsync();

            Assert.True(SoloManager.TryToDouble(all["21"], out double smoothing) && smoothing == 250);
            Assert.True(SoloManager.TryToDouble(all["31"], out double endStop) && endStop == 450);
        }

        [Fact]
        public async Task MonitoringStreamDeliversFrames()
        {
            await ConnectAsync();
            await SoloManager.WriteParameterAsync("0x96", 321, "INT32");
            // RunContinuationsAsynchronously keeps the awaiting test from resuming on the thread
            // that raises the stream event.
            var frame = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<Dictionary<string, double[]>> handler = data =>
            {
                // Many frames arrive; TrySetResult keeps the last Speed sample of the first frame
                // that has one and ignores the rest.
                if (data.TryGetValue("Speed", out double[] speed)) frame.TrySetResult(speed[speed.Length - 1]);
            };
            SoloManager.OnStreamingDataReceived += handler;
            try
            {
                Assert.True(await SoloManager.ConnectWebSocketAsync(null));
                // WhenAny against a 5-second delay serves as a timeout: the frame task must be the
                // one that finished.
                Assert.Same(frame.Task, await Task.WhenAny(frame.Task, Task.Delay(5000)));
                // The 321 written to 0x96 comes back as the Speed channel's sample and as
                // SpeedFeedback.
                Assert.Equal(321, frame.Task.Result);
                Assert.Equal(321, SoloManager.SpeedFeedback);
            }
            finally
            {
                // The event and the WebSocket are static, so both are undone here, or later tests
                // would go on receiving frames.
                SoloManager.OnStreamingDataReceived -= handler;
                await SoloManager.DisconnectWebSocketAsync();
            }
        }

        [Fact]
        public async Task ServerNotAnsweringGivesNoValue()
        {
            await ConnectAsync();
            // A port just freed, with nothing listening, stands for a server that does not answer.
            SettingsManager.ActiveSettings.SoloApiPort = SoloServerFixture.FreePort();
            try
            {
                // An unreachable server gives false for availability, null for a read and false
                // for a write, without an exception.
                Assert.False(await SoloManager.CheckApiAvailability());
                Assert.Null(await SoloManager.ReadParameterAsync("0x03", "SFXT"));
                Assert.False(await SoloManager.WriteParameterAsync("0x03", 10.0, "SFXT"));
            }
            finally
            {
                // Put back so later tests in this class reach the server again.
                SettingsManager.ActiveSettings.SoloApiPort = _server.Port;
            }
        }

        [Fact]
        public async Task DriveSettingWrittenThroughDriveStateIsKeptAndAnnounced()
        {
            await ConnectAsync();
            string announced = null;
            // Changed reports the parameter, its real value and the source string passed to
            // WriteAsync.
            Action<DdsDriveState.Param, double, string> handler = (p, real, source) => announced = $"{p.Name}={real}:{source}";
            DdsDriveState.Changed += handler;
            try
            {
                Assert.True(await DdsDriveState.WriteAsync(DdsDriveState.SpeedLimit, 600, "test"));
            }
            finally
            {
                // Unsubscribed before the asserts; announced already holds what the write raised.
                DdsDriveState.Changed -= handler;
            }

            // The written value is kept by DdsDriveState, announced as "Speed limit=600:test" and
            // read back from the server under the parameter's SetId.
            Assert.True(DdsDriveState.TryGetReal(DdsDriveState.SpeedLimit, out double kept));
            Assert.Equal(600, kept);
            Assert.Equal("Speed limit=600:test", announced);
            Assert.True(SoloManager.TryToDouble(await SoloManager.ReadParameterAsync(DdsDriveState.SpeedLimit.SetId), out double onServer));
            Assert.Equal(600, onServer);
        }
    }
}
