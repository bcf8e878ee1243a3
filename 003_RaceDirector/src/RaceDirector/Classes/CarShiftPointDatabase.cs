using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RaceDirector.Classes
{
    /// <summary>
    /// LED threshold data for a single gear at a specific RPM
    /// </summary>
    public class LedThreshold
    {
        public ushort RPM { get; set; }
        public byte Gear { get; set; } = 255; // 255 = all gears
        public List<(byte r, byte g, byte b)> Leds { get; set; } = new List<(byte r, byte g, byte b)>();
    }

    /// <summary>
    /// Enhanced car shift point data format (V2) with full color support
    /// </summary>
    public class CarShiftDataV2
    {
        /// <summary>Car name identifier</summary>
        public string Name { get; set; }
        
        /// <summary>Maximum RPM the car can reach</summary>
        public ushort MaxRpm { get; set; }
        
        /// <summary>Starting LED index for the LED strip</summary>
        public byte StartLed { get; set; }
        
        /// <summary>Number of LEDs in the strip</summary>
        public byte LedCount { get; set; }
        
        /// <summary>RPM at which red flash/pattern activates</summary>
        public ushort RedlineActivateRpm { get; set; }
        
        /// <summary>Blink interval for redline in milliseconds</summary>
        public ushort RedlineBlinkMs { get; set; }
        
        /// <summary>Primary redline flash color (RGB)</summary>
        public (byte r, byte g, byte b) RedlineColor { get; set; }
        
        /// <summary>Secondary redline flash color (RGB)</summary>
        public (byte r, byte g, byte b) RedlineColor2 { get; set; }
        
        /// <summary>Whether this car has per-gear LED thresholds</summary>
        public bool HasPerGear { get; set; }
        
        /// <summary>Whether redline uses a blink pattern</summary>
        public bool RedlinePatternBlink { get; set; }
        
        /// <summary>LED threshold entries (RPM, gear, and LED colors)</summary>
        public List<LedThreshold> Thresholds { get; set; } = new List<LedThreshold>();
        
        /// <summary>
        /// Gets the LED state for a given RPM and gear
        /// </summary>
        /// <param name="currentRpm">Current RPM value</param>
        /// <param name="gear">Current gear</param>
        /// <returns>LedThreshold with LED colors, or null if not found</returns>
        public LedThreshold GetLedStateForRpm(float currentRpm, int gear)
        {
            // Find the highest threshold RPM that is <= currentRpm for the given gear
            var threshold = Thresholds
                .Where(t => t.Gear == gear && t.RPM <= currentRpm)
                .OrderByDescending(t => t.RPM)
                .FirstOrDefault();
            
            // If no gear-specific threshold found, also check "all gears" (gear = 255)
            if (threshold == null)
            {
                threshold = Thresholds
                    .Where(t => t.Gear == 255 && t.RPM <= currentRpm)
                    .OrderByDescending(t => t.RPM)
                    .FirstOrDefault();
            }
            
            return threshold;
        }
    }

    /// <summary>
    /// Database for car shift point data loaded from a binary file with online updates
    /// </summary>
    public static class CarShiftPointDatabase
    {
        private static Dictionary<string, CarShiftDataV2> _carsV2 = new Dictionary<string, CarShiftDataV2>();
        private static uint _loadedVersion = 0;
        private static bool _initialized = false;
        
        // Endpoints and paths
        private static readonly string LocalPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "carshiftdata_rsr.bin");
        private const string RemoteUrl = "https://downloads.example/srd/carshiftdata_rsr.bin";
        private const string VersionUrl = "https://downloads.example/srd/carshiftdata_rsr_version.txt";
        
        // Magic bytes for V2 format: "SRD2"
        private static readonly byte[] MagicBytesV2 = new byte[] { 0x53, 0x52, 0x44, 0x32 };
        
        // Header size: 4 (magic) + 4 (version) + 4 (numCars) + 4 (reserved) = 16 bytes
        private const int HeaderSize = 16;
        private const int CarNameSize = 64;

        public static async Task InitializeAsync()
        {
            if (_initialized) return;

            try
            {
                // Load from local binary file
                LoadFromFile();
                
                // Check for updates
                await CheckForUpdatesAsync();
                
                _initialized = true;
                Logging.Info($"CarShiftPointDatabase initialized: {_carsV2.Count} cars, version {_loadedVersion}");
            }
            catch (Exception ex)
            {
                Logging.Error($"CarShiftPointDatabase initialization error: {ex.Message}");
            }
        }

        public static async Task CheckForUpdatesAsync()
        {
            if (!ConnectivityManager.IsConnectedToInternet)
            {
                Logging.Info("CarShiftPointDatabase: Offline, skipping update check");
                return;
            }

            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    
                    string versionStr = await client.GetStringAsync(VersionUrl);
                    if (uint.TryParse(versionStr.Trim(), out uint remoteVersion))
                    {
                        if (remoteVersion > _loadedVersion)
                        {
                            Logging.Info($"CarShiftPointDatabase: New version available ({remoteVersion} > {_loadedVersion})");
                            
                            byte[] data = await client.GetByteArrayAsync(RemoteUrl);
                            if (ValidateBinaryData(data))
                            {
                                // Ensure dir exists
                                string dir = Path.GetDirectoryName(LocalPath);
                                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                                {
                                    Directory.CreateDirectory(dir);
                                }

                                File.WriteAllBytes(LocalPath, data);
                                Logging.Info($"CarShiftPointDatabase: Downloaded and saved version {remoteVersion}");
                                LoadFromFile();
                            }
                            else
                            {
                                Logging.Warn("CarShiftPointDatabase: Downloaded file failed validation");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Update failures fall back to the local file
                Logging.Warn("CarShiftPointDatabase: Update check failed: " + ex.Message);
            }
            
            // Ensure we have data even if update failed
            if (_carsV2.Count == 0)
            {
                LoadFromFile();
            }
        }

        private static void LoadFromFile()
        {
            if (!File.Exists(LocalPath))
            {
                Logging.Info("CarShiftPointDatabase: No local file found, using empty database");
                return;
            }

            try
            {
                byte[] data = File.ReadAllBytes(LocalPath);
                
                // Check if it's V2 format
                if (IsV2Format(data))
                {
                    ParseBinaryDataV2(data);
                    Logging.Info($"CarShiftPointDatabase: Loaded {_carsV2.Count} cars");
                }
                else
                {
                    Logging.Warn("CarShiftPointDatabase: Unknown file format");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"CarShiftPointDatabase: Failed to load file: {ex.Message}");
            }
        }

        private static bool IsV2Format(byte[] data)
        {
            if (data == null || data.Length < 4) return false;
            for (int i = 0; i < MagicBytesV2.Length; i++)
            {
                if (data[i] != MagicBytesV2[i]) return false;
            }
            return true;
        }

        private static bool ValidateBinaryData(byte[] data)
        {
            if (data == null || data.Length < HeaderSize) return false;
            
            return IsV2Format(data);
        }

        /// <summary>
        /// Tries to get car data by car identifier
        /// </summary>
        /// <param name="carId">Car identifier</param>
        /// <param name="data">Output car shift data if found</param>
        /// <returns>True if car data found</returns>
        public static bool TryGetCarDataV2(string carId, out CarShiftDataV2 data)
        {
            data = null;
            if (string.IsNullOrEmpty(carId)) return false;
            
            return _carsV2.TryGetValue(carId, out data);
        }

        /// <summary>
        /// Checks if car data exists for a given car ID
        /// </summary>
        public static bool HasCarData(string carId)
        {
            if (string.IsNullOrEmpty(carId)) return false;
            return _carsV2.ContainsKey(carId);
        }

        /// <summary>
        /// Gets the number of cars in the database
        /// </summary>
        public static int CarCount => _carsV2.Count;
        
        /// <summary>
        /// Gets the loaded database version
        /// </summary>
        public static uint Version => _loadedVersion;

        /// <summary>
        /// Parses V2 binary data format
        /// 
        /// Format:
        /// - Header (16 bytes): magic(4) "SRD2" + version(4) + numCars(4) + reserved(4)
        /// - Offset Table: numCars × 4 bytes (absolute byte offset of each car entry; the last entry runs to the end of the data)
        /// - Data: for each car entry (XOR-obfuscated):
        ///   - Name:       64 bytes (null-terminated string)
        ///   - MaxRpm:     2 bytes (ushort)
        ///   - StartLed:   1 byte
        ///   - LedCount:   1 byte
        ///   - RedActRpm:  2 bytes (ushort)
        ///   - RedBlink:   2 bytes (ushort)
        ///   - RedRGB:     3 bytes
        ///   - Red2RGB:    3 bytes
        ///   - PerGear:    1 byte
        ///   - NumThresh:  2 bytes (ushort)
        ///   - PatternBlk: 1 byte
        ///   - (1 byte skipped)
        ///   - Thresholds: NumThresh × ThresholdEntry
        ///   
        /// ThresholdEntry (3 + LedCount×3 bytes):
        ///   - Gear:       1 byte (255=all)
        ///   - RPM:        2 bytes (ushort)
        ///   - LedCount × (R, G, B) bytes
        /// </summary>
        private static void ParseBinaryDataV2(byte[] data)
        {
            if (!IsV2Format(data))
            {
                Logging.Error("CarShiftPointDatabase: Invalid V2 binary data");
                return;
            }

            if (data.Length < HeaderSize || BitConverter.ToUInt32(data, 8) > (data.Length - HeaderSize) / 4)
            {
                Logging.Error("CarShiftPointDatabase: Invalid V2 car count");
                return;
            }

            _loadedVersion = BitConverter.ToUInt32(data, 4);
            uint numCars = BitConverter.ToUInt32(data, 8);
            
            _carsV2.Clear();
            
            // Read offset table
            uint[] offsets = new uint[numCars];
            for (int i = 0; i < numCars; i++)
            {
                offsets[i] = BitConverter.ToUInt32(data, HeaderSize + i * 4);
            }

            // Read each car entry at its offset
            for (int carIdx = 0; carIdx < numCars; carIdx++)
            {
                try
                {
                    int entryOffset = (int)offsets[carIdx];
                    int nextOffset = carIdx < numCars - 1 ? (int)offsets[carIdx + 1] : data.Length;
                    int entryLength = nextOffset - entryOffset;

                    // Extract entry data
                    byte[] entryData = new byte[entryLength];
                    Array.Copy(data, entryOffset, entryData, 0, entryLength);
                    
                    // De-obfuscate
                    DeobfuscateEntryV2(entryData, carIdx);
                    
                    // Parse entry
                    var carData = ParseCarEntryV2(entryData);
                    if (carData != null && !string.IsNullOrEmpty(carData.Name))
                    {
                        _carsV2[carData.Name] = carData;
                    }
                }
                catch (Exception ex)
                {
                    Logging.Warn($"CarShiftPointDatabase: Failed to parse V2 car entry {carIdx}: {ex.Message}");
                }
            }
        }

        private static void DeobfuscateEntryV2(byte[] data, int entryIndex)
        {
            // Simple XOR with rolling magic bytes
            for (int i = 0; i < data.Length; i++)
            {
                int magicIdx = i % MagicBytesV2.Length;
                data[i] ^= (byte)(MagicBytesV2[magicIdx] ^ (entryIndex * 7));
            }
        }

        private static CarShiftDataV2 ParseCarEntryV2(byte[] data)
        {
            var car = new CarShiftDataV2();
            int offset = 0;

            // Name (64 bytes, null-terminated)
            int nameLen = 0;
            for (int i = 0; i < CarNameSize && data[i] != 0; i++)
            {
                nameLen = i + 1;
            }
            car.Name = System.Text.Encoding.UTF8.GetString(data, 0, nameLen);
            offset += CarNameSize; // 64

            // MaxRpm
            car.MaxRpm = BitConverter.ToUInt16(data, offset);
            offset += 2; // 66

            // StartLed
            car.StartLed = data[offset];
            offset += 1; // 67

            // LedCount
            car.LedCount = data[offset];
            offset += 1; // 68

            // RedlineActivateRpm
            car.RedlineActivateRpm = BitConverter.ToUInt16(data, offset);
            offset += 2; // 70

            // RedlineBlinkMs
            car.RedlineBlinkMs = BitConverter.ToUInt16(data, offset);
            offset += 2; // 72

            // RedlineColor RGB
            car.RedlineColor = (data[offset], data[offset + 1], data[offset + 2]);
            offset += 3; // 75

            // RedlineColor2 RGB
            car.RedlineColor2 = (data[offset], data[offset + 1], data[offset + 2]);
            offset += 3; // 78

            // Flags
            car.HasPerGear = data[offset] != 0;
            offset += 1; // 79

            // NumThresholds
            ushort numThresholds = BitConverter.ToUInt16(data, offset);
            offset += 2; // 81

            // RedlinePatternBlink (1 byte), followed by one skipped byte
            car.RedlinePatternBlink = data[offset] != 0;
            offset += 2; // 83

            // Parse threshold entries
            // Each entry: Gear (1) + RPM (2) + LedCount*3 bytes (RGB per LED)
            int bytesPerThreshold = 3 + (car.LedCount * 3); // 3 header bytes + R, G, B per LED
            
            for (int thr = 0; thr < numThresholds && offset + bytesPerThreshold <= data.Length; thr++)
            {
                var threshold = new LedThreshold();
                
                // Gear
                threshold.Gear = data[offset];
                offset += 1;
                
                // RPM
                threshold.RPM = BitConverter.ToUInt16(data, offset);
                offset += 2;
                
                // LED RGB data
                for (int led = 0; led < car.LedCount; led++)
                {
                    byte r = data[offset + led * 3];
                    byte g = data[offset + led * 3 + 1];
                    byte b = data[offset + led * 3 + 2];
                    threshold.Leds.Add((r, g, b));
                }
                offset += car.LedCount * 3;
                
                car.Thresholds.Add(threshold);
            }

            return car;
        }
    }
}
