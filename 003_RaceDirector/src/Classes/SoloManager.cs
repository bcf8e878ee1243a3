using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Static, so every caller shares one server process, one HttpClient, one WebSocket and one set
    /// of connection flags; the only lock taken is _errLock around the error-register state, and
    /// the stream timestamp uses Interlocked.
    /// </summary>
    public static class SoloManager
    {
        /// <summary>
        /// Shared by every API call except the firmware download; with the 5 s timeout a hung
        /// server surfaces as a caught exception, so the methods return false, null or an empty
        /// list after about five seconds.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        public const int DefaultApiPort = 8080;
        /// <summary>
        /// 0 means no port was chosen this session, so ApiPort falls back to ConfiguredApiPort;
        /// StartServerAsync sets it, InitializeAsync may switch it to DefaultApiPort, and
        /// StopServer resets it to 0.
        /// </summary>
        private static int _activeApiPort = 0;
        private static CancellationTokenSource _shutdownCts = new CancellationTokenSource();

        /// <summary>
        /// Vendor and product ids that DetectDDSPort passes to the serial port lookup.
        /// </summary>
        private const uint DDS_VID = 0x3982;
        private const uint DDS_PID = 0x0009;

        /// <summary>
        /// True once a connection id is registered with the API, whether created or reused;
        /// InitializeAsync and CreateConnectionAsync return early while it holds, and StopServer
        /// and Cleanup clear it.
        /// </summary>
        private static bool _connectionCreated = false;
        private static Process _serverProcess = null;
        /// <summary>
        /// True from a successful Process.Start until StopServer; combined with a dead process it
        /// makes StartServerAsync announce a restart instead of a first start.
        /// </summary>
        private static bool _serverStarted = false;
        /// <summary>
        /// Resolved against the application base directory in StartServerAsync; its file name
        /// without extension is also the name KillOrphanedServers searches for.
        /// </summary>
        private const string ServerRelativePath = @"Settings\Plugin\SoloManager\solo-api-server.exe";

        /// <summary>
        /// Raised with every status line ReportServerStatus writes; a throwing handler is logged
        /// and does not interrupt the start, stop or exit path that reported.
        /// </summary>
        public static event Action<string> ServerStatusChanged;

        /// <summary>PID of the server process RaceDirector currently tracks, 0 when none is running.</summary>
        public static int ServerPid { get; private set; }
        /// <summary>UTC start time of the tracked server process, null when none is running.</summary>
        public static DateTime? ServerStartedUtc { get; private set; }
        /// <summary>Exit code of the last server process that exited, null when unknown.</summary>
        public static int? ServerLastExitCode { get; private set; }
        /// <summary>Number of server exits nobody asked for.</summary>
        public static int ServerUnexpectedExits { get; private set; }
        /// <summary>
        /// Evaluates to "solo-api-server", the same name StartServerAsync derives for the orphan
        /// sweep.
        /// </summary>
        public static string ServerProcessName => Path.GetFileNameWithoutExtension(ServerRelativePath);
        // Set by StopServer() before RaceDirector kills the process itself; tells an unexpected
        // exit apart from our own stop (the Exited handler cannot know otherwise).
        private static volatile bool _serverStopRequested = false;
        // Set once the executable is missing; server startup is skipped from then on.
        private static bool _serverFileNotFound = false;

        /// <summary>
        /// Backing fields for the notifying properties below; the HTTP methods and the stream loop
        /// write them from whatever thread they run on.
        /// </summary>
        private static bool _isConnected = false;
        /// <summary>
        /// Connection id sent when registering with the API and embedded in every connection URL
        /// and the WebSocket handshake; CreateConnectionAsync sets it to the id it registered.
        /// </summary>
        private static string _currentConnectionId = "test";
        /// <summary>
        /// Empty means no port is bound; several methods below skip their request on an empty name.
        /// </summary>
        private static string _currentPortName = "";
        private static int _deviceAddress = 0;
        private static int _speedFeedback = 0;
        private static double _currentLimit = 0;
        private static int _speedReference = 0;
        private static string _firmwareVersion = "";
        private static string _hardwareVersion = "";

        // Rated limits per SOLO 2 DDS specs, matching the hardware_version model strings (e.g. "DD350260" = DDS-26):
        public const double Dds26MaxCurrentAmps = 24.0;
        public const double Dds39MaxCurrentAmps = 35.0;
        /// <summary>
        /// The Dds* properties below pick the 39 figures when the hardware string contains the 390
        /// model string and the 26 figures in every other case.
        /// </summary>
        public const double Dds26MaxPowerWatts = 1500.0;
        public const double Dds39MaxPowerWatts = 2500.0;
        public const double Dds26RatedTorqueNm = 26.0;
        public const double Dds39RatedTorqueNm = 39.0;

        private static double _mmapFFBOutput = 0;

        // Parameters streamed over the monitoring WebSocket.
        public sealed class StreamSignal
        {
            /// <summary>
            /// Register id as sent in the stream configuration, with the 0x prefix; lookups go
            /// through NormalizeRegisterId, so case and prefix do not matter when matching replies.
            /// </summary>
            public string Id;
            /// <summary>
            /// Data type name sent next to the id in the stream configuration.
            /// </summary>
            public string DataType;
            /// <summary>
            /// Names the value in _latestStream and in the dictionaries passed to
            /// OnStreamingDataReceived, and selects the property the stream loop updates; the
            /// ErrorRegister key is routed to UpdateErrorRegister instead.
            /// </summary>
            public string Key;
            /// <summary>
            /// Null for the error register, the one entry in StreamSignals without a log column.
            /// </summary>
            public string LogColumn;
            public StreamSignal(string id, string dataType, string key, string logColumn)
            { Id = id; DataType = dataType; Key = key; LogColumn = logColumn; }
        }

        /// <summary>
        /// Default stream list: ConnectWebSocketAsync sends these ids and types when the caller
        /// passes none, and the receive loop drops any reply whose command id is not listed here.
        /// Ids must stay unique after normalization, or building _signalByReg throws while the type
        /// initializes.
        /// </summary>
        public static readonly StreamSignal[] StreamSignals = new StreamSignal[]
        {
            new StreamSignal("0xD6", "INT32",  "RawFFB",              "RawFFBTelemetry_0xD6"),
            new StreamSignal("0xD5", "INT32",  "RawFFBGame",          "RawFFBGame_0xD5"),
            new StreamSignal("0xD7", "INT32",  "FFBSum",              "FFBSum_0xD7"),
            new StreamSignal("0xD1", "INT32",  "FinalFFB",            "FinalFFB_0xD1"),
            new StreamSignal("0x96", "INT32",  "Speed",               "SpeedRpm_0x96"),
            new StreamSignal("0xA0", "INT32",  "Position",            "PositionPulses_0xA0"),
            new StreamSignal("0xD8", "INT32",  "WheelPositionRead",   "WheelPosition_0xD8"),
            new StreamSignal("0x93", "SFXT",   "MotorTemperature",    "MotorTempC_0x93"),
            new StreamSignal("0xD3", "SFXT",   "HeatSinkTemperature", "HeatSinkTempC_0xD3"),
            new StreamSignal("0xA1", "UINT32", "ErrorRegister",       null),
        };

        /// <summary>
        /// Declared after StreamSignals because static field initializers run in text order; placed
        /// above it, StreamSignals would still be null here. Keys are normalized ids, so "0xD6" is
        /// stored as "D6".
        /// </summary>
        private static readonly Dictionary<string, StreamSignal> _signalByReg =
            StreamSignals.ToDictionary(sg => NormalizeRegisterId(sg.Id), sg => sg);

        /// <summary>
        /// Example: " 0xd6 " trims to "0xd6", loses the prefix to "d6" and returns "D6"; "D6" also
        /// returns "D6", so both spellings meet in one dictionary key.
        /// </summary>
        internal static string NormalizeRegisterId(string id)
        {
            // Null and empty both normalize to "", which matches no entry in _signalByReg.
            if (string.IsNullOrEmpty(id)) return "";
            var s = id.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s.Substring(2);
            return s.ToUpperInvariant();
        }

        /// <summary>
        /// Returns null for any id not in StreamSignals, for example "0x8C", so callers must treat
        /// null as an unknown register.
        /// </summary>
        internal static StreamSignal SignalForRegister(string id)
            => _signalByReg.TryGetValue(NormalizeRegisterId(id), out var sg) ? sg : null;

        /// <summary>
        /// Latest value per stream key, written by the receive loop thread and read from any
        /// thread; lookups ignore case, so "rawffb" finds "RawFFB".
        /// </summary>
        private static readonly ConcurrentDictionary<string, double> _latestStream =
            new ConcurrentDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public static double LatestStreamValue(string key)
        {
            // Returns 0 both for a key never streamed and for a real zero sample, so the result
            // alone does not show whether data has arrived.
            return _latestStream.TryGetValue(key, out var v) ? v : 0;
        }
        
        private static double _finalFFB = 0;
        private static double _rawFFB = 0;
        private static double _busCurrent = 0;
        private static int _position = 0;
        private static double _angle = 0;
        private static double _motorTemperature = 0;
        private static double _heatSinkTemperature = 0;

        private static string ApiHostPort => $"127.0.0.1:{ApiPort}";
        private static string ApiBaseUrl => $"http://{ApiHostPort}/api";
        /// <summary>
        /// Accepts 1024 through 65535: 80 and 70000 both become 8080, while 9000 stays 9000.
        /// </summary>
        public static int NormalizeApiPort(int port) => port >= 1024 && port <= 65535 ? port : DefaultApiPort;

        /// <summary>True when the running server ignored the -u argument (it is older than SOLO Local API 0.3.0,
        /// which introduced it) and RaceDirector had to fall back to the default port.</summary>
        public static bool ServerIgnoredPort { get; private set; }

        /// <summary>
        /// Missing settings fall back to DefaultApiPort before normalization, so the result always
        /// lies within 1024 to 65535.
        /// </summary>
        public static int ConfiguredApiPort => NormalizeApiPort(SettingsManager.ActiveSettings?.SoloApiPort ?? DefaultApiPort);

        /// <summary>API port the server was asked to bind. Falls back to the configured port
        /// until the server has been asked for a port in this session.</summary>
        public static int ApiPort => _activeApiPort > 0 ? _activeApiPort : ConfiguredApiPort;

        /// <summary>True when the tracked server process exists and has not exited yet.</summary>
        public static bool IsServerProcessRunning
        {
            get
            {
                try
                {
                    // A local copy, so a concurrent StopServer setting _serverProcess to null
                    // cannot slip in between the null check and the HasExited read.
                    var p = _serverProcess;
                    return p != null && !p.HasExited;
                }
                catch
                {
                    // Any exception from HasExited counts as not running, so this property itself
                    // never throws.
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes one status line to both logs, then notifies ServerStatusChanged on the calling
        /// thread, which on the exit path is the thread the Process.Exited event runs on.
        /// </summary>
        private static void ReportServerStatus(string message)
        {
            Logging.Info($"SoloManager: server: {message}");
            SoloCommsLog.Log($"SERVER: {message}");
            try { ServerStatusChanged?.Invoke(message); }
            catch (Exception ex) { Logging.Warn($"SoloManager: ServerStatusChanged handler threw: {ex.Message}"); }
        }

        /// <summary>
        /// Gets pid, start time and process captured at start, because when this runs
        /// _serverProcess may already be null or point at a newer process.
        /// </summary>
        private static void OnServerProcessExited(int pid, DateTime startedUtc, Process process)
        {
            int? exitCode = null;
            // ExitCode throws when it cannot be read; the code then stays null and prints as "?".
            try { exitCode = process.ExitCode; } catch { }
            ServerLastExitCode = exitCode;
            // Read once so the crash counter and the message agree even if StopServer changes the
            // flag while this runs.
            var requested = _serverStopRequested;
            // Only an exit nobody asked for is counted as a crash.
            if (!requested) ServerUnexpectedExits++;
            // Only clear the tracked identity if it still points at this process; a newer process may
            // already have been started and adopted in the meantime.
            if (ServerPid == pid) { ServerPid = 0; ServerStartedUtc = null; }
            // TotalSeconds keeps fractions, and the {3:0.0} format with the invariant culture
            // prints for example 90.46 as "90.5" with a dot as separator.
            var uptime = (DateTime.UtcNow - startedUtc).TotalSeconds;
            // Without this, the next command only fails later with a dead HTTP connection and no hint
            // whether the process died by itself or whether it was asked to stop.
            ReportServerStatus(string.Format(CultureInfo.InvariantCulture,
                "process EXITED {0} (PID {1}, exit code {2}, uptime {3:0.0} s{4})",
                requested ? "(requested stop)" : "UNEXPECTEDLY",
                pid,
                exitCode?.ToString() ?? "?",
                uptime,
                requested ? "" : ", base still " + (IsConnected ? "marked connected" : "disconnected") + ", nothing restarts it until the next connect"));
        }

        /// <summary>
        /// Teardown path: cancels outstanding HTTP requests so their awaits end in their own catch
        /// blocks, clears the connection flags and stops the server; the StopServer status line
        /// names Cleanup as the caller.
        /// </summary>
        public static void Cleanup()
        {
            try
            {
                _shutdownCts?.Cancel();
                _httpClient?.CancelPendingRequests();
                // Clearing IsConnected first makes parameter reads, writes and mmap starts that
                // begin after this point return at their not-connected check.
                IsConnected = false;
                CurrentPortName = "";
                _connectionCreated = false;
                StopServer();
                Logging.Info("SoloManager: Cleanup completed");
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: Cleanup error: {ex.Message}");
            }
        }

        /// <summary>
        /// True when a process is already running or a new one was launched; false when the
        /// executable is missing (remembered for the session) or launching throws. A true result
        /// does not mean the API answers yet; InitializeAsync probes that.
        /// </summary>
        public static async Task<bool> StartServerAsync()
        {
            // Server already started earlier this session — but only when the process still runs.
            if (_serverStarted && _serverProcess != null && !_serverProcess.HasExited)
            {
                return true;
            }
            // Reached when a process started earlier this session has exited since; the launch
            // below proceeds as for a first start.
            if (_serverStarted)
            {
                // The previous process is gone; announce the restart so the SoloCommsLog shows the recovery.
                ReportServerStatus($"start requested - previous process is gone (last exit code {ServerLastExitCode?.ToString() ?? "?"}), starting a new one");
            }
            // Once the file was missing, later calls return false without looking again, since
            // nothing in this class resets _serverFileNotFound.
            if (_serverFileNotFound) return false;
            try
            {
                // Disposes the old, exited Process before replacing it; with _serverProcess null
                // the orphan sweep below then skips nothing and kills every process with the
                // server's name.
                if (_serverProcess != null)
                {
                    _serverProcess.Dispose();
                    _serverProcess = null;
                }

                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                // The executable is looked up relative to the application base directory, not the
                // current working directory.
                string serverPath = Path.Combine(basePath, ServerRelativePath);

                if (!File.Exists(serverPath))
                {
                    _serverFileNotFound = true;
                    Logging.Error($"SoloManager: Server executable not found at: {serverPath}");
                    ReportServerStatus($"executable NOT FOUND at {serverPath} - server will not be started");
                    return false;
                }

                // The server runs with its own folder as working directory, so relative paths it
                // uses resolve there.
                string serverDirectory = Path.GetDirectoryName(serverPath);
                KillOrphanedServers(Path.GetFileNameWithoutExtension(serverPath));
                Logging.Info($"SoloManager: Starting server from: {serverPath}");

                // Reads ActiveSettings directly, unlike ConfiguredApiPort, so a null
                // ActiveSettings throws here and ends in the catch as a start failure.
                bool debug = SettingsManager.ActiveSettings.DebugMode;
                // Must be set before args is built: ApiHostPort reads ApiPort, and a
                // DefaultApiPort kept from an earlier fallback would otherwise be passed to the
                // new process. ServerIgnoredPort is reset because the new process has not been
                // probed yet.
                _activeApiPort = ConfiguredApiPort;
                ServerIgnoredPort = false;
                // "[hostname:]port" as SOLO ApiHttpServer expects it. Pinning 127.0.0.1 keeps the
                // telemetry API reachable only from this machine.
                string args = $"-u {ApiHostPort}";
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = serverPath,
                    // Debug mode keeps the console window so errors stay visible.
                    Arguments = debug ? $"-l {args}" : args,
                    WorkingDirectory = serverDirectory,
                    UseShellExecute = debug,
                    CreateNoWindow = !debug,
                    WindowStyle = debug ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                };

                // Without EnableRaisingEvents, Process.Exited never fires and an exit would only
                // be noticed through later HasExited checks.
                _serverProcess = new Process
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };
                // Cleared before Start so an exit of this new process counts as unexpected unless
                // StopServer sets the flag again; a true left from an earlier stop would otherwise
                // hide a crash.
                _serverStopRequested = false;
                // If Start throws, _serverStarted keeps its previous value and the catch reports
                // the failure.
                _serverProcess.Start();
                _serverStarted = true;
                Logging.Info($"SoloManager: Server started (PID: {_serverProcess.Id})");
                // Locals bind the exit handler to this process, so a later restart that replaces
                // _serverProcess cannot make it report the wrong PID or start time.
                var started = _serverProcess;
                var startedPid = started.Id;
                var startedUtc = DateTime.UtcNow;
                ServerPid = startedPid;
                ServerStartedUtc = startedUtc;
                // Process.Exited announces the exit (including our own stop, flagged as requested) as soon
                // as the process is really gone. OnServerProcessExited may run twice (CLR Exited event and
                // the HasExited recheck below), hence the single-shot guard.
                var exitReported = 0;
                void reportExit()
                {
                    // The first caller swaps 0 to 1 and reports; the second sees 1 and returns,
                    // whichever of the event and the recheck comes first.
                    if (Interlocked.Exchange(ref exitReported, 1) == 0)
                        OnServerProcessExited(startedPid, startedUtc, started);
                }
                started.Exited += (s, e) => reportExit();
                // Covers a process that exited in the instant between Start() and the event subscription.
                if (started.HasExited) reportExit();
                ReportServerStatus($"process started (PID {startedPid}{(debug ? ", debug window + -l" : ", hidden")})");

                // InitializeAsync probes the API right after this returns, so this 1.5 s wait is
                // the only start-up time the new process gets before the first probe.
                await Task.Delay(1500);
                return true;
            }
            catch (Exception ex)
            {
                // The catch covers launch failures and the settings read above; the status line
                // carries the exception message.
                Logging.Error($"SoloManager: Failed to start server: {ex.Message}");
                ReportServerStatus($"start FAILED: {ex.Message}");
                return false;
            }
        }

        // A server left running by an earlier RaceDirector session would otherwise pile up next to
        // the fresh one this launch starts.
        private static void KillOrphanedServers(string processName)
        {
            try
            {
                // Matches by process name alone, so any running process with that file name is a
                // candidate; only the tracked, still running process is skipped by PID.
                foreach (var process in Process.GetProcessesByName(processName))
                {
                    try
                    {
                        if (_serverProcess != null && !_serverProcess.HasExited && process.Id == _serverProcess.Id)
                            continue;
                        Logging.Info($"SoloManager: Killing orphaned server from an earlier session (PID: {process.Id})");
                        ReportServerStatus($"killing orphaned server from an earlier session (PID {process.Id})");
                        // Kill then waits up to 3 s; a process still alive after that is not
                        // waited on further, and a failure on one process only logs and moves on
                        // to the next.
                        process.Kill();
                        process.WaitForExit(3000);
                    }
                    catch (Exception ex)
                    {
                        Logging.Warn($"SoloManager: Could not kill orphaned server (PID: {process.Id}): {ex.Message}");
                    }
                    finally
                    {
                        // Each Process from GetProcessesByName is disposed here, the skipped one
                        // too, since continue still runs the finally.
                        process.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to list processes only warns; StartServerAsync goes on to launch
                // regardless.
                Logging.Warn($"SoloManager: Could not list running servers: {ex.Message}");
            }
        }

        /// <summary>
        /// With no tracked process it only resets the flags, so repeated calls do no harm. The
        /// caller name lands in the status line, e.g. "stop requested by Cleanup";
        /// _serverStopRequested stays true until the next StartServerAsync, so any exit reported
        /// meanwhile counts as requested.
        /// </summary>
        public static void StopServer([CallerMemberName] string caller = "")
        {
            try
            {
                // Connection state is cleared before the kill, so callers checking IsConnected
                // stop issuing device calls while the process goes down.
                IsConnected = false;
                CurrentPortName = "";

                if (_serverProcess != null)
                {
                    // Set before Kill because the Exited handler can run as soon as the process
                    // dies and must already see the stop as requested.
                    _serverStopRequested = true;
                    ReportServerStatus($"stop requested by {caller} (PID {ServerPid}, {(_serverProcess.HasExited ? "already exited" : "running")})");
                    if (!_serverProcess.HasExited)
                    {
                        Logging.Info("SoloManager: Stopping server...");
                        _serverProcess.Kill();
                        // Waits at most 3 s; Dispose then runs whether or not the process is gone
                        // by then.
                        _serverProcess.WaitForExit(3000);
                        Logging.Info("SoloManager: Server stopped");
                    }
                    _serverProcess.Dispose();
                    _serverProcess = null;
                }

                _serverStarted = false;
                _connectionCreated = false;
                // Cleared here as well as in the exit handler, so the identity is empty even if
                // the Exited event arrives later or not at all after Dispose.
                ServerPid = 0;
                ServerStartedUtc = null;
                // Back to 0 so the next ApiPort read returns the configured port again and any
                // fallback to DefaultApiPort is dropped.
                _activeApiPort = 0;
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: Error stopping server: {ex.Message}");
            }
        }

        public static event PropertyChangedEventHandler StaticPropertyChanged;
        private static void OnStaticPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Static notification: the sender is always null and the argument carries only the
            // property name.
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
        }

        public static bool IsConnected
        {
            get { return _isConnected; }
            private set
            {
                // Raises StaticPropertyChanged and logs only on a real change, so repeated sets of
                // the same value stay silent; most other notifying setters below raise on every
                // set.
                if (_isConnected != value)
                {
                    _isConnected = value;
                    OnStaticPropertyChanged(nameof(IsConnected));
                    Logging.Info($"SOLO API connection state changed: {(value ? "Connected" : "Disconnected")}");
                }
            }
        }

        /// <summary>
        /// Setting it registers nothing with the API; it only changes the id that later URLs and
        /// the WebSocket handshake carry.
        /// </summary>
        public static string CurrentConnectionId
        {
            get { return _currentConnectionId; }
            set
            {
                _currentConnectionId = value;
                OnStaticPropertyChanged(nameof(CurrentConnectionId));
            }
        }

        /// <summary>
        /// An empty name makes DisconnectPortAsync and StopMmapAsync return true and
        /// GetMmapStatusAsync return null without sending anything.
        /// </summary>
        public static string CurrentPortName
        {
            get { return _currentPortName; }
            set
            {
                _currentPortName = value;
                OnStaticPropertyChanged(nameof(CurrentPortName));
            }
        }

        /// <summary>
        /// Placed in parameter URLs and in the WebSocket handshake; starts at 0.
        /// </summary>
        public static int DeviceAddress
        {
            get { return _deviceAddress; }
            set
            {
                _deviceAddress = value;
                OnStaticPropertyChanged(nameof(DeviceAddress));
            }
        }

        /// <summary>
        /// Also set by the stream loop from the Speed signal through an int cast, which truncates
        /// toward zero, e.g. 152.9 becomes 152.
        /// </summary>
        public static int SpeedFeedback
        {
            get { return _speedFeedback; }
            set
            {
                _speedFeedback = value;
                OnStaticPropertyChanged(nameof(SpeedFeedback));
            }
        }

        /// <summary>
        /// Set by UpdateMotorParametersAsync; DdsClippingTorqueNm scales the rated torque by its
        /// ratio to the model's maximum current.
        /// </summary>
        public static double CurrentLimit
        {
            get { return _currentLimit; }
            set
            {
                _currentLimit = value;
                OnStaticPropertyChanged(nameof(CurrentLimit));
            }
        }

        public static int SpeedReference
        {
            get { return _speedReference; }
            set
            {
                _speedReference = value;
                OnStaticPropertyChanged(nameof(SpeedReference));
            }
        }

        public static string FirmwareVersion
        {
            get { return _firmwareVersion; }
            set
            {
                _firmwareVersion = value;
                OnStaticPropertyChanged(nameof(FirmwareVersion));
            }
        }

        /// <summary>
        /// The Dds* properties match this by substring, so an empty or unrecognized string selects
        /// the 26 figures and an empty DdsModelName.
        /// </summary>
        public static string HardwareVersion
        {
            get { return _hardwareVersion; }
            set
            {
                _hardwareVersion = value;
                OnStaticPropertyChanged(nameof(HardwareVersion));
            }
        }

        /// <summary>DDS model from the hardware version string: "DDS-39" for the 390, "DDS-26" for the 260, "" when unknown.</summary>
        public static string DdsModelName => _hardwareVersion.Contains("DD350390") ? "DDS-39"
                                             : _hardwareVersion.Contains("DD350260") ? "DDS-26" : "";

        /// <summary>Current rating of the connected DDS model in amps; the DDS-26 value when the model is unknown.</summary>
        public static double DdsMaxCurrentAmps => _hardwareVersion.Contains("DD350390") ? Dds39MaxCurrentAmps : Dds26MaxCurrentAmps;

        /// <summary>Power rating of the connected DDS model in watts; the DDS-26 value when the model is unknown.</summary>
        public static double DdsMaxPowerWatts => _hardwareVersion.Contains("DD350390") ? Dds39MaxPowerWatts : Dds26MaxPowerWatts;

        /// <summary>Rated torque of the connected DDS model in N·m; the DDS-26 value when the model is unknown.</summary>
        public static double DdsRatedTorqueNm => _hardwareVersion.Contains("DD350390") ? Dds39RatedTorqueNm : Dds26RatedTorqueNm;

        /// <summary>
        /// Peak torque of the connected DDS model (newton-metres) the motor can actually deliver at the
        /// driver's current limit ("Clipping Torque"): the rated torque at full current, falling off
        /// linearly with reduced current. At the full limit (e.g. 24 A on a DDS-26) it equals the rated
        /// torque (26 N·m); with the limit reduced to 12 A it is half of that.
        /// </summary>
        public static double DdsClippingTorqueNm
        {
            get
            {
                // Example for a 390 hardware string: 35 A maximum and 39 N·m rated; a 17.5 A limit
                // gives 39 × 0.5 = 19.5 N·m, and a 40 A limit is capped by Math.Min at 39 N·m.
                var maxCurrent = DdsMaxCurrentAmps;
                var ratedTorque = DdsRatedTorqueNm;
                // A limit of 0 or below, as before UpdateMotorParametersAsync has run, returns the
                // full rated torque instead of zero.
                if (CurrentLimit <= 0 || maxCurrent <= 0) return ratedTorque;
                return ratedTorque * Math.Min(1.0, CurrentLimit / maxCurrent);
            }
        }

        public static double MmapFFBOutput
        {
            get { return _mmapFFBOutput; }
            set
            {
                _mmapFFBOutput = value;
                OnStaticPropertyChanged(nameof(MmapFFBOutput));
            }
        }

        /// <summary>
        /// FinalFFB and RawFFB receive the latest sample of their stream signals, so subscribers
        /// get at most one change notification per signal per received message.
        /// </summary>
        public static double FinalFFB
        {
            get { return _finalFFB; }
            set
            {
                _finalFFB = value;
                OnStaticPropertyChanged(nameof(FinalFFB));
            }
        }

        public static double RawFFB
        {
            get { return _rawFFB; }
            set
            {
                _rawFFB = value;
                OnStaticPropertyChanged(nameof(RawFFB));
            }
        }

        public static double BusCurrent
        {
            get { return _busCurrent; }
            set
            {
                _busCurrent = value;
                OnStaticPropertyChanged(nameof(BusCurrent));
            }
        }

        /// <summary>
        /// The stream loop stores the Position signal here through an int cast, dropping any
        /// fraction.
        /// </summary>
        public static int Position
        {
            get { return _position; }
            set
            {
                _position = value;
                OnStaticPropertyChanged(nameof(Position));
            }
        }

        public static double Angle
        {
            get { return _angle; }
            set
            {
                _angle = value;
                OnStaticPropertyChanged(nameof(Angle));
            }
        }

        public static double MotorTemperature
        {
            get { return _motorTemperature; }
            set
            {
                _motorTemperature = value;
                OnStaticPropertyChanged(nameof(MotorTemperature));
            }
        }

        public static double HeatSinkTemperature
        {
            get { return _heatSinkTemperature; }
            set
            {
                _heatSinkTemperature = value;
                OnStaticPropertyChanged(nameof(HeatSinkTemperature));
            }
        }

        // ---- Error register (0xA1) ----
        // UI alert layer only: lets RaceDirector surface a DDS fault live in-app. Has no effect on the
        // actual streaming path, which keeps receiving the value every frame.
        public static volatile uint LastErrorRegister = 0;
        /// <summary>
        /// Raised after _errLock is released, with the new non-zero value or with 0 from
        /// CommitErrorClear; handlers run on the stream loop thread or on a thread-pool timer
        /// thread.
        /// </summary>
        public static event Action<uint> OnErrorRegisterChanged;

        // Down edges wait this long before the alert is withdrawn: a new error value inside the window
        // cancels the pending clear, so a fault that bounces to zero and back reads as one continuous
        // error instead of flapping in and out. Raising a new code still alerts at once; only the clear
        // is deferred.
        private const int ErrorClearSettleMs = 400;
        private static readonly object _errLock = new object();
        /// <summary>
        /// Non-null exactly while a deferred clear is pending; both methods dispose it and set it
        /// to null under _errLock.
        /// </summary>
        private static System.Threading.Timer _errClearTimer;

        /// <summary>
        /// Example: 5 raises 5 at once; another 5 changes nothing; 0 starts the 400 ms timer; 7
        /// within that window cancels the timer and raises 7; the sequence 5, 0, 5 inside the
        /// window cancels the clear and raises nothing, because the stored value is still 5.
        /// </summary>
        public static void UpdateErrorRegister(uint errReg)
        {
            lock (_errLock)
            {
                if (errReg != 0)
                {
                    // Any non-zero value cancels a pending clear, even one equal to the stored
                    // value for which no event follows.
                    _errClearTimer?.Dispose();
                    _errClearTimer = null;
                    if (LastErrorRegister == errReg) return;
                    LastErrorRegister = errReg;
                }
                else
                {
                    if (LastErrorRegister == 0) return;
                    // More zeros during the window neither restart nor extend it, so the clear
                    // lands 400 ms after the first zero.
                    if (_errClearTimer != null) return; // a clear is already pending
                    // Period Infinite makes this a one-shot timer, so CommitErrorClear runs once
                    // on a thread-pool thread after the settle time.
                    _errClearTimer = new System.Threading.Timer(_ => CommitErrorClear(), null, ErrorClearSettleMs, System.Threading.Timeout.Infinite);
                    return;
                }
            }
            // Reached only for a changed non-zero value; handlers run after the lock is released,
            // so they do not hold up other callers of the lock.
            OnErrorRegisterChanged?.Invoke(errReg);
        }

        /// <summary>
        /// Runs once when the settle window ends: drops the timer, stores 0 and raises 0, unless
        /// the stored value is already 0, in which case nothing is raised.
        /// </summary>
        private static void CommitErrorClear()
        {
            lock (_errLock)
            {
                _errClearTimer?.Dispose();
                _errClearTimer = null;
                if (LastErrorRegister == 0) return;
                LastErrorRegister = 0;
            }
            OnErrorRegisterChanged?.Invoke(0);
        }

        /// <summary>
        /// Each call carries one WebSocket message: every known non-error signal in it maps to all
        /// its samples in arrival order, with at least one key per call; raised on the receive loop
        /// thread.
        /// </summary>
        public static event Action<Dictionary<string, double[]>> OnStreamingDataReceived;

        // Wall-clock time of the last frame forwarded to OnStreamingDataReceived, readable from other
        // threads. Stored as ticks because DateTime is a struct and could otherwise read torn under
        // contention (Interlocked.Read / Interlocked.Exchange on a long is atomic).
        private static long _lastStreamFrameTicks = DateTime.MinValue.Ticks;
        /// <summary>
        /// DateTime.MinValue in UTC until the first forwarded frame; frames that carry only the
        /// error register do not advance it.
        /// </summary>
        public static DateTime LastStreamFrameUtc => new DateTime(Interlocked.Read(ref _lastStreamFrameTicks), DateTimeKind.Utc);
        private static ClientWebSocket _webSocket = null;
        private static CancellationTokenSource _webSocketCancellation = null;
        /// <summary>
        /// Set true only after a successful handshake; cleared by the receive loop's finally, by
        /// DisconnectWebSocketAsync and by a failed connect.
        /// </summary>
        private static bool _isWebSocketConnected = false;

        public static bool AutoReconnectSuppressed { get; set; }

        public static bool IsWebSocketConnected
        {
            get { return _isWebSocketConnected; }
            private set
            {
                // Raises and logs only on a real change, like IsConnected.
                if (_isWebSocketConnected != value)
                {
                    _isWebSocketConnected = value;
                    OnStaticPropertyChanged(nameof(IsWebSocketConnected));
                    Logging.Info($"SOLO WebSocket connection state changed: {(value ? "Connected" : "Disconnected")}");
                }
            }
        }

        private static string _streamParameterId = "0x96";
        public static string StreamParameterId
        {
            get { return _streamParameterId; }
            set { _streamParameterId = value; OnStaticPropertyChanged(nameof(StreamParameterId)); }
        }

        private static string _detectedPortName = "";
        public static string DetectedPortName
        {
            get { return _detectedPortName; }
            private set
            {
                _detectedPortName = value;
                OnStaticPropertyChanged(nameof(DetectedPortName));
            }
        }

        /// <summary>
        /// Record how far the last ConnectWebSocketAsync got; each connect and
        /// DisconnectWebSocketAsync clear both.
        /// </summary>
        private static bool _handshakeComplete = false;
        private static bool _streamConfigured = false;

        /// <summary>
        /// Takes the first matching port when several match; returns null when none match or the
        /// lookup throws, and in both cases DetectedPortName keeps its previous value.
        /// </summary>
        public static string DetectDDSPort()
        {
            try
            {
                List<string> ports = SerialPortManager.GetCOMPortsFromVIDPID(DDS_VID, DDS_PID);
                if (ports.Count > 0)
                {
                    DetectedPortName = ports[0];
                    Logging.Info($"SoloManager: Auto-detected DDS on {DetectedPortName}");
                    return DetectedPortName;
                }
                else
                {
                    Logging.Warn("SoloManager: No DDS device found via VID/PID");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: Error detecting DDS port: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Once a connection id is registered, repeated calls return at once; until then each call
        /// runs the whole sequence again: start the server, probe the API, try the port fallback,
        /// register the connection. Every failure is logged and the task itself always completes
        /// normally.
        /// </summary>
        public static async Task InitializeAsync()
        {
            try
            {
                // Already set up this session — repeated calls return without recreating the connection.
                if (_connectionCreated)
                {
                    return;
                }

                Logging.Info("SoloManager: Initializing connection to SOLO API...");

                // A false result still lets the probe run, since a server already listening on the
                // port may answer.
                bool serverStarted = await StartServerAsync();
                if (!serverStarted)
                {
                    Logging.Warn("SoloManager: Failed to start server, will try to connect anyway (server may already be running)");
                }

                bool apiAvailable = await CheckApiAvailability();
                // A server older than SOLO Local API 0.3.0 does not know "-u [host:]port" and keeps the
                // default port. If a non-default port was requested, a process is alive and the default
                // port answers, RaceDirector is talking to that server.
                if (!apiAvailable && ApiPort != DefaultApiPort && IsServerProcessRunning)
                {
                    // Example: configured 9000, no answer there, process alive: the probe is
                    // retried on 8080; an answer keeps 8080 and sets ServerIgnoredPort, no answer
                    // restores 9000 so the status line and later calls name the requested port.
                    var requestedPort = ApiPort;
                    _activeApiPort = DefaultApiPort;
                    apiAvailable = await CheckApiAvailability();
                    if (apiAvailable)
                    {
                        ServerIgnoredPort = true;
                        Logging.Warn($"SoloManager: server ignored -u (older than SOLO Local API 0.3.0), using port {DefaultApiPort} instead of {requestedPort}");
                        ReportServerStatus($"server ignored -u {requestedPort} (older than 0.3.0) - falling back to port {DefaultApiPort}");
                    }
                    else
                    {
                        _activeApiPort = requestedPort;
                    }
                }
                // One status line either way, naming the port in use after any fallback and
                // whether the tracked process is running.
                ReportServerStatus(!apiAvailable
                    ? $"API NOT reachable on port {ApiPort} after start (process {(IsServerProcessRunning ? $"PID {ServerPid} running" : "NOT running")})"
                    : $"API reachable on port {ApiPort} (process {(IsServerProcessRunning ? $"PID {ServerPid}" : "not started by RD")})");
                if (apiAvailable)
                {
                    Logging.Info("SoloManager: SOLO API is accessible");

                    // Registers the current connection id; a failed registration leaves
                    // _connectionCreated false, so the next InitializeAsync tries again.
                    bool created = await CreateConnectionAsync(CurrentConnectionId);

                    if (created)
                    {
                        _connectionCreated = true;
                    }

                }
                else
                {
                    Logging.Warn("SoloManager: SOLO API is not accessible. Plugin may not be running.");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: Initialization failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Any success status from GET /connections counts as available; a timeout, a refused
        /// connection or an error status returns false. Only the status code is logged, not the
        /// body.
        /// </summary>
        public static async Task<bool> CheckApiAvailability()
        {
            try
            {
                SoloCommsLog.LogRequest("GET", $"{ApiBaseUrl}/connections");
                HttpResponseMessage response = await _httpClient.GetAsync($"{ApiBaseUrl}/connections");
                SoloCommsLog.LogResponse("GET", $"{ApiBaseUrl}/connections", (int)response.StatusCode, "");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logging.Warn($"SoloManager: API availability check failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Posts for example {"id":"test","type":"serial","baudrate":"937500"}. Returns true when
        /// already registered this session, on success, or when the server reports the id as
        /// existing (status 409 or a body containing "already exists"), so a server kept from an
        /// earlier run is reused.
        /// </summary>
        public static async Task<bool> CreateConnectionAsync(string connectionId, string connectionType = "serial")
        {
            try
            {
                if (_connectionCreated)
                {
                    return true;
                }

                var connectionConfig = new
                {
                    id = connectionId,
                    type = connectionType,
                    baudrate = "937500"
                };

                string json = JsonConvert.SerializeObject(connectionConfig);
                StringContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                SoloCommsLog.LogRequest("POST", $"{ApiBaseUrl}/connections", json);
                HttpResponseMessage response = await _httpClient.PostAsync($"{ApiBaseUrl}/connections", content);

                if (response.IsSuccessStatusCode)
                {
                    CurrentConnectionId = connectionId;
                    _connectionCreated = true; // Nur setzen wenn erfolgreich erstellt!
                    Logging.Info($"SoloManager: Connection '{connectionId}' created successfully");
                    return true;
                }
                
                // Check for 409 Conflict (Connection already exists)
                string error = await response.Content.ReadAsStringAsync();
                // The body is read before this check, so the reuse test works on both the status
                // code and the wording of the reply.
                if (error.Contains("already exists") || response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    CurrentConnectionId = connectionId;
                    _connectionCreated = true;
                    Logging.Info($"SoloManager: Connection '{connectionId}' already exists - reusing");
                    return true;
                }
                else
                {
                    Logging.Error($"SoloManager: Failed to create connection: {error}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: CreateConnection failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Expects {"list":[{"port_name":...}]} and returns the names in order; a missing list
        /// gives an empty result and an entry without port_name adds null. An error status or
        /// exception also returns empty, so an empty list does not prove no ports exist.
        /// </summary>
        public static async Task<List<string>> GetAvailablePortsAsync()
        {
            try
            {
                string portsUrl = $"{ApiBaseUrl}/connections/{CurrentConnectionId}/ports";
                SoloCommsLog.LogRequest("GET", portsUrl);
                HttpResponseMessage response = await _httpClient.GetAsync(portsUrl);

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    SoloCommsLog.LogResponse("GET", portsUrl, (int)response.StatusCode, json);
                    JObject data = JsonConvert.DeserializeObject<JObject>(json);
                    List<JObject> ports = data["list"]?.ToObject<List<JObject>>();
                    return ports?.Select(p => p["port_name"]?.ToString()).ToList() ?? new List<string>();
                }
                else
                {
                    string errorContent = await response.Content.ReadAsStringAsync();
                    Logging.Error($"SoloManager: Failed to get ports");
                    return new List<string>();
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: GetAvailablePorts failed: {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// The port name goes into the URL as given. On success it becomes CurrentPortName and
        /// IsConnected turns true, which opens parameter reads, writes and mmap start; the call
        /// then waits 1 s before returning true.
        /// </summary>
        public static async Task<bool> ConnectPortAsync(string portName)
        {
            try
            {
                string url = $"{ApiBaseUrl}/connections/{CurrentConnectionId}/ports/{portName}/system/connect";
                SoloCommsLog.LogRequest("POST", url);
                HttpResponseMessage response = await _httpClient.PostAsync(url, null);
                string responseContent = await response.Content.ReadAsStringAsync();
                SoloCommsLog.LogResponse("POST", url, (int)response.StatusCode, responseContent);

                if (response.IsSuccessStatusCode)
                {
                    CurrentPortName = portName;
                    IsConnected = true;
                    Logging.Info($"SoloManager: Connected to port '{portName}'");
                    await Task.Delay(1000);
                    return true;
                }
                else
                {
                    Logging.Error($"SoloManager: Failed to connect port: {responseContent}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: ConnectPort failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Without a bound port it returns true and sends nothing. On an error status IsConnected
        /// and CurrentPortName keep their values.
        /// </summary>
        public static async Task<bool> DisconnectPortAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(CurrentPortName))
                {
                    return true;
                }

                string url = $"{ApiBaseUrl}/connections/{CurrentConnectionId}/ports/{CurrentPortName}/system/disconnect";
                SoloCommsLog.LogRequest("POST", url);
                HttpResponseMessage response = await _httpClient.PostAsync(url, null);
                string responseContent = await response.Content.ReadAsStringAsync();
                SoloCommsLog.LogResponse("POST", url, (int)response.StatusCode, responseContent);

                if (response.IsSuccessStatusCode)
                {
                    IsConnected = false;
                    // Logged before the name is cleared, so the message still shows which port was
                    // released; a 0.5 s wait follows before returning.
                    Logging.Info($"SoloManager: Disconnected from port '{CurrentPortName}'");
                    CurrentPortName = "";
                    await Task.Delay(500);
                    return true;
                }
                else
                {
                    Logging.Error($"SoloManager: Failed to disconnect port: {responseContent}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: DisconnectPort failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>A read value (JSON token, number or text) as a double; false when it is none.</summary>
        public static bool TryToDouble(object value, out double result)
        {
            // Examples: a JValue holding 3 gives 3 and true; " 1.5 " gives 1.5 through the
            // invariant-culture parse; null or a null JValue gives false; an object Convert cannot
            // handle throws and returns false; double.NaN returns false.
            result = 0;
            // Unwraps a JValue first, so tokens returned by ReadParameterAsync can be passed in as
            // they are.
            if (value is JValue jv) value = jv.Value;
            if (value == null) return false;
            if (value is string s)
                return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
            try
            {
                result = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return !double.IsNaN(result);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Parameter IDs for read/write are sent without the "0x" prefix.
        private static string StripHexPrefix(string id) => id.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? id.Substring(2) : id;

        /// <summary>
        /// Example: ("0x8C", "SFXT") with connection test, port COM3 and device 0 requests
        /// .../connections/test/ports/COM3/devices/0/parameters/8C?data-type=SFXT. Returns the raw
        /// "value" token, or null when not connected, on an error status or on any exception.
        /// </summary>
        public static async Task<object> ReadParameterAsync(string parameterId, string dataType = null)
        {
            try
            {
                if (!IsConnected)
                {
                    Logging.Warn("SoloManager: Cannot read parameter - not connected");
                    return null;
                }
                parameterId = StripHexPrefix(parameterId);

                string url = $"{ApiBaseUrl}/connections/{CurrentConnectionId}/ports/{CurrentPortName}/devices/{DeviceAddress}/parameters/{parameterId}";
                if (!string.IsNullOrEmpty(dataType))
                {
                    url += $"?data-type={dataType}";
                }

                SoloCommsLog.LogRequest("GET", url);
                HttpResponseMessage response = await _httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    SoloCommsLog.LogResponse("GET", url, (int)response.StatusCode, json);
                    JObject data = JsonConvert.DeserializeObject<JObject>(json);
                    return data["value"];
                }
                else
                {
                    string error = await response.Content.ReadAsStringAsync();
                    SoloCommsLog.LogResponse("GET", url, (int)response.StatusCode, error);
                    Logging.Error($"SoloManager: Failed to read parameter '{parameterId}': {error}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: ReadParameter failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sends PATCH with {"value":v} or {"value":v,"data_type":t}, e.g.
        /// {"value":5,"data_type":"INT32"}; Json.NET serializes the value as given, so a string
        /// stays a JSON string. Returns true only for a success status while connected.
        /// </summary>
        public static async Task<bool> WriteParameterAsync(string parameterId, object value, string dataType = null)
        {
            try
            {
                if (!IsConnected)
                {
                    Logging.Warn("SoloManager: Cannot write parameter - not connected");
                    return false;
                }
                parameterId = StripHexPrefix(parameterId);

                string url = $"{ApiBaseUrl}/connections/{CurrentConnectionId}/ports/{CurrentPortName}/devices/{DeviceAddress}/parameters/{parameterId}";

                object payload;
                if (!string.IsNullOrEmpty(dataType))
                {
                    payload = new { value = value, data_type = dataType };
                }
                else
                {
                    payload = new { value = value };
                }

                string json = JsonConvert.SerializeObject(payload);
                StringContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                SoloCommsLog.LogRequest("PATCH", url, json);
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("PATCH"), url)
                {
                    Content = content
                };

                // The response body is read and logged for success and failure alike, and on
                // failure it becomes part of the error line.
                HttpResponseMessage response = await _httpClient.SendAsync(request);
                string responseBody = await response.Content.ReadAsStringAsync();
                SoloCommsLog.LogResponse("PATCH", url, (int)response.StatusCode, responseBody);

                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else
                {
                    Logging.Error($"SoloManager: Failed to write parameter '{parameterId}': {responseBody}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: WriteParameter failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Flattens the "parameters" array into one dictionary of every object's key/value pairs; a
        /// key found in several objects keeps the value of the last one, and values stay JTokens.
        /// Not connected, an error status or an exception return an empty dictionary.
        /// </summary>
        public static async Task<Dictionary<string, object>> ReadAllParametersAsync()
        {
            try
            {
                if (!IsConnected)
                {
                    Logging.Warn("SoloManager: Cannot read parameters - not connected");
                    return new Dictionary<string, object>();
                }

                string allParamsUrl = $"{ApiBaseUrl}/connections/{CurrentConnectionId}/ports/{CurrentPortName}/devices/{DeviceAddress}/parameters";
                SoloCommsLog.LogRequest("GET", allParamsUrl);
                HttpResponseMessage response = await _httpClient.GetAsync(allParamsUrl);
                // body omitted to keep the log readable
                SoloCommsLog.LogResponse("GET", allParamsUrl, (int)response.StatusCode, "(batch)");

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    JObject data = JsonConvert.DeserializeObject<JObject>(json);
                    List<JObject> parameters = data["parameters"]?.ToObject<List<JObject>>();

                    Dictionary<string, object> result = new Dictionary<string, object>();
                    if (parameters != null)
                    {
                        foreach (JObject param in parameters)
                        {
                            foreach (var kvp in param)
                            {
                                result[kvp.Key] = kvp.Value;
                            }
                        }
                    }

                    Logging.Info($"SoloManager: Read {result.Count} parameters successfully");
                    return result;
                }
                else
                {
                    string error = await response.Content.ReadAsStringAsync();
                    Logging.Error($"SoloManager: Failed to read all parameters: {error}");
                    return new Dictionary<string, object>();
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: ReadAllParameters failed: {ex.Message}");
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Reads one SFXT parameter into CurrentLimit; when the read returns null (not connected or
        /// failed) CurrentLimit keeps its old value, and the success line is logged either way.
        /// </summary>
        public static async Task UpdateMotorParametersAsync()
        {
            try
            {
                var current = await ReadParameterAsync("0x8C", "SFXT");
                if (current != null) CurrentLimit = Convert.ToDouble(current);

                Logging.Info("SoloManager: Motor parameters updated");
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: UpdateMotorParameters failed: {ex.Message}");
            }
        }

        // ---- Firmware (SOLO Firmware Manager API) ----

        public static async Task<List<string>> GetFirmwarePackagesAsync()
        {
            // Gathers package directory names from "packages", accepting objects with a "dir"
            // field and plain strings, trimmed, with blank ones skipped; on any failure it returns
            // what was collected before the failure.
            var result = new List<string>();
            string url = $"{ApiBaseUrl}/firmware/packages";
            try
            {
                SoloCommsLog.LogRequest("GET", url);
                var response = await _httpClient.GetAsync(url);
                string body = await response.Content.ReadAsStringAsync();
                SoloCommsLog.LogResponse("GET", url, (int)response.StatusCode, body);
                if (!response.IsSuccessStatusCode) return result;
                var packages = JObject.Parse(body)["packages"] as JArray;
                if (packages == null) return result;
                foreach (var p in packages)
                {
                    string dir = p.Type == JTokenType.Object ? (string)p["dir"] : (string)p;
                    if (!string.IsNullOrWhiteSpace(dir)) result.Add(dir.Trim());
                }
            }
            catch (Exception ex)
            {
                Logging.FirmwareWarn($"SoloManager: firmware package list failed: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Posts {"url":...,"name":...,"sha256":...}. Success needs a success status and status
        /// "installed": {"status":"installed"} passes because a missing verified reads as null, not
        /// false, while {"status":"installed","verified":false} or a body that is not JSON fails.
        /// An exception returns its message as the body.
        /// </summary>
        public static async Task<(bool success, string body)> DownloadFirmwareAsync(string url, string name, string sha256)
        {
            string api = $"{ApiBaseUrl}/firmware/download";
            try
            {
                string json = JsonConvert.SerializeObject(new { url, name, sha256 });
                SoloCommsLog.LogRequest("POST", api, json);
                // Separate client with a long timeout: downloads can outlast the 5s client above.
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                {
                    var response = await http.PostAsync(api, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
                    string body = await response.Content.ReadAsStringAsync();
                    SoloCommsLog.LogResponse("POST", api, (int)response.StatusCode, body);
                    // Success needs status "installed"; an explicit verified:false counts as failure.
                    bool verified = false;
                    try
                    {
                        var o = JObject.Parse(body);
                        verified = (string)o["status"] == "installed" && (bool?)o["verified"] != false;
                    }
                    catch { }
                    return (response.IsSuccessStatusCode && verified, body);
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Returns the success flag with the raw body unparsed, or false with the exception message
        /// when the request fails.
        /// </summary>
        public static async Task<(bool success, string body)> StartFirmwareFlashAsync(string package)
        {
            string url = $"{ApiBaseUrl}/firmware/flash";
            try
            {
                string json = JsonConvert.SerializeObject(new { package });
                SoloCommsLog.LogRequest("POST", url, json);
                var response = await _httpClient.PostAsync(url, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
                string body = await response.Content.ReadAsStringAsync();
                SoloCommsLog.LogResponse("POST", url, (int)response.StatusCode, body);
                return (response.IsSuccessStatusCode, body);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// The parsed status object on success; null on an error status, on a body that is not JSON
        /// (caught below) or on a failed request.
        /// </summary>
        public static async Task<JObject> GetFirmwareFlashStatusAsync()
        {
            string url = $"{ApiBaseUrl}/firmware/flash/status";
            try
            {
                var response = await _httpClient.GetAsync(url);
                string body = await response.Content.ReadAsStringAsync();
                SoloCommsLog.LogResponse("GET", url, (int)response.StatusCode, body);
                return response.IsSuccessStatusCode ? JObject.Parse(body) : null;
            }
            catch (Exception ex)
            {
                Logging.FirmwareWarn($"SoloManager: firmware flash status failed: {ex.Message}");
                return null;
            }
        }

        // Firmware number from a version string: the hex digits after the last '_' that follow a
        // non-digit prefix. -1 when no number can be extracted.
        public static int ParseSoloFirmwareNumber(string version)
        {
            // Examples: "XYZ_V1A" keeps "V1A" after the last underscore, skips "V" and parses hex
            // "1A" as 26; "V0010" gives 16; "_12" gives -1 since no prefix precedes the digits;
            // "V" and "V1G" give -1, the first with nothing after the prefix, the second because
            // "1G" is not hex.
            if (string.IsNullOrWhiteSpace(version)) return -1;
            var s = version.Trim();
            int u = s.LastIndexOf('_');
            if (u >= 0) s = s.Substring(u + 1);
            int i = 0;
            while (i < s.Length && !Char.IsDigit(s[i])) i++;
            // The prefix scan stops only at a decimal digit, so hex letters before the first digit
            // count as prefix: "VA1" parses "1" and returns 1.
            return i > 0 && i < s.Length && Int32.TryParse(s.Substring(i), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : -1;
        }

        // ---- Shared memory (mmap) methods ----

        public static async Task<bool> StartMmapAsync(IEnumerable<(string id, string dataType)> parameters, string memoryName)
        {
            // Example: [("0xD6","INT32")] with memory name "m" posts
            // {"parameters":[{"id":"D6","dataType":"INT32"}],"memory_name":"m"}. The sequence is
            // enumerated once, after the connected check; a null sequence throws in Select and
            // returns false.
            try
            {
                if (!IsConnected)
                {
                    Logging.Warn("SoloManager: Cannot start mmap - not connected");
                    return false;
                }

                string url = $"{ApiBaseUrl}/connections/{CurrentConnectionId}/ports/{CurrentPortName}/mmap/start";
                var paramObjects = parameters.Select(p => new { id = StripHexPrefix(p.id), dataType = p.dataType }).ToArray();
                var payload = new
                {
                    parameters = paramObjects,
                    memory_name = memoryName
                };

                string json = JsonConvert.SerializeObject(payload);
                StringContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                SoloCommsLog.LogRequest("POST", url, json);
                HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                string responseBody = await response.Content.ReadAsStringAsync();
                SoloCommsLog.LogResponse("POST", url, (int)response.StatusCode, responseBody);

                if (response.IsSuccessStatusCode)
                {
                    SoloCommsLog.LogMmap("Started: " + responseBody);
                    Logging.Info($"SoloManager: Mmap started - {responseBody}");
                    return true;
                }
                else
                {
                    Logging.Error($"SoloManager: Failed to start mmap: {(int)response.StatusCode} - {responseBody}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: StartMmap failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Without a bound port it returns true without sending a request.
        /// </summary>
        public static async Task<bool> StopMmapAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(CurrentPortName)) return true;

                string url = $"{ApiBaseUrl}/connections/{CurrentConnectionId}/ports/{CurrentPortName}/mmap/stop";
                SoloCommsLog.LogRequest("POST", url);
                HttpResponseMessage response = await _httpClient.PostAsync(url, null);
                string responseBody = await response.Content.ReadAsStringAsync();
                SoloCommsLog.LogResponse("POST", url, (int)response.StatusCode, responseBody);

                if (response.IsSuccessStatusCode)
                {
                    SoloCommsLog.LogMmap("Stopped");
                    Logging.Info("SoloManager: Mmap stopped");
                    return true;
                }
                else
                {
                    Logging.Error($"SoloManager: Failed to stop mmap: {responseBody}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: StopMmap failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Null when no port is bound, on an error status or on any exception. Each "parameters"
        /// entry may be an object, whose "id" is taken, or a plain value taken as text; missing
        /// fields default to false, "unknown", 0 or null.
        /// </summary>
        public static async Task<MmapStatus> GetMmapStatusAsync()
        {
            try
            {
                if (string.IsNullOrEmpty(CurrentPortName)) return null;

                string url = $"{ApiBaseUrl}/connections/{CurrentConnectionId}/ports/{CurrentPortName}/mmap/status";
                SoloCommsLog.LogRequest("GET", url);
                HttpResponseMessage response = await _httpClient.GetAsync(url);

                if (response.IsSuccessStatusCode)
                {
                    string json = await response.Content.ReadAsStringAsync();
                    SoloCommsLog.LogResponse("GET", url, (int)response.StatusCode, json);
                    JObject data = JsonConvert.DeserializeObject<JObject>(json);

                    string[] parameters = null;
                    var paramsToken = data["parameters"];
                    if (paramsToken is JArray paramsArray)
                    {
                        var paramsList = new List<string>(paramsArray.Count);
                        foreach (var item in paramsArray)
                        {
                            if (item.Type == JTokenType.Object)
                                paramsList.Add(item["id"]?.ToString());
                            else
                                paramsList.Add(item.ToString());
                        }
                        parameters = paramsList.ToArray();
                    }

                    return new MmapStatus
                    {
                        Active = data["active"]?.ToObject<bool>() ?? false,
                        State = data["state"]?.ToString() ?? "unknown",
                        MemoryName = data["memory_name"]?.ToString(),
                        SlotCount = data["slot_count"]?.ToObject<int>() ?? 0,
                        Parameters = parameters,
                        StartedAt = data["started_at"]?.ToString(),
                        PacketsPerSecond = data["packets_per_second"]?.ToObject<double>() ?? 0,
                        AverageLatencyUs = data["average_latency_us"]?.ToObject<double>() ?? 0
                    };
                }
                return null;
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloManager: GetMmapStatus failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Carries error frames from the stream as "[WS ERROR] code: message", with code 0 when
        /// absent; raised on the receive loop thread.
        /// </summary>
        public static event Action<string> OnWebSocketMessage;
        /// <summary>
        /// Each reply is awaited up to 5 s: a welcome of type "connected", then the handshake with
        /// the current connection id, port and device address answered by "handshake_success", then
        /// the stream configuration. A missing or wrong welcome or handshake reply returns false;
        /// an "error" stream reply returns false, while no reply or another type still counts as
        /// connected with _streamConfigured false. Only a true result starts the receive loop.
        /// </summary>
        public static async Task<bool> ConnectWebSocketAsync(List<(string id, string dataType)> streamParameters = null)
        {
            try
            {
                if (_webSocket != null)
                {
                    // An existing socket is closed and disposed first; cancelling its token source
                    // also ends its receive loop.
                    await DisconnectWebSocketAsync();
                }
                _handshakeComplete = false;
                _streamConfigured = false;

                // Same host and port as the REST calls, so the socket follows any fallback to
                // DefaultApiPort.
                Uri wsUrl = new Uri($"ws://{ApiHostPort}/api/monitoring");

                // Lift the ServicePoint idle limit for the monitoring endpoints.
                try
                {
                    // Applied to both the HTTP monitoring URL and the ws URL; a failure here only
                    // warns and the connect carries on.
                    ServicePoint spHttp = ServicePointManager.FindServicePoint(new Uri($"{ApiBaseUrl}/monitoring"));
                    spHttp.MaxIdleTime = int.MaxValue;

                    ServicePoint spWs = ServicePointManager.FindServicePoint(wsUrl);
                    spWs.MaxIdleTime = int.MaxValue;
                }
                catch (Exception spEx)
                {
                    Logging.Warn($"SoloManager: Could not adjust ServicePoint idle time: {spEx.Message}");
                }

                _webSocket = new ClientWebSocket();
                // ClientWebSocket sends keep-alive frames at this interval while the socket is
                // otherwise idle.
                _webSocket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                _webSocketCancellation = new CancellationTokenSource();

                // The new token source governs the connect, the handshake reads and the receive
                // loop, so DisconnectWebSocketAsync can abort any of them.
                await _webSocket.ConnectAsync(wsUrl, _webSocketCancellation.Token);

                string welcomeMsg = await ReceiveMessageAsync(5000);
                if (welcomeMsg == null)
                {
                    return false;
                }

                JObject welcomeData = JsonConvert.DeserializeObject<JObject>(welcomeMsg);
                string welcomeType = welcomeData["type"]?.ToString();

                if (welcomeType != "connected")
                {
                    return false;
                }

                string clientId = welcomeData["client_id"]?.ToString();

                var handshake = new
                {
                    connection_id = CurrentConnectionId,
                    port_name = CurrentPortName,
                    device_address = DeviceAddress
                };

                string handshakeJson = JsonConvert.SerializeObject(handshake);
                await SendMessageAsync(handshakeJson);

                string handshakeResponse = await ReceiveMessageAsync(5000);
                if (handshakeResponse == null)
                {
                    return false;
                }

                JObject handshakeData = JsonConvert.DeserializeObject<JObject>(handshakeResponse);
                string handshakeType = handshakeData["type"]?.ToString();

                if (handshakeType != "handshake_success")
                {
                    return false;
                }

                // From here on the handshake is complete even if the stream configuration below is
                // rejected.
                _handshakeComplete = true;

                // Without caller-supplied parameters, the StreamSignals list is streamed.
                if (streamParameters == null || streamParameters.Count == 0)
                    streamParameters = StreamSignals.Select(sg => (sg.Id, sg.DataType)).ToList();

                // Example: the default list sends entries such as
                // {"id":"0xD6","data_type":"INT32"} with the 0x prefix kept, unlike parameter URLs
                // and mmap ids.
                var streamGroup = streamParameters.Select(p => new { id = p.id, data_type = p.dataType }).ToArray();
                var streamConfig = new
                {
                    stream_parameters = streamGroup,
                    stream_setup = new
                    {
                        output_device = "19",
                        output_data_type = "UINT32",
                        output_channel = 1,
                        mode = 0
                    }
                };
                string streamConfigJson = JsonConvert.SerializeObject(streamConfig);
                await SendMessageAsync(streamConfigJson);

                string streamResponse = await ReceiveMessageAsync(5000);
                if (streamResponse != null)
                {
                    JObject streamData = JsonConvert.DeserializeObject<JObject>(streamResponse);
                    string streamType = streamData["type"]?.ToString();

                    if (streamType == "stream_configured")
                    {
                        _streamConfigured = true;
                    }
                    else if (streamType == "error")
                    {
                        return false;
                    }
                }

                // Set before the loop starts, so the loop's finally, which clears the flag, always
                // runs after this assignment.
                IsWebSocketConnected = true;
                // Fire-and-forget on the thread pool with the current token; every property
                // change, event and log from streaming happens on that thread.
                _ = Task.Run(() => ReceiveStreamingDataAsync(_webSocketCancellation.Token));
                return true;
            }
            catch (Exception)
            {
                // Any exception, including a refused connect or a reply that is not JSON, ends as
                // false; the socket object created so far stays in _webSocket until the next
                // connect or disconnect disposes it.
                IsWebSocketConnected = false;
                return false;
            }
        }

        /// <summary>
        /// Drops the message without error when no socket is open, so a socket closed during the
        /// handshake shows up as the next receive returning null.
        /// </summary>
        private static async Task SendMessageAsync(string message)
        {
            if (_webSocket == null || _webSocket.State != WebSocketState.Open) return;

            SoloCommsLog.LogWebSocketMsg(">>>", message);
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(message);
            await _webSocket.SendAsync(
                new ArraySegment<byte>(buffer),
                WebSocketMessageType.Text,
                true,
                _webSocketCancellation?.Token ?? CancellationToken.None);
        }

        /// <summary>
        /// One ReceiveAsync into a 4096-byte buffer, so at most that many bytes of a message are
        /// returned. Null on a close frame, a closed socket, the timeout or cancellation; e.g. no
        /// reply within 5000 ms cancels the linked token and returns null.
        /// </summary>
        private static async Task<string> ReceiveMessageAsync(int timeoutMs = 5000)
        {
            if (_webSocket == null || _webSocket.State != WebSocketState.Open)
                return null;

            byte[] buffer = new byte[4096];
            var cts = new CancellationTokenSource(timeoutMs);

            try
            {
                var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                    cts.Token,
                    _webSocketCancellation?.Token ?? CancellationToken.None);

                WebSocketReceiveResult result = await _webSocket.ReceiveAsync(
                    new ArraySegment<byte>(buffer),
                    linkedCts.Token);

                if (result.MessageType == WebSocketMessageType.Close)
                    return null;

                return System.Text.Encoding.UTF8.GetString(buffer, 0, result.Count);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs until the socket leaves Open, the token is cancelled, a close frame arrives or a
        /// receive throws; a frame that fails to parse is skipped and the loop keeps going. The
        /// finally always clears IsWebSocketConnected.
        /// </summary>
        private static async Task ReceiveStreamingDataAsync(CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[8192];
            int messageCount = 0;

            try
            {
                while (_webSocket != null &&
                       _webSocket.State == WebSocketState.Open &&
                       !cancellationToken.IsCancellationRequested)
                {
                    WebSocketReceiveResult result;
                    // Fragments of one message are appended until EndOfMessage, so messages larger
                    // than the 8192-byte buffer arrive whole.
                    var messageBytes = new MemoryStream();
                    do
                    {
                        result = await _webSocket.ReceiveAsync(
                            new ArraySegment<byte>(buffer),
                            cancellationToken);
                        messageBytes.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Server closed the socket. The finally below mirrors this into IsWebSocketConnected.
                        Logging.Info($"SoloManager: WS stream closed by server - status={result.CloseStatus}, description='{result.CloseStatusDescription}'");
                        break;
                    }

                    messageCount++;

                    // GetBuffer with Length decodes only the written bytes without copying the
                    // stream's array.
                    string message = System.Text.Encoding.UTF8.GetString(messageBytes.GetBuffer(), 0, (int)messageBytes.Length);
                    SoloCommsLog.LogWebSocketMsg("<<<", message);

                    try
                    {
                        JObject data = JsonConvert.DeserializeObject<JObject>(message);
                        JArray list = data["list"]?.ToObject<JArray>();

                        if (list != null)
                        {
                            var streamingData = new Dictionary<string, double[]>();

                            foreach (var item in list)
                            {
                                string commandId = item["command_id"]?.ToString();
                                string dataType = item["data_type"]?.ToString();
                                JArray values = item["data"]?.ToObject<JArray>();

                                // Example: {"command_id":"0xD6","data":[10,20,30]} gives samples
                                // [10,20,30] and latestValue 30, stored as _latestStream["RawFFB"]
                                // = 30, RawFFB = 30 and streamingData["RawFFB"] = [10,20,30]. An
                                // empty or missing data array skips the entry.
                                if (values != null && values.Count > 0)
                                {
                                    // every sample of this parameter in the message, latest last
                                    double[] samples = new double[values.Count];
                                    for (int si = 0; si < samples.Length; si++)
                                        samples[si] = Convert.ToDouble(values[si]);
                                    double latestValue = samples[samples.Length - 1];
                                    
                                    // Stripped and upper-cased here, and SignalForRegister
                                    // normalizes again, so "d6" and "0xd6" both find the RawFFB
                                    // entry.
                                    string cmdNorm = commandId.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                                        ? commandId.Substring(2).ToUpperInvariant() : commandId.ToUpperInvariant();
                                    var signal = SignalForRegister(cmdNorm);
                                    if (signal == null)
                                    {
                                        // Ids missing from StreamSignals, including extra
                                        // parameters a caller passed to ConnectWebSocketAsync,
                                        // stop here and never reach consumers.
                                        continue;
                                    }

                                    // The error register skips _latestStream and streamingData and
                                    // goes through the debounce in UpdateErrorRegister; the cast
                                    // drops any fraction of the latest sample.
                                    if (signal.Key == "ErrorRegister")
                                    {
                                        // Update the Global UI Property (as uint)
                                        UpdateErrorRegister((uint)latestValue);
                                    }
                                    else
                                    {
                                        _latestStream[signal.Key] = latestValue;
                                        // Full batch: consumers fill their columns from every sample
                                        streamingData[signal.Key] = samples;

                                        // Keys without a case here, such as RawFFBGame, FFBSum or
                                        // WheelPositionRead, are available only through
                                        // _latestStream and the event dictionary.
                                        switch (signal.Key)
                                        {
                                            case "RawFFB": RawFFB = latestValue; break;
                                            case "FinalFFB": FinalFFB = latestValue; break;
                                            case "BusCurrent": BusCurrent = latestValue; break;
                                            case "Speed": SpeedFeedback = (int)latestValue; break;
                                            case "Position": Position = (int)latestValue; break;
                                            case "Angle": Angle = latestValue; break;
                                            case "MotorTemperature": MotorTemperature = latestValue; break;
                                            case "HeatSinkTemperature": HeatSinkTemperature = latestValue; break;
                                        }
                                    }
                                }
                            }

                            // A frame whose only known entry was the error register fires no event
                            // and leaves the timestamp unchanged; the timestamp is written first
                            // so handlers already see the new time.
                            if (streamingData.Count > 0)
                            {
                                Interlocked.Exchange(ref _lastStreamFrameTicks, DateTime.UtcNow.Ticks);
                                OnStreamingDataReceived?.Invoke(streamingData);
                            }
                        }
                        else
                        {
                            // Messages without a list are inspected only for error frames; other
                            // types are logged above and otherwise ignored.
                            string msgType = data["type"]?.ToString();
                            
                            if (msgType == "error")
                            {
                                string error = data["error"]?.ToString();
                                int code = data["code"]?.ToObject<int>() ?? 0;
                                OnWebSocketMessage?.Invoke($"[WS ERROR] {code}: {error}");
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Cancellation is caught silently above; any other failure, such as the socket
                // dropping mid-receive, ends the loop with one warning.
                Logging.Warn($"SoloManager: WS stream receive loop ended: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                IsWebSocketConnected = false;
            }
        }

        /// <summary>
        /// Cancels first so the receive loop stops, attempts a close handshake bounded by 2 s only
        /// in states where one can still complete, disposes the socket and resets every WebSocket
        /// flag. With no socket present it only resets the flags.
        /// </summary>
        public static async Task DisconnectWebSocketAsync()
        {
            try
            {
                _webSocketCancellation?.Cancel();

                if (_webSocket != null)
                {
                    if (_webSocket.State == WebSocketState.Open ||
                        _webSocket.State == WebSocketState.CloseReceived ||
                        _webSocket.State == WebSocketState.CloseSent)
                    {
                        try
                        {
                            using (var cts = new CancellationTokenSource(2000))
                            {
                                // A close that fails or times out is swallowed, so disposal below
                                // always runs.
                                await _webSocket.CloseAsync(
                                    WebSocketCloseStatus.NormalClosure,
                                    "Client closing",
                                    cts.Token);
                            }
                        }
                        catch
                        {
                            // Erwartbar bei bereits unterbrochenen Verbindungen
                        }
                    }

                    // for Any case dispose nicht vergessen
                    _webSocket.Dispose();
                    _webSocket = null;
                }

                _webSocketCancellation?.Dispose();
                _webSocketCancellation = null;
                _handshakeComplete = false;
                _streamConfigured = false;
                IsWebSocketConnected = false;
            }
            catch (Exception)
            {
                // If anything above throws, the references are dropped so the next connect starts
                // from empty fields.
                IsWebSocketConnected = false;
                _webSocket = null;
                _webSocketCancellation = null;
            }
        }
    }
}
