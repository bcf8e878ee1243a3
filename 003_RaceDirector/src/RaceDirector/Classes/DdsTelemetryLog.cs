/*
 * Records a telemetry session as CSV and text files in one session folder. Producer threads call
 * LogInput, LogOutput, Event, DriveSnapshot and the device-packet handler, and each of these only
 * builds a Row and puts it on one shared concurrent queue. A single background writer thread
 * started by Start drains that queue. It routes each row by its Kind to the per-sim input files,
 * the output file, the device file, the drive-state file or events.txt, stamping it with
 * milliseconds since _startTicks. Nothing is recorded until Start has run, since every producer
 * returns early while _enabled is false. Event subscriptions and a 1 Hz server health timer turn
 * drive, server and wheel-button changes into event and snapshot rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using RaceDirector.Views.popups;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Telemetry logger: one chunked CSV per sim input stream ("in_<sim>"), the 1 kHz output ("out"),
    /// the drive's stream packets ("device") and base-state snapshots ("drive"), plus events.txt for
    /// marks and notable events. All files share the T_ms clock (milliseconds since Start).
    /// </summary>
    internal static class DdsTelemetryLog
    {
        /// <summary>Change notification for the UI.</summary>
        public static event Action EnabledChanged;

        public static bool Enabled => _enabled;
        /// <summary>
        /// Number of marks placed since the current Start; Start resets it to 0.
        /// </summary>
        public static int MarkCount => _markCount;

        /// <summary>Full path of the current or last session folder.</summary>
        public static string SessionDirectory { get { lock (_sync) return _sessionDir; } }

        /// <summary>
        /// Start and Stop each return at once when the state would not change, so calling this
        /// repeatedly with the same value is harmless.
        /// </summary>
        public static void SetEnabled(bool on)
        {
            if (on) Start(); else Stop();
        }

        /// <summary>
        /// Choosing the folder, resetting counters and hooking events all run under _sync, so two
        /// concurrent Start calls cannot create two writer threads. The opening event and snapshot
        /// are queued after the lock, once _enabled is true.
        /// </summary>
        public static void Start()
        {
            lock (_sync)
            {
                if (_enabled) return;
                try
                {
                    var dir = LogSessionManager.DdsDirectory;
                    // Restart into the same folder → separate subfolder,
                    // so a fresh events.txt never overwrites the preceding part of the session.
                    string restartDir = Path.Combine(dir, "restart_" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture));
                    // A folder that already holds events.txt was used by an earlier Start, so this
                    // session goes into restart_HHmmss below it; if that name is taken too,
                    // suffixes _1, _2 and so on are tried. Example: restart_142530 exists, so the
                    // loop settles on restart_142530_1. The loop checks _sessionDir != dir, so it
                    // never runs when the base folder itself is used.
                    _sessionDir = File.Exists(Path.Combine(dir, "events.txt")) ? restartDir : dir;
                    for (int n = 1; _sessionDir != dir && Directory.Exists(_sessionDir); n++)
                    {
                        _sessionDir = $"{restartDir}_{n}";
                    }
                    Directory.CreateDirectory(_sessionDir);
                }
                catch (Exception ex)
                {
                    // Without a folder there is nothing to write into, so Start returns with
                    // _enabled still false and no thread or subscription created.
                    Logging.Error("DdsTelemetryLog: cannot create session folder: " + ex.Message);
                    return;
                }

                // Assigned before the thread runs: the writer loop only drains while _thread is
                // itself or null, so a previous writer still finishing sees a different thread
                // here and exits.
                _thread = new Thread(WriterLoop) { IsBackground = true, Name = "DdsTelemetryLog", Priority = ThreadPriority.BelowNormal };
                // Empty the drained queue, zero the drop counter.
                while (_queue.TryDequeue(out _)) { }
                // _queued must match the now-empty queue, or the MaxQueuedRows cap would count
                // rows that no longer exist.
                Interlocked.Exchange(ref _queued, 0);
                Interlocked.Exchange(ref _dropped, 0);
                // Zero point of T_ms in every file; rows carry raw Stopwatch ticks and the writer
                // subtracts this value.
                _startTicks = Stopwatch.GetTimestamp();
                // The packet interval estimate restarts at 200 ms, and the first device packet
                // after Start only records its timestamp.
                _lastPacketTicks = 0; _avgPacketMs = 200;
                _packetSeq = 0;
                _enabled = true;   // set before hooking OnStreamingDataReceived, whose handler checks it
                _markCount = 0;
                // _markCountBox is the atomic counter that Mark increments; _markCount is the copy
                // that rows read.
                _markCountBox = 0;

                // Removing first makes the add idempotent, so the handler is never attached twice.
                SoloManager.OnStreamingDataReceived -= OnDevicePacket;
                SoloManager.OnStreamingDataReceived += OnDevicePacket;

                SubscribeBaseEvents();

                // The folder is handed to the thread as its state, so the writer keeps using this
                // session's folder even if a later Start replaces _sessionDir.
                _thread.Start(_sessionDir);
            }
            Logging.Info("DdsTelemetryLog: started → " + _sessionDir);
            Event("logging started");
            DriveSnapshot("logging started");
            // Raised outside the lock, on the calling thread.
            EnabledChanged?.Invoke();
        }

        /// <summary>
        /// The closing event and snapshot are queued while _enabled is still true, because both
        /// return early otherwise. Only then are producers cut off, the events unhooked and the
        /// health timer disposed.
        /// </summary>
        public static void Stop()
        {
            Thread thread;
            lock (_sync)
            {
                if (!_enabled) return;
                Event("logging stopped");
                DriveSnapshot("logging stopped");
                _enabled = false;
                SoloManager.OnStreamingDataReceived -= OnDevicePacket;
                UnsubscribeBaseEvents();
                // Clearing _thread lets the writer keep draining: its loop accepts a null _thread
                // and exits only once _enabled is false and the queue is empty.
                thread = _thread;
                _thread = null;
            }
            // Waits outside the lock for at most 3 s. If draining takes longer, Stop returns and
            // the writer finishes in the background; any exception from Join is swallowed.
            try { thread?.Join(3000); } catch { }
            // The dropped count is cumulative since the last Start.
            Logging.Info($"DdsTelemetryLog: stopped ({Interlocked.Read(ref _dropped)} rows dropped)");
            EnabledChanged?.Invoke();
        }

        /// <summary>One processor writer tick. names = sim channel names, values = same order.</summary>
        public static void LogInput(string sim, string[] names, float[] values)
        {
            // Checked before any allocation, so a disabled logger costs one volatile read per
            // tick.
            if (!_enabled) return;
            int n = names.Length;
            // Row layout: the sim's own values first, then the 42 StateColumns values in exactly
            // that order.
            var arr = new float[n + StateColumns.Length];
            // Values beyond names.Length are ignored and missing ones stay 0. Example: 10 names
            // with 8 values leaves columns 9 and 10 at 0, and 12 values drops the last two.
            Array.Copy(values, arr, Math.Min(n, values.Length));
            int i = n;
            // Service state
            arr[i++] = FFBManager.EngineVibFreqHz;  arr[i++] = FFBManager.EngineVibAmplitudeNm;
            arr[i++] = FFBManager.AbsActive ? 1 : 0; arr[i++] = FFBManager.AbsIntensity; arr[i++] = FFBManager.AbsFrequencyHz;
            arr[i++] = FFBManager.RevLimiterActive ? 1 : 0;
            arr[i++] = FFBManager.TcActive ? 1 : 0; arr[i++] = FFBManager.TcIntensity;
            arr[i++] = FFBManager.PitLimiterActive ? 1 : 0; arr[i++] = FFBManager.PitLimiterFreqHz;
            arr[i++] = FFBManager.LockupIntensity; arr[i++] = FFBManager.LockupFreqHz;
            arr[i++] = FFBManager.WheelSpinIntensity; arr[i++] = FFBManager.WheelSpinFreqHz;
            arr[i++] = FFBManager.UndersteerIntensity; arr[i++] = FFBManager.OversteerIntensity;
            arr[i++] = FFBManager.CorneringLatG;
            arr[i++] = FFBManager.SteeringAngleRad;
            arr[i++] = FFBManager.SurfaceRumbleIntensity;
            arr[i++] = FFBManager.FloorScrapeIntensity;
            arr[i++] = SimConnectorManager.SimDataStruct.ingameFFB;
            arr[i++] = FFBManager.LastWrittenValue;
            // Economy
            arr[i++] = FFBManager.RoadTextureGain;  arr[i++] = FFBManager.RumbleStripGain;
            arr[i++] = FFBManager.EngineVibrationGain; arr[i++] = FFBManager.AbsGain;    arr[i++] = FFBManager.GearChangeGain;
            arr[i++] = FFBManager.RevLimiterGain;      arr[i++] = FFBManager.TractionControlGain; arr[i++] = FFBManager.PitLimiterGain;
            arr[i++] = FFBManager.LockupGain;          arr[i++] = FFBManager.WheelSpinGain;
            arr[i++] = FFBManager.UndersteerGain;      arr[i++] = FFBManager.OversteerGain;
            arr[i++] = FFBManager.CorneringForceGain;  arr[i++] = FFBManager.SurfaceRumbleGain;
            arr[i++] = FFBManager.BottomingGain;
            arr[i++] = FFBManager.TelemetryMasterGain; arr[i++] = FFBManager.OutputRange; arr[i++] = FFBManager.TelemetryFfbMuted ? 1 : 0;
            arr[i++] = FFBManager.WriterPaused ? 1 : 0;
            // Mark number current at this tick, so input rows can be matched to the marks in
            // events.txt.
            arr[i++] = _markCount;

            // Names is kept by reference; the writer starts a new input file when the array
            // instance differs from the one last seen for this sim.
            Enqueue(new Row { Kind = 0, Ticks = Stopwatch.GetTimestamp(), Sim = sim, Names = names, Values = arr });
        }

        /// <summary>
        /// Device's MMF source status as shown on the Live Data page. The same state within
        /// 5 seconds is not logged again.
        /// </summary>
        public static void MmapStatusSample(string state, double packetsPerSecond, double latencyUs)
        {
            if (!_enabled) return;
            long now = Stopwatch.GetTimestamp();
            // A repeated state is logged at most once per 5 s, while a different state is logged
            // at once. Example: 'ok' at 0 s and 3 s writes one line, 'ok' again at 6 s writes a
            // second, and 'stale' at 3.5 s would have been written immediately.
            if (state == _lastMmapState && now - _lastMmapStatusTicks < 5 * Stopwatch.Frequency) return;
            _lastMmapState = state; _lastMmapStatusTicks = now;
            // A null state is written as '?', and the rates are rounded to whole numbers.
            Event(string.Format(CultureInfo.InvariantCulture, "MMAP STATUS (Live Data page): state={0} pkt/s={1:0} latency={2:0} us", state ?? "?", packetsPerSecond, latencyUs));
        }

        public static void LogOutput(float[] values)
        {
            if (!_enabled) return;
            // Fixed-width row of the 26 OutputColumns, indexed by the OutIdx constants. A shorter
            // input leaves the tail at 0 and a longer one is truncated.
            var arr = new float[OutputColumns.Length];
            Array.Copy(values, arr, Math.Min(arr.Length, values.Length));
            // The MarkCount slot is always overwritten here, whatever the caller put at that
            // index.
            arr[OutIdxMark] = _markCount;
            Enqueue(new Row { Kind = 1, Ticks = Stopwatch.GetTimestamp(), Values = arr });
        }

        /// <summary>
        /// State for the 5-second repeat filter in MmapStatusSample.
        /// </summary>
        private static long _lastMmapStatusTicks;
        private static string _lastMmapState;

        /// <summary>One drive stream data packet: multi-rate signals, written as a block of CSV rows with sample index/count.</summary>
        private static void OnDevicePacket(Dictionary<string, double[]> data)
        {
            if (!_enabled || data == null) return;
            long now = Stopwatch.GetTimestamp();
            // The interval average is only updated from the second packet on, because the first
            // has no predecessor.
            if (_lastPacketTicks != 0)
            {
                double d = (now - _lastPacketTicks) * 1000.0 / Stopwatch.Frequency;
                // Exponential moving average with weight 0.2: starting from 200 ms, a 100 ms
                // interval gives 200*0.8 + 100*0.2 = 180 ms. Intervals of 20 ms or less, or 2 s or
                // more, leave the average unchanged.
                if (d > 20 && d < 2000) _avgPacketMs = _avgPacketMs * 0.8 + d * 0.2; // ignore bursts/gaps
            }
            _lastPacketTicks = now;
            // The packet dictionary is queued by reference. The error register, interval estimate,
            // mark count and a per-packet sequence number are captured now, so the writer uses the
            // values at arrival time.
            Enqueue(new Row { Kind = 3, Ticks = now, Packet = data, ErrorRegister = SoloManager.LastErrorRegister, IntervalMs = _avgPacketMs, Mark = _markCount, Values = new float[] { ++_packetSeq } });
        }

        /// <summary>Logs a certain mark ("button push") in events.txt and shows a brief on-screen message.</summary>
        public static void Mark(string source)
        {
            if (!_enabled) return;
            // Interlocked keeps two marks placed at the same moment from getting the same number.
            // The result is then published to the volatile _markCount, which LogInput, LogOutput
            // and the packet handler copy into their rows.
            int n = Interlocked.Increment(ref _markCountBox);
            _markCount = n;
            Event($">>>>>>>>>> MARK #{n} ({source}) <<<<<<<<<<");
            DriveSnapshot($"MARK #{n}");
            _flushNow = true; // make the files visibly current shortly
            // Each notification is isolated, so a failing listener or overlay cannot undo the
            // mark; the event and snapshot are already queued before these calls.
            try { LogSessionManager.OnMarkPlaced(); } catch { }
            try { OverlayNotification.Show($"Log mark #{n} placed", false); } catch { }
        }

        // ------------------------------------------------------------------
        // Drive / device base state → drive_NNN.csv (change-triggered) + events
        // ------------------------------------------------------------------

        public static void DriveSnapshot(string reason)
        {
            if (!_enabled) return;
            try
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var sb = new StringBuilder(256);
                // Builds the row text without T_ms, which the writer prepends. Field order must
                // follow DriveHeader: 11 state fields, then 7 server fields, then one field per
                // DdsDriveState.All entry.
                sb.Append(Csv(reason)).Append(',').Append(_markCount.ToString(inv)).Append(',')
                  .Append(SoloManager.IsConnected ? '1' : '0').Append(',')
                  .Append(SoloManager.IsWebSocketConnected ? '1' : '0').Append(',')
                  .Append(Csv(SoloManager.FirmwareVersion)).Append(',')
                  .Append(Csv(SoloManager.HardwareVersion)).Append(',')
                  .Append(Csv(DdsProfileSync.ActiveProfileName)).Append(',')
                  .Append(DdsProfileSync.IsSynced ? '1' : '0').Append(',')
                  .Append("0x").Append(SoloManager.LastErrorRegister.ToString("X8", inv)).Append(',')
                  .Append(FFBManager.TelemetryMasterGain.ToString("0.####", inv)).Append(',')
                  .Append(DdsTorqueSync.Current.ToString("0.####", inv));
                // Watchdog fields: our SOLO server and the last health check.
                var hs = _lastHealth;
                // Uptime is empty while ServerStartedUtc has no value, and a null last exit code
                // appends nothing. Those fields stay empty but the comma count is unchanged.
                sb.Append(',').Append(SoloManager.IsServerProcessRunning ? '1' : '0').Append(',')
                  .Append(SoloManager.ServerPid.ToString(inv)).Append(',')
                  .Append(SoloManager.ServerStartedUtc.HasValue
                      ? (DateTime.UtcNow - SoloManager.ServerStartedUtc.Value).TotalSeconds.ToString("0.0", inv) : "").Append(',')
                  .Append(hs.ProcCount.ToString(inv)).Append(',')
                  .Append(hs.PortListening ? '1' : '0').Append(',')
                  .Append(SoloManager.ServerUnexpectedExits.ToString(inv)).Append(',')
                  .Append(SoloManager.ServerLastExitCode?.ToString(inv));
                foreach (var p in DdsDriveState.All)
                {
                    sb.Append(',');
                    // A parameter that cannot be read yields an empty field, keeping later columns
                    // aligned with the header.
                    if (DdsDriveState.TryGetReal(p, out double v)) sb.Append(v.ToString("0.######", inv));
                }
                Enqueue(new Row { Kind = 4, Ticks = Stopwatch.GetTimestamp(), Text = sb.ToString() });
            }
            catch (Exception ex) { Event("drive snapshot failed: " + ex.Message); }
        }

        private static string Csv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // A value containing a comma, quote or line break is wrapped in quotes with inner
            // quotes doubled, and line breaks become spaces so each row stays on one line.
            // Example: a,"b becomes "a,""b". Other values are returned as they are, and null or
            // empty gives an empty field.
            return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"").Replace('\n', ' ').Replace('\r', ' ') + "\"";
        }

        /// <summary>Hooks button, drive-state and server events and starts the 1 Hz health check.</summary>
        private static void SubscribeBaseEvents()
        {
            // _subscribed keeps the handlers from being attached twice when this is called again
            // without an unsubscribe.
            if (_subscribed) return;
            _subscribed = true;
            Hardware.Miscellaneous.DDS.OnMarkDataTriggered += OnMarkButton;
            Hardware.Miscellaneous.DDS.OnResetErrorsTriggered += OnResetErrorsButton;
            Hardware.Miscellaneous.DDS.OnTfbMuteToggled += OnMuteToggled;
            DdsDriveState.Changed += OnDriveParamChanged;
            DdsDriveState.Populated += OnDrivePopulated;
            DdsTorqueSync.Changed += OnTorqueSyncChanged;
            DdsProfileSync.Changed += OnProfileSyncChanged;
            SoloManager.OnErrorRegisterChanged += OnErrorRegisterChanged;
            SoloManager.StaticPropertyChanged += OnSoloPropertyChanged;
            SoloManager.ServerStatusChanged += OnServerStatusChanged;
            // Watchdog: initial health state + periodic check (process + API port).
            _lastHealth = ReadServerHealth();
            // The first tick comes after 1 s, then one every second on a thread-pool thread.
            // CheckServerHealth guards against overlapping ticks.
            _healthTimer = new Timer(_ => CheckServerHealth(), null, 1000, 1000);
        }

        private static void UnsubscribeBaseEvents()
        {
            if (!_subscribed) return;
            _subscribed = false;
            Hardware.Miscellaneous.DDS.OnMarkDataTriggered -= OnMarkButton;
            Hardware.Miscellaneous.DDS.OnResetErrorsTriggered -= OnResetErrorsButton;
            Hardware.Miscellaneous.DDS.OnTfbMuteToggled -= OnMuteToggled;
            DdsDriveState.Changed -= OnDriveParamChanged;
            DdsDriveState.Populated -= OnDrivePopulated;
            DdsTorqueSync.Changed -= OnTorqueSyncChanged;
            DdsProfileSync.Changed -= OnProfileSyncChanged;
            SoloManager.OnErrorRegisterChanged -= OnErrorRegisterChanged;
            SoloManager.StaticPropertyChanged -= OnSoloPropertyChanged;
            SoloManager.ServerStatusChanged -= OnServerStatusChanged;
            // Disposing stops further ticks. On the Stop path _enabled is already false here, so a
            // tick that starts late returns at once.
            try { _healthTimer?.Dispose(); } catch { }
            _healthTimer = null;
        }

        /// <summary>
        /// Informational watchdog state: OUR server process, how many server processes run,
        /// and whether something is listening on the API port.
        /// </summary>
        private struct ServerHealth { public bool Running; public int Pid; public int ProcCount; public bool PortListening; }

        private static ServerHealth ReadServerHealth()
        {
            // Running and Pid come from SoloManager. The two system queries are guarded
            // separately, so a failure in one still returns the result of the other.
            var h = new ServerHealth { Running = SoloManager.IsServerProcessRunning, Pid = SoloManager.ServerPid };
            try
            {
                // ProcCount is -1 when enumeration throws, which keeps a failed query distinct
                // from 0 running processes.
                var procs = Process.GetProcessesByName(SoloManager.ServerProcessName);
                h.ProcCount = procs.Length;
                // Process objects hold handles, so each one is disposed once counted.
                foreach (var p in procs) p.Dispose();
            }
            catch { h.ProcCount = -1; }
            try
            {
                int port = SoloManager.ApiPort;
                // Scans the active TCP listeners for the API port; PortListening stays false if
                // the query throws.
                foreach (var l in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                    if (l.Port == port) { h.PortListening = true; break; }
            }
            catch { }
            return h;
        }

        /// <summary>1-Hz watchdog tick: snapshot when process state, instance count or port state changes (logging only, no intervention).</summary>
        private static void CheckServerHealth()
        {
            // _healthBusy is swapped to 1 on entry and back to 0 in finally. A tick that fires
            // while the previous one is still querying processes or ports therefore returns at
            // once instead of running concurrently.
            if (!_enabled || Interlocked.Exchange(ref _healthBusy, 1) == 1) return;
            try
            {
                var prev = _lastHealth;
                var cur = ReadServerHealth();
                // The new state is stored before comparing, so each change is reported only once.
                _lastHealth = cur;
                // Only a change in one of the four fields produces an event and a snapshot; a
                // steady state writes nothing.
                if (cur.Running == prev.Running && cur.Pid == prev.Pid && cur.ProcCount == prev.ProcCount && cur.PortListening == prev.PortListening) return;
                string msg = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "server health: process {0} (PID {1}), {2} server process(es) running, API port {3} {4}",
                    cur.Running ? "running" : "NOT running", cur.Pid, cur.ProcCount, SoloManager.ApiPort,
                    cur.PortListening ? "listening" : "NOT listening");
                Event(msg);
                DriveSnapshot(msg);
            }
            catch (Exception ex) { Event("server health check failed: " + ex.Message); }
            finally { Interlocked.Exchange(ref _healthBusy, 0); }
        }

        /// <summary>Server status message → fresh health state and a snapshot.</summary>
        private static void OnServerStatusChanged(string message)
        {
            // Refreshing the baseline here means the next 1 Hz tick compares against the state
            // after this message and does not report the same change a second time.
            _lastHealth = ReadServerHealth();
            DriveSnapshot("server: " + message);
        }

        private static void OnMarkButton() => Mark("wheel button");
        private static void OnResetErrorsButton() { Event("Reset Errors (wheel button)"); DriveSnapshot("reset errors button"); }
        private static void OnMuteToggled(bool muted) { Event("telemetry FFB " + (muted ? "MUTED" : "unmuted") + " (wheel button)"); DriveSnapshot(muted ? "mute on" : "mute off"); }
        private static void OnDriveParamChanged(DdsDriveState.Param p, double real, string source)
            => DriveSnapshot(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} = {1:0.######} ({2})", p.Name, real, source));
        private static void OnDrivePopulated() => DriveSnapshot("drive parameters read (connect)");
        private static void OnTorqueSyncChanged(double v, string source)
            => DriveSnapshot(string.Format(System.Globalization.CultureInfo.InvariantCulture, "TorqueSync = {0:0.####} ({1})", v, source));
        private static void OnProfileSyncChanged() => DriveSnapshot("profile/sync state");
        private static void OnErrorRegisterChanged(uint reg)
        { Event($"error register -> 0x{reg:X8}"); DriveSnapshot($"error register 0x{reg:X8}"); }

        private static void OnSoloPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these four properties are logged; every other property change is ignored.
            switch (e.PropertyName)
            {
                case "IsConnected":
                case "IsWebSocketConnected":
                case "FirmwareVersion":
                case "HardwareVersion":
                    Event("SoloManager." + e.PropertyName + " changed");
                    DriveSnapshot(e.PropertyName);
                    break;
            }
        }

        /// <summary>Notable event → events.txt.</summary>
        public static void Event(string text)
        {
            if (!_enabled) return;
            // The text is queued as it is; the writer adds T_ms and a space in front of it.
            Enqueue(new Row { Kind = 2, Ticks = Stopwatch.GetTimestamp(), Text = text });
        }

        /// <summary>Non-blocking enqueue with a safety cap against runaway memory (writer gone/disk stalled).</summary>
        private static void Enqueue(Row row)
        {
            // Reserves a slot by incrementing first; over the cap the reservation is undone and
            // the row is counted as dropped. Example: with 300000 rows pending, the increment
            // gives 300001, so the row is discarded and _dropped rises by one. The writer
            // decrements _queued for each row it dequeues, so the cap tracks rows waiting, not
            // rows written.
            if (Interlocked.Increment(ref _queued) > MaxQueuedRows)
            {
                Interlocked.Decrement(ref _queued);
                Interlocked.Increment(ref _dropped);
                return;
            }
            _queue.Enqueue(row);
        }

        private static string SafeName(string s)
        {
            if (string.IsNullOrEmpty(s)) return "sim";
            var sb = new StringBuilder(s.Length);
            // Any character that is not a letter or digit becomes '_', so 'AC Evo' yields
            // in_AC_Evo; null or empty gives 'sim'.
            foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Rolls one logical CSV stream across the numbered files prefix_001.csv, prefix_002.csv
        /// and so on, repeating the header at the top of each. It is created and used only inside
        /// WriterLoop.
        /// </summary>
        private sealed class ChunkedCsv
        {
            private readonly string _dir, _prefix, _header;
            private StreamWriter _w;
            private int _chunk, _rows;

            public ChunkedCsv(string dir, string prefix, string header)
            {
                _dir = dir; _prefix = prefix; _header = header;
            }

            public StreamWriter Writer
            {
                get
                {
                    // Each access counts as one row, so callers must read Writer exactly once per
                    // line written. The file opens lazily on the first row and rolls over after
                    // RowsPerChunk rows. Example: row 500001 closes prefix_001.csv and becomes the
                    // first data row of prefix_002.csv.
                    if (_w == null || _rows >= RowsPerChunk)
                    {
                        _w?.Dispose();
                        _chunk++;
                        _rows = 0;
                        // Overwrites any existing file of that name; the encoding is UTF-8 without
                        // a byte order mark, with a 64 KB buffer.
                        _w = new StreamWriter(Path.Combine(_dir, $"{_prefix}_{_chunk:000}.csv"), false, new UTF8Encoding(false), 65536);
                        _w.WriteLine(_header);
                    }
                    _rows++;
                    return _w;
                }
            }

            /// <summary>
            /// Errors are swallowed, so a failed flush or close of one file does not end the writer
            /// loop.
            /// </summary>
            public void Flush() { try { _w?.Flush(); } catch { } }
            public void Dispose() { try { _w?.Dispose(); } catch { } _w = null; }
        }

        /// <summary>Rows per CSV file before the next chunk file is started.</summary>
        private const int RowsPerChunk = 500000;

        /// <summary>
        /// Upper bound on rows waiting in the queue; beyond it Enqueue drops rows and counts them.
        /// </summary>
        private const int MaxQueuedRows = 300000;

        private static void WriteDevicePacket(ChunkedCsv csv, Row r, double packetMs, System.Globalization.CultureInfo inv, StringBuilder sb)
        {
            // The longest signal array in the packet sets how many CSV rows the packet becomes. A
            // packet without any logged signal writes nothing.
            int n = 0;
            foreach (var k in DeviceSignals)
                if (r.Packet.TryGetValue(k, out var a) && a != null && a.Length > n) n = a.Length;
            if (n == 0) return;
            // Example: 4 samples, a 200 ms interval and arrival at T_ms 1000 give a spacing of 50
            // and rows at 850, 900, 950 and 1000, so the last sample lands on the arrival time.
            double spacing = r.IntervalMs / n; // estimated sample spacing, ending at packet arrival
            string err = "0x" + r.ErrorRegister.ToString("X8", inv);
            for (int j = 0; j < n; j++)
            {
                sb.Clear();
                sb.Append((packetMs - (n - 1 - j) * spacing).ToString("0.000", inv)).Append(',')
                  .Append(packetMs.ToString("0.000", inv)).Append(',')
                  .Append(((long)r.Values[0]).ToString(inv)).Append(',')
                  .Append(j.ToString(inv)).Append(',')
                  .Append(n.ToString(inv)).Append(',')
                  .Append(r.IntervalMs.ToString("0.0", inv));
                foreach (var k in DeviceSignals)
                {
                    sb.Append(',');
                    if (r.Packet.TryGetValue(k, out var a) && a != null && a.Length > 0)
                    {
                        // Shorter arrays are stretched over the row count by nearest index.
                        // Example: a 2-element array across 4 rows maps j = 0,1,2,3 to 0,0,1,1.
                        // With a single row the last element is used, and a signal missing from
                        // the packet leaves its field empty.
                        int idx = n == 1 ? a.Length - 1 : (int)Math.Round((double)j * (a.Length - 1) / (n - 1));
                        AppendNum(sb, a[idx]);
                    }
                }
                sb.Append(',').Append(err).Append(',').Append(r.Mark.ToString(inv));
                // Exactly one Writer access per row, as ChunkedCsv's row count requires.
                csv.Writer.WriteLine(sb.ToString());
            }
        }

        private static string[] BuildDecimalFormats()
        {
            var f = new string[10]; // 0 to 9 decimals
            // Index i gives '0' followed by i optional digits, for example index 3 is '0.###';
            // optional '#' digits drop trailing zeros.
            for (int i = 0; i < f.Length; i++) f[i] = i == 0 ? "0" : "0." + new string('#', i);
            return f;
        }

        /// <summary>
        /// Magnitude-matched number formatting: small values keep about three significant digits,
        /// values of 1 and above get up to 3 decimals.
        /// </summary>
        internal static void AppendNum(StringBuilder sb, double v)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Zero returns early because Log10(0) is negative infinity and would break the
            // decimals calculation.
            if (v == 0) { sb.Append('0'); return; }
            // NaN and infinities would also break Log10, so they are written with default
            // invariant formatting.
            if (double.IsNaN(v) || double.IsInfinity(v)) { sb.Append(v.ToString(inv)); return; }
            double mag = Math.Abs(v);
            // Values below 1 get 2 - floor(log10|v|) decimals, which keeps about three significant
            // digits. Example: 0.0123 has log10 ≈ -1.91 and floor -2, so it gets 4 decimals and
            // prints 0.0123; 0.5 gets 3 decimals; 12.3456 prints 12.346.
            int decimals = mag >= 1 ? 3 : 2 - (int)Math.Floor(Math.Log10(mag));
            // Capped at 9, so a tiny value such as 1e-12 prints as 0, and a negative one that
            // rounds to '-0' is written as 0.
            if (decimals > 9) decimals = 9;
            var s = v.ToString(DecimalFormats[decimals], inv);
            sb.Append(s == "-0" ? "0" : s);
        }

        // Format string per number of decimals (index 0..9).
        private static readonly string[] DecimalFormats = BuildDecimalFormats();

        /// <summary>
        /// Runs on the thread created by Start, with the session folder as its state. It owns every
        /// file handle, so no file is touched from any other thread.
        /// </summary>
        private static void WriterLoop(object state)
        {
            var dir = (string)state;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Converts Stopwatch tick differences into milliseconds for T_ms.
            double msPerTick = 1000.0 / Stopwatch.Frequency;

            var inputs = new Dictionary<string, ChunkedCsv>();      // sim → chunked CSV
            var inputNames = new Dictionary<string, string[]>();    // sim → expected name list
            ChunkedCsv outputs = null, devices = null, drive = null;
            StreamWriter events = null;
            var sb = new StringBuilder(1024);
            long lastFlush = Stopwatch.GetTimestamp();
            // Drops already reported in events.txt, so each warning states only the new ones.
            long reportedDrops = 0;

            try
            {
                // events.txt is opened first and overwritten if present; the folder choice in
                // Start keeps that from hitting an earlier part of the session.
                events = new StreamWriter(Path.Combine(dir, "events.txt"), false, new UTF8Encoding(false));
                var asm = Assembly.GetExecutingAssembly();
                events.WriteLine($"DDS telemetry log — RD {asm.GetName().Version} — started {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                events.WriteLine("T_ms = milliseconds since logging was enabled (same clock in every file).");
                events.WriteLine("in_<sim>_NNN.csv: per processor tick — raw sim values, calculated values, FFBManager hand-off + gains.");
                events.WriteLine("out_NNN.csv: per 1 kHz writer tick — each effect's contribution (Nm), total, and SlotInt written to the drive (±32767 = ±OutputRangeNm).");
                events.WriteLine("device_NNN.csv: per drive WS stream sample — T_ms estimated (burst spread over PacketIntervalMs, ending at PacketT_ms = exact arrival).");
                events.WriteLine("drive_NNN.csv: one row per base-state change (connect, parameter read/write, TorqueSync, profile/sync, error register, marks, SOLO server status) — full snapshot each row.");
                events.WriteLine("  Server lines: 'SOLO SERVER: ...' = lifecycle (start / exit with code+uptime / stop requested by / orphan kill); 'server health: ...' = 1 Hz check (process, instance count, API port).");
                events.WriteLine("  RawFFBTelemetry_0xD6 = drive's read-back of the telemetry (MMF) channel; RawFFBGame_0xD5 = game (HID) FFB; FFBSum_0xD7 = HID + telemetry; FinalFFB_0xD1 = what goes to the motor; Iq_0x8D = motor current.");
                events.WriteLine();

                while (true)
                {
                    bool did = false;
                    // Drains only while this thread is the current writer or Stop has cleared
                    // _thread. Once a newer Start installs another thread, this one stops taking
                    // rows.
                    while ((_thread == null || _thread == Thread.CurrentThread) && _queue.TryDequeue(out var r))
                    {
                        // Matches the increment in Enqueue, so the cap sees one row fewer pending.
                        Interlocked.Decrement(ref _queued);
                        did = true;
                        // T_ms comes from the enqueue timestamp, not the write time, so queue
                        // delay does not skew the times.
                        double tMs = (r.Ticks - _startTicks) * msPerTick;

                        if (r.Kind == 2) // event
                        {
                            events.WriteLine($"{tMs.ToString("0.000", inv)} {r.Text}");
                            continue;
                        }
                        if (r.Kind == 4) // drive/device base state
                        {
                            if (drive == null) drive = new ChunkedCsv(dir, "drive", DriveHeader);
                            var w = drive.Writer;
                            w.WriteLine(sb.Clear().Append(tMs.ToString("0.000", inv)).Append(',').Append(r.Text).ToString());
                            w.Flush(); // state rows must be visible immediately
                            continue;
                        }
                        if (r.Kind == 3) // drive WS stream data packet: spread over the device's estimated sample clock
                        {
                            if (devices == null) devices = new ChunkedCsv(dir, "device", DeviceHeader);
                            WriteDevicePacket(devices, r, tMs, inv, sb);
                            continue;
                        }

                        ChunkedCsv w2;
                        if (r.Kind == 0)
                        {
                            var sim = SafeName(r.Sim);
                            // Names are compared by reference: a different array instance, even
                            // with identical names, starts a new file.
                            if (!inputs.TryGetValue(sim, out w2) || inputNames[sim] != r.Names)
                            {
                                // First file for this sim, or a layout change: fresh file at chunk 001.
                                w2?.Dispose();
                                sb.Clear().Append("T_ms");
                                foreach (var n in r.Names) sb.Append(',').Append(n);
                                foreach (var n in StateColumns) sb.Append(',').Append(n);
                                // The first file for a sim is in_<sim>. After a layout change the
                                // wall-clock time is added, as in in_AC_Evo_153012, so earlier
                                // files are not overwritten, and its chunk numbering starts again
                                // at 001.
                                var prefix = inputs.ContainsKey(sim) ? $"in_{sim}_{DateTime.Now:HHmmss}" : "in_" + sim;
                                w2 = new ChunkedCsv(dir, prefix, sb.ToString());
                                inputs[sim] = w2;
                                inputNames[sim] = r.Names;
                            }
                        }
                        else
                        {
                            // The output file opens lazily, with T_ms followed by the
                            // OutputColumns names as its header.
                            if (outputs == null)
                                outputs = new ChunkedCsv(dir, "out",
                                    "T_ms," + string.Join(",", OutputColumns));
                            w2 = outputs;
                        }

                        // Input and output rows use two decimals for T_ms, while event, drive and
                        // device rows use three.
                        sb.Clear().Append(tMs.ToString("0.00", inv));
                        var v = r.Values;
                        for (int i = 0; i < v.Length; i++)
                        {
                            sb.Append(',');
                            AppendNum(sb, v[i]);
                        }
                        w2.Writer.WriteLine(sb.ToString());
                    }

                    long now = Stopwatch.GetTimestamp();
                    if (now - lastFlush > Stopwatch.Frequency || _flushNow) // ≤1 s of loss on power cut, or push after a button mark
                    {
                        // Cleared before flushing, so a mark placed during this flush triggers
                        // another one on the next pass.
                        _flushNow = false;
                        lastFlush = now;
                        // The drive file is not listed because its rows are flushed as they are
                        // written.
                        outputs?.Flush(); devices?.Flush();
                        foreach (var w in inputs.Values) w.Flush();
                        // The drop count is cumulative, so only the increase since the last report
                        // is written. Example: 120 reported and 150 now gives 'WARNING: 30 rows
                        // dropped'.
                        long dr = Interlocked.Read(ref _dropped);
                        if (dr != reportedDrops)
                        {
                            events.WriteLine($"{((now - _startTicks) * msPerTick).ToString("0.000", inv)} WARNING: {dr - reportedDrops} rows dropped (disk too slow, queue full)");
                            reportedDrops = dr;
                        }
                        events.Flush();
                    }

                    if (!did)
                    {
                        // Exits only after a pass that wrote nothing: either logging is off and
                        // the queue is empty, or a newer writer has taken over. Otherwise it
                        // sleeps 20 ms and polls again.
                        if ((!_enabled && _queue.IsEmpty) || (_thread != null && _thread != Thread.CurrentThread)) break;
                        Thread.Sleep(20);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("DdsTelemetryLog: writer failed: " + ex.Message);
                // A write failure turns logging off, so producers stop queuing rows.
                _enabled = false;
                // The UI is notified through the WPF dispatcher because this runs on a background
                // thread.
                try { System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => { EnabledChanged?.Invoke(); })); } catch { }
            }
            finally
            {
                // Files are closed on every exit path, and events.txt gets a closing line with the
                // total dropped count.
                outputs?.Dispose();
                devices?.Dispose();
                drive?.Dispose();
                foreach (var w in inputs.Values) w.Dispose();
                try
                {
                    events?.WriteLine($"closed {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}, rows dropped: {Interlocked.Read(ref _dropped)}");
                    events?.Dispose();
                }
                catch { }
            }
        }

        // ------------------------------------------------------------------

        /// <summary>FFBManager state at this moment, as columns appended after the raw sim fields. Must follow the order in LogInput.</summary>
        public static readonly string[] StateColumns = new[]
        {
            "EngVibHz", "EngVibAmpNm", "AbsActive", "AbsIntensity", "AbsHz", "RevLimActive",
            "TcActive", "TcIntensity", "PitLimActive", "PitLimHz", "LockupInt", "LockupHz",
            "SpinInt", "SpinHz", "UndersteerInt", "OversteerInt", "CorneringLatG", "SteerAngleRad",
            "SurfaceInt", "FloorScrapeInt", "IngameFfbNm", "LastWrittenNm",
            "gRoad", "gRumble", "gEngine", "gAbs", "gGear", "gRevLim", "gTc", "gPit",
            "gLockup", "gSpin", "gUnder", "gOver", "gCorner", "gSurface", "gBottom",
            "MasterGain", "OutputRangeNm", "Muted", "WriterPaused", "MarkCount",
        };

        /// <summary>Output-side signals for the writer loop, same order as Row.Values; kept in sync with the OutIdx* indices.</summary>
        public static readonly string[] OutputColumns = new[]
        {
            "NewSample", "SampleNm", "EngVibNm", "AbsNm", "GearNm", "RevLimNm",
            "TcNm", "PitNm", "LockupNm", "SpinNm", "UndersteerNm", "OversteerNm",
            "CorneringNm", "SurfaceNm", "FloorScrapeNm", "BottomingNm", "ConstTestNm",
            "TotalNm", "Muted", "SlotInt", "IngameFfbNm", "GameWheelPos", "Throttle", "Brake", "SlotWritten", "MarkCount",
        };

        // Device packet → CSV: signal keys in one row block; the raw order of the drive Web Socket stream.
        private static readonly string[] DeviceSignals = SoloManager.StreamSignals
            .Where(sg => sg.LogColumn != null).Select(sg => sg.Key).ToArray();

        /// <summary>
        /// Uses the same LogColumn filter as DeviceSignals, so header columns and row values come
        /// in the same order.
        /// </summary>
        private static readonly string DeviceHeader = "T_ms,PacketT_ms,PacketSeq,SampleIdx,SamplesInPacket,PacketIntervalMs,"
            + string.Join(",", SoloManager.StreamSignals.Where(sg => sg.LogColumn != null).Select(sg => sg.LogColumn))
            + ",ErrorRegister_0xA1,MarkCount";

        private static string DriveHeader
        {
            get
            {
                // Built on each access. The fixed part must match the field order in
                // DriveSnapshot, and each drive parameter adds a column named after it, with
                // spaces and slashes as '_' and its SetId appended.
                var sb = new StringBuilder("T_ms,Reason,MarkCount,Connected,WsStream,FirmwareVersion,HardwareVersion,Profile,Synced,ErrorRegister,MasterGain_0x3D,TorqueSync_0x41,ServerRunning,ServerPid,ServerUptimeS,ServerProcCount,ApiPortListening,ServerUnexpectedExits,ServerLastExitCode");
                foreach (var p in DdsDriveState.All)
                    sb.Append(',').Append(p.Name.Replace(' ', '_').Replace("/", "_")).Append('_').Append(p.SetId);
                return sb.ToString();
            }
        }

        /// <summary>
        /// One queued item for every kind of record; only the fields its Kind uses are set. As a
        /// struct it is copied into the queue, while its arrays and dictionary stay shared
        /// references.
        /// </summary>
        private struct Row
        {
            public byte Kind;                         // 0 input writer, 1 output writer, 2 event, 3 device packet, 4 drive state
            /// <summary>
            /// Stopwatch timestamp taken at enqueue; the writer converts it using _startTicks.
            /// </summary>
            public long Ticks;
            public string Sim;
            public string[] Names;
            public float[] Values;                    // writer rows (Kind 0/1); Kind 3: [0] = packet sequence number
            public string Text;                       // event text / drive snapshot
            public Dictionary<string, double[]> Packet; // device data packet (Kind 3)
            public uint ErrorRegister;                // Kind 3
            public double IntervalMs;                 // estimated device sample clock (Kind 3)
            /// <summary>
            /// Used for Kind 3. Input and output rows carry the mark count inside Values instead.
            /// </summary>
            public int Mark;                          // mark count at the time of the packet
        }

        // Indices into OutputColumns / LogOutput values.
        public const int OutIdxNewSample = 0, OutIdxSample = 1;
        /// <summary>
        /// Each constant is the position of the same-named column in OutputColumns; changing one
        /// list without the other misaligns out_NNN.csv.
        /// </summary>
        public const int OutIdxEngVib = 2;
        public const int OutIdxAbs = 3, OutIdxGear = 4, OutIdxRevLim = 5, OutIdxTc = 6, OutIdxPit = 7;
        public const int OutIdxLockup = 8, OutIdxSpin = 9, OutIdxUndersteer = 10, OutIdxOversteer = 11, OutIdxCornering = 12, OutIdxSurface = 13, OutIdxFloorScrape = 14, OutIdxBottoming = 15, OutIdxConstTest = 16;
        public const int OutIdxTotal = 17, OutIdxMuted = 18, OutIdxSlotInt = 19, OutIdxIngameFfb = 20, OutIdxGameWheelPos = 21, OutIdxThrottle = 22, OutIdxBrake = 23, OutIdxSlotWritten = 24, OutIdxMark = 25;

        /// <summary>
        /// Guards Start and Stop state changes and _sessionDir.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// The only channel between producers and the writer. It has no bound of its own and is
        /// limited through _queued.
        /// </summary>
        private static readonly ConcurrentQueue<Row> _queue = new ConcurrentQueue<Row>();
        /// <summary>
        /// Volatile because producer threads read it on every call without taking the lock.
        /// </summary>
        private static volatile bool _enabled;
        private static Thread _thread;
        private static long _startTicks;
        private static string _sessionDir;
        /// <summary>
        /// Rows waiting in the queue, maintained with Interlocked by Enqueue and the writer.
        /// </summary>
        private static int _queued;
        /// <summary>
        /// Rows discarded since Start because the queue was at its cap.
        /// </summary>
        private static long _dropped;
        // Rolling mean of device packet intervals: the samples of each burst are spread over this.
        private static double _avgPacketMs = 200;
        private static long _lastPacketTicks;
        /// <summary>
        /// Per-packet sequence number; Start resets it to 0, so the first packet is numbered 1.
        /// </summary>
        private static long _packetSeq;
        private static volatile int _markCount;
        /// <summary>
        /// Interlocked counter behind _markCount.
        /// </summary>
        private static int _markCountBox;
        private static bool _subscribed;
        // Watchdog: last server health state + check timer.
        private static ServerHealth _lastHealth;
        private static Timer _healthTimer;
        /// <summary>
        /// 1 while a health check is running; see CheckServerHealth.
        /// </summary>
        private static int _healthBusy;
        /// <summary>Writer thread should flush at once (after a button mark).</summary>
        private static volatile bool _flushNow;
    }
}
