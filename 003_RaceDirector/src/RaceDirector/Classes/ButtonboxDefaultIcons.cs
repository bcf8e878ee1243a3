/*
 * Lazily loads the factory icon list from a JSON resource embedded in the assembly and answers
 * whether a given key belongs to that set. The first call to Icons or IsBuiltIn triggers the load,
 * which keeps only usable entries and drops repeated keys. BuiltInOnly and UserOnly use that key
 * set to split a caller's key list in two. A failed load is logged and leaves empty or partly
 * filled collections rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace RaceDirector.Classes;

/// <summary>
/// The factory icons that ship embedded in the exe. <see cref="IsBuiltIn"/> tells them apart
/// from user icons.
/// </summary>
internal static class ButtonboxDefaultIcons
{
    private const string ResourceName = "RaceDirector.Resources.default_icons.json";

    /// <summary>
    /// Null until EnsureLoaded or ResetForTests runs; _keys holds the keys of the icons in _icons
    /// and is used for fast membership tests.
    /// </summary>
    private static List<ButtonboxCustomIcon> _icons;
    private static HashSet<string> _keys;

    /// <summary>The factory icons, in index-template order.</summary>
    public static IReadOnlyList<ButtonboxCustomIcon> Icons
    {
        get { EnsureLoaded(); return _icons; }
    }

    public static bool IsBuiltIn(string key)
    {
        // Null or empty keys are rejected before any loading happens, so they never count as
        // built-in.
        if (string.IsNullOrEmpty(key)) return false;
        EnsureLoaded();
        return _keys.Contains(key);
    }

    private static void EnsureLoaded()
    {
        // A non-null _icons means a load was already attempted; since both collections are created
        // before the try, a missing resource or parse error is not retried and later calls see
        // whatever was collected.
        if (_icons != null) return;
        _icons = [];
        _keys = [];
        try
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            using Stream stream = asm.GetManifestResourceStream(ResourceName);
            if (stream == null)
            {
                Logging.Error($"Buttonbox: embedded resource {ResourceName} not found");
                return;
            }
            using StreamReader sr = new(stream);
            List<ButtonboxCustomIcon> parsed = JsonConvert.DeserializeObject<List<ButtonboxCustomIcon>>(sr.ReadToEnd());
            if (parsed == null) return;
            foreach (ButtonboxCustomIcon icon in parsed)
            {
                // Entries with no key or no image data are skipped.
                if (icon == null || string.IsNullOrEmpty(icon.Key) || string.IsNullOrEmpty(icon.PngBase64)) continue;
                // HashSet.Add returns false for a repeated key, so the first icon with a key wins;
                // keys "a", "b", "a" yield two icons.
                if (!_keys.Add(icon.Key)) continue;
                _icons.Add(icon);
            }
            Logging.Info($"Buttonbox: {_icons.Count} built-in icons loaded");
        }
        catch (Exception ex)
        {
            Logging.Error("Buttonbox: Error reading built-in icons: " + ex.Message);
        }
    }

    /// <summary>
    /// Input order is kept and null input gives an empty list.
    /// </summary>
    public static List<string> BuiltInOnly(IEnumerable<string> keys) =>
        keys == null ? [] : keys.Where(IsBuiltIn).ToList();

    /// <summary>
    /// Null or empty keys land here, because IsBuiltIn returns false for them.
    /// </summary>
    public static List<string> UserOnly(IEnumerable<string> keys) =>
        keys == null ? [] : keys.Where(k => !IsBuiltIn(k)).ToList();

    /// <summary>Test-only: sets the factory set directly, bypassing the embedded resource.</summary>
    internal static void ResetForTests(IEnumerable<ButtonboxCustomIcon> icons)
    {
        // Setting _icons directly makes EnsureLoaded skip the embedded resource on later calls.
        _icons = (icons ?? Enumerable.Empty<ButtonboxCustomIcon>()).ToList();
        _keys = new HashSet<string>(_icons.Select(i => i.Key));
    }
}

internal class ButtonboxIconDef
{
    public string Key { get; set; }
    public string Name { get; set; }
    public string Category { get; set; }
    public string PngBase64 { get; set; }
}
