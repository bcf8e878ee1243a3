/*
 * Finds and loads the built-in LED profile for a device from JSON resources embedded in the
 * assembly. Both GetFactoryDefault overloads turn a device type, or its name, into a file name by
 * substring matching. They then hand that name to LoadProfileFromResource, which migrates and
 * deserializes the JSON. HasFactoryDefault uses the same mapping but only checks that the resource
 * exists. Every failure is logged and reported as null or false instead of an exception.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using RaceDirector.Classes.LedEffects;

namespace RaceDirector.Classes;

/// <summary>
/// Manages built-in factory default profiles that cannot be deleted by the user
/// </summary>
public static class FactoryProfileManager
{
    /// <summary>
    /// Joined to a file name with a dot to form the manifest resource name, e.g.
    /// "RaceDirector.Assets.profiles.leds.MPX.json".
    /// </summary>
    private const string ResourceNamespace = "RaceDirector.Assets.profiles.leds";

    public static LedProfile GetFactoryDefault(Type deviceType)
    {
        // A null deviceType is logged as "null"; GetResourceName then returns null and the method
        // returns null.
        Logging.Info($"GetFactoryDefault called for device type: {deviceType?.Name ?? "null"}");
        string resourceName = GetResourceName(deviceType);
        Logging.Info($"Resource name resolved to: {resourceName ?? "null"}");
        
        if (string.IsNullOrEmpty(resourceName))
        {
            Logging.Info("No factory default profile defined for device type: " + deviceType?.Name);
            return null;
        }

        return LoadProfileFromResource(resourceName);
    }

    /// <summary>
    /// Uses the same substring rules as the Type overload, applied directly to the given text.
    /// </summary>
    public static LedProfile GetFactoryDefault(string deviceTypeName)
    {
        string resourceName = GetResourceNameFromString(deviceTypeName);
        if (string.IsNullOrEmpty(resourceName))
        {
            Logging.Info("No factory default profile defined for device: " + deviceTypeName);
            return null;
        }

        return LoadProfileFromResource(resourceName);
    }

    /// <summary>
    /// Checks if a factory default exists for the given device type
    /// </summary>
    public static bool HasFactoryDefault(Type deviceType)
    {
        string resourceName = GetResourceName(deviceType);
        if (string.IsNullOrEmpty(resourceName))
            return false;

        // Returns true whenever the resource exists, even if its JSON would fail to parse in
        // LoadProfileFromResource.
        string fullResourceName = $"{ResourceNamespace}.{resourceName}";
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(fullResourceName);
        return stream != null;
    }

    private static string GetResourceName(Type deviceType)
    {
        // Only the type's simple Name is matched, not its namespace.
        return deviceType == null ? null : GetResourceNameFromString(deviceType.Name);
    }

    private static string GetResourceNameFromString(string deviceTypeName)
    {
        // Null or empty names have no mapping.
        if (string.IsNullOrEmpty(deviceTypeName))
            return null;

        // Map device names to their resource file names
        if (deviceTypeName.Contains("P911") || deviceTypeName.Contains("RSR"))
            return "Porsche_911_RSR.json";
        // Checks run top to bottom and the first case-sensitive substring hit wins, so a name
        // containing both "RSR" and "W15" resolves to the Porsche 911 RSR file.
        if (deviceTypeName.Contains("W15"))
            return "Mercedes-AMG_W15.json";
        if (deviceTypeName.Contains("MPX"))
            return "MPX.json";
        if (deviceTypeName.Contains("DDU5"))
            return "DDU5.json";
        // DDU10 maps to a file whose name is not derived from the device name.
        if (deviceTypeName.Contains("DDU10"))
            return "Porsche_911_GT3_Cup.json";
        if (deviceTypeName.Contains("Brows"))
            return "Brows.json";
        if (deviceTypeName.Contains("GTSL_Pro"))
            return "Alnonor_GTSL_Pro.json";
        if (deviceTypeName.Contains("GTSL_Ultimate"))
            return "Alnonor_GTSL_Ultimate.json";

        // Any other name has no factory profile.
        return null;
    }

    private static LedProfile LoadProfileFromResource(string resourceName)
    {
        string fullResourceName = $"{ResourceNamespace}.{resourceName}";
        var assembly = Assembly.GetExecutingAssembly();

        Logging.Info("Loading factory profile from resource: " + fullResourceName);

        try
        {
            using var stream = assembly.GetManifestResourceStream(fullResourceName);
            // A null stream means no resource has this name; all embedded resource names are
            // logged to help spot a mismatch.
            if (stream == null)
            {
                Logging.Error("Factory default resource not found: " + fullResourceName);
                // Log all available resources for debugging
                var resources = assembly.GetManifestResourceNames();
                Logging.Info("Available embedded resources: " + string.Join(", ", resources));
                return null;
            }

            using var reader = new StreamReader(stream);
            string json = reader.ReadToEnd();
            
            // Migrate rewrites the raw JSON before parsing; TypeNameHandling.Auto lets "$type"
            // entries in the file choose concrete types for polymorphic members.
            var profile = JsonConvert.DeserializeObject<LedProfile>(LedProfileMigration.Migrate(json), new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto
            });
            
            // The deserializer can return null, e.g. when the JSON text is "null".
            if (profile != null)
            {
                // Ensure the collection is initialized
                profile.LedEffects ??= [];
                
                // Forced to false whatever the resource JSON contains.
                profile.IsDefaultProfile = false;
                
                Logging.Info($"Loaded factory default profile: {profile.Name} with {profile.LedEffects.Count} effects");
            }
            else
            {
                Logging.Error("Failed to deserialize factory profile from resource: " + resourceName);
            }

            // Each call parses the resource again, so every caller gets its own new profile
            // object.
            return profile;
        }
        catch (Exception ex)
        {
            // Failures in reading, migration or parsing all end here, so callers must handle a
            // null result.
            Logging.Error($"Failed to load factory default profile '{resourceName}': {ex.Message}");
            return null;
        }
    }
}
