/*
 * Keeps an in-memory map from car name to CarShiftDataV2, filled by parsing a binary file in the
 * application's Data folder. InitializeAsync loads the local file first, then CheckForUpdatesAsync
 * fetches a remote version number and, when it is newer, downloads the file, overwrites the local
 * copy and parses it again. ParseBinaryDataV2 reads the header and offset table, XORs each entry
 * and passes it to ParseCarEntryV2. Lookups read the shared static dictionary, so they see an
 * empty map until a load succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace RaceDirector.Classes
{
    public static class CarShiftPointDatabaseDDU5
    {
        /// <summary>
        /// Keyed by the decoded car name; a later entry with the same name replaces an earlier one.
        /// </summary>
        private static Dictionary<string, CarShiftDataV2> _carsV2 = new Dictionary<string, CarShiftDataV2>();
        private static uint _loadedVersion = 0;
        /// <summary>
        /// Set only when both the load and the update check finish without throwing, so a failed
        /// InitializeAsync can run again.
        /// </summary>
        private static bool _initialized = false;
        private static readonly string LocalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "carshiftdata_ddu5.bin");
        private const string RemoteUrl = "https://downloads.example/srd/carshiftdata_ddu5.bin";
        private const string VersionUrl = "https://downloads.example/srd/carshiftdata_ddu5_version.txt";
        private static readonly byte[] MagicBytesV2 = new byte[] { 0x53, 0x52, 0x44, 0x32 };
        private const int HeaderSize = 16;
        private const int CarNameSize = 64;

        public static async Task InitializeAsync()
        {
            if (_initialized) return;
            // The local load comes first so _loadedVersion holds the file's version before the
            // remote comparison; with no local file it stays 0, and any remote version above 0
            // starts a download.
            try { LoadFromFile(); await CheckForUpdatesAsync(); _initialized = true; Logging.Info($"CarShiftPointDatabaseDDU5 initialized: {_carsV2.Count} cars, version {_loadedVersion}"); }
            catch (Exception ex) { Logging.Error($"CarShiftPointDatabaseDDU5 initialization error: {ex.Message}"); }
        }

        public static async Task CheckForUpdatesAsync()
        {
            if (!ConnectivityManager.IsConnectedToInternet) return;
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    string versionStr = await client.GetStringAsync(VersionUrl);
                    // Version text that isn't a uint, or isn't greater than the loaded version,
                    // leaves the local data untouched.
                    if (uint.TryParse(versionStr.Trim(), out uint remoteVersion) && remoteVersion > _loadedVersion)
                    {
                        byte[] data = await client.GetByteArrayAsync(RemoteUrl);
                        // Only the length and the four leading bytes are checked before the
                        // download replaces the local file.
                        if (ValidateBinaryData(data))
                        { string dir = Path.GetDirectoryName(LocalPath); if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir); File.WriteAllBytes(LocalPath, data); LoadFromFile(); }
                    }
                }
            }
            catch (Exception ex) { Logging.Warn("CarShiftPointDatabaseDDU5: Update check failed: " + ex.Message); }
            // Reloads from disk when the map is still empty, for example after a failed download.
            if (_carsV2.Count == 0) LoadFromFile();
        }

        private static void LoadFromFile()
        {
            if (!File.Exists(LocalPath)) return;
            try { byte[] data = File.ReadAllBytes(LocalPath); if (IsV2Format(data)) ParseBinaryDataV2(data); }
            catch (Exception ex) { Logging.Error($"CarShiftPointDatabaseDDU5: Failed to load: {ex.Message}"); }
        }
        private static bool IsV2Format(byte[] data) { if (data == null || data.Length < 4) return false; for (int i = 0; i < MagicBytesV2.Length; i++) if (data[i] != MagicBytesV2[i]) return false; return true; }
        private static bool ValidateBinaryData(byte[] data) => data != null && data.Length >= HeaderSize && IsV2Format(data);
        public static bool TryGetCarDataV2(string carId, out CarShiftDataV2 data) { data = null; return !string.IsNullOrEmpty(carId) && _carsV2.TryGetValue(carId, out data); }
        public static bool HasCarData(string carId) => !string.IsNullOrEmpty(carId) && _carsV2.ContainsKey(carId);
        public static int CarCount => _carsV2.Count;
        public static uint Version => _loadedVersion;

        private static void ParseBinaryDataV2(byte[] data)
        {
            // The car count must fit in the offset table: a 56-byte file leaves (56 - 16) / 4 = 10
            // slots, so a count above 10 is rejected.
            if (data.Length < HeaderSize || BitConverter.ToUInt32(data, 8) > (data.Length - HeaderSize) / 4) { Logging.Error("CarShiftPointDatabaseDDU5: Invalid V2 car count"); return; }
            _loadedVersion = BitConverter.ToUInt32(data, 4);
            uint numCars = BitConverter.ToUInt32(data, 8);
            // Cleared only after the header checks pass, so a bad count keeps the previous data.
            _carsV2.Clear();
            uint[] offsets = new uint[numCars];
            for (int i = 0; i < numCars; i++) offsets[i] = BitConverter.ToUInt32(data, HeaderSize + i * 4);
            // Each entry runs from its offset to the next entry's offset, and the last one runs to
            // the end of the data. An entry that throws is skipped.
            for (int carIdx = 0; carIdx < numCars; carIdx++)
            {
                try { int entryOffset = (int)offsets[carIdx]; int nextOffset = carIdx < numCars - 1 ? (int)offsets[carIdx + 1] : data.Length; byte[] entryData = new byte[nextOffset - entryOffset]; Array.Copy(data, entryOffset, entryData, 0, entryData.Length); DeobfuscateEntryV2(entryData, carIdx); var carData = ParseCarEntryV2(entryData); if (carData != null && !string.IsNullOrEmpty(carData.Name)) _carsV2[carData.Name] = carData; }
                catch { }
            }
        }
        /// <summary>
        /// Each byte is XORed with MagicBytesV2[i % 4] combined with entryIndex * 7, cut to a byte;
        /// entry 2 uses key ^ 14. Running it twice restores the input.
        /// </summary>
        private static void DeobfuscateEntryV2(byte[] data, int entryIndex) { for (int i = 0; i < data.Length; i++) data[i] ^= (byte)(MagicBytesV2[i % MagicBytesV2.Length] ^ (entryIndex * 7)); }
        private static CarShiftDataV2 ParseCarEntryV2(byte[] data)
        {
            var car = new CarShiftDataV2(); int offset = 0;
            // The name ends at the first zero byte or after 64 bytes.
            int nameLen = 0; for (int i = 0; i < CarNameSize && data[i] != 0; i++) nameLen = i + 1;
            car.Name = System.Text.Encoding.UTF8.GetString(data, 0, nameLen);
            offset += CarNameSize;
            car.MaxRpm = BitConverter.ToUInt16(data, offset); offset += 2;
            car.StartLed = data[offset]; offset += 1;
            car.LedCount = data[offset]; offset += 1;
            car.RedlineActivateRpm = BitConverter.ToUInt16(data, offset); offset += 2;
            car.RedlineBlinkMs = BitConverter.ToUInt16(data, offset); offset += 2;
            car.RedlineColor = (data[offset], data[offset + 1], data[offset + 2]); offset += 3;
            car.RedlineColor2 = (data[offset], data[offset + 1], data[offset + 2]); offset += 3;
            car.HasPerGear = data[offset] != 0; offset += 1;
            ushort numThresholds = BitConverter.ToUInt16(data, offset); offset += 2;
            // Advances by 2 to step past the skipped byte, so thresholds start at 83.
            car.RedlinePatternBlink = data[offset] != 0; offset += 2;
            // With LedCount 8 this gives 3 + 24 = 27 bytes per threshold.
            int bytesPerThreshold = 3 + (car.LedCount * 3);
            // Stops when a whole threshold no longer fits, so a short entry yields fewer
            // thresholds and does not throw.
            for (int thr = 0; thr < numThresholds && offset + bytesPerThreshold <= data.Length; thr++)
            {
                // The RPM is the two bytes after the gear; LED colours start at offset + 3.
                var threshold = new LedThreshold { Gear = data[offset], RPM = BitConverter.ToUInt16(data, offset + 1) };
                for (int led = 0; led < car.LedCount; led++) { int bO = offset + 3 + led * 3; threshold.Leds.Add((data[bO], data[bO + 1], data[bO + 2])); }
                car.Thresholds.Add(threshold); offset += bytesPerThreshold;
            }
            return car;
        }
    }
}
