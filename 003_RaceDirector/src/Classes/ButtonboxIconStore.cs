using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RaceDirector.Classes
{
    /// <summary>
    /// The buttonbox icon library — one machine-wide JSON file, shared between all devices and
    /// applications on the PC. Every profile references icons BY KEY; the PNG lives only here,
    /// so an icon added once works everywhere and a renamed profile keeps its icons.
    ///
    /// The library file is the source of truth for NEW icons (add / remove / categories); applied
    /// profiles merge anything they reference that this PC is missing, so a profile imported on a
    /// second machine brings its icons along. Built-ins never enter the file.
    /// </summary>
    internal static class ButtonboxIconStore
    {
        /// <summary>
        /// Null means "not loaded yet", and EnsureLoaded relies on that. ResetForTests sets an
        /// empty list, not null, so no file read follows it.
        /// </summary>
        private static List<ButtonboxCustomIcon> _icons;

        public static string FilePath => ButtonboxPaths.IconLibraryFile;

        /// <summary>Leaves the library empty and skips the file, for unit tests exercising the in-memory API.</summary>
        internal static bool SuppressPersistence { get; set; }

        /// <summary>Drops the in-memory library without touching the file. For unit tests only.</summary>
        internal static void ResetForTests()
        {
            _icons = new List<ButtonboxCustomIcon>();
            Publish();
        }

        /// <summary>The custom icons, loaded lazily on first use.</summary>
        public static IReadOnlyList<ButtonboxCustomIcon> Icons
        {
            get
            {
                EnsureLoaded();
                return _icons;
            }
        }

        /// <summary>
        /// Loads at most once. A read or parse failure leaves the library empty and copies the bad
        /// file to .bak, because the next Save writes the in-memory list over it.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_icons != null) return;

            // Assigned before the read so a failure leaves an empty list rather than null, and
            // later calls do not retry the file.
            _icons = new List<ButtonboxCustomIcon>();
            if (!SuppressPersistence)
            {
                try
                {
                    ButtonboxPaths.EnsureDataFolder();
                    if (File.Exists(FilePath))
                    {
                        List<ButtonboxCustomIcon> loaded = JsonConvert.DeserializeObject<List<ButtonboxCustomIcon>>(File.ReadAllText(FilePath));
                        _icons = Sanitize(loaded);
                        Logging.Info($"Buttonbox: {_icons.Count} custom icons loaded from icons.json");
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error("Buttonbox: Error reading icons.json: " + ex.Message);
                    ButtonboxPaths.KeepUnreadable(FilePath);
                }
            }
            // Runs even when the file is missing or unreadable, so the catalog always receives the
            // built-ins.
            Publish();
        }

        /// <summary>Hands the combined icon list to the catalog the UI and the LED sender read from.</summary>
        private static void Publish()
        {
            var all = new List<ButtonboxCustomIcon>(ButtonboxDefaultIcons.Icons);
            // A custom entry whose key matches a built-in is left out of the catalog, so the
            // built-in version wins.
            all.AddRange(_icons.Where(i => !ButtonboxDefaultIcons.IsBuiltIn(i.Key)));
            ButtonboxIconLibrary.SetCustomIcons(all);
        }

        /// <summary>
        /// Drops null entries, entries without key or image, and later duplicates of a key, so the
        /// first one wins. Returns copies with a normalized category, and an empty list for null
        /// input.
        /// </summary>
        private static List<ButtonboxCustomIcon> Sanitize(IEnumerable<ButtonboxCustomIcon> icons)
        {
            var result = new List<ButtonboxCustomIcon>();
            if (icons == null) return result;

            var seen = new HashSet<string>();
            foreach (ButtonboxCustomIcon icon in icons)
            {
                if (icon == null || string.IsNullOrEmpty(icon.Key) || string.IsNullOrEmpty(icon.PngBase64)) continue;
                if (!seen.Add(icon.Key)) continue;
                result.Add(new ButtonboxCustomIcon
                {
                    Key = icon.Key,
                    Name = icon.Name,
                    Category = ButtonboxIconLibrary.NormalizeCategory(icon.Category),
                    PngBase64 = icon.PngBase64
                });
            }
            return result;
        }

        /// <summary>
        /// Publishes before writing so the UI reflects the change even when persistence is
        /// suppressed or the write fails. A failed write is only logged and the in-memory change
        /// stays.
        /// </summary>
        private static void Save()
        {
            Publish();
            if (SuppressPersistence) return;
            try
            {
                ButtonboxPaths.EnsureDataFolder();
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(_icons, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logging.Error("Buttonbox: Error writing icons.json: " + ex.Message);
            }
        }

        /// <summary>Adds one icon and returns its new key.</summary>
        public static string Add(string name, string pngBase64, string category)
        {
            // An empty image returns null without loading the library.
            if (string.IsNullOrEmpty(pngBase64)) return null;
            EnsureLoaded();

            // Prefix plus the first 12 of the GUID's 32 hex digits, which is 48 random bits. The
            // new key is not compared with existing keys.
            string key = ButtonboxIconLibrary.CustomKeyPrefix + Guid.NewGuid().ToString("N").Substring(0, 12);
            _icons.Add(new ButtonboxCustomIcon { Key = key, Name = name, Category = ButtonboxIconLibrary.NormalizeCategory(category), PngBase64 = pngBase64 });
            Save();
            return key;
        }

        /// <summary>Adds many icons and saves once. Returns their new keys.</summary>
        public static List<string> AddRange(IEnumerable<KeyValuePair<string, string>> namedPngs, string category)
        {
            // Loading happens before the null check, so even a null call triggers the first load
            // and publish.
            EnsureLoaded();
            var keys = new List<string>();
            if (namedPngs == null) return keys;

            string cat = ButtonboxIconLibrary.NormalizeCategory(category);
            foreach (KeyValuePair<string, string> entry in namedPngs)
            {
                // Entries without an image get no key, so the returned list can be shorter than
                // the input and does not line up with it by position.
                if (string.IsNullOrEmpty(entry.Value)) continue;
                string key = ButtonboxIconLibrary.CustomKeyPrefix + Guid.NewGuid().ToString("N").Substring(0, 12);
                _icons.Add(new ButtonboxCustomIcon { Key = key, Name = entry.Key, Category = cat, PngBase64 = entry.Value });
                keys.Add(key);
            }
            // One save for the whole batch, and none when nothing was added.
            if (keys.Count > 0) Save();
            return keys;
        }

        /// <summary>Removes an icon by key. Built-ins cannot be removed.</summary>
        public static bool Remove(string key)
        {
            // Checked before loading, so asking to remove a built-in never touches the file.
            if (string.IsNullOrEmpty(key) || ButtonboxDefaultIcons.IsBuiltIn(key)) return false;
            EnsureLoaded();
            if (_icons.RemoveAll(i => i.Key == key) == 0) return false;

            Save();
            return true;
        }

        /// <summary>Moves a set of icons into a category (built-ins are untouched). Returns how many changed.</summary>
        public static int SetCategory(ICollection<string> keys, string category)
        {
            EnsureLoaded();
            if (keys == null || keys.Count == 0) return 0;

            string cat = ButtonboxIconLibrary.NormalizeCategory(category);
            int changed = 0;
            foreach (ButtonboxCustomIcon icon in _icons)
            {
                if (ButtonboxDefaultIcons.IsBuiltIn(icon.Key)) continue;
                // Icons already in the target category are not counted, so 0 means nothing changed
                // and nothing was saved.
                if (!keys.Contains(icon.Key) || icon.Category == cat) continue;
                icon.Category = cat;
                changed++;
            }
            if (changed > 0) Save();
            return changed;
        }

        /// <summary>Removes a set of icons in one save. Returns how many were removed.</summary>
        public static int Remove(ICollection<string> keys)
        {
            EnsureLoaded();
            if (keys == null || keys.Count == 0) return 0;

            // Built-in keys in the set are ignored rather than rejected.
            int removed = _icons.RemoveAll(i => keys.Contains(i.Key) && !ButtonboxDefaultIcons.IsBuiltIn(i.Key));
            if (removed > 0) Save();
            return removed;
        }

        /// <summary>Deletes every custom icon. Returns true when there was anything to remove.</summary>
        public static bool Clear()
        {
            EnsureLoaded();
            // An empty library returns early, so the file is not rewritten.
            if (_icons.Count == 0) return false;

            _icons.Clear();
            Save();
            return true;
        }

        /// <summary>
        /// Adds any icon that is missing locally, keeping existing ones untouched — applying a
        /// profile tops the library up without overwriting icons already there.
        /// </summary>
        public static int Merge(IEnumerable<ButtonboxCustomIcon> icons)
        {
            EnsureLoaded();
            // Built-in keys are seeded here too, so a profile cannot import an icon that shadows a
            // built-in.
            var known = new HashSet<string>(_icons.Select(i => i.Key));
            foreach (ButtonboxCustomIcon builtIn in ButtonboxDefaultIcons.Icons) known.Add(builtIn.Key);

            var added = 0;
            // Sanitize drops invalid entries and duplicates within the profile. A local icon with
            // the same key is kept even if the profile's image differs.
            foreach (ButtonboxCustomIcon icon in Sanitize(icons))
            {
                if (!known.Add(icon.Key)) continue;
                _icons.Add(icon);
                added++;
            }
            if (added > 0)
            {
                Save();
                Logging.Info($"Buttonbox: {added} custom icons imported from the applied profile");
            }
            return added;
        }

        /// <summary>The custom icons the given keys reference, ready to be embedded in a profile.</summary>
        public static List<ButtonboxCustomIcon> Referenced(ICollection<string> keys)
        {
            EnsureLoaded();
            var result = new List<ButtonboxCustomIcon>();
            if (keys == null || keys.Count == 0) return result;

            // Keys not in the library, built-ins included, yield nothing. The result follows
            // library order, not key order, and holds copies, so editing them leaves the library
            // unchanged.
            foreach (ButtonboxCustomIcon icon in _icons)
            {
                if (!keys.Contains(icon.Key)) continue;
                result.Add(new ButtonboxCustomIcon { Key = icon.Key, Name = icon.Name, Category = icon.Category, PngBase64 = icon.PngBase64 });
            }
            return result;
        }
    }
}
