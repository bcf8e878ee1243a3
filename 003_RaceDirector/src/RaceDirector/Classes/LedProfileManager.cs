/*
 * Builds, reads, writes and caches LED profiles stored as one JSON file per profile in a directory
 * for each device type. Every read goes through the same pipeline: LedProfileMigration.Migrate
 * rewrites the text, EnsureProfileTypes checks each "$type" entry, and then Json.NET deserializes
 * with TypeNameHandling.Auto. LoadProfiles and ImportProfile then compile each effect's Binding
 * with LedBindings.EvaluateExpression. LoadProfiles calls EnsureDefaultProfile before scanning, so
 * a default file can be written before the directory is read. CreateDefaultProfile picks a
 * built-in shift-light and flag layout by testing substrings of the device type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RaceDirector.Classes.LedEffects;

namespace RaceDirector.Classes;

internal static class LedProfileManager
{
    /// <summary>
    /// Sorted profile lists keyed by device type. LoadProfiles adds an entry only when the key is
    /// absent, so a later load for the same device type returns a new list but leaves the first
    /// cached list in place.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<LedProfile>> Profiles = new();

    /// <summary>
    /// Turns the type and assembly parts of a "$type" string into a Type. The settings below name
    /// no binder, so Json.NET uses this binder class too, and the check sees the same type that
    /// deserialization would create.
    /// </summary>
    private static readonly Newtonsoft.Json.Serialization.DefaultSerializationBinder TypeResolver = new();

    /// <summary>
    /// Parses the JSON and visits every "$type" property at any depth. It throws
    /// JsonSerializationException if any of them resolves to a type that IsProfileType rejects. It
    /// must run before DeserializeObject, because deserialization creates the named types.
    /// Malformed JSON makes Parse throw, and the caller's catch handles that.
    /// </summary>
    private static void EnsureProfileTypes(string json)
    {
        // A scalar root such as 42 or "x" holds no properties, so there is nothing to check.
        if (Newtonsoft.Json.Linq.JToken.Parse(json) is not Newtonsoft.Json.Linq.JContainer root) return;
        foreach (var property in root.Descendants().OfType<Newtonsoft.Json.Linq.JProperty>().Where(p => p.Name == "$type"))
        {
            // A JSON null value becomes an empty name and goes through the same check.
            var name = (string)property.Value ?? string.Empty;
            // Finds the first comma outside square brackets, which splits the type name from the
            // assembly name. For "List`1[[X.Y, Lib]], mscorlib" the comma after X.Y is at depth 2
            // and is skipped. Depth is back to 0 at the next comma, so split lands there and the
            // loop stops. For "A.B, Asm" split is 3.
            int depth = 0, split = -1;
            for (int i = 0; i < name.Length && split < 0; i++)
            {
                if (name[i] == '[') depth++;
                else if (name[i] == ']') depth--;
                else if (name[i] == ',' && depth == 0) split = i;
            }

            // With no top-level comma the whole trimmed string is the type name.
            var typeName = split < 0 ? name.Trim() : name.Substring(0, split).Trim();
            // No assembly part gives a null assembly name rather than an empty one.
            var assemblyName = split < 0 ? null : name.Substring(split + 1).Trim();
            var type = TypeResolver.BindToType(assemblyName, typeName);
            // IsProfileType returns false for a null Type, so a name that resolves to nothing is
            // rejected here too.
            if (!IsProfileType(type))
                throw new Newtonsoft.Json.JsonSerializationException($"Type '{name}' is not allowed in LED profiles.");
        }
    }

    /// <summary>
    /// Accepts a type if it is declared in the same assembly as LedProfile, if it is an array of an
    /// accepted type, or if it is a generic IEnumerable whose generic arguments are all accepted.
    /// For example, List&lt;LedEffect&gt; passes if LedEffect lives in that assembly, while
    /// List&lt;string&gt; fails because string does not.
    /// </summary>
    private static bool IsProfileType(Type type)
    {
        if (type == null) return false;
        // Recurses through the element type, so jagged arrays are checked down to their innermost
        // element.
        if (type.IsArray) return IsProfileType(type.GetElementType());
        if (type.Assembly == typeof(LedProfile).Assembly) return true;
        return type.IsGenericType
               && typeof(System.Collections.IEnumerable).IsAssignableFrom(type)
               && type.GetGenericArguments().All(IsProfileType);
    }

    /// <summary>
    /// Returns the device type's profiles with the default profile first. It creates the directory
    /// if needed, ensures the default file, and reads every *.json file in parallel. It also resets
    /// each profile's default flag from its name. A file that fails at any step is left out without
    /// a log entry.
    /// </summary>
    internal static async Task<List<LedProfile>> LoadProfiles(string path, string deviceType)
    {
        // The parallel loop adds from several threads, so a thread-safe bag is used. Its order is
        // unspecified, which is why the result is sorted afterwards.
        var profiles = new ConcurrentBag<LedProfile>();
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        // Runs before GetFiles so that a newly written default file is part of the scan. The
        // returned profile is discarded, and the default entry in the list comes from re-reading
        // the file. If that file cannot be read, the list has no default profile.
        await EnsureDefaultProfile(path, deviceType);
        var profileFiles = Directory.GetFiles(path, "*.json");
        if (profileFiles.Length > 0)
        {
            // Task.Run moves the blocking Parallel.ForEach off the caller's thread so the await
            // does not hold it.
            await Task.Run(() => Parallel.ForEach(profileFiles, s =>
            {
                // Any exception from reading, migrating, the type check, deserializing or binding
                // evaluation skips only this file. A null LedEffects collection also ends up here.
                try
                {
                    var json = File.ReadAllText(s);
                    json = LedProfileMigration.Migrate(json);
                    // The type check runs on the migrated text, which is the same text that is
                    // then deserialized.
                    EnsureProfileTypes(json);
                    // TypeNameHandling.Auto honours "$type" entries. That is why
                    // EnsureProfileTypes must have passed first.
                    LedProfile profile = Newtonsoft.Json.JsonConvert.DeserializeObject<LedProfile>(json, new Newtonsoft.Json.JsonSerializerSettings
                    {
                        TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                        Formatting = Newtonsoft.Json.Formatting.Indented
                    });

                    // A file holding the JSON literal null deserializes to null and is skipped.
                    if (profile != null)
                    {
                        // Only effects with a non-blank Binding get an Expression. Other effects
                        // keep whatever value was deserialized.
                        foreach (var effect in profile.LedEffects.Where(effects => !string.IsNullOrWhiteSpace(effects.Binding)))
                        {
                            effect.Expression = LedBindings.EvaluateExpression(effect.Binding);
                        }

                        // Ensure IsDefaultProfile is set correctly
                        var defaultProfileName = LedProfile.GetDefaultProfileName(deviceType);
                        // The name decides default status, not the stored flag. A profile whose
                        // Name equals the default name becomes default whatever its file is
                        // called, and every other profile loses the flag.
                        if (profile.Name == defaultProfileName)
                        {
                            profile.IsDefaultProfile = true;
                        }
                        else if (profile.IsDefaultProfile)
                        {
                            // If another profile claims to be default, clear its default status
                            profile.IsDefaultProfile = false;
                        }

                        // Only profiles that got through every earlier step reach the bag.
                        profiles.Add(profile);
                    }
                }
                catch (Exception)
                {
                }
            }));
        }

        // Sort profiles - default profile first, then alphabetically
        string defaultProfileName = LedProfile.GetDefaultProfileName(deviceType);
        // The default profile gets the key "0" and the others sort by their own names. For "Beta",
        // "Alpha" and the default, the keys are "Beta", "Alpha" and "0", which gives default,
        // Alpha, Beta. Duplicate names are kept.
        var sortedProfiles = profiles.OrderBy(profile => 
            profile.Name == defaultProfileName ? "0" : profile.Name).ToList();

        //Add profiles to the concurrent dictionary
        if (!Profiles.ContainsKey(deviceType)) Profiles.TryAdd(deviceType, sortedProfiles);

        // Both the cached and the uncached case return this new list, even when the cache kept an
        // earlier one.
        return sortedProfiles;
    }

    /// <summary>
    /// If the file exists, it is read and returned with IsDefaultProfile forced true, and its
    /// bindings are not evaluated. On a null result or any exception, a fresh in-memory profile is
    /// returned and the file is left untouched. If the file is missing, a fresh profile is built
    /// and written, and the profile is still returned if the write fails.
    /// </summary>
    internal static async Task<LedProfile> EnsureDefaultProfile(string path, string deviceType)
    {
        string defaultProfileName = LedProfile.GetDefaultProfileName(deviceType);
        // The default name plus .json is the same path SaveProfile uses for a profile carrying
        // that name.
        var defaultProfilePath = Path.Combine(path, defaultProfileName + ".json");
        if (File.Exists(defaultProfilePath))
        {
            try
            {
                var json = File.ReadAllText(defaultProfilePath);
                json = LedProfileMigration.Migrate(json);
                // Throws on disallowed types or malformed JSON, and the catch below turns that
                // into the fallback.
                EnsureProfileTypes(json);
                LedProfile existingProfile = Newtonsoft.Json.JsonConvert.DeserializeObject<LedProfile>(json, new Newtonsoft.Json.JsonSerializerSettings
                {
                    TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                    Formatting = Newtonsoft.Json.Formatting.Indented
                });

                if (existingProfile != null)
                {
                    // Forced true whatever the file stored, matching the name rule in
                    // LoadProfiles.
                    existingProfile.IsDefaultProfile = true;
                    return existingProfile; // Return existing profile, preserving user modifications
                }

                // Deserialization returned null - file might be empty or invalid JSON
                Logging.Error($"Default profile deserialization returned null for {deviceType} - file may be corrupt. Creating fallback profile in memory only.");
                // For example, a file that holds the JSON literal null ends here; an empty file
                // makes Parse throw and goes to the catch.
                return CreateDefaultProfile(deviceType);
            }
            catch (Exception ex)
            {
                // Log error but DON'T recreate - preserve user's existing profile
                Logging.Error($"Error reading existing Default profile for {deviceType}: {ex.Message}. Using fallback profile in memory only - existing file preserved.");
                // The fallback is never written, so the unreadable file survives for a later fix
                // by hand.
                return CreateDefaultProfile(deviceType);
            }
        }

        // Create new Default profile since it doesn't exist
        var defaultProfile = CreateDefaultProfile(deviceType);

        // Save the new profile to disk
        try
        {
            // Auto writes "$type" only where an object's runtime type differs from its declared
            // type, such as a derived effect inside the LedEffects collection. This lets that type
            // be restored on read.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(defaultProfile, new Newtonsoft.Json.JsonSerializerSettings
            {
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                Formatting = Newtonsoft.Json.Formatting.Indented
            });
            // Runs only when no default file existed, so an existing default is never overwritten
            // here.
            File.WriteAllText(defaultProfilePath, json);
            Logging.Info($"Created Default profile for device type: {deviceType}");
        }
        catch (Exception ex)
        {
            Logging.Error($"Error creating Default profile for {deviceType}: {ex.Message}");
        }

        return defaultProfile;
    }

    /// <summary>
    /// Builds the built-in default profile in memory without saving it. The branches test
    /// substrings of the device type in order and the first match wins. A type containing both
    /// "RSR" and "MK3" therefore takes the P911/RSR branch.
    /// </summary>
    private static LedProfile CreateDefaultProfile(string deviceType)
    {
        string defaultProfileName = LedProfile.GetDefaultProfileName(deviceType);
        // The effect collection starts empty and each branch below fills it. P911/RSR gets shift
        // LEDs 3–12, 963/MK3 gets 15–24, W15 gets 3–17 and MPX gets 3–12, each with flag effects.
        // DDU5 gets 5–14 and DDU10 gets 4–19, with no flags. Any other type gets one green LED 0
        // gated on [dd.alwaysOn].
        var profile = new LedProfile
        {
            Name = defaultProfileName,
            Description = $"Default LED profile for {defaultProfileName}",
            Author = "RaceDirector",
            Version = new Version(1, 0, 0, 0),
            brightness = 255,
            IsDefaultProfile = true,
            LedEffects = new System.Collections.ObjectModel.ObservableCollection<LedEffect>()
        };

        // Add device-specific effects based on device type
        if (deviceType.Contains("P911") || deviceType.Contains("RSR"))
        {
            // P911/RSR Shift Lights - using GearBasedShiftLightsEffect with LED mapping
            profile.LedEffects.Add(new RaceDirector.Classes.LedEffects.GearBasedShiftLightsEffect
            {
                Name = "Shift Lights",
                Enabled = true,
                Binding = "[dd.rpmPercentage]",
                DefaultRpmRange = 2000,
                UseFallbackProfile = true,
                TargetColours = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>
                {
                    new(3, System.Windows.Media.Colors.Green),
                    new(4, System.Windows.Media.Colors.Green),
                    new(5, System.Windows.Media.Colors.Green),
                    new(6, System.Windows.Media.Colors.Yellow),
                    new(7, System.Windows.Media.Colors.Yellow),
                    new(8, System.Windows.Media.Colors.Yellow),
                    new(9, System.Windows.Media.Colors.Yellow),
                    new(10, System.Windows.Media.Colors.Red),
                    new(11, System.Windows.Media.Colors.Red),
                    new(12, System.Windows.Media.Colors.Red)
                }
            });

            // Add steering wheel flag effects
            AddSteeringWheelFlagEffects(profile);
        }
        else if (deviceType.Contains("963") || deviceType.Contains("MK3"))
        {
            // P963 Shift Lights - using Gear-Based Shift Lights with LED mapping
            profile.LedEffects.Add(new Classes.LedEffects.GearBasedShiftLightsEffectP963
            {
                Name = "Shift Lights",
                Enabled = true,
                Binding = "[dd.RPM]",
                FallbackMinPercent = 76,
                FallbackMaxPercent = 95,
                DefaultRpmRange = 2000,
                UseFallbackProfile = true,
                TargetColours = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>
                {
                    new(15, System.Windows.Media.Colors.Green),
                    new(16, System.Windows.Media.Colors.Green),
                    new(17, System.Windows.Media.Colors.Green),
                    new(18, System.Windows.Media.Colors.Yellow),
                    new(19, System.Windows.Media.Colors.Yellow),
                    new(20, System.Windows.Media.Colors.Yellow),
                    new(21, System.Windows.Media.Colors.Yellow),
                    new(22, System.Windows.Media.Colors.Red),
                    new(23, System.Windows.Media.Colors.Red),
                    new(24, System.Windows.Media.Colors.Red)
                }
            });

            // Add steering wheel flag effects (P963 layout)
            AddSteeringWheelFlagEffects(profile, new int[] { 12, 27 }, new int[] { 13, 26 }, new int[] { 14, 25 });
        }
        else if (deviceType.Contains("W15"))
        {
            // W15 Shift Lights - using GearBasedShiftLightsEffectW15 with LED mapping
            profile.LedEffects.Add(new Classes.LedEffects.GearBasedShiftLightsEffectW15
            {
                Name = "Shift Lights",
                Enabled = true,
                Binding = "[dd.rpmPercentage]",
                FallbackMinPercent = 76,
                FallbackMaxPercent = 95,
                UseFallbackProfile = true,
                TargetColours = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>
                {
                    // Green section (3-7)
                    new(3, System.Windows.Media.Colors.Green),
                    new(4, System.Windows.Media.Colors.Green),
                    new(5, System.Windows.Media.Colors.Green),
                    new(6, System.Windows.Media.Colors.Green),
                    new(7, System.Windows.Media.Colors.Green),
                    // Yellow section (8-12)
                    new(8, System.Windows.Media.Colors.Yellow),
                    new(9, System.Windows.Media.Colors.Yellow),
                    new(10, System.Windows.Media.Colors.Yellow),
                    new(11, System.Windows.Media.Colors.Yellow),
                    new(12, System.Windows.Media.Colors.Yellow),
                    // Red section (13-17)
                    new(13, System.Windows.Media.Colors.Red),
                    new(14, System.Windows.Media.Colors.Red),
                    new(15, System.Windows.Media.Colors.Red),
                    new(16, System.Windows.Media.Colors.Red),
                    new(17, System.Windows.Media.Colors.Red)
                }
            });

            // Add steering wheel flag effects
            AddSteeringWheelFlagEffects(profile);
        }
        else if (deviceType.Contains("MPX"))
        {
            // MPX Shift Lights - using GearBasedShiftLightsEffect with LED mapping (12 LEDs)
            profile.LedEffects.Add(new RaceDirector.Classes.LedEffects.GearBasedShiftLightsEffect
            {
                Name = "Shift Lights",
                Enabled = true,
                Binding = "[dd.rpmPercentage]",
                DefaultRpmRange = 2000,
                UseFallbackProfile = true,
                TargetColours = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>
                {
                    // Green section (3-5), yellow section (6-9)
                    new(3, System.Windows.Media.Colors.Green),
                    new(4, System.Windows.Media.Colors.Green),
                    new(5, System.Windows.Media.Colors.Green),
                    new(6, System.Windows.Media.Colors.Yellow),
                    new(7, System.Windows.Media.Colors.Yellow),
                    new(8, System.Windows.Media.Colors.Yellow),
                    new(9, System.Windows.Media.Colors.Yellow),
                    // Red section (10-12)
                    new(10, System.Windows.Media.Colors.Red),
                    new(11, System.Windows.Media.Colors.Red),
                    new(12, System.Windows.Media.Colors.Red)
                }
            });

            // Add steering wheel flag effects
            AddSteeringWheelFlagEffects(profile);
        }
        else if (deviceType.Contains("DDU5"))
        {
            // DDU5 Shift Lights - using GearBasedShiftLightsEffectDDU5 with LED mapping (1-indexed: 5-14)
            profile.LedEffects.Add(new Classes.LedEffects.GearBasedShiftLightsEffectDDU5
            {
                Name = "Shift Lights",
                Enabled = true,
                Binding = "[dd.rpmPercentage]",
                FallbackMinPercent = 76,
                FallbackMaxPercent = 95,
                UseFallbackProfile = true,
                TargetColours = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>
                {
                    // Green section (5-7)
                    new(5, System.Windows.Media.Colors.Green),
                    new(6, System.Windows.Media.Colors.Green),
                    new(7, System.Windows.Media.Colors.Green),
                    // Yellow section (8-11)
                    new(8, System.Windows.Media.Colors.Yellow),
                    new(9, System.Windows.Media.Colors.Yellow),
                    new(10, System.Windows.Media.Colors.Yellow),
                    new(11, System.Windows.Media.Colors.Yellow),
                    // Red section (12-14)
                    new(12, System.Windows.Media.Colors.Red),
                    new(13, System.Windows.Media.Colors.Red),
                    new(14, System.Windows.Media.Colors.Red)
                }
            });
        }
        else if (deviceType.Contains("DDU10"))
        {
            // DDU-CLUBSPORT-10 Shift Lights - using GearBasedShiftLightsEffectDDU10 with LED mapping (1-indexed: 4-19)
            profile.LedEffects.Add(new Classes.LedEffects.GearBasedShiftLightsEffectDDU10
            {
                Name = "Shift Lights",
                Enabled = true,
                Binding = "[dd.rpmPercentage]",
                FallbackMinPercent = 76,
                FallbackMaxPercent = 95,
                UseFallbackProfile = true,
                TargetColours = new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>
                {
                    // Row 1 - Green section (4-6)
                    new(4, System.Windows.Media.Colors.Green),
                    new(5, System.Windows.Media.Colors.Green),
                    new(6, System.Windows.Media.Colors.Green),
                    // Row 1 - Yellow section (7-9), then red section (10-13)
                    new(7, System.Windows.Media.Colors.Yellow),
                    new(8, System.Windows.Media.Colors.Yellow),
                    new(9, System.Windows.Media.Colors.Yellow),
                    new(10, System.Windows.Media.Colors.Red),
                    new(11, System.Windows.Media.Colors.Red),
                    new(12, System.Windows.Media.Colors.Red),
                    new(13, System.Windows.Media.Colors.Red),
                    // Row 2 - Yellow section (14-16)
                    new(14, System.Windows.Media.Colors.Yellow),
                    new(15, System.Windows.Media.Colors.Yellow),
                    new(16, System.Windows.Media.Colors.Yellow),
                    // Row 2 - Green section (17-19)
                    new(17, System.Windows.Media.Colors.Green),
                    new(18, System.Windows.Media.Colors.Green),
                    new(19, System.Windows.Media.Colors.Green)
                }
            });
        }
        else
        {
            // Other devices - single status LED
            profile.LedEffects.Add(new RaceDirector.Classes.LedEffects.StaticEffect(
                new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>
                {
                    new(0, System.Windows.Media.Colors.Green)
                },
                "[dd.alwaysOn] == True",
                "Status LED", 0
            )
            {
                // An object initializer runs after the constructor, so these values override
                // anything the constructor set from its arguments.
                Name = "Status LED",
                Enabled = true
            });
        }

        // The caller decides whether to save the result. Only EnsureDefaultProfile's missing-file
        // path writes it.
        return profile;
    }

    /// <summary>
    /// Writes the profile to any chosen path with the same settings used for saving, overwriting an
    /// existing file. Any exception, including a null profile, is logged and turned into false.
    /// </summary>
    internal static bool ExportProfile(LedProfile profile, string filePath)
    {
        try
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(profile, new Newtonsoft.Json.JsonSerializerSettings
            {
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                Formatting = Newtonsoft.Json.Formatting.Indented
            });
            File.WriteAllText(filePath, json);
            Logging.Info($"LED profile exported to: {filePath}");
            return true;
        }
        catch (Exception ex)
        {
            Logging.Error($"Error exporting LED profile: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Uses the same read pipeline as LoadProfiles, including migration, type check and binding
    /// evaluation, but leaves the default flag as stored. It does not save or cache the profile. It
    /// returns null when any step throws or when the file holds the JSON literal null.
    /// </summary>
    internal static LedProfile ImportProfile(string filePath)
    {
        try
        {
            var json = File.ReadAllText(filePath);
            json = LedProfileMigration.Migrate(json);
            EnsureProfileTypes(json);
            LedProfile profile = Newtonsoft.Json.JsonConvert.DeserializeObject<LedProfile>(json, new Newtonsoft.Json.JsonSerializerSettings
            {
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                Formatting = Newtonsoft.Json.Formatting.Indented
            });

            if (profile != null)
            {
                // Process bindings
                foreach (var effect in profile.LedEffects.Where(e => !string.IsNullOrWhiteSpace(e.Binding)))
                {
                    effect.Expression = LedBindings.EvaluateExpression(effect.Binding);
                }

                Logging.Info($"LED profile imported from: {filePath}");
            }

            return profile;
        }
        catch (Exception ex)
        {
            Logging.Error($"Error importing LED profile: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Tries the given name first, then the fallback name, then a fixed name, so the result is
    /// never empty. For example, name "  ../ " cleans to empty and moves on to the fallback, while
    /// "GT3/Night" becomes "GT3Night".
    /// </summary>
    internal static string SafeImportName(string name, string fallbackName)
    {
        var cleanedName = CleanFileName(name);
        if (cleanedName.Length > 0) return cleanedName;

        cleanedName = CleanFileName(fallbackName);
        return cleanedName.Length > 0 ? cleanedName : "Imported profile";
    }

    private static string CleanFileName(string name)
    {
        // Null, empty and whitespace-only names give an empty string, which tells SafeImportName
        // to try its next option.
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        var invalid = Path.GetInvalidFileNameChars();
        // Removes every character the platform rejects in file names, then trims surrounding
        // whitespace.
        var cleaned = new string(name.Where(c => Array.IndexOf(invalid, c) < 0).ToArray()).Trim();
        // Also strips leading and trailing dots and spaces. For example, " .a. " becomes ".a."
        // after the first trim and "a" here, and ".." becomes empty.
        return cleaned.Trim('.', ' ');
    }

    /// <summary>
    /// Writes the profile to its Name plus .json inside the directory, overwriting a file of that
    /// name. For the default name this is the path EnsureDefaultProfile reads. Any exception,
    /// including a null profile, is logged and turned into false.
    /// </summary>
    internal static bool SaveProfile(LedProfile profile, string directoryPath)
    {
        try
        {
            // Name is used exactly as given here. SafeImportName is the helper in this class that
            // produces a name with invalid file-name characters removed.
            var filePath = Path.Combine(directoryPath, $"{profile.Name}.json");
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(profile, new Newtonsoft.Json.JsonSerializerSettings
            {
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto,
                Formatting = Newtonsoft.Json.Formatting.Indented
            });
            File.WriteAllText(filePath, json);
            Logging.Info($"LED profile saved: {filePath}");
            return true;
        }
        catch (Exception ex)
        {
            Logging.Error($"Error saving LED profile: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Appends three StaticEffect flag effects, green, then yellow, then blue, after the effects
    /// already in the profile. Each one lights its LED indices in one colour when its binding
    /// expression holds. Omitted arrays fall back to the pairs 0/15, 1/14 and 2/13, and the 963/MK3
    /// branch passes 12/27, 13/26 and 14/25 instead.
    /// </summary>
    private static void AddSteeringWheelFlagEffects(LedProfile profile, int[] green = null, int[] yellow = null, int[] blue = null)
    {
        // ??= assigns only when the caller passed null or left the argument out.
        green ??= [0, 15];
        yellow ??= [1, 14];
        blue ??= [2, 13];
        // Add green flag effect
        profile.LedEffects.Add(new RaceDirector.Classes.LedEffects.StaticEffect(
            new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>(
                green.Select(led => new KeyValuePair<int, System.Windows.Media.Color>(led, System.Windows.Media.Colors.Green))
            ),
            "[dd.greenActive] == True",
            "Green flag", 0
        )
        {
            // The initializer runs after the constructor, so Name and Enabled are set whatever the
            // constructor arguments did.
            Name = "Green flag",
            Enabled = true
        });

        // Add yellow flag effect
        profile.LedEffects.Add(new RaceDirector.Classes.LedEffects.StaticEffect(
            new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>(
                yellow.Select(led => new KeyValuePair<int, System.Windows.Media.Color>(led, System.Windows.Media.Colors.Yellow))
            ),
            "[dd.yellowActive] == True",
            "Yellow flag", 0
        )
        {
            // Same pattern as the green effect, with the yellow indices and the [dd.yellowActive]
            // condition.
            Name = "Yellow flag",
            Enabled = true
        });

        // Add blue flag effect
        profile.LedEffects.Add(new RaceDirector.Classes.LedEffects.StaticEffect(
            new System.Collections.ObjectModel.ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>(
                blue.Select(led => new KeyValuePair<int, System.Windows.Media.Color>(led, System.Windows.Media.Colors.Blue))
            ),
            "[dd.blueActive] == True",
            "Blue flag", 0
        )
        {
            // Same pattern again for blue, and this is the last effect this helper adds.
            Name = "Blue flag",
            Enabled = true
        });
    }
}
