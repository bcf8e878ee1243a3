/*
 * Holds a JSON-saved LED profile: its metadata, brightness, a flat effect list, per-unit effect
 * lists and flags marking a device's built-in default. GetDefaultProfileName maps a device-type
 * string to a default profile name, and IsDefaultForDeviceType compares that name with this
 * profile's Name. GetColours reads the live gear from SimConnectorManager and the shared
 * CurrentPage, then merges the output of each effect that passes the filters into one map from LED
 * index to colour.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace RaceDirector.Classes
{
    public class LedProfile
    {
        /// <summary>
        /// Static, so one page value is shared by every profile, and it is never saved; a value of
        /// 0 or less turns off page filtering in GetColours.
        /// </summary>
        [JsonIgnore]
        public static int CurrentPage
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        public string Author
        {
            get;
            set;
        }

        public Version Version
        {
            get;
            set;
        }

        public byte brightness
        {
            get;
            set;
        }

        public System.Collections.ObjectModel.ObservableCollection<LedEffects.LedEffect> LedEffects
        {
            get;
            set;
        }

        [JsonProperty]
        public Dictionary<string, System.Collections.ObjectModel.ObservableCollection<LedEffects.LedEffect>> UnitEffects { get; set; }

        // Optional per-unit friendly names (unit key -> name); null when none were saved.
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string>? UnitNames { get; set; }

        [JsonProperty]
        public bool ButtonboxPagesAssigned { get; set; } = false;

        /// <summary>
        /// Derived from IsDefaultProfile and not saved, so only the default flag decides
        /// protection.
        /// </summary>
        [JsonIgnore]
        public bool IsDeleteProtected => IsDefaultProfile;

        // Alias
        [JsonIgnore]
        public bool IsProtected => IsDeleteProtected;

        [JsonProperty]
        public bool IsDefaultProfile { get; set; } = false;

        /// <summary>
        /// Substring checks run in order and the first match wins, so any string containing "RSR"
        /// gives the 911 RSR name; null or unmatched input falls through to "Default".
        /// </summary>
        public static string GetDefaultProfileName(string deviceType)
        {
            if (deviceType?.Contains("P911") == true || deviceType?.Contains("RSR") == true)
            {
                return "Porsche 911 RSR";
            }
            else if (deviceType?.Contains("W15") == true)
            {
                return "Mercedes-AMG W15";
            }
            else if (deviceType?.Contains("MK3") == true)
            {
                return "Alnonor MK3";
            }
            else if (deviceType?.Contains("963") == true)
            {
                return "Porsche 963";
            }
            else if (deviceType?.Contains("MPX") == true)
            {
                return "MPX";
            }
            else if (deviceType?.Contains("DDU5") == true)
            {
                return "DDU5";
            }
            else if (deviceType?.Contains("DDU10") == true)
            {
                return "Porsche 911 GT3 Cup";
            }
            else if (deviceType?.Contains("Brows") == true)
            {
                return "Brows";
            }
            else if (deviceType?.Contains("GTSL_Pro") == true)
            {
                return "Alnonor GTSL Pro";
            }
            else if (deviceType?.Contains("GTSL_Ultimate") == true)
            {
                return "Alnonor GTSL Ultimate";
            }

            return "Default";
        }

        public bool IsDefaultForDeviceType(string deviceType)
        {
            string expected = GetDefaultProfileName(deviceType);
            // Both tests are needed: a profile that merely has the default name, without
            // IsDefaultProfile set, is not treated as the default.
            return IsDefaultProfile && Name == expected;
        }

        /// <summary>
        /// exclude is compared by reference and leaves out one effect from the result.
        /// </summary>
        public Dictionary<int, Color> GetColours(LedEffects.LedEffect exclude = null)
        {
            Dictionary<int, Color> dict = new Dictionary<int, Color>();
            int currentGear = RaceDirector.Classes.LedEffects.LedEffect.ParseCurrentGear(SimConnectorManager.SimDataStruct.gear);

            // Walks backwards so earlier effects are written last and win on shared LEDs: if
            // entries 0 and 3 both set LED 5, entry 0's colour is kept.
            for (int i = LedEffects.Count - 1; i >= 0; i--)
            {
                if (LedEffects[i] == exclude) continue;
                // Gear 0 means the effect applies in every gear.
                if (LedEffects[i].Gear != 0 && LedEffects[i].Gear != currentGear) continue;
                // An effect with Page 0 shows on every page.
                if (CurrentPage > 0 && LedEffects[i].Page != 0 && LedEffects[i].Page != CurrentPage) continue;
                

                // Effects with an empty Binding, or that are disabled, are skipped without calling
                // Update.
                if (LedEffects[i].Binding.Length > 0)
                {
                    if (LedEffects[i].Enabled)
                    {
                        foreach (KeyValuePair<int, Color> kvp in LedEffects[i].Update())
                        {
                            dict[kvp.Key] = kvp.Value;
                        }
                    }
                }
            }

            // LEDs that no effect sets are absent from the map rather than given a colour.
            return dict;
        }
    }
}
