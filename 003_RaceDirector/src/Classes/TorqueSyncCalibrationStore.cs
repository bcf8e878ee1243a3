/*
 * Keeps a process-wide list of calibration values keyed by sim, car and track. The list is read
 * lazily from a JSON file under the application folder on first access, and the whole list is
 * rewritten after each Store or Clear. Every member takes the same lock and calls EnsureLoaded
 * before touching the list, so loading happens once and reads never overlap writes. Lookup tries
 * the exact key first, then the median for the car, then the median for the sim, comparing trimmed
 * keys case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RaceDirector.Classes
{
    /// <summary>
    /// TorqueSync calibration, taught by the local auto-calibration run. Keyed sim -> car -> track with hierarchical
    /// fallback at lookup. Lives with the rest of the DDS settings under Settings/DDS/torquesync.
    /// </summary>
    internal static class TorqueSyncCalibrationStore
    {
        /// <summary>
        /// One taught value per key; Store clamps Value to 0..1, and Points is whatever count the
        /// caller passes in.
        /// </summary>
        internal sealed class Entry
        {
            public string Sim { get; set; } = "";
            public string Car { get; set; } = "";
            public string Track { get; set; } = "";
            public double Value { get; set; }
            public DateTime MeasuredUtc { get; set; }
            public int Points { get; set; }
        }

        /// <summary>
        /// Tells the caller which fallback level Lookup used; it is None whenever the result is
        /// null.
        /// </summary>
        internal enum MatchKind { None, Sim, SimCar, Exact }

        private static readonly object _lock = new object();
        /// <summary>
        /// Stays null until the first EnsureLoaded call and is only touched while holding _lock.
        /// </summary>
        private static List<Entry> _entries;

        private static string Dir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "DDS", "torquesync");
        private static string FilePath => Path.Combine(Dir, "torquesync_calibration.json");
        /// <summary>
        /// Null, empty or whitespace becomes "", so a missing car or track is still part of the key
        /// rather than a wildcard.
        /// </summary>
        private static string Norm(string s) => string.IsNullOrWhiteSpace(s) ? "" : s.Trim();

        private static void EnsureLoaded()
        {
            // Clear empties the list instead of nulling it, so the file is read at most once per
            // process.
            if (_entries != null) return;
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file containing the JSON literal null deserializes to null, hence the
                    // empty-list fallback; a malformed file ends in the catch below, and the next
                    // Save overwrites it.
                    _entries = JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(FilePath)) ?? new List<Entry>();
                    Logging.Info($"TorqueSyncCalibrationStore: loaded {_entries.Count} entries from {FilePath}");
                }
                else
                {
                    _entries = new List<Entry>();
                    Logging.Info($"TorqueSyncCalibrationStore: no store yet, will create {FilePath}");
                }
            }
            catch (Exception ex)
            {
                Logging.Error("TorqueSyncCalibrationStore: load failed, starting empty: " + ex.Message);
                _entries = new List<Entry>();
            }
        }

        private static void Save()
        {
            try
            {
                // Failures are only logged, so the in-memory list keeps the change even when the
                // file does not.
                if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(_entries, Formatting.Indented));
                Logging.Info($"TorqueSyncCalibrationStore: saved {_entries.Count} entries to {FilePath}");
            }
            catch (Exception ex)
            {
                Logging.Error("TorqueSyncCalibrationStore: save failed: " + ex.Message);
            }
        }

        /// <summary>Exact car+track; else median for this car across tracks; else median across everything for this sim.</summary>
        internal static double? Lookup(string sim, string car, string track, out MatchKind kind)
        {
            sim = Norm(sim); car = Norm(car); track = Norm(track);
            kind = MatchKind.None;
            // An empty sim returns null with kind None without loading the store.
            if (sim.Length == 0) return null;
            lock (_lock)
            {
                EnsureLoaded();
                var exact = _entries.FirstOrDefault(e => Eq(e.Sim, sim) && Eq(e.Car, car) && Eq(e.Track, track));
                if (exact != null) { kind = MatchKind.Exact; return exact.Value; }
                // Example: the same car on three tracks with values 0.4, 0.6 and 0.9 gives a
                // median of 0.6.
                var cs = _entries.Where(e => Eq(e.Sim, sim) && Eq(e.Car, car)).ToList();
                if (cs.Count > 0) { kind = MatchKind.SimCar; return Median(cs); }
                var s = _entries.Where(e => Eq(e.Sim, sim)).ToList();
                if (s.Count > 0) { kind = MatchKind.Sim; return Median(s); }
            }
            return null;
        }

        /// <summary>
        /// Stored strings are normalized again because entries loaded from the file may hold
        /// untrimmed text.
        /// </summary>
        private static bool Eq(string a, string b) =>
            string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);

        private static double Median(List<Entry> list)
        {
            var v = list.Select(e => e.Value).OrderBy(x => x).ToList();
            int n = v.Count;
            // Odd counts return the middle value; for 0.2, 0.4, 0.6, 0.8 the result is (0.4 + 0.6)
            // / 2 = 0.5. Callers only pass non-empty lists.
            return n % 2 == 1 ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) / 2.0;
        }

        /// <summary>Store (overwrite) the taught value for one exact key.</summary>
        internal static void Store(string sim, string car, string track, double value01, int points)
        {
            sim = Norm(sim); car = Norm(car); track = Norm(track);
            if (sim.Length == 0) return;
            // For example, 1.3 is stored as 1 and -0.2 as 0.
            if (value01 < 0) value01 = 0; if (value01 > 1) value01 = 1;
            lock (_lock)
            {
                EnsureLoaded();
                var e = _entries.FirstOrDefault(x => Eq(x.Sim, sim) && Eq(x.Car, car) && Eq(x.Track, track));
                // A matched entry keeps its original casing; only new entries take the normalized
                // strings.
                if (e == null) { e = new Entry { Sim = sim, Car = car, Track = track }; _entries.Add(e); }
                e.Value = value01; e.Points = points; e.MeasuredUtc = DateTime.UtcNow;
                // Saving inside the lock keeps the file write consistent with the list state.
                Save();
            }
            Logging.Info($"TorqueSyncCalibrationStore: stored {value01:0.00} for " + $"'{sim}' / '{car}' / '{track}' ({points} points)");
            SoloCommsLog.Log($"TorqueSyncCalibrationStore: stored {value01:0.00} for " + $"'{sim}' / '{car}' / '{track}' -> {FilePath}");
        }

        internal static int Count { get { lock (_lock) { EnsureLoaded(); return _entries.Count; } } }

        internal static void Clear()
        {
            lock (_lock) { EnsureLoaded(); _entries.Clear(); Save(); }
            Logging.Info("TorqueSyncCalibrationStore: cleared");
        }
    }
}
