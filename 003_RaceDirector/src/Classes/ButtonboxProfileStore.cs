/*
 * Reads, writes and deletes buttonbox profiles, one JSON file per profile in the profile folder,
 * with the file name built from the sanitized profile name. Every read goes through Deserialize,
 * which first runs the text through the LED migration, and every write goes through Serialize;
 * both use the same settings. LoadAll, Save and Delete log failures instead of throwing, and
 * return a partial or empty list or false. The path depends only on the name, so two profiles
 * whose names sanitize to the same text share one file, and the later save overwrites the earlier
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Buttonbox profiles. A profile carries pages, functions and LED setup — the whole
    /// device setup.
    ///
    /// Serialization runs through one <see cref="JsonSerializerSettings"/> with TypeNameHandling.Auto,
    /// because the LED tree holds polymorphic members. Older profile JSON is passed through the
    /// LED profile migration before it is read.
    /// </summary>
    internal static class ButtonboxProfileStore
    {
        /// <summary>
        /// A property rather than a field, so each access builds a fresh settings object; every
        /// caller gets the same configuration but never a shared instance.
        /// </summary>
        private static JsonSerializerSettings Settings => new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Formatting = Formatting.Indented
        };

        public static string Serialize(ButtonboxProfile profile) => JsonConvert.SerializeObject(profile, Settings);

        /// <summary>
        /// Migration works on the raw JSON string, so older files are upgraded before any typed
        /// member is bound.
        /// </summary>
        public static ButtonboxProfile Deserialize(string json) =>
            JsonConvert.DeserializeObject<ButtonboxProfile>(LedProfileMigration.Migrate(json), Settings);

        /// <summary>A deep copy via the serializer, so nested LED rules do not alias.</summary>
        public static LedProfile CloneLeds(LedProfile leds) =>
            leds == null ? null : JsonConvert.DeserializeObject<LedProfile>(JsonConvert.SerializeObject(leds, Settings), Settings);

        /// <summary>
        /// For example, "A/B" becomes "A_B.json" in the profile folder, and a blank name maps to
        /// "New Profile.json".
        /// </summary>
        public static string PathFor(string profileName) =>
            Path.Combine(ButtonboxPaths.ProfileFolder, SanitizeName(profileName) + ".json");

        /// <summary>Strips characters that are not valid in a file name. Empty input falls back to "New Profile".</summary>
        public static string SanitizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "New Profile";
            name = name.Trim();
            // Each invalid character becomes an underscore rather than being dropped, so non-blank
            // input never sanitizes to an empty name.
            foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
            return name;
        }

        public static List<ButtonboxProfile> LoadAll()
        {
            var profiles = new List<ButtonboxProfile>();
            try
            {
                Directory.CreateDirectory(ButtonboxPaths.ProfileFolder);
                foreach (string file in Directory.GetFiles(ButtonboxPaths.ProfileFolder, "*.json"))
                {
                    try
                    {
                        ButtonboxProfile profile = Deserialize(File.ReadAllText(file));
                        // A file holding the JSON literal null yields null and is skipped without
                        // a log entry.
                        if (profile == null) continue;
                        // A profile saved without a name takes its file name, so it can still be
                        // listed and saved back to the same path.
                        if (string.IsNullOrEmpty(profile.ProfileName)) profile.ProfileName = Path.GetFileNameWithoutExtension(file);
                        profiles.Add(profile);
                    }
                    catch (Exception ex)
                    {
                        // One unreadable file is logged and skipped so the remaining profiles
                        // still load.
                        Logging.Error("Buttonbox: Error loading profile " + Path.GetFileNameWithoutExtension(file) + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Buttonbox: Error listing profiles: " + ex.Message);
            }
            // Sorted case-insensitively in the current culture; if listing the folder failed, this
            // is an empty list.
            return profiles.OrderBy(p => p.ProfileName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static bool Save(ButtonboxProfile profile)
        {
            if (profile == null) return false;
            try
            {
                Directory.CreateDirectory(ButtonboxPaths.ProfileFolder);
                // Overwrites any existing file with the same sanitized name.
                File.WriteAllText(PathFor(profile.ProfileName), Serialize(profile));
                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"Buttonbox: Error saving profile '{profile.ProfileName}': {ex.Message}");
                return false;
            }
        }

        public static bool Delete(string profileName)
        {
            try
            {
                string path = PathFor(profileName);
                // A profile with no file on disk counts as deleted and still returns true.
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"Buttonbox: Error deleting profile '{profileName}': {ex.Message}");
                return false;
            }
        }
    }
}
