/*
 * Keeps each run's logs in its own timestamped folder under a Log directory beside the executable
 * and manages those folders over time. Initialise creates the folder once, deletes old flat-layout
 * logs, trims older sessions to a count and byte budget, exports the display folder and display
 * toggle through environment variables, and starts a five-minute timer that repeats retention and
 * caps the running session. Run metadata (start, end, version, sims seen, marks, firmware updates,
 * logger toggles) lives in static state guarded by _sync and is rewritten to session.json whenever
 * it changes. Messages raised before the logging listener is ready are queued by Note and replayed
 * by FlushStartupNotes. GetSessions reads session.json and upload.json back from every folder for
 * the log tab.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RaceDirector.Classes
{
    public static partial class LogSessionManager
    {
        /// <summary>
        /// Recomputed on each access from the app domain's base directory.
        /// </summary>
        public static string LogRoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");

        /// <summary>
        /// Null before Initialise or when the folder could not be created; the subfolder properties
        /// then fall back to LogRoot and WriteSessionFile does nothing.
        /// </summary>
        public static string SessionDirectory { get; private set; }

        /// <summary>
        /// The leaf folder name, which DeleteSession and ApplyRetention compare against so the
        /// running session is not removed.
        /// </summary>
        public static string SessionName =>
            SessionDirectory == null ? null : Path.GetFileName(SessionDirectory);

        public static string GeneralDirectory => SubDirectory("general");
        public static string DisplayDirectory => SubDirectory("display");
        public static string DdsDirectory     => SubDirectory("dds");

        /// <summary>
        /// Each access creates the folder. Creation errors are swallowed, so the path is returned
        /// even if it does not exist.
        /// </summary>
        private static string SubDirectory(string name)
        {
            string root = SessionDirectory ?? LogRoot;
            string dir = Path.Combine(root, name);
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        public const int MaxSessions = 10;
        /// <summary>
        /// 5 GiB, that is 5,368,709,120 bytes. It is both the budget for all kept sessions and the
        /// per-run cap checked by EnforceRunningSessionCap.
        /// </summary>
        public const long MaxTotalBytes = 5L * 1024 * 1024 * 1024;
        /// <summary>
        /// Fixed-width, most significant field first, so ordinal string order of folder names is
        /// chronological order; SelectForDeletion and GetSessions sort on that.
        /// </summary>
        public const string FolderFormat = "yyyy-MM-dd_HHmmss";
        public const string SessionFileName = "session.json";
        public const string UploadFileName = "upload.json";
        public const string DisplayLogDirEnv = "RD_LOG_DIR";
        public const string DisplayLogEnabledEnv = "RD_DISPLAY_LOG";

        /// <summary>
        /// Accepts exactly the shape FolderFormat produces. DeleteSession uses it, so only such
        /// names are combined with LogRoot.
        /// </summary>
        private static readonly Regex SessionNameRegex = new Regex(@"^\d{4}-\d{2}-\d{2}_\d{6}$", RegexOptions.Compiled);
        private static readonly TimeSpan CapCheckInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Guards _initialised, _startupNotes, _listenerReady, _simsSeen and _firmwareUpdates.
        /// </summary>
        private static readonly object _sync = new object();
        private static bool _initialised;
        private static readonly List<string> _startupNotes = new List<string>();
        private static bool _listenerReady;
        private static readonly List<string> _simsSeen = new List<string>();
        /// <summary>
        /// Held in a field so Close can dispose it.
        /// </summary>
        private static Timer _capTimer;
        private static DateTime _start;

        /// <summary>
        /// Creates this run's session folder (adding a second suffix on the off chance
        /// two starts land in the same second), applies the retention policy, publishes
        /// the Display folder and the display logging toggle through environment
        /// variables, and starts the periodic cap enforcement.
        /// </summary>
        public static void Initialise()
        {
            lock (_sync)
            {
                // A second call returns at once; the flag stays set even if folder creation below
                // fails.
                if (_initialised) return;
                _initialised = true;
                _start = DateTime.Now;

                try
                {
                    Directory.CreateDirectory(LogRoot);
                    string dir = Path.Combine(LogRoot, _start.ToString(FolderFormat, CultureInfo.InvariantCulture));
                    // On a name clash the loop adds whole seconds until a free name is found: if
                    // 12:00:00 exists, 12:00:01 is tried next. _start keeps the real time.
                    for (int n = 1; Directory.Exists(dir); n++)
                        dir = Path.Combine(LogRoot, _start.AddSeconds(n).ToString(FolderFormat, CultureInfo.InvariantCulture));
                    Directory.CreateDirectory(dir);
                    SessionDirectory = dir;
                }
                catch (Exception ex)
                {
                    SessionDirectory = null;
                    Note("LogSessionManager: cannot create session folder, logging to Log root: " + ex.Message);
                }

                // Retention runs after SessionDirectory is set, so the new folder is excluded from
                // deletion.
                RemoveLegacyLogs();
                ApplyRetention();

                // Reading DisplayDirectory also creates that folder.
                try { Environment.SetEnvironmentVariable(DisplayLogDirEnv, DisplayDirectory); } catch { }
                ApplyDisplayLoggingSetting();

                WriteSessionFile();

                // The first tick comes five minutes after start. Exceptions are swallowed inside
                // the callback so a failed pass does not escape the timer thread.
                _capTimer = new Timer(_ =>
                {
                    try { ApplyRetention(); EnforceRunningSessionCap(); }
                    catch { }
                }, null, CapCheckInterval, CapCheckInterval);
            }
        }

        /// <summary>Writes the notes collected during startup (which the listener could not catch yet).</summary>
        public static void FlushStartupNotes()
        {
            // The notes are copied and cleared and the flag is set under the lock, and the logging
            // happens outside it. From here on, Note logs directly instead of queuing.
            string[] notes;
            lock (_sync)
            {
                notes = _startupNotes.ToArray();
                _startupNotes.Clear();
                _listenerReady = true;
            }
            Logging.Info("LogSessionManager: session folder " + (SessionDirectory ?? "(none)"));
            foreach (string line in notes)
                Logging.Info(line);
        }

        /// <summary>Settings are loaded after the session folder exists: re-apply toggles.</summary>
        public static void OnSettingsLoaded()
        {
            ApplyDisplayLoggingSetting();
            // Removing the handler before adding it keeps repeated calls from subscribing twice.
            SimConnectorManager.StaticPropertyChanged -= OnSimConnectorPropertyChanged;
            SimConnectorManager.StaticPropertyChanged += OnSimConnectorPropertyChanged;
            // Catches a sim that was already active before the handler was attached.
            RecordSim(SimConnectorManager.ActiveSimConnector?.Name);
            WriteSessionFile();
        }

        public static void Close()
        {
            // Stops the timer, detaches the handler and writes the end time. _initialised is not
            // reset, so Initialise does not run again.
            try { _capTimer?.Dispose(); } catch { }
            _capTimer = null;
            try { SimConnectorManager.StaticPropertyChanged -= OnSimConnectorPropertyChanged; }
            catch { }
            WriteSessionFile(ended: true);
        }

        // ---------- display logging setting (live) ----------

        public static void ApplyDisplayLoggingSetting()
        {
            // With no settings loaded, display logging counts as on.
            bool on = SettingsManager.ActiveSettings?.LogDisplay ?? true;
            try { Environment.SetEnvironmentVariable(DisplayLogEnabledEnv, on ? "1" : "0"); }
            catch { }
        }

        /// <summary>
        /// The setting is saved only when it actually changes. Turning off stops the connector log
        /// and the telemetry stream. Turning on starts them only if SoloManager reports a
        /// connection.
        /// </summary>
        public static void SetDdsLogging(bool on)
        {
            var s = SettingsManager.ActiveSettings;
            if (s != null && s.LogDds != on)
            {
                s.LogDds = on;
                SettingsManager.Save();
            }
            if (!on)
            {
                SoloCommsLog.SetEnabled(false);
                DdsTelemetryLog.Stop();
            }
            else if (SoloManager.IsConnected)
            {
                // Turning the setting on while connected: connector logs
                // and the telemetry stream start right away.
                SoloCommsLog.SetEnabled(true);
                DdsTelemetryLog.Start();
            }
            WriteSessionFile();
        }

        public static void SetDisplayLogging(bool on)
        {
            var s = SettingsManager.ActiveSettings;
            if (s != null && s.LogDisplay != on)
            {
                s.LogDisplay = on;
                SettingsManager.Save();
            }
            ApplyDisplayLoggingSetting();
            WriteSessionFile();
        }

        // ---------- session metadata ----------

        private static void OnSimConnectorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes of the active connector matter; other property changes are ignored.
            if (e.PropertyName != nameof(SimConnectorManager.ActiveSimConnector)) return;
            if (RecordSim(SimConnectorManager.ActiveSimConnector?.Name))
                WriteSessionFile();
        }

        /// <summary>True if the name was newly added (a session.json write is due).</summary>
        internal static bool RecordSim(string name)
        {
            // Blank names are ignored. Matching uses the list's default, case-sensitive string
            // equality.
            if (string.IsNullOrWhiteSpace(name)) return false;
            lock (_sync)
            {
                if (_simsSeen.Contains(name)) return false;
                _simsSeen.Add(name);
            }
            return true;
        }

        /// <summary>
        /// RecordFirmwareUpdateStarted hands back the same instance it keeps in _firmwareUpdates.
        /// Changing its Result through RecordFirmwareUpdateResult therefore changes what the next
        /// session.json write contains.
        /// </summary>
        public sealed class FirmwareUpdateEntry
        {
            public string Device { get; set; }
            public string Result { get; set; }
        }

        public const string FirmwareStarted = "started";
        public const string FirmwareOk = "ok";
        public const string FirmwareFailed = "failed";

        /// <summary>Records a firmware-update attempt (result flipped by the returned entry
        /// once the update finishes). session.json is rewritten immediately so that a hard
        /// kill mid-flash still shows "started".</summary>
        public static FirmwareUpdateEntry RecordFirmwareUpdateStarted(string device)
        {
            // A blank device name is stored as "device".
            var entry = new FirmwareUpdateEntry { Device = string.IsNullOrWhiteSpace(device) ? "device" : device, Result = FirmwareStarted };
            lock (_sync) _firmwareUpdates.Add(entry);
            WriteSessionFile();
            return entry;
        }

        public static void RecordFirmwareUpdateResult(FirmwareUpdateEntry entry, bool success)
        {
            if (entry == null) return;
            // Set under the lock so it does not race the snapshot taken in WriteSessionFile.
            lock (_sync) entry.Result = success ? FirmwareOk : FirmwareFailed;
            WriteSessionFile();
        }

        private static readonly List<FirmwareUpdateEntry> _firmwareUpdates = new List<FirmwareUpdateEntry>();

        /// <summary>Short summary line, e.g. "FW update: RD 4.2.3.8,
        /// Magnet 1.3.0 (failed), Rack 2.0.0 (not finished)". Null when there were
        /// no updates; duplicate entries are listed once.</summary>
        internal static string FormatFirmwareUpdates(System.Collections.Generic.IEnumerable<FirmwareUpdateEntry> updates)
        {
            // Any result other than ok or failed, null included, is shown as not finished.
            // Distinct runs on the formatted text: (A, ok), (B, failed), (A, ok) gives "FW update:
            // A, B (failed)", but A ok and A failed stay as two parts. A null sequence gives null.
            var parts = (updates ?? System.Linq.Enumerable.Empty<FirmwareUpdateEntry>())
                .Select(u => u.Result == FirmwareOk ? u.Device
                    : u.Result == FirmwareFailed ? u.Device + " (failed)"
                    : u.Device + " (not finished)")
                .Distinct().ToList();
            return parts.Count == 0 ? null : "FW update: " + string.Join(", ", parts);
        }

        internal static string[] SimsSeen
        {
            // Returns a copy so callers never hold the list that is guarded by the lock.
            get { lock (_sync) { return _simsSeen.ToArray(); } }
        }

        public static void OnMarkPlaced() => WriteSessionFile();

        /// <summary>
        /// Does nothing when there is no session folder, and swallows every error. Shared state is
        /// snapshotted under the lock, and file I/O runs outside it.
        /// </summary>
        public static void WriteSessionFile(bool ended = false)
        {
            if (SessionDirectory == null) return;
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Null when the assembly has no informational version attribute.
                string info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                var s = SettingsManager.ActiveSettings;
                string[] sims;
                JArray updates;
                lock (_sync)
                {
                    sims = _simsSeen.ToArray();
                    updates = new JArray(_firmwareUpdates.Select(u => new JObject
                    {
                        ["device"] = u.Device, ["result"] = u.Result
                    }));
                }
                var doc = new JObject
                {
                    ["start"] = _start.ToString("o", CultureInfo.InvariantCulture),
                    ["end"] = ended ? DateTime.Now.ToString("o", CultureInfo.InvariantCulture) : null,
                    ["rdVersion"] = asm.GetName().Version?.ToString(),
                    ["rdInformationalVersion"] = info,
                    ["os"] = SystemInfo.WindowsVersion,
                    ["loggers"] = new JObject
                    {
                        ["general"] = s?.LoggingLevel.ToString() ?? "Full",
                        ["display"] = s?.LogDisplay ?? true,
                        ["dds"] = s?.LogDds ?? false
                    },
                    ["sims"] = new JArray(sims),
                    ["marks"] = DdsTelemetryLog.MarkCount,
                    ["firmwareUpdates"] = updates
                };
                string target = Path.Combine(SessionDirectory, SessionFileName);
                string tmp = target + ".tmp";
                // The full text goes to a .tmp file first, so a kill while writing leaves the
                // previous session.json in place.
                File.WriteAllText(tmp, doc.ToString(Formatting.Indented));
                // File.Move will not overwrite an existing file, so the old one is deleted first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
            }
            catch { }
        }

        // ---------- log tab ----------

        public sealed class SessionInfo
        {
            public string Name { get; set; }
            public string Path { get; set; }

            /// <summary>Local time of the session start, parsed from the folder name.</summary>
            public DateTime Start { get; set; }
            public DateTime? End { get; set; }
            public long Bytes { get; set; }
            public string RdVersion { get; set; }
            public string[] Sims { get; set; } = new string[0];
            public FirmwareUpdateEntry[] FirmwareUpdates { get; set; } = new FirmwareUpdateEntry[0];
            public int Marks { get; set; }
            public bool IsCurrent { get; set; }

            /// <summary>
            /// These three come from the last entry of upload.json.
            /// </summary>
            public string UploadCode { get; set; }
            public DateTime? UploadedAt { get; set; }
            public bool UploadTestMode { get; set; }
        }

        /// <summary>Sessions newest-first, with upload markers if any.</summary>
        public static List<SessionInfo> GetSessions()
        {
            var list = new List<SessionInfo>();
            try
            {
                // With no Log root, the list is empty.
                if (!Directory.Exists(LogRoot)) return list;
                foreach (var dir in Directory.GetDirectories(LogRoot))
                {
                    string name = Path.GetFileName(dir);
                    if (!IsSessionFolderName(name)) continue;
                    var info = new SessionInfo
                    {
                        Name = name,
                        Path = dir,
                        Bytes = DirectorySize(dir),
                        IsCurrent = string.Equals(dir, SessionDirectory, StringComparison.OrdinalIgnoreCase)
                    };
                    DateTime.TryParseExact(name, FolderFormat, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out DateTime start);
                    info.Start = start;
                    ReadSessionFile(dir, info);
                    ReadUploadFile(dir, info);
                    list.Add(info);
                }
            }
            catch { }
            // Fixed-width names sorted ordinally descending give newest first. If an exception
            // stops the scan part way, the folders gathered so far are still returned.
            return list.OrderByDescending(s => s.Name, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Appends to the "uploads" array, creating the file or the array if needed. If an existing
        /// "uploads" value is not an array, it is replaced. Failures become a warning and are not
        /// rethrown.
        /// </summary>
        public static void RecordUpload(string sessionDir, string code, long zipBytes, bool testMode)
        {
            try
            {
                string file = Path.Combine(sessionDir, UploadFileName);
                var doc = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
                var uploads = (doc["uploads"] as JArray) ?? new JArray();
                uploads.Add(new JObject
                {
                    ["code"] = code,
                    ["uploadedAt"] = DateTime.Now.ToString("o", CultureInfo.InvariantCulture),
                    ["zipBytes"] = zipBytes,
                    ["testMode"] = testMode
                });
                doc["uploads"] = uploads;
                File.WriteAllText(file, doc.ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logging.Warn("LogSessionManager: cannot record upload " + code + ": " + ex.Message);
            }
        }

        /// <summary>Fills end, version, sims, marks and firmware updates from the session's session.json.</summary>
        private static void ReadSessionFile(string dir, SessionInfo info)
        {
            string file = Path.Combine(dir, SessionFileName);
            try
            {
                // Absent fields leave defaults: no end, no sims, 0 marks, no updates. A parse
                // error part way leaves the fields set before it and logs a warning.
                if (!File.Exists(file)) return;
                var doc = ReadJson(file);
                info.End = ReadTime(doc["end"]);
                info.RdVersion = (string)doc["rdVersion"];
                info.Sims = doc["sims"]?.Values<string>().ToArray() ?? new string[0];
                info.Marks = (int?)doc["marks"] ?? 0;
                info.FirmwareUpdates = (doc["firmwareUpdates"] as JArray)?
                    .Select(u => new FirmwareUpdateEntry { Device = (string)u["device"], Result = (string)u["result"] })
                    .ToArray() ?? new FirmwareUpdateEntry[0];
            }
            catch (Exception ex)
            {
                Logging.Warn("LogSessionManager: cannot read " + file + ": " + ex.Message);
            }
        }

        /// <summary>Fills the upload marker from the latest entry of the session's upload.json.</summary>
        private static void ReadUploadFile(string dir, SessionInfo info)
        {
            string file = Path.Combine(dir, UploadFileName);
            try
            {
                if (!File.Exists(file)) return;
                // RecordUpload appends, so the last entry is the latest upload.
                var last = (ReadJson(file)["uploads"] as JArray)?.LastOrDefault();
                if (last == null) return;
                info.UploadCode = (string)last["code"];
                info.UploadedAt = ReadTime(last["uploadedAt"]);
                info.UploadTestMode = (bool?)last["testMode"] ?? false;
            }
            catch (Exception ex)
            {
                Logging.Warn("LogSessionManager: cannot read " + file + ": " + ex.Message);
            }
        }

        /// <summary>
        /// DateParseHandling.None keeps the "o" timestamps as plain strings, so ReadTime parses
        /// them itself.
        /// </summary>
        private static JObject ReadJson(string file) =>
            JsonConvert.DeserializeObject<JObject>(File.ReadAllText(file),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        /// <summary>
        /// A missing token or JSON null gives null. RoundtripKind keeps the kind carried by the "o"
        /// format text.
        /// </summary>
        private static DateTime? ReadTime(JToken token) =>
            token == null || token.Type == JTokenType.Null
                ? (DateTime?)null
                : DateTime.Parse((string)token, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        /// <summary>Returns false for the current session or a bad name.</summary>
        public static bool DeleteSession(string name)
        {
            // Rejects a malformed name and the running session. A folder that is already gone
            // still counts as deleted and returns true.
            if (!IsSessionFolderName(name) || string.Equals(name, SessionName, StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                string dir = Path.Combine(LogRoot, name);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Logging.Info("LogSessionManager: deleted session " + name);
                return true;
            }
            catch (Exception ex)
            {
                Logging.Warn("LogSessionManager: cannot delete session " + name + ": " + ex.Message);
                return false;
            }
        }

        // ---------- retention ----------

        public static bool IsSessionFolderName(string name) =>
            !string.IsNullOrEmpty(name) && SessionNameRegex.IsMatch(name);

        /// <summary>
        /// True for log files/folders of the old flat layout: the log*.txt rotation,
        /// buttons.txt and the Solo communication log, directly in the Log root;
        /// crash.txt and heartbeat.txt are kept. Folders without a session-style name
        /// count as legacy.
        /// </summary>
        public static bool IsLegacyEntry(string name, bool isDirectory)
        {
            // Directories are judged only by name, so a non-session folder such as general,
            // display or dds left in the root by the LogRoot fallback is treated as legacy. Files
            // are matched case-insensitively: "Log.txt" and "log3.txt" count as legacy.
            if (string.IsNullOrEmpty(name)) return false;
            if (isDirectory) return !IsSessionFolderName(name);

            string lower = name.ToLowerInvariant();
            if (lower == "crash.txt" || lower == "heartbeat.txt") return false;
            return (lower.StartsWith("log") && lower.EndsWith(".txt")) ||
                   lower == "buttons.txt" ||
                   lower == "solo_comms.txt";
        }

        /// <summary>
        /// Picks oldest sessions for deletion until both the session count and the byte
        /// budget fit. The current session is never picked.
        /// </summary>
        public static List<string> SelectForDeletion(IEnumerable<KeyValuePair<string, long>> sessions,
            string current, int maxCount, long maxBytes)
        {
            // Worked case with maxCount 10 and maxBytes 5 GB: sessions A 3 GB, B 2 GB, C 1 GB
            // total 6 GB. A is picked, the total drops to 3 GB, and the loop stops. If A were
            // current, B would be picked instead and the total would stay over budget.
            var ordered = sessions.OrderBy(s => s.Key, StringComparer.Ordinal).ToList(); // oldest first
            var picked = new List<string>();
            int count = ordered.Count;
            long bytes = ordered.Sum(s => s.Value);

            foreach (var s in ordered)
            {
                // The limits are checked before each pick. If only the current session is left,
                // the result can still be over a limit.
                if (count <= maxCount && bytes <= maxBytes) break;
                if (string.Equals(s.Key, current, StringComparison.OrdinalIgnoreCase)) continue;
                picked.Add(s.Key);
                count--;
                bytes -= s.Value;
            }
            return picked;
        }

        /// <summary>
        /// Runs at Initialise and on every timer tick. Results are reported through Note, so early
        /// messages wait for the listener. A missing Log root is caught by the outer handler.
        /// </summary>
        private static void ApplyRetention()
        {
            try
            {
                var sessions = Directory.GetDirectories(LogRoot)
                    .Select(Path.GetFileName)
                    .Where(IsSessionFolderName)
                    .Select(n => new KeyValuePair<string, long>(n, DirectorySize(Path.Combine(LogRoot, n))))
                    .ToList();
                foreach (string name in SelectForDeletion(sessions, SessionName, MaxSessions, MaxTotalBytes))
                {
                    try { Directory.Delete(Path.Combine(LogRoot, name), true); Note("LogSessionManager: retention deleted session " + name); }
                    catch (Exception ex) { Note("LogSessionManager: retention cannot delete " + name + ": " + ex.Message); }
                }
            }
            catch (Exception ex) { Note("LogSessionManager: retention failed: " + ex.Message); }
        }

        /// <summary>Running session that grew past 5 GB: stop DDS dump and leave the rest alone.</summary>
        private static void EnforceRunningSessionCap()
        {
            // Acts only while DDS telemetry is enabled. It stops that stream and deletes nothing.
            if (SessionDirectory == null || !DdsTelemetryLog.Enabled) return;
            if (DirectorySize(SessionDirectory) <= MaxTotalBytes) return;
            Logging.Warn($"LogSessionManager: running session exceeds {5L} GB — stopping DDS telemetry logging");
            DdsTelemetryLog.Stop();
        }

        private static void RemoveLegacyLogs()
        {
            try
            {
                // Only the top level of the Log root is scanned. File deletions are silent, and
                // folder deletions are noted.
                foreach (var file in Directory.GetFiles(LogRoot))
                {
                    string name = Path.GetFileName(file);
                    if (!IsLegacyEntry(name, false)) continue;
                    try { File.Delete(file); } catch { }
                }

                foreach (var dir in Directory.GetDirectories(LogRoot))
                {
                    string name = Path.GetFileName(dir);
                    if (!IsLegacyEntry(name, true)) continue;
                    try
                    {
                        Directory.Delete(dir, true);
                        Note("LogSessionManager: removed legacy log folder " + name);
                    }
                    catch (Exception ex)
                    {
                        Note("LogSessionManager: cannot remove legacy folder " + name + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex) { Note("LogSessionManager: legacy cleanup failed: " + ex.Message); }
        }

        /// <summary>
        /// Queues the line until FlushStartupNotes has run, then logs outside the lock.
        /// </summary>
        private static void Note(string line)
        {
            lock (_sync)
            {
                if (!_listenerReady)
                {
                    _startupNotes.Add(line);
                    return;
                }
            }
            Logging.Info(line);
        }

        /// <summary>
        /// Sums file sizes recursively. A file whose length cannot be read counts as 0, and any
        /// enumeration error makes the whole result 0, which retention then treats as an empty
        /// session.
        /// </summary>
        public static long DirectorySize(string dir)
        {
            try
            {
                return new DirectoryInfo(dir)
                    .EnumerateFiles("*", SearchOption.AllDirectories)
                    .Sum(f => { try { return f.Length; } catch { return 0L; } });
            }
            catch { return 0; }
        }
    }
}
