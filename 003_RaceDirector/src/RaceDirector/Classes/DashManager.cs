/*
 * Loads dash definitions for a device type by reading every top-level .json file in a folder in
 * parallel, turning each into a DashMetadata and returning the list sorted by Name. The result is
 * cached per device type, so only the first call for a type reads the disk and later calls get the
 * same list instance. The font helpers let a caller collect the font names a dash's page items ask
 * for and check each against the fonts installed on the system.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RaceDirector.Classes;

/// <summary>
/// Shape of one dash JSON file; pages stay as raw JObjects so their item trees can be searched by
/// ExtractFontsFromTextFile.
/// </summary>
public class DashMetadata
{
    public                 string Name    { get; set; }
    public                 string author  { get; set; }
    public                 string version { get; set; }
    public                 JObject[] pages { get; set; }
    public                 string preview { get; set; }
}

internal static class DashManager
{
    /// <summary>
    /// Keyed by device type only: the folder path is not part of the key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<DashMetadata>> Dashes = new();

    internal static List<DashMetadata> LoadDashes(string path, string deviceType)
    {

        Logging.Info($"DashManager: Loading dashes - path='{path}', deviceType='{deviceType}'");

        // Check if the dashes for this device type are already cached.
        if(Dashes.TryGetValue(deviceType, out var value))
        {
            Logging.Info($"DashManager: Found cached dashes for '{deviceType}' ({value.Count} dashes)");
            return value;
        }

        Logging.Info($"DashManager: No cache found for '{deviceType}', loading from disk...");

        // Otherwise load the dashes in memory.
        var dashes = new ConcurrentBag<DashMetadata>();
        var files = Directory.GetFiles(path, "*.json");
        
        // Files are parsed on several threads at once, so results go into a ConcurrentBag and
        // arrive in no fixed order; the sort below gives a stable order.
        Parallel.ForEach(files, s =>
        {
            var jsonString = File.ReadAllText(s);
            DashMetadata dash;
            try
            {
                dash = JsonConvert.DeserializeObject<DashMetadata>(jsonString);
            }
            catch (JsonException ex)
            {
                Logging.Info($"DashManager: Skipping unreadable dash file '{s}': {ex.Message}");
                return;
            }

            // A file whose JSON is the literal null deserializes to null rather than throwing.
            if (dash == null)
            {
                Logging.Info($"DashManager: Skipping empty dash file '{s}'");
                return;
            }

            dashes.Add(dash);
        });

        var ret = dashes.OrderBy(dash => dash.Name).ToList();
        Logging.Info($"DashManager: Loaded {ret.Count} dashes from '{path}'");

        // TryAdd keeps whichever list was stored first for this device type.
        if(!Dashes.ContainsKey(deviceType))
        {
            Dashes.TryAdd(deviceType, ret);
            Logging.Info($"DashManager: Cached {ret.Count} dashes for device type '{deviceType}'");
        }

        return ret;
    }

    /// <summary>
    /// Matches on the family's Source name, ignoring case under the current culture.
    /// </summary>
    internal static bool IsFontInstalled(string fontFamilyName) => Fonts.SystemFontFamilies.Any(fontFamily =>
        fontFamily.Source.Equals(fontFamilyName, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// For each page, "$..*" yields every descendant token of "items", and the objects with a
    /// "font" property contribute its value. Distinct applies per page, so a font used on two pages
    /// appears twice.
    /// </summary>
    internal static List<string> ExtractFontsFromTextFile(DashMetadata dash)
    {
        var fonts = new List<string>();
        foreach (var page in dash.pages)
        {
            var items = page["items"];
            fonts.AddRange(items.SelectTokens("$..*")
                .OfType<JObject>()
                .Where(x => x.Property("font") != null)
                .Select(x => x.Property("font")?.Value.ToString())
                .Distinct());
        }

        return fonts;
    }
}
