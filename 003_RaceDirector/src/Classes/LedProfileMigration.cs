/*
 * Rewrites the $type of matching JSON objects at any depth in an LED profile and returns the text,
 * unchanged when nothing applies or parsing fails.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RaceDirector.Classes;

/// <summary>
/// One-time LED profile migration: gear display effects that carry a number colour
/// are remapped to the button box gear display effect type.
/// </summary>
internal static class LedProfileMigration
{
    private const string OldGearDisplayType = "RaceDirector.Classes.LedEffects.GearDisplayEffect, RaceDirector";
    private const string ButtonboxGearDisplayType = "RaceDirector.Classes.LedEffects.ButtonboxGearDisplayEffect, RaceDirector";

    public static string Migrate(string json)
    {
        // Cheap substring checks skip parsing for profiles that cannot need the change.
        if (string.IsNullOrEmpty(json)
            || !json.Contains("GearDisplayEffect,")
            || !json.Contains("\"NumberColor\""))
        {
            return json;
        }

        try
        {
            if (JToken.Parse(json) is not JContainer root)
            {
                return json;
            }

            var changed = false;
            // ToList snapshots every object before values are replaced inside the loop.
            foreach (var effect in root.DescendantsAndSelf().OfType<JObject>().ToList())
            {
                if ((string)effect["$type"] == OldGearDisplayType && effect["NumberColor"] != null)
                {
                    effect["$type"] = ButtonboxGearDisplayType;
                    changed = true;
                }
            }

            // Indented, reformatted output is produced only when something changed; otherwise the
            // original string is returned as is.
            return changed ? root.ToString(Formatting.Indented) : json;
        }
        catch (JsonException)
        {
            return json;
        }
    }
}
