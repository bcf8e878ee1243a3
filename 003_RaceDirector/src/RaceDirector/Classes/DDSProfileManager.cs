/*
 * Stores wheelbase profiles as indented JSON files in Settings/DDS under the application's base
 * directory, and loads, saves, deletes, imports and exports them. Every read goes through
 * DeserializeAndMigrate, which upgrades older schema versions with DDSProfileMigrations. Folder
 * loads pass the file path, so an upgraded file is backed up into the Backup subfolder and
 * rewritten; the preview, import and read-only paths upgrade only the in-memory copy.
 * LoadProfilesAsync caches its sorted list per device type key, and SaveProfile and DeleteProfile
 * drop the "DDS" entry so the next async load rereads the folder. LoadProfilesSync rereads the
 * folder on every call and neither reads nor fills that cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RaceDirector.Classes
{
    // Static manager for DDS profiles (JSON saved in \\Settings\\DDS\\)
    internal static class DDSProfileManager
    {
        // Backups (pre-migration copies and relocated legacy .bak files) live in
        // this subfolder so the profile folder stays clean.
        private const string BackupFolderName = "Backup";

        /// <summary>
        /// Resolves against the application's base directory, not the working directory, so every
        /// method here sees the same folder however the process was started.
        /// </summary>
        internal static string GetProfilePath() => 
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "DDS");

        /// <summary>
        /// With no argument the backup folder is Settings/DDS/Backup. A caller working on another
        /// folder can pass it to get that folder's own Backup subfolder.
        /// </summary>
        internal static string GetBackupPath(string profileDir = null) =>
            Path.Combine(profileDir ?? GetProfilePath(), BackupFolderName);

        /// <summary>
        /// Cache of sorted profile lists keyed by device type. A hit hands back the same List
        /// instance to every caller, so changes made to that list are seen by later cache hits.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<DDSProfile>> Profiles = new ConcurrentDictionary<string, List<DDSProfile>>();

        // One settings instance shared by every profile read/write.
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            Formatting = Formatting.Indented
        };

        // The deserialize + upgrade + one-time-backup step shared by every read path.
        // filePath (disk reads) makes Migrate back the file up before rewriting it;
        // null means "migrate in memory only", used by the read-only preview paths,
        // whose callers must not write into the folder they are browsing.
        private static DDSProfile DeserializeAndMigrate(string json, string filePath)
        {
            // The DDSProfile constructor first sets SchemaVersion to CurrentVersion. The
            // OnDeserializing callback then resets it to 1, and only a SchemaVersion present in
            // the JSON overwrites that, so a file without the field is read as version 1.
            DDSProfile profile = JsonConvert.DeserializeObject<DDSProfile>(json, JsonSettings);
            // A JSON null yields no profile. Callers treat null as "nothing to add" rather than as
            // an error.
            if (profile == null) return null;

            // Captured before Migrate advances SchemaVersion; the original version is needed to
            // name the backup copy.
            int fromVersion = profile.SchemaVersion;
            // Only used as a label in migration log lines: the file name for disk reads, otherwise
            // the profile's own name.
            string source = filePath != null ? Path.GetFileNameWithoutExtension(filePath) : profile.ProfileName;
            // Migrate returns false for profiles already at the current version or newer, so an
            // up-to-date file is never rewritten on load.
            if (DDSProfileMigrations.Migrate(profile, source) && filePath != null)
                BackupAndRewrite(profile, filePath, fromVersion, json);
            return profile;
        }

        // Records the pre-upgrade file once per version step (the first load wins, so a
        // later load can never overwrite the genuine original), then persists the
        // migrated profile. Never throws: a failed backup or save just leaves the file
        // at its old version, and the next load retries.
        private static void BackupAndRewrite(DDSProfile profile, string filePath, int fromVersion, string originalJson)
        {
            try
            {
                string backupFolder = GetBackupPath(Path.GetDirectoryName(filePath));
                Directory.CreateDirectory(backupFolder);
                // Example: upgrading "My Wheel.json" from v1 gives Backup/"My Wheel.v1.json". A
                // .json file in the subfolder is not picked up by the top-level "*.json" scans in
                // the load methods.
                string backupPath = Path.Combine(backupFolder,
                    $"{Path.GetFileNameWithoutExtension(filePath)}.v{fromVersion}.json");
                // An existing copy for this version is kept. If the rewrite below fails and the
                // next load migrates again, the first copy of the original file still wins.
                if (!File.Exists(backupPath))
                    File.WriteAllText(backupPath, originalJson);
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSProfileManager: could not back up '{filePath}' before migration, " +
                              $"leaving the file at v{fromVersion}: {ex.Message}");
                // The profile file is never overwritten unless a backup exists. It stays at its
                // old version, and the next folder load retries the migration.
                return;
            }

            try
            {
                // Overwrites the profile file in place with the migrated values and the new
                // SchemaVersion. A failure here leaves the old file, and the backup already
                // written is kept.
                File.WriteAllText(filePath, JsonConvert.SerializeObject(profile, JsonSettings));
                Logging.Info($"DDSProfileManager: rewrote '{Path.GetFileName(filePath)}' at schema " +
                             $"v{DDSProfileMigrations.CurrentVersion} (v{fromVersion} copy kept in {BackupFolderName}).");
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSProfileManager: migration of '{filePath}' could not be saved: {ex.Message}");
            }
        }

        // Cleanup for older installs that left .bak files next to the profiles:
        // moves them into the backup folder. Move, never delete.
        internal static void RelocateLegacyBackups(string profileDir)
        {
            try
            {
                if (!Directory.Exists(profileDir)) return;
                // Searches only the top level of the profile folder, so files already in Backup
                // are not moved again.
                var legacyBackups = Directory.GetFiles(profileDir, "*.bak");
                if (legacyBackups.Length == 0) return;

                var backupFolder = GetBackupPath(profileDir);
                Directory.CreateDirectory(backupFolder);
                foreach (var legacy in legacyBackups)
                {
                    try
                    {
                        // Land them under .json names in the backup folder.
                        var target = Path.Combine(backupFolder,
                            Path.GetFileNameWithoutExtension(legacy) + ".json");
                        // An existing target is never overwritten. The .bak file stays where it
                        // is, and every later load logs it again.
                        if (File.Exists(target))
                        {
                            Logging.Info($"DDSProfileManager: '{Path.GetFileName(legacy)}' already has a copy in " +
                                         $"{BackupFolderName}, left in place.");
                            continue;
                        }
                        File.Move(legacy, target);
                        Logging.Info($"DDSProfileManager: moved '{Path.GetFileName(legacy)}' into {BackupFolderName}.");
                    }
                    catch (Exception ex)
                    {
                        // One failed move is logged and the loop goes on with the remaining files.
                        Logging.Warn($"DDSProfileManager: could not move backup '{legacy}': {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Warn($"DDSProfileManager: backup relocation failed: {ex.Message}");
            }
        }

        internal static async Task<List<DDSProfile>> LoadProfilesAsync(string deviceType = "DDS")
        {
            string profilePath = GetProfilePath();

            // Return cached profiles if available
            if (Profiles.TryGetValue(deviceType, out var loadedProfiles)) return loadedProfiles;

            // This setup runs only on a cache miss, so it happens at most once per cached device
            // type until SaveProfile or DeleteProfile drops the cache entry.
            Directory.CreateDirectory(profilePath);
            RelocateLegacyBackups(profilePath);

            string defaultProfilePath = Path.Combine(profilePath, "DDS Default.json");
            // The default profile is created before the folder is scanned, so it is part of the
            // list this call returns.
            if (!File.Exists(defaultProfilePath))
            {
                CreateDefaultProfile(defaultProfilePath);
            }

            var profiles = new ConcurrentBag<DDSProfile>();
            var profileFiles = Directory.GetFiles(profilePath, "*.json");
            
            // Files are read and migrated in parallel, and results are gathered in a
            // ConcurrentBag, so their order is arbitrary until the sort below. A file that throws
            // is logged and skipped, and the others still load.
            await Task.Run(() => Parallel.ForEach(profileFiles, s =>
            {
                try
                {
                    string json = File.ReadAllText(s);
                    var profile = DeserializeAndMigrate(json, s);
                    if (profile != null) profiles.Add(profile);
                }
                catch (Exception ex)
                {
                    Logging.Error($"DDSProfileManager: Error loading profile {s}: {ex.Message}");
                }
            }));

            // Keep stable ordering for UI
            var sortedProfiles = profiles.OrderBy(profile => profile.ProfileName).ToList();
            
            // If two first loads overlap, both read the folder and the first one to add its list
            // fills the cache. The other call returns its own list, which is not cached.
            if (!Profiles.ContainsKey(deviceType)) Profiles.TryAdd(deviceType, sortedProfiles);
            return sortedProfiles;
        }

        /// <summary>
        /// Same read, migrate and sort steps as LoadProfilesAsync, but sequential. It ignores
        /// deviceType and the cache and rereads every file on each call.
        /// </summary>
        internal static List<DDSProfile> LoadProfilesSync(string deviceType = "DDS")
        {
            string profilePath = GetProfilePath();
            Directory.CreateDirectory(profilePath);
            RelocateLegacyBackups(profilePath);

            string defaultProfilePath = Path.Combine(profilePath, "DDS Default.json");
            if (!File.Exists(defaultProfilePath))
            {
                CreateDefaultProfile(defaultProfilePath);
            }

            List<DDSProfile> profiles = new List<DDSProfile>();
            var profileFiles = Directory.GetFiles(profilePath, "*.json");
            
            foreach (var path in profileFiles)
            {
                try
                {
                    string json = File.ReadAllText(path);
                    var profile = DeserializeAndMigrate(json, path);
                    if (profile != null) profiles.Add(profile);
                }
                catch (Exception ex)
                {
                    Logging.Error($"DDSProfileManager: Error loading profile {path}: {ex.Message}");
                }
            }

            return profiles.OrderBy(p => p.ProfileName).ToList();
        }

        private static void CreateDefaultProfile(string filePath)
        {
            // SchemaVersion is not set here, so it keeps the constructor default CurrentVersion
            // and the new file needs no migration when it is first read. Fields not listed keep
            // their DDSProfile defaults.
            var defaultProfile = new DDSProfile
            {
                ProfileName = "DDS Default",
                IsProtected = false,

                CurrentLimit = 10.0,
                SmoothingFilter = 0,
                InertiaEffect = 0.0,
                FrictionEffect = 0.0,
                SpringCentering = 0.0,
                NonlinearDamping = 0.0,
                CurrentControllerKp = 0.0,
                CurrentControllerKi = 0.0,
                Bumpstop = 67,
                EndStop = 900,
                SpeedLimit = 400.0,
                SlewRate = 0.0,
                TorqueSync = 20.0,
                HidPositionResolution = 31,
                TfbMasterGain = 0,
                TfbRoadTexture = 50,
                TfbEngineVibration = 50,
                TfbRumbleStrip = 50,
                TfbAbs = 50,
                TfbAbsFreq = 50,
                TfbGearChange = 50,
                TfbRevLimiter = 50,
                TfbRoadGroupGain = 100,
                TfbCarGroupGain = 100,
                TfbTireGroupGain = 100,
                TfbForceGroupGain = 100,
                TfbClippingWarning = true,
                TfbSoundEffects = true,
                TfbLedRing = true,
                TfbLedShowForce = true,
                TfbLedForceColor = "#0000FF",
                OverlayNotifications = true,
                OverlayGraph = false,
                OverlayPedals = false,
                OverlayTuning = false
            };

            string jsonString = JsonConvert.SerializeObject(defaultProfile, JsonSettings);
            File.WriteAllText(filePath, jsonString);
            Logging.Info("DDSProfileManager: Created default DDS profile");
        }

        internal static bool SaveProfile(DDSProfile profile)
        {
            try
            {
                string profilePath = GetProfilePath();
                Directory.CreateDirectory(profilePath);
                // The file name comes from ProfileName. Saving under an existing name overwrites
                // that profile's file.
                string filePath = Path.Combine(profilePath, $"{profile.ProfileName}.json");

                // Always write current values as current-version, whatever the in-memory source was.
                DDSProfileMigrations.Migrate(profile);

                // Migrate runs first, so a profile still at an older version in memory is
                // converted before its values are written. For an up-to-date profile it changes
                // nothing.
                string jsonString = JsonConvert.SerializeObject(profile, JsonSettings);
                File.WriteAllText(filePath, jsonString);
                Logging.Info($"DDSProfileManager: Saved profile '{profile.ProfileName}'");
                
                // Invalidate cache so next LoadProfilesAsync can reflect changes
                Profiles.TryRemove("DDS", out _);
                // Only the "DDS" cache key is removed. A list cached under any other device type
                // key stays as it was.
                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSProfileManager: Error saving profile: {ex.Message}");
                return false;
            }
        }

        internal static bool DeleteProfile(string profileName)
        {
            try
            {
                string profilePath = GetProfilePath();
                string filePath = Path.Combine(profilePath, $"{profileName}.json");
                
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    Logging.Info($"DDSProfileManager: Deleted profile '{profileName}'");
                    
                    // Invalidate cache so deletion is reflected on next LoadProfilesAsync
                    Profiles.TryRemove("DDS", out _);
                    return true;
                }
                else
                {
                    // A missing file returns false and leaves the cache as it is.
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSProfileManager: Error deleting profile: {ex.Message}");
                return false;
            }
        }

        // Reads <name>.json directly, bypassing the profile cache and without writing
        // anything. Falls back to DDS Default. Returns null if nothing is readable.
        internal static DDSProfile ReadProfileReadOnly(string profileName) =>
            ReadProfileReadOnly(GetProfilePath(), profileName);

        // Same fallback, explicit folder.
        internal static DDSProfile ReadProfileReadOnly(string folder, string profileName)
        {
            // The requested name is tried first, then the default profile. A blank name skips
            // straight to the default.
            string[] candidates = { profileName, "DDS Default" };
            foreach (string name in candidates)
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                string path = Path.Combine(folder, name + ".json");
                if (!File.Exists(path))
                    continue;

                try
                {
                    // Passing a null path means an outdated file is upgraded only in memory. No
                    // backup is made and nothing in the folder is written.
                    var profile = DeserializeAndMigrate(File.ReadAllText(path), filePath: null);
                    if (profile != null)
                        return profile;
                }
                catch (Exception ex)
                {
                    // An unreadable candidate falls through to the next one. Null is returned only
                    // when neither file exists or both fail to read.
                    Logging.Warn($"DDSProfileManager: could not read profile '{name}': {ex.Message}");
                }
            }
            return null;
        }

        internal static DDSProfile LoadProfileFromFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    Logging.Error($"DDSProfileManager: File does not exist: {filePath}");
                    return null;
                }

                string json = File.ReadAllText(filePath);

                // Migrated in memory only; the source file is left untouched.
                return DeserializeAndMigrate(json, filePath: null);
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSProfileManager: Error loading profile from file: {ex.Message}");
                return null;
            }
        }

        internal static bool ExportProfile(DDSProfile profile, string filePath)
        {
            try
            {
                // Unlike SaveProfile, there is no Migrate call here, so the file carries whatever
                // SchemaVersion the profile holds. Loading it later migrates it if that version is
                // older.
                string jsonString = JsonConvert.SerializeObject(profile, JsonSettings);
                File.WriteAllText(filePath, jsonString);
                Logging.Info($"DDSProfileManager: Exported profile '{profile.ProfileName}' to {filePath}");
                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSProfileManager: Error exporting profile: {ex.Message}");
                return false;
            }
        }

        internal static DDSProfile ImportProfile(string filePath)
        {
            try
            {
                // The result is already migrated in memory. Nothing is written to the profile
                // folder here, so the caller has to save it for it to be listed.
                var profile = LoadProfileFromFile(filePath);
                if (profile != null)
                {
                    // Treat imported profiles as user profiles (deletable)
                    profile.IsProtected = false;
                }
                return profile;
            }
            catch (Exception ex)
            {
                Logging.Error($"DDSProfileManager: Error importing profile: {ex.Message}");
                return null;
            }
        }
    }
}
