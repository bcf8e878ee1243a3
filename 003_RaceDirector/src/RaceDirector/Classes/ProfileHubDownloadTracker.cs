using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Tracks downloaded community profiles locally: profile name → hub profile ID,
    /// download timestamps, and user ratings. Used for display badges and rating eligibility.
    /// </summary>
    internal static class ProfileHubDownloadTracker
    {
        private class DownloadData
        {
            public Dictionary<string, int> ProfileNameToHubId { get; set; } = new Dictionary<string, int>();
            public Dictionary<int, int> UserRatings { get; set; } = new Dictionary<int, int>();
            public Dictionary<int, DateTime> DownloadTimestamps { get; set; } = new Dictionary<int, DateTime>();
        }

        private static DownloadData _data;
        private static readonly object _lock = new object();

        private static string GetFilePath()
        {
            return Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Settings", "DDS", "hub", "downloads.json");
        }

        /// <summary>
        /// Record that a profile was downloaded from the hub.
        /// </summary>
        internal static void TrackDownload(int profileId, string localProfileName)
        {
            lock (_lock)
            {
                EnsureLoaded();
                _data.ProfileNameToHubId[localProfileName] = profileId;
                _data.DownloadTimestamps[profileId] = DateTime.UtcNow;
                Save();
            }
        }

        /// <summary>
        /// Get the hub profile ID for a local profile name, or -1 if not a community profile.
        /// </summary>
        internal static int GetHubProfileId(string localProfileName)
        {
            lock (_lock)
            {
                EnsureLoaded();
                return _data.ProfileNameToHubId.TryGetValue(localProfileName, out var id) ? id : -1;
            }
        }

        /// <summary>
        /// Check if a local profile was downloaded from the hub.
        /// </summary>
        internal static bool IsCommunityProfile(string localProfileName)
        {
            return GetHubProfileId(localProfileName) != -1;
        }

        /// <summary>
        /// Store the user's rating for a hub profile.
        /// </summary>
        internal static void SetUserRating(int profileId, int rating)
        {
            lock (_lock)
            {
                EnsureLoaded();
                _data.UserRatings[profileId] = rating;
                Save();
            }
        }

        /// <summary>
        /// Get the user's cached rating for a hub profile, or 0 if not rated.
        /// </summary>
        internal static int GetUserRating(int profileId)
        {
            lock (_lock)
            {
                EnsureLoaded();
                return _data.UserRatings.TryGetValue(profileId, out var rating) ? rating : 0;
            }
        }

        /// <summary>
        /// Check if the 10-minute cooldown has passed since download.
        /// </summary>
        internal static bool CanRate(int profileId)
        {
            lock (_lock)
            {
                EnsureLoaded();
                if (!_data.DownloadTimestamps.TryGetValue(profileId, out var downloadTime))
                    return false;
                return (DateTime.UtcNow - downloadTime).TotalMinutes >= 10;
            }
        }

        /// <summary>
        /// Minutes remaining until the user can rate, or 0 if ready.
        /// </summary>
        internal static int MinutesUntilCanRate(int profileId)
        {
            lock (_lock)
            {
                EnsureLoaded();
                if (!_data.DownloadTimestamps.TryGetValue(profileId, out var downloadTime))
                    return 0;
                var elapsed = (DateTime.UtcNow - downloadTime).TotalMinutes;
                return elapsed >= 10 ? 0 : (int)Math.Ceiling(10 - elapsed);
            }
        }

        /// <summary>
        /// Returns true if the profile is mapped to a local profile name.
        /// </summary>
        internal static bool HasDownloaded(int profileId)
        {
            lock (_lock)
            {
                EnsureLoaded();
                return _data.ProfileNameToHubId.ContainsValue(profileId);
            }
        }

        private static void EnsureLoaded()
        {
            if (_data != null) return;

            try
            {
                var filePath = GetFilePath();
                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath);
                    _data = JsonConvert.DeserializeObject<DownloadData>(json) ?? new DownloadData();
                }
                else
                {
                    _data = new DownloadData();
                }
            }
            catch (Exception ex)
            {
                Logging.Error("ProfileHubDownloadTracker: Failed to load: " + ex.Message);
                _data = new DownloadData();
            }
        }

        private static void Save()
        {
            try
            {
                var filePath = GetFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                var json = JsonConvert.SerializeObject(_data, Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                Logging.Error("ProfileHubDownloadTracker: Failed to save: " + ex.Message);
            }
        }
    }
}
