using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RaceDirector.Classes;

internal class ButtonboxIconCategory
{
    public string Key { get; set; }
    public string Name { get; set; }
}

/// <summary>
/// Grid-icon category registry (Key → display name), stored as categories.json in the
/// portable data folder. Without an existing file the known defaults ("race", "farm",
/// "gen"...) are used.
/// </summary>
internal static class ButtonboxCategoryStore
{
    private static List<ButtonboxIconCategory> _categories;

    /// <summary>
    /// The file sits in ButtonboxPaths.DataFolder. EnsureLoaded and Save create that folder before
    /// touching the file.
    /// </summary>
    public static string FilePath => Path.Combine(ButtonboxPaths.DataFolder, "categories.json");

    /// <summary>
    /// Test-only flag: skips reading and writing the file.
    /// </summary>
    internal static bool SuppressPersistence { get; set; }

    /// <summary>
    /// Reloads the defaults and never reads the file, so tests start from the same five categories.
    /// </summary>
    internal static void ResetForTests() => _categories = Defaults();

    private static List<ButtonboxIconCategory> Defaults() =>
    [
        new() { Key = "race", Name = "Race" },
        new() { Key = "farm", Name = "Farming" },
        new() { Key = "truck", Name = "Truck" },
        new() { Key = "veh", Name = "Vehicle" },
        new() { Key = "gen", Name = "General" },
    ];

    public static IReadOnlyList<ButtonboxIconCategory> Categories
    {
        get { EnsureLoaded(); return _categories; }
    }

    public static string[] Keys
    {
        // Returns a new array on each call, so callers can't change the registry through it.
        get { EnsureLoaded(); return _categories.Select(c => c.Key).ToArray(); }
    }

    /// <summary>
    /// Display name for a key; unknown keys (e.g. a custom category deleted from the registry)
    /// fall back to the key itself.
    /// </summary>
    public static string DisplayName(string key)
    {
        EnsureLoaded();
        return _categories.FirstOrDefault(c => c.Key == key)?.Name ?? key;
    }

    public static bool Contains(string key)
    {
        EnsureLoaded();
        return key != null && _categories.Any(c => c.Key == key);
    }

    /// <summary>First category key (the default for new icons/groups). Never empty.</summary>
    public static string DefaultKey
    {
        // "gen" is only returned if the list is empty. EnsureLoaded and Remove both keep at least
        // one entry.
        get { EnsureLoaded(); return _categories.Count > 0 ? _categories[0].Key : "gen"; }
    }

    private static void EnsureLoaded()
    {
        if (_categories != null) return;
        // Defaults are set before the file is read. A missing file, a read error or a file with no
        // usable entries all leave the defaults in place.
        _categories = Defaults();
        if (SuppressPersistence) return;
        try
        {
            ButtonboxPaths.EnsureDataFolder();
            if (!File.Exists(FilePath)) return;
            List<ButtonboxIconCategory> loaded = JsonConvert.DeserializeObject<List<ButtonboxIconCategory>>(File.ReadAllText(FilePath));
            List<ButtonboxIconCategory> sanitized = Sanitize(loaded);
            if (sanitized.Count > 0) _categories = sanitized;
        }
        catch (Exception ex)
        {
            Logging.Error("Buttonbox: Error reading categories.json: " + ex.Message);
            // After an error the defaults stay active for the whole session, because _categories
            // is no longer null.
            ButtonboxPaths.KeepUnreadable(FilePath);
        }
    }

    /// <summary>
    /// Cleans a raw list (as loaded from disk): skips null/empty keys (an empty key would
    /// silently swallow icons in the group tiles), trims keys/names, first occurrence wins per
    /// key, empty names fall back to the key, empty input → empty list.
    /// </summary>
    private static List<ButtonboxIconCategory> Sanitize(IEnumerable<ButtonboxIconCategory> categories)
    {
        List<ButtonboxIconCategory> result = [];
        if (categories == null) return result;
        HashSet<string> seen = [];
        foreach (ButtonboxIconCategory c in categories)
        {
            if (c == null || string.IsNullOrWhiteSpace(c.Key)) continue;
            // Duplicates are detected on the trimmed key, so " race" and "race" count as the same
            // key.
            if (!seen.Add(c.Key.Trim())) continue;
            result.Add(new ButtonboxIconCategory
            {
                Key = c.Key.Trim(),
                Name = string.IsNullOrWhiteSpace(c.Name) ? c.Key.Trim() : c.Name.Trim()
            });
        }
        return result;
    }

    private static void Save()
    {
        if (SuppressPersistence) return;
        try
        {
            ButtonboxPaths.EnsureDataFolder();
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(_categories, Formatting.Indented));
        }
        catch (Exception ex)
        {
            Logging.Error("Buttonbox: Error writing categories.json: " + ex.Message);
        }
    }

    /// <summary>
    /// Adds a category with a generated key; returns the new key (null for an empty name).
    /// Adding an existing name (case-insensitive) returns the existing key without changing anything.
    /// </summary>
    public static string Add(string name)
    {
        EnsureLoaded();
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        // Names are compared case-insensitively, so adding "farming" returns "farm" from the
        // defaults.
        ButtonboxIconCategory existing = _categories.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing.Key;
        string key = MakeKey(name);
        _categories.Add(new ButtonboxIconCategory { Key = key, Name = name });
        Save();
        return key;
    }

    /// <summary>
    /// Builds a key from up to 12 lowercase letters or digits, then adds a counter if that key is
    /// taken. "Endurance Racing" → "endurancerac". A second "Drift Cars!" → "driftcars2". A name
    /// with no letters or digits gets "cat".
    /// </summary>
    private static string MakeKey(string name)
    {
        System.Text.StringBuilder sb = new();
        foreach (char ch in name.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            if (sb.Length >= 12) break;
        }
        if (sb.Length == 0) sb.Append("cat");
        string candidate = sb.ToString();
        int n = 2;
        while (_categories.Any(c => c.Key == candidate)) candidate = sb + (n++).ToString();
        return candidate;
    }

    /// <summary>Renames a category; the key never changes (keeps icon↔category references).</summary>
    public static bool Rename(string key, string name)
    {
        EnsureLoaded();
        if (string.IsNullOrWhiteSpace(name)) return false;
        ButtonboxIconCategory c = _categories.FirstOrDefault(c => c.Key == key);
        if (c == null) return false;
        c.Name = name.Trim();
        Save();
        return true;
    }

    /// <summary>
    /// Removes a category. The registry keeps at least one entry (deleting the last one is
    /// rejected) and unknown keys are a no-op.
    /// </summary>
    public static bool Remove(string key)
    {
        EnsureLoaded();
        // This check comes before RemoveAll so that the last remaining category can't be removed.
        if (_categories.Count <= 1) return false;
        if (_categories.RemoveAll(c => c.Key == key) == 0) return false;
        Save();
        return true;
    }
}
