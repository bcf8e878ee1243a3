/*
 * Keeps the hub login (token, username, user ID) in auth.json under the application base
 * directory, with an in-memory copy. Every getter goes through Load, which returns the cached
 * model or reads and caches the file. A missing or unreadable file yields null, so IsLoggedIn is
 * false and Username and Token are null. SaveLogin writes the file first and updates the cache
 * only after the write succeeds, while Logout deletes the file and clears the cache. All file
 * access and cache changes happen under one lock.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace RaceDirector.Classes
{
    internal static class ProfileHubAuthManager
    {
        private static AuthStorageModel _cached;
        private static readonly object _lock = new object();

        private static string GetAuthFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "DDS", "hub", "auth.json");
        }

        internal static bool IsLoggedIn
        {
            get
            {
                var auth = Load();
                // A stored model with an empty token counts as logged out even if a username is
                // present.
                return auth != null && !string.IsNullOrEmpty(auth.Token);
            }
        }

        internal static string Username
        {
            get
            {
                var auth = Load();
                return auth?.Username;
            }
        }

        internal static string Token
        {
            get
            {
                var auth = Load();
                return auth?.Token;
            }
        }

        /// <summary>
        /// The response is dereferenced before the try block, so a null response throws to the
        /// caller instead of being logged.
        /// </summary>
        internal static void SaveLogin(AuthTokenResponse response)
        {
            var auth = new AuthStorageModel
            {
                Token = response.token,
                Username = response.username,
                UserId = response.user_id
            };
            lock (_lock)
            {
                try
                {
                    var filePath = GetAuthFilePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                    var json = JsonConvert.SerializeObject(auth, Formatting.Indented);
                    File.WriteAllText(filePath, json);
                    // Assigned only after the write succeeds, so a failed save leaves the previous
                    // login, or none, in effect.
                    _cached = auth;
                    Logging.Info("ProfileHubAuthManager: Login credentials saved");
                }
                catch (Exception ex)
                {
                    Logging.Error("ProfileHubAuthManager: Failed to save login: " + ex.Message);
                }
            }
        }

        internal static void Logout()
        {
            lock (_lock)
            {
                try
                {
                    var filePath = GetAuthFilePath();
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    // Reached only when the delete succeeded or no file existed; a failing delete
                    // leaves the cached login in place.
                    _cached = null;
                    Logging.Info("ProfileHubAuthManager: Logged out");
                }
                catch (Exception ex)
                {
                    Logging.Error("ProfileHubAuthManager: Failed to logout: " + ex.Message);
                }
            }
        }

        private static AuthStorageModel Load()
        {
            lock (_lock)
            {
                if (_cached != null) return _cached;

                try
                {
                    var filePath = GetAuthFilePath();
                    // A missing file is not cached, so each call checks the disk again until a
                    // login is saved.
                    if (!File.Exists(filePath)) return null;

                    var json = File.ReadAllText(filePath);
                    // If the file holds JSON null, the cache stays empty and the next call reads
                    // the file again.
                    _cached = JsonConvert.DeserializeObject<AuthStorageModel>(json);
                    return _cached;
                }
                catch (Exception ex)
                {
                    Logging.Error("ProfileHubAuthManager: Failed to load auth: " + ex.Message);
                    return null;
                }
            }
        }
    }
}
