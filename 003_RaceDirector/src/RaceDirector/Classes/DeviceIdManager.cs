/*
 * Provides an identifier that lasts across restarts. The first read of DeviceId, taken under a
 * lock, loads the Id from device.json under the application base directory, or else generates a
 * 32-hex-digit GUID and writes it there. Any exception during load or save is logged; if no ID was
 * assigned yet, a fresh GUID is used for this process only, so the property never returns null.
 * Later reads return the cached value without touching disk.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Manages a persistent device identifier used for rating dedup.
    /// Generated once on first use, stored in Settings/DDS/hub/device.json.
    /// </summary>
    internal static class DeviceIdManager
    {
        /// <summary>
        /// Null until the first read sets it; after that, every read returns it unchanged.
        /// </summary>
        private static string _deviceId;
        private static readonly object _lock = new object();

        private class DeviceData
        {
            public string Id { get; set; }
        }

        private static string GetFilePath()
        {
            return Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "Settings", "DDS", "hub", "device.json");
        }

        /// <summary>
        /// Gets or lazily creates the persistent device ID (GUID, 32-char hex).
        /// </summary>
        internal static string DeviceId
        {
            get
            {
                lock (_lock)
                {
                    // Once set, the file is never reread, so edits to device.json take effect only
                    // after a restart.
                    if (_deviceId != null) return _deviceId;

                    try
                    {
                        var filePath = GetFilePath();
                        if (File.Exists(filePath))
                        {
                            var json = File.ReadAllText(filePath);
                            var data = JsonConvert.DeserializeObject<DeviceData>(json);
                            // An empty or missing Id falls through to generation, which overwrites
                            // the file.
                            if (data != null && !string.IsNullOrEmpty(data.Id))
                            {
                                _deviceId = data.Id;
                                return _deviceId;
                            }
                        }

                        // Generate new device ID
                        _deviceId = Guid.NewGuid().ToString("N");
                        // Creates Settings/DDS/hub on first run so the write below has a folder to
                        // land in.
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        var newData = new DeviceData { Id = _deviceId };
                        File.WriteAllText(filePath, JsonConvert.SerializeObject(newData, Formatting.Indented));
                        Logging.Info("DeviceIdManager: Generated new device ID");
                    }
                    catch (Exception ex)
                    {
                        Logging.Error("DeviceIdManager: Failed to load/create device ID: " + ex.Message);
                        // If a GUID was already generated and only the write failed, that GUID is
                        // kept in memory but not persisted, so the next start produces a different
                        // one.
                        if (_deviceId == null) _deviceId = Guid.NewGuid().ToString("N");
                    }

                    return _deviceId;
                }
            }
        }
    }
}
