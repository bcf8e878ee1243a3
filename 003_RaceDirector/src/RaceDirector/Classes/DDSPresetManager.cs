/*
 * Keeps the presets that map a simulator/car/track combo to a profile, plus per-simulator lists of
 * the car and track names seen so far. Both are stored as JSON under Settings/Presets in the
 * application folder. Every public entry point calls EnsureLoaded, so the first use loads both
 * files and normalizes LMU car names before anything is read or changed. After that, each change
 * (learning a name, adding, removing, reordering or replacing a preset) writes its file back
 * straight away. FindMatchingPreset walks the presets in list order and returns the first one that
 * matches, so the stored order decides which preset wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Manages DDS presets for automatic profile switching based on simulator/car/track.
    /// </summary>
    internal static class DDSPresetManager
    {
        /// <summary>
        /// Shape of known_items.json: for each kind, a map from simulator name to the names seen
        /// for it.
        /// </summary>
        private class KnownItemsData
        {
            public Dictionary<string, List<string>> Cars { get; set; }
            public Dictionary<string, List<string>> Tracks { get; set; }
        }

        /// <summary>
        /// List order is significant because FindMatchingPreset returns the first match.
        /// </summary>
        private static List<DDSPreset> _presets = new List<DDSPreset>();
        private static Dictionary<string, List<string>> _knownCars = new Dictionary<string, List<string>>();
        private static Dictionary<string, List<string>> _knownTracks = new Dictionary<string, List<string>>();
        /// <summary>
        /// Set only after loading and cleanup finish. Reload clears it to force a fresh read.
        /// </summary>
        private static bool _isLoaded = false;

        /// <summary>
        /// Event raised when a preset is applied (for UI notification).
        /// </summary>
        public static event Action<DDSPreset, string> OnPresetApplied;

        /// <summary>
        /// Gets the presets file path.
        /// </summary>
        private static string GetPresetsDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "Presets");
        }

        private static string GetPresetsFilePath()
        {
            return Path.Combine(GetPresetsDirectory(), "presets.json");
        }

        private static string GetKnownItemsFilePath()
        {
            return Path.Combine(GetPresetsDirectory(), "known_items.json");
        }

        /// <summary>
        /// Gets all presets.
        /// </summary>
        public static IReadOnlyList<DDSPreset> Presets
        {
            // Returns a read-only view over the current list, not a copy. UpdatePresetOrder and
            // LoadPresets swap in a new list, so a view taken earlier keeps showing the old one.
            get
            {
                EnsureLoaded();
                return _presets.AsReadOnly();
            }
        }

        /// <summary>
        /// Gets all known cars for a given simulator.
        /// </summary>
        public static List<string> GetKnownCars(string simulator)
        {
            EnsureLoaded();
            // Null, empty or "Any" (in any case) means all simulators. For example, Cars {A:[x,y],
            // B:[y,z]} gives [x,y,z]. Distinct here compares with case, so "X" and "x" from two
            // simulators both appear.
            if (string.IsNullOrEmpty(simulator) || string.Equals(simulator, "Any", StringComparison.OrdinalIgnoreCase))
            {
                // Return all unique cars across all sims
                return _knownCars.Values.SelectMany(x => x).Distinct().OrderBy(x => x).ToList();
            }
            // The dictionary lookup is case-sensitive, unlike the "Any" test. Results are sorted
            // copies, so callers cannot change the stored lists through them.
            return _knownCars.TryGetValue(simulator, out var cars) ? cars.OrderBy(x => x).ToList() : new List<string>();
        }

        /// <summary>
        /// Gets all known tracks for a given simulator.
        /// </summary>
        public static List<string> GetKnownTracks(string simulator)
        {
            EnsureLoaded();
            // Same rules as GetKnownCars, applied to track names.
            if (string.IsNullOrEmpty(simulator) || string.Equals(simulator, "Any", StringComparison.OrdinalIgnoreCase))
            {
                // Return all unique tracks across all sims
                return _knownTracks.Values.SelectMany(x => x).Distinct().OrderBy(x => x).ToList();
            }
            return _knownTracks.TryGetValue(simulator, out var tracks) ? tracks.OrderBy(x => x).ToList() : new List<string>();
        }

        /// <summary>
        /// Loads presets and known items on first use.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (!_isLoaded)
            {
                // The order matters: cleanup needs both presets and known items in memory. Its
                // Save calls do not call EnsureLoaded, so setting the flag afterwards causes no
                // recursion.
                LoadPresets();
                LoadKnownItems();
                CleanupLmuLiveryNames();
                _isLoaded = true;
            }
        }

        /// <summary>
        /// Normalizes LMU car names stored in the known-cars list and in presets,
        /// so livery/skin entries collapse to one base name per car.
        /// Idempotent; saves only when something actually changed.
        /// </summary>
        private static void CleanupLmuLiveryNames()
        {
            // 1) Known-car list for LMU
            if (_knownCars.TryGetValue("Le Mans Ultimate", out var lmuCars))
            {
                // Blank results are dropped. Duplicates are merged without regard to case, and the
                // first spelling is kept.
                var normalized = lmuCars
                    .Select(c => Sims.LeMansUltimate.NormalizeCarName(c))
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // An element-by-element, case-sensitive comparison: any renamed, dropped or merged
                // entry counts as a change. When nothing changed, repeat loads skip the save.
                if (!normalized.SequenceEqual(lmuCars))
                {
                    _knownCars["Le Mans Ultimate"] = normalized;
                    SaveKnownItems();
                    Logging.Info($"DDSPresetManager: Normalized LMU car list ({lmuCars.Count} → {normalized.Count} entries)");
                }
            }

            // 2) Saved presets
            bool changed = false;
            foreach (var preset in _presets)
            {
                // Only presets for "Le Mans Ultimate" (in any case) are touched. Presets for other
                // simulators and "Any" presets keep their Car value.
                if (!string.Equals(preset.Simulator, "Le Mans Ultimate", StringComparison.OrdinalIgnoreCase))
                    continue;

                var base2 = Sims.LeMansUltimate.NormalizeCarName(preset.Car);
                // An ordinal comparison, so a change of case alone also marks the preset changed
                // and triggers one save.
                if (!string.Equals(base2, preset.Car, StringComparison.Ordinal))
                {
                    preset.Car = base2;
                    changed = true;
                }
            }
            if (changed)
            {
                SavePresets();
                Logging.Info("DDSPresetManager: Normalized LMU car names in saved presets");
            }
        }

        /// <summary>
        /// Loads presets from disk.
        /// </summary>
        public static void LoadPresets()
        {
            try
            {
                var filePath = GetPresetsFilePath();
                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath);
                    // A file holding JSON null yields an empty list rather than null.
                    _presets = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DDSPreset>>(json) ?? new List<DDSPreset>();
                    Logging.Info($"DDSPresetManager: Loaded {_presets.Count} presets");
                }
                else
                {
                    _presets = new List<DDSPreset>();
                    Logging.Info("DDSPresetManager: No presets file found, starting fresh");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSPresetManager: Error loading presets: {ex.Message}");
                // The unreadable file is copied to .bak, overwriting any earlier backup. The list
                // then starts empty, and the next SavePresets would otherwise overwrite the only
                // copy of the old content.
                try
                {
                    var unreadablePath = GetPresetsFilePath();
                    if (File.Exists(unreadablePath))
                    {
                        File.Copy(unreadablePath, unreadablePath + ".bak", true);
                        Logging.Info($"DDSPresetManager: Copied unreadable presets file to {unreadablePath}.bak");
                    }
                }
                catch (Exception backupEx)
                {
                    Logging.Error($"DDSPresetManager: Error backing up presets file: {backupEx.Message}");
                }
                _presets = new List<DDSPreset>();
            }
        }

        /// <summary>
        /// Saves presets to disk.
        /// </summary>
        public static void SavePresets()
        {
            try
            {
                var directory = GetPresetsDirectory();
                // This does nothing when the folder already exists.
                Directory.CreateDirectory(directory);

                var filePath = GetPresetsFilePath();
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(_presets, Newtonsoft.Json.Formatting.Indented);
                // Failures are logged, not thrown, so callers such as AddPreset cannot tell that a
                // save failed.
                File.WriteAllText(filePath, json);
                Logging.Info($"DDSPresetManager: Saved {_presets.Count} presets");
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSPresetManager: Error saving presets: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads known items from disk.
        /// </summary>
        private static void LoadKnownItems()
        {
            try
            {
                var filePath = GetKnownItemsFilePath();
                // A missing file, JSON null or an exception leaves the dictionaries as they were.
                // On Reload, the previous in-memory names therefore survive.
                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath);
                    var data = Newtonsoft.Json.JsonConvert.DeserializeObject<KnownItemsData>(json);
                    if (data != null)
                    {
                        // Either section may be missing from the file. A missing section becomes
                        // an empty map, so later lookups never meet null.
                        _knownCars = data.Cars ?? new Dictionary<string, List<string>>();
                        _knownTracks = data.Tracks ?? new Dictionary<string, List<string>>();
                    }
                    Logging.Info($"DDSPresetManager: Loaded known items - {_knownCars.Sum(x => x.Value.Count)} cars, {_knownTracks.Sum(x => x.Value.Count)} tracks");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSPresetManager: Error loading known items: {ex.Message}");
            }
        }

        /// <summary>
        /// Saves known items to disk.
        /// </summary>
        private static void SaveKnownItems()
        {
            try
            {
                var directory = GetPresetsDirectory();
                Directory.CreateDirectory(directory);

                var filePath = GetKnownItemsFilePath();
                // Wraps the live dictionaries so the file matches the shape LoadKnownItems
                // expects.
                var data = new KnownItemsData
                {
                    Cars = _knownCars,
                    Tracks = _knownTracks
                };
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSPresetManager: Error saving known items: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a known car for a simulator (called when a new car is encountered).
        /// </summary>
        public static void LearnCar(string simulator, string car)
        {
            // Blank names are never recorded.
            if (string.IsNullOrWhiteSpace(simulator) || string.IsNullOrWhiteSpace(car))
                return;

            EnsureLoaded();
            if (!_knownCars.ContainsKey(simulator))
                _knownCars[simulator] = new List<string>();

            // The duplicate check ignores case, so the first spelling seen is the one stored. Each
            // genuinely new name writes the whole file at once.
            if (!_knownCars[simulator].Contains(car, StringComparer.OrdinalIgnoreCase))
            {
                _knownCars[simulator].Add(car);
                SaveKnownItems();
                Logging.Info($"DDSPresetManager: Learned new car '{car}' for {simulator}");
            }
        }

        /// <summary>
        /// Adds a known track for a simulator.
        /// </summary>
        public static void LearnTrack(string simulator, string track)
        {
            if (string.IsNullOrWhiteSpace(simulator) || string.IsNullOrWhiteSpace(track))
                return;

            EnsureLoaded();
            if (!_knownTracks.ContainsKey(simulator))
                _knownTracks[simulator] = new List<string>();

            // Same rules as LearnCar: case-insensitive duplicate check and an immediate save.
            if (!_knownTracks[simulator].Contains(track, StringComparer.OrdinalIgnoreCase))
            {
                _knownTracks[simulator].Add(track);
                SaveKnownItems();
                Logging.Info($"DDSPresetManager: Learned new track '{track}' for {simulator}");
            }
        }

        /// <summary>
        /// Adds a new preset.
        /// </summary>
        public static void AddPreset(DDSPreset preset)
        {
            EnsureLoaded();
            // New presets go at the end, so they match only after every existing preset.
            _presets.Add(preset);
            SavePresets();
        }

        /// <summary>
        /// Removes a preset.
        /// </summary>
        public static void RemovePreset(DDSPreset preset)
        {
            EnsureLoaded();
            // DDSPreset does not override Equals, so this removes only that same instance. The
            // file is saved even when nothing was removed.
            _presets.Remove(preset);
            SavePresets();
        }

        /// <summary>
        /// Removes a preset by ID.
        /// </summary>
        public static void RemovePreset(Guid id)
        {
            EnsureLoaded();
            // Removes every preset carrying the id, and saves even when none matched.
            _presets.RemoveAll(p => p.Id == id);
            SavePresets();
        }

        /// <summary>
        /// Updates the order of presets.
        /// </summary>
        public static void UpdatePresetOrder(List<DDSPreset> orderedPresets)
        {
            EnsureLoaded();
            // The caller's list becomes the complete set: presets left out of it are dropped.
            // ToList copies it, so later edits to the caller's list have no effect here.
            _presets = orderedPresets.ToList();
            SavePresets();
        }

        /// <summary>
        /// Updates a preset's properties. The preset with the matching ID will be replaced.
        /// </summary>
        public static void UpdatePreset(DDSPreset preset)
        {
            EnsureLoaded();
            // An unknown id leaves the list unchanged and skips the save.
            var index = _presets.FindIndex(p => p.Id == preset.Id);
            if (index >= 0)
            {
                _presets[index] = preset;
                SavePresets();
            }
        }

        /// <summary>
        /// Finds the first matching preset for the given combo.
        /// </summary>
        public static DDSPreset FindMatchingPreset(string simulator, string car, string track)
        {
            EnsureLoaded();
            
            // DDSPreset.Matches rejects disabled presets, treats "Any" as a wildcard and compares
            // without regard to case. An earlier wildcard preset therefore shadows a more specific
            // one placed after it.
            foreach (var preset in _presets)
            {
                if (preset.Matches(simulator, car, track))
                {
                    return preset;
                }
            }
            
            // No preset matched, return null
            return null;
        }

        /// <summary>
        /// Notifies that a preset was applied (for UI update).
        /// </summary>
        public static void NotifyPresetApplied(DDSPreset preset, string profileName)
        {
            // With no subscribers this does nothing. Otherwise the handlers run synchronously on
            // the calling thread.
            OnPresetApplied?.Invoke(preset, profileName);
        }

        /// <summary>
        /// Forces a reload of presets from disk.
        /// </summary>
        public static void Reload()
        {
            // Clearing the flag makes EnsureLoaded re-read both files and run the LMU cleanup
            // again.
            _isLoaded = false;
            EnsureLoaded();
        }
    }
}
