/*
 * Writes a timestamped text log of SOLO requests, responses, WebSocket and MMAP messages and
 * steering samples to solo_comms.txt in the DDS log directory. Nothing reaches the file until Open
 * runs, through Initialize or SetEnabled(true), which creates the single shared writer, writes a
 * header and starts a one-second flush timer. Every write takes _lock, so lines from different
 * threads and the timer's flush never interleave. Request, response, MMAP and plain messages are
 * also mirrored to DdsTelemetryLog when that is enabled, even while this file is closed.
 */
using System;
using System.IO;
using System.Threading;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Dedicated debug log for RD↔SOLO API communication.
    /// Records every request and response with timing, bodies and status codes,
    /// so that connection problems can be diagnosed.
    /// </summary>
    public static class SoloCommsLog
    {
        private static readonly object _lock = new object();
        private static StreamWriter _writer;
        private static bool _enabled = false;
        private static bool _logWebSocket = true;
        private static Timer _flushTimer;

        /// <summary>
        /// Setting this only flips the flag and never opens or closes the file, so setting it true
        /// before Open still writes nothing because _writer is null.
        /// </summary>
        public static bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public static bool LogWebSocket
        {
            get => _logWebSocket;
            set => _logWebSocket = value;
        }

        /// <summary>
        /// The log opens only when debug mode or DDS logging is on; with no active settings it
        /// stays closed.
        /// </summary>
        public static void Initialize()
        {
            var settings = SettingsManager.ActiveSettings;
            if (settings?.DebugMode == true || settings?.LogDds == true) Open();
        }

        public static void SetEnabled(bool on)
        {
            // Turning it off leaves the file open while DebugMode is on.
            if (on) Open(); else if (!(SettingsManager.ActiveSettings?.DebugMode ?? false)) Close();
        }

        private static void Open()
        {
            // If a writer already exists, Open just re-enables logging. Creating the file and
            // writing the header happen outside the lock.
            lock (_lock) { if (_writer != null) { _enabled = true; return; } }
            try
            {
                var path = Path.Combine(LogSessionManager.DdsDirectory, "solo_comms.txt");
                var w = new StreamWriter(path, append: true) { AutoFlush = false };
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var ver = asm.GetName().Version;
                var info = System.Reflection.CustomAttributeExtensions
                    .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(asm)?.InformationalVersion;
                var infoSuffix = string.IsNullOrEmpty(info) ? "" : $" ({info})";
                w.WriteLine($"=== SOLO Comms Log Started {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} — RD {ver}{infoSuffix} ===");
                w.WriteLine();
                lock (_lock)
                {
                    // Another thread may have opened a writer in the meantime. The new one is
                    // discarded so that one writer alone owns the file.
                    if (_writer != null) { w.Dispose(); _enabled = true; return; }
                    _writer = w;
                    _enabled = true;
                }
                // AutoFlush is off, so this timer flushes every 1000 ms under the lock. It uses ?.
                // so a writer already cleared by Close is skipped, and flush errors are swallowed.
                _flushTimer = new Timer(_ => { lock (_lock) { try { _writer?.Flush(); } catch { } } }, null, 1000, 1000);
            }
            catch (Exception ex)
            {
                Logging.Error($"SoloCommsLog: Failed to initialize: {ex.Message}");
            }
        }

        public static void Close()
        {
            // The flag is cleared first so logging calls stop before the footer is written and the
            // writer is disposed.
            _enabled = false;
            try { _flushTimer?.Dispose(); } catch { }
            _flushTimer = null;
            lock (_lock)
            {
                try
                {
                    _writer?.WriteLine();
                    _writer?.WriteLine($"=== SOLO Comms Log Closed {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ===");
                    _writer?.Dispose();
                    _writer = null;
                }
                catch { }
            }
        }

        public static void LogRequest(string method, string url, string body = null)
        {
            // The mirrored copy gets a compacted body, but the file below gets the body as given,
            // so it may span several lines.
            if (DdsTelemetryLog.Enabled)
                DdsTelemetryLog.Event(string.IsNullOrEmpty(body)
                    ? $"SOLO >>> {method} {url}"
                    : $"SOLO >>> {method} {url}  body={Compact(body)}");
            if (!_enabled || _writer == null) return;
            lock (_lock)
            {
                try
                {
                    _writer.Write($"[{DateTime.Now:HH:mm:ss.fff}] >>> {method} {url}");
                    if (!string.IsNullOrEmpty(body))
                        _writer.Write($"  body={body}");
                    _writer.WriteLine();
                }
                catch { }
            }
        }

        public static void LogResponse(string method, string url, int statusCode, string body)
        {
            if (DdsTelemetryLog.Enabled)
                DdsTelemetryLog.Event($"SOLO <<< {method} {url}  status={statusCode}  body={Compact(body)}");
            if (!_enabled || _writer == null) return;
            lock (_lock)
            {
                try
                {
                    _writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] <<< {method} {url}  status={statusCode}  body={body}");
                }
                catch { }
            }
        }

        /// <summary>Last sim speed reported with a steering sample.</summary>
        public static double LastSpeedKmh { get; private set; }

        /// <summary>
        /// Periodic steering-vs-torque sample for the torque-sync autotune.
        /// Written to the log throttled to 30 Hz.
        /// </summary>
        private static long _lastDelayTicks;
        /// <summary>
        /// LastSpeedKmh and the lag meter are fed on every call, even with the log closed. Only the
        /// file write is throttled.
        /// </summary>
        public static void LogSteeringDelay(string sim, double steerRad, double torqueNm, double speedKmh)
        {
            LastSpeedKmh = speedKmh;
            TorqueSyncLagMeter.FeedSimSteer(steerRad);
            if (!_enabled || _writer == null) return;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // The gap is Frequency / 30 ticks, about 33 ms. For example, with Frequency 10,000,000
            // it is 333,333 ticks, and calls closer together than that are dropped.
            // _lastDelayTicks starts at 0, so the first call always writes.
            if (now - _lastDelayTicks < System.Diagnostics.Stopwatch.Frequency / 30) return;
            _lastDelayTicks = now;
            lock (_lock)
            {
                try
                {
                    // Invariant culture keeps '.' as the decimal separator. The sectioned formats
                    // force a sign: steer 0.05 prints +0.0500, -0.05 prints -0.0500 and 0 prints
                    // 0.0000.
                    _writer.WriteLine(string.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                        "[{0:HH:mm:ss.fff}] TSDLY[{1}]: ts={2:0.000} steer={3:+0.0000;-0.0000;0.0000} torque={4:+0.000;-0.000;0.000} spd={5:0.0}",
                        DateTime.Now, sim, DdsTorqueSync.Current, steerRad, torqueNm, speedKmh));
                }
                catch { }
            }
        }

        public static void LogWebSocketMsg(string direction, string message)
        {
            // WebSocket traffic also needs LogWebSocket and is not mirrored to DdsTelemetryLog.
            if (!_enabled || !_logWebSocket || _writer == null) return;
            lock (_lock)
            {
                try
                {
                    _writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] WS {direction}: {Compact(message)}");
                }
                catch { }
            }
        }

        // Collapses a multi-line message onto one line for the logs.
        private static string Compact(string message)
        {
            // Text with no '\n' is returned unchanged, stray '\r' or tabs included. Otherwise each
            // run of line breaks, tabs and the spaces that follow them becomes a single space, and
            // leading or trailing runs are dropped. For example, "a\r\n  b\tc" becomes "a b c".
            if (message == null || message.IndexOf('\n') < 0) return message;
            var sb = new System.Text.StringBuilder(message.Length);
            bool pendingSep = false;
            foreach (char c in message)
            {
                if (c == '\n' || c == '\r' || c == '\t') { pendingSep = true; continue; }
                if (pendingSep)
                {
                    if (c == ' ') continue;
                    if (sb.Length > 0) sb.Append(' ');
                    pendingSep = false;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Logs an MMAP message.
        /// </summary>
        public static void LogMmap(string message)
        {
            if (DdsTelemetryLog.Enabled) DdsTelemetryLog.Event($"SOLO MMAP: {message}");
            if (!_enabled || _writer == null) return;
            lock (_lock)
            {
                try { _writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] MMAP: {message}"); }
                catch { }
            }
        }

        /// <summary>
        /// Writes a marker that is easy to spot in the log.
        /// </summary>
        public static void Mark()
        {
            // Mark ignores the Enabled flag and writes whenever a file is open. It flushes at once
            // so the marker is on disk right away.
            if (_writer == null) return;
            lock (_lock)
            {
                try
                {
                    _writer.WriteLine();                                       // blank divider
                    _writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] >>>>>>>>>> MARK <<<<<<<<<<");
                    _writer.WriteLine();
                    _writer.Flush();
                }
                catch { }
            }
        }

        public static void Log(string message)
        {
            if (DdsTelemetryLog.Enabled)
                DdsTelemetryLog.Event($"SOLO {message}");
            // Plain messages follow the same order: mirror first, then write to the file only if
            // it is open and enabled.
            if (!_enabled || _writer == null) return;
            lock (_lock)
            {
                try
                {
                    _writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
                }
                catch { }
            }
        }
    }
}
