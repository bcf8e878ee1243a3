using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RaceDirector.Classes
{
    /// <summary>
    /// GTSL Pro Shift-Point-Database
    /// </summary>
    public static class CarShiftPointDatabaseGTSL_Pro
    {
        private const string RemoteUrl = "https://shiftdata.example/srd/carshiftdata_gtsl_pro.bin";
        private const string VersionUrl = "https://shiftdata.example/srd/carshiftdata_gtsl_pro_version.txt";
        /// <summary>
        /// Built from the application base directory rather than the working directory, so the file
        /// location does not depend on where the process was started.
        /// </summary>
        private static readonly string LocalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "carshiftdata_gtsl_pro.bin");

        private static readonly byte[] MagicBytesV2 = new byte[] { 0x53, 0x52, 0x44, 0x32 }; // "SRD2"

        /// <summary>
        /// Header layout: bytes 0-3 magic, 4-7 version, 8-11 car count, 12-15 not read; the table
        /// of 4-byte entry offsets starts right after it.
        /// </summary>
        private const int HeaderSize = 16;
        /// <summary>
        /// The name field occupies the first 64 bytes of every entry, so the fixed fields in
        /// ParseCarEntryV2 begin at byte 64.
        /// </summary>
        private const int CarNameSize = 64;

        /// <summary>
        /// Keys are car names compared with the default case-sensitive comparer; the contents are
        /// replaced only by a parse whose header passes its checks.
        /// </summary>
        private static Dictionary<string, CarShiftDataV2> _carsV2 = new();
        /// <summary>
        /// Remains 0 until a file has parsed, so on the first update check any remote version above
        /// 0 counts as newer.
        /// </summary>
        private static uint _loadedVersion = 0;
        private static bool _initialized = false;

        public static async Task InitializeAsync()
        {
            if (_initialized) return;

            try
            {
                // Check for updates first (honors connectivity state)
                await CheckForUpdatesAsync();

                // Then load local data
                LoadFromFile();

                // Set only on the success path; an exception that reaches the catch leaves it
                // false, so a later call runs the whole sequence again.
                _initialized = true;
                Logging.Info($"CarShiftPointDatabaseGTSL_Pro initialized: {_carsV2.Count} cars, version {_loadedVersion}", CodeLocation.Stamp());
            }
            catch (Exception ex)
            {
                Logging.Error($"CarShiftPointDatabaseGTSL_Pro initialization error: {ex.Message}", CodeLocation.Stamp());
            }
        }

        public static async Task CheckForUpdatesAsync()
        {
            // Returning here also skips the fallback load at the end of this method; during
            // initialization the local file is still read by InitializeAsync.
            if (!ConnectivityManager.IsConnectedToInternet)
            {
                Logging.Info("CarShiftPointDatabaseGTSL_Pro: Offline, skipping update check", CodeLocation.Stamp());
                return;
            }

            try
            {
                using var client = new HttpClient();
                // The timeout applies to each of the two requests made with this client.
                client.Timeout = TimeSpan.FromSeconds(10);

                string versionStr = await client.GetStringAsync(VersionUrl);
                // A version string that does not parse as an unsigned integer skips the download
                // without any log entry.
                if (uint.TryParse(versionStr.Trim(), out uint remoteVersion))
                {
                    if (remoteVersion > _loadedVersion)
                    {
                        Logging.Info($"CarShiftPointDatabaseGTSL_Pro: New version available ({remoteVersion} > {_loadedVersion})", CodeLocation.Stamp());
                        byte[] data = await client.GetByteArrayAsync(RemoteUrl);

                        // Only the length and the leading magic bytes are checked here; the entry
                        // contents are validated later, during parsing.
                        if (ValidateBinaryData(data))
                        {
                            // Ensure Data folder exists
                            var dir = Path.GetDirectoryName(LocalPath);
                            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                            {
                                Directory.CreateDirectory(dir);
                            }

                            // Overwrites any existing file before it is parsed, and the reload
                            // takes _loadedVersion from the file header rather than from
                            // remoteVersion.
                            File.WriteAllBytes(LocalPath, data);
                            Logging.Info($"CarShiftPointDatabaseGTSL_Pro: Downloaded and saved version {remoteVersion}", CodeLocation.Stamp());
                            LoadFromFile();
                        }
                        else
                        {
                            Logging.Warn("CarShiftPointDatabaseGTSL_Pro: Downloaded file failed validation", CodeLocation.Stamp());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Warn($"CarShiftPointDatabaseGTSL_Pro: Update check failed: {ex.Message}", CodeLocation.Stamp());
            }

            // If still no data loaded, try loading from local file again
            if (_carsV2.Count == 0)
            {
                LoadFromFile();
            }
        }

        private static void LoadFromFile()
        {
            // A missing file leaves the current dictionary and version unchanged.
            if (!File.Exists(LocalPath))
            {
                Logging.Info("CarShiftPointDatabaseGTSL_Pro: No local file found, using empty database", CodeLocation.Stamp());
                return;
            }

                        try
            {
                byte[] data = File.ReadAllBytes(LocalPath);

                if (IsV2Format(data))
                {
                    ParseBinaryDataV2(data);
                    Logging.Info($"CarShiftPointDatabaseGTSL_Pro: Loaded {_carsV2.Count} cars", CodeLocation.Stamp());
                }
                else
                {
                    Logging.Warn("CarShiftPointDatabaseGTSL_Pro: Unknown file format", CodeLocation.Stamp());
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"CarShiftPointDatabaseGTSL_Pro: Failed to load file: {ex.Message}", CodeLocation.Stamp());
            }
        }

        private static bool IsV2Format(byte[] data)
        {
            if (data == null || data.Length < 4) return false;
            for (int i = 0; i < MagicBytesV2.Length; i++)
            {
                if (data[i] != MagicBytesV2[i])
                    return false;
            }
            return true;
        }

        private static bool ValidateBinaryData(byte[] data)
        {
            // Requires the complete 16-byte header, which is stricter than IsV2Format's 4-byte
            // minimum.
            if (data == null || data.Length < HeaderSize) return false;
            return IsV2Format(data);
        }

        public static bool TryGetCarDataV2(string carId, out CarShiftDataV2? data)
        {
            data = null;
            // A null or empty id returns false and leaves data null.
            if (string.IsNullOrEmpty(carId)) return false;
            return _carsV2.TryGetValue(carId, out data);
        }

        public static bool HasCarData(string carId)
        {
            if (string.IsNullOrEmpty(carId)) return false;
            return _carsV2.ContainsKey(carId);
        }

        public static int CarCount => _carsV2.Count;

        public static uint Version => _loadedVersion;

        private static void ParseBinaryDataV2(byte[] data)
        {
            if (!IsV2Format(data) || data.Length < HeaderSize)
            {
                Logging.Error("CarShiftPointDatabaseGTSL_Pro: Invalid V2 binary data", CodeLocation.Stamp());
                return;
            }

            uint carCount = BitConverter.ToUInt32(data, 8);
            // Rejects counts whose offset table cannot fit in the file: a 116-byte file allows at
            // most (116 - 16) / 4 = 25 cars.
            if (carCount > (uint)((data.Length - HeaderSize) / 4))
            {
                Logging.Error($"CarShiftPointDatabaseGTSL_Pro: Invalid car count {carCount}", CodeLocation.Stamp());
                return;
            }

            _loadedVersion = BitConverter.ToUInt32(data, 4);

            // Clearing happens only after both header checks pass, so an invalid file keeps the
            // previously loaded cars.
            _carsV2.Clear();

            uint[] offsets = new uint[carCount];
            for (int i = 0; i < carCount; i++)
            {
                offsets[i] = BitConverter.ToUInt32(data, HeaderSize + i * 4);
            }

            for (int i = 0; i < carCount; i++)
            {
                try
                {
                    int offset = (int)offsets[i];
                    // Each entry runs up to the next offset, and the last one runs to the end of
                    // the file: offsets 100 and 180 in a 250-byte file give entries of 80 and 70
                    // bytes.
                    int nextOffset = i < carCount - 1 ? (int)offsets[i + 1] : data.Length;
                    int entrySize = nextOffset - offset;

                    byte[] entryData = new byte[entrySize];
                    Array.Copy(data, offset, entryData, 0, entrySize);

                    // The entry index is part of the key, so each entry must be processed with its
                    // own position in the table.
                    DeobfuscateEntryV2(entryData, i);

                    CarShiftDataV2 car = ParseCarEntryV2(entryData);
                    if (car != null && !string.IsNullOrEmpty(car.Name))
                    {
                        // When two entries share a name, the later one replaces the earlier.
                        _carsV2[car.Name] = car;
                    }
                }
                catch (Exception ex)
                {
                    // A failing entry is logged and skipped, and the remaining entries are still
                    // parsed.
                    Logging.Warn($"CarShiftPointDatabaseGTSL_Pro: Failed to parse V2 car entry {i}: {ex.Message}", CodeLocation.Stamp());
                }
            }
        }

        private static void DeobfuscateEntryV2(byte[] data, int entryIndex)
        {
            for (int i = 0; i < data.Length; i++)
            {
                int magicIndex = i % MagicBytesV2.Length;
                // For entry 3 the index term is 21, XORed with key byte i % 4; the product keeps
                // only its low 8 bits (entry 40 gives 280, which becomes 24), and applying the
                // same XOR twice restores the original bytes.
                data[i] ^= (byte)(MagicBytesV2[magicIndex] ^ (byte)(entryIndex * 7));
            }
        }

        private static CarShiftDataV2? ParseCarEntryV2(byte[] data)
        {
            var car = new CarShiftDataV2();

            int nameLen = 0;
            // The name ends at the first zero byte or after 64 bytes, whichever comes first, and
            // is then decoded as UTF-8.
            for (int i = 0; i < CarNameSize && data[i] != 0; i++)
            {
                nameLen = i + 1;
            }
            car.Name = Encoding.UTF8.GetString(data, 0, nameLen);

            car.MaxRpm = BitConverter.ToUInt16(data, CarNameSize);
            car.StartLed = data[66];
            car.LedCount = data[67];
            car.RedlineActivateRpm = BitConverter.ToUInt16(data, 68);
            car.RedlineBlinkMs = BitConverter.ToUInt16(data, 70);

            car.RedlineColor = (data[72], data[73], data[74]);
            car.RedlineColor2 = (data[75], data[76], data[77]);
            car.HasPerGear = data[78] != 0;

            // Count of thresholds stored in bytes 79-80; byte 82 is not read, and the threshold
            // records start at 83.
            ushort thresholdCount = BitConverter.ToUInt16(data, 79);

            car.RedlinePatternBlink = data[81] != 0;

            int thresholdOffset = 83;
            // Each threshold record holds a gear byte, a 2-byte RPM and three colour bytes per
            // LED, so 8 LEDs give 3 + 24 = 27 bytes.
            int thresholdSize = 3 + (car.LedCount * 3);

            for (int t = 0; t < thresholdCount; t++)
            {
                // Stops at the first record that would run past the end of the entry, so fewer
                // thresholds than the stored count may be kept.
                if (thresholdOffset + thresholdSize > data.Length)
                    break;

                var threshold = new LedThreshold
                {
                    Gear = data[thresholdOffset],
                    RPM = BitConverter.ToUInt16(data, thresholdOffset + 1)
                };

                for (int l = 0; l < car.LedCount; l++)
                {
                    int ledOffset = thresholdOffset + 3 + (l * 3);
                    byte r = data[ledOffset];
                    byte g = data[ledOffset + 1];
                    byte b = data[ledOffset + 2];
                    threshold.Leds.Add((r, g, b));
                }

                car.Thresholds.Add(threshold);
                thresholdOffset += thresholdSize;
            }

            return car;
        }
    }
}
