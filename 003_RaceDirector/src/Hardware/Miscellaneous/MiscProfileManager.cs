/*
 * Loads the pedal or handbrake profiles for a device type from a folder of JSON files and keeps
 * them cached per device type for the life of the process. On the first load for a type it makes
 * sure the folder holds that type's default profile, writing one with straight-line curves if it
 * is missing. It then reads every JSON file in parallel, skips files that fail to parse, and
 * returns the profiles sorted by name. Later calls for the same type return the cached list
 * without reading the disk.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RaceDirector.Classes
{
    internal static class MiscProfileManager
    {
        /// <summary>
        /// Keyed by device type only, so a later call for the same type with a different path still
        /// gets the first list.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<PedalProfile>> Profiles = new ConcurrentDictionary<string, List<PedalProfile>>();

        internal static async Task<List<PedalProfile>> LoadPedalProfiles(string path, string deviceType)
        {
            if (Profiles.TryGetValue(deviceType, out List<PedalProfile> loadProfiles))  return loadProfiles;

            Directory.CreateDirectory(path);

            // Device types containing either spelling of the handbrake id get the "XB1 Handbrake"
            // default; every other type gets "XP1 Pedals".
            string defaultProfileName = deviceType.Contains("XB-1Handbrake") || deviceType.Contains("XB_1Handbrake") ? "XB1 Handbrake" : "XP1 Pedals";
            string defaultProfilePath = Path.Combine(path, defaultProfileName + ".json");

            if (!File.Exists(defaultProfilePath))
            {
                CreateDefaultPedalProfile(defaultProfilePath, defaultProfileName, deviceType);
            }

            var profiles = new ConcurrentBag<PedalProfile>();
            string[] profileFiles = Directory.GetFiles(path, "*.json");
            // The loop body runs on several threads at once, so results go into a ConcurrentBag
            // rather than a List.
            await Task.Run(() => Parallel.ForEach(profileFiles, s =>
            {
                string json = File.ReadAllText(s);
                PedalProfile profile;
                try
                {
                    // Uses the same TypeNameHandling.Auto setting the default file is written
                    // with, so type hints written there are read back.
                    profile = JsonConvert.DeserializeObject<PedalProfile>(json, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, Formatting = Formatting.Indented });
                }
                catch (JsonException)
                {
                    // A file with malformed JSON is left out and the remaining files still load.
                    return;
                }

                if (profile == null) return;

                // Protection is set from the name on every load, whatever the file itself holds
                // for it.
                if (profile.ProfileName == "XP1 Pedals" || profile.ProfileName == "XB1 Handbrake")
                {
                    profile.IsProtected = true;
                }

                profiles.Add(profile);
            }));

            // The bag's order depends on thread timing, so sorting by name gives callers a stable
            // order.
            List<PedalProfile> sortedProfiles = profiles.OrderBy(profile => profile.ProfileName).ToList();
            // If another call cached this type in the meantime, that list stays cached and this
            // call returns its own copy.
            if (!Profiles.ContainsKey(deviceType)) Profiles.TryAdd(deviceType, sortedProfiles);

            return sortedProfiles;
        }

        private static void CreateDefaultPedalProfile(string filePath, string profileName, string deviceType)
        {
            bool isHandbrake = deviceType.Contains("XB-1Handbrake") || deviceType.Contains("XB_1Handbrake");
            var defaultProfile = new PedalProfile
            {
                ProfileName = profileName,
                IsProtected = true,
                Pedals = new List<Pedal>()
            };

            if (isHandbrake)
            {
                defaultProfile.Pedals.Add(new Pedal
                {
                    PedalName = "handbrake",
                    chartPoints = CreateDefaultHandbrakeCurve()
                });
            }
            else
            {
                defaultProfile.Pedals.Add(new Pedal
                {
                    PedalName = "clutch",
                    chartPoints = CreateDefaultCurve()
                });

                defaultProfile.Pedals.Add(new Pedal
                {
                    PedalName = "brake",
                    chartPoints = CreateDefaultCurve()
                });

                defaultProfile.Pedals.Add(new Pedal
                {
                    PedalName = "throttle",
                    chartPoints = CreateDefaultCurve()
                });
            }

            string json = JsonConvert.SerializeObject(defaultProfile, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, Formatting = Formatting.Indented });
            File.WriteAllText(filePath, json);
        }

        private static List<ChartPoints> CreateDefaultCurve()
        {
            var points = new List<ChartPoints>();
            for (int i = 0; i <= 6; i++)
            {
                // Seven points on the X = Y line: i * 100 / 6 rounds to 0, 17, 33, 50, 67, 83 and
                // 100.
                var value = (int)Math.Round(i * 100.0 / 6.0);
                points.Add(new ChartPoints { X = value, Y = value });
            }
            return points;
        }

        private static List<ChartPoints> CreateDefaultHandbrakeCurve()
        {
            var points = new List<ChartPoints>();
            for (int i = 0; i <= 4; i++)
            {
                // Five points on the X = Y line at 0, 25, 50, 75 and 100.
                var value = i * 25;
                points.Add(new ChartPoints { X = value, Y = value });
            }
            return points;
        }
    }
}
