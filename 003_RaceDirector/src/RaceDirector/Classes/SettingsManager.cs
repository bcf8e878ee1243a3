/*
 * Keeps the application's settings as indented JSON in Settings\settings.json under the program
 * folder and exposes them through ActiveSettings. The static constructor runs once on first use.
 * It creates the folder, then either writes first-run defaults or reads the existing file. Save
 * records enabled hardware device managers in EnabledDevices, writes the file through a temporary
 * copy and marks the settings as changed, so the next Read parses the file again and replaces
 * ActiveSettings with a new object. Read falls back to defaults and rewrites the file when parsing
 * fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RaceDirector.Classes
{
    public static class SettingsManager
    {
        private const string SettingsFilename = "settings.json";
        private static readonly string SettingsPath;
        /// <summary>
        /// This is Read's guard; true means the file must be parsed again. Save and the
        /// existing-file branch of InitialiseSettings set it, and a successful Read clears it, so
        /// repeated Read calls without a Save skip the disk.
        /// </summary>
        private static bool _settingsChanged;
        /// <summary>
        /// Serializes whole Save calls so two threads never write the temporary file or swap it in
        /// at the same time; Read does not take this lock.
        /// </summary>
        private static readonly object _saveLock = new object();

        // This holds the ActiveSettings
        public static Settings ActiveSettings { get; private set; }

        static SettingsManager()
        {
            SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", SettingsFilename);

            InitialiseSettings();
        }

        /// <summary>
        /// Data folder of a device under Settings: its LED profiles under Wheels\<device>, its dashes under
        /// Dash\DDUDash (the dash type the wheel screens share with the DDU5), anything else under <device>\<kind>.
        /// </summary>
        public static string GetDataPath(string device, string kind)
        {
            var settingsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
            // For example, ("Pedals", "profiles") gives <base>\Settings\Pedals\profiles, while for
            // "dashes" the device argument is ignored.
            return kind switch
            {
                "ledProfiles" => Path.Combine(settingsFolder, "Wheels", device),
                "dashes" => Path.Combine(settingsFolder, "Dash", "DDUDash"),
                _ => Path.Combine(settingsFolder, device, kind)
            };
        }

        /// <summary>
        /// Returns the user's manual port override for a given device type name,
        /// or null when no override is configured.
        /// </summary>
        public static string GetLcdSerialOverride(string deviceTypeName)
        {
            // The null-conditional operator gives null when ActiveSettings is not set.
            var map = ActiveSettings?.LcdSerialOverrides;
            if (map == null || deviceTypeName == null) return null;
            // Keys are compared case-sensitively, and a whitespace-only value counts as no
            // override; " COM5 " comes back as "COM5".
            if (map.TryGetValue(deviceTypeName, out string v) &&
                !string.IsNullOrWhiteSpace(v)) return v.Trim();
            return null;
        }

        private static void InitialiseSettings()
        {
            if(!Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings")))
            {
                Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings"));
            }

            // On first run, defaults are built in code and Save writes them, which also registers
            // whichever enabled device managers exist at that moment.
            if (!File.Exists(SettingsPath))
            {
                ActiveSettings = new Settings
                {
                    DashSettings = new DashSettings
                    {
                        AvgFuelCalcLapAmount = 5,
                        lowFuelAmount = 10,
                        fuelLapTarget = 3.5,
                        metric = false,
                    },
                    AC_CarInfoInterval = 16,
                    AC_GraphicsInfoInterval = 16,
                    AC_PhysicsInfoInterval = 16,
                    AC_StaticInfoInterval = 5000,
                    LoggingLevel = LoggingLevel.Full,
                    specialScreenTimerDuration = 3
                };

                Save();
            }
            else
            {
                // The flag starts false, so without setting it here Read would return at once and
                // leave ActiveSettings null.
                _settingsChanged = true;
                Read();
            }
        }
        public static void Save()
        {
            // Thread-safe lock wrapper
            lock (_saveLock)
            {
                Logging.Info("Initialising settings save");

                try
                {
                    // Loop through all our hardware displays to see if they're in our setttings
                    foreach (var hardwareDevice in Hardware.HardwareManager.DeviceManagers.Where(d => d.Enabled))
                    {
                        var deviceName = hardwareDevice.GetType().Name;

                        // The key is the manager's runtime Type, so two managers of the same class
                        // share one entry.
                        if (!ActiveSettings.EnabledDevices.ContainsKey(hardwareDevice.GetType()))
                        {
                            var newDeviceProperties = new DeviceProperties();
                            newDeviceProperties.DeviceName = deviceName;
                            // It is enabled
                            newDeviceProperties.IsEnabled = true;
                            // It doesn't have any properties we have stored, so we need to store it
                            ActiveSettings.EnabledDevices.Add(hardwareDevice.GetType(), newDeviceProperties);
                        }
                        else
                        {
                            // Update the properties from the device
                            ActiveSettings.EnabledDevices[hardwareDevice.GetType()].DeviceName = deviceName;
                        }
                    }

                    var json = JsonConvert.SerializeObject(ActiveSettings, Formatting.Indented);
                    // The full JSON goes to a .tmp file first, so settings.json is deleted only
                    // after the new content has been written; a failure during that write leaves
                    // the old file in place.
                    string tempFilePath = SettingsPath + ".tmp";
                    File.WriteAllText(tempFilePath, json);
                    
                    if (File.Exists(SettingsPath))
                    {
                        File.Delete(SettingsPath);
                    }
                    
                    File.Move(tempFilePath, SettingsPath);
                }
                catch (Exception ex)
                {
                    // The cause stays as the inner exception, and because this throws, a failed
                    // save does not set _settingsChanged.
                    throw new Exception("Error saving settings", ex);
                }

                _settingsChanged = true;
            }
        }

        public static void Read()
        {
            if (!_settingsChanged) return;

            try
            {
                using (var file = new StreamReader(SettingsPath))
                {
                    string json = file.ReadToEnd();
                    // Keys missing from the JSON keep the property initializers of Settings. A
                    // file holding just null yields a null ActiveSettings, so the next line throws
                    // into the catch below, which substitutes defaults.
                    ActiveSettings = JsonConvert.DeserializeObject<Settings>(json);
                    
                    // Ensure DashSettings exists with safe defaults
                    if (ActiveSettings.DashSettings == null)
                    {
                        ActiveSettings.DashSettings = new DashSettings
                        {
                            AvgFuelCalcLapAmount = 5,
                            lowFuelAmount = 10,
                            fuelLapTarget = 3.5,
                            metric = true
                        };
                    }
                    
                    // A file without a "DebugMode" key is rewritten from the object just read,
                    // which writes out every current property, including those filled from their
                    // defaults.
                    if (!json.Contains("\"DebugMode\""))
                    {
                        // Releases the reader's handle on settings.json before the file is deleted
                        // and replaced; the later dispose by the using block is harmless.
                        file.Close();

                        var debugJson = JsonConvert.SerializeObject(ActiveSettings, Formatting.Indented);
                        string tempFilePath = SettingsPath + ".tmp";
                        File.WriteAllText(tempFilePath, debugJson);
                        
                        if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
                        File.Move(tempFilePath, SettingsPath);
                    }

                    // This is reached only when parsing and any rewrite succeed. After a failure
                    // the flag stays true, so the next Read tries the file again.
                    _settingsChanged = false;
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Error reading settings file: " + ex.Message);
                
                // Fall back to safe defaults
                ActiveSettings = new Settings
                {
                    DashSettings = new DashSettings
                    {
                        AvgFuelCalcLapAmount = 5,
                        lowFuelAmount = 10,
                        fuelLapTarget = 3.5,
                        metric = true
                    },
                    AC_CarInfoInterval = 16,
                    AC_GraphicsInfoInterval = 16,
                    AC_PhysicsInfoInterval = 16,
                    AC_StaticInfoInterval = 5000,
                    LoggingLevel = LoggingLevel.Full
                };
                
                // Re-save with safe defaults
                try
                {
                    var json = JsonConvert.SerializeObject(ActiveSettings, Formatting.Indented);
                    string tempFilePath = SettingsPath + ".tmp";
                    File.WriteAllText(tempFilePath, json);
                    
                    if (File.Exists(SettingsPath))
                    {
                        File.Delete(SettingsPath);
                    }
                    
                    File.Move(tempFilePath, SettingsPath);
                    Logging.Info("Corrupted settings file replaced with defaults");
                }
                catch (Exception saveEx)
                {
                    Logging.Error("Error saving default settings: " + saveEx.Message);
                }
            }
        }

        /// <summary>
        /// Each public property maps to one JSON key, and initializers supply the value for keys
        /// the file lacks.
        /// </summary>
        public class Settings
        {
            /// <summary>
            /// Has no initializer, so a file without this key gives 0, which is
            /// LoggingLevel.Errors.
            /// </summary>
            public LoggingLevel LoggingLevel { get; set; }
            public bool AnalyticsEnabled { get; set; }
            public string InstallationId { get; set; }
            public Dictionary<Type, DeviceProperties> EnabledDevices { get; set; } = new Dictionary<Type, DeviceProperties>();
            public DashSettings DashSettings { get; set; }
            public bool RecordTrackMap { get; set; }
            public int specialScreenTimerDuration { get; set; }

            // AC telemetry polling intervals (ms)
            public int AC_StaticInfoInterval { get; set; }
            public int AC_PhysicsInfoInterval { get; set; }
            public int AC_GraphicsInfoInterval { get; set; }
            public int AC_CarInfoInterval { get; set; }
            public string DDSSelectedProfile { get; set; }
            public string HandbrakeSelectedProfile { get; set; }
            public string PedalsSelectedProfile { get; set; }
            public bool PedalsClutchConnected { get; set; }
            public int BrowsModuleAmount  { get; set; }
            public int DDU5BrowsModuleAmount { get; set; }
            public bool DDSPresetsEnabled { get; set; } = false;
            public string DDSDefaultProfile { get; set; } = "DDS Default";

            public bool ResetVisual { get; set; } = false;
            public bool AutoStartEnabled { get; set; } = false;
            public bool StartMinimized { get; set; } = true;
            public bool MinimizeToTray { get; set; } = false;
            public double OverlayNotificationLeft { get; set; } = double.NaN;
            public double OverlayNotificationTop { get; set; } = double.NaN;
            public double OverlayGraphLeft { get; set; } = double.NaN;
            public double OverlayGraphTop { get; set; } = double.NaN;
            public bool OverlayNotificationsEnabled { get; set; } = true;
            public bool OverlayGraphShowPedals { get; set; } = false;
            public double OverlayTuningLeft { get; set; } = double.NaN;
            public double OverlayTuningTop { get; set; } = double.NaN;
            public double OverlayTuningScale { get; set; } = 1.0;
            public bool DebugMode { get; set; } = false;
            public bool LogDisplay { get; set; } = true;
            public bool LogDds { get; set; } = false;
            public int SoloApiPort { get; set; } = 8080;
            public int f1Udp { get; set; } = 20789;

            public string SupportUploadEndpoint { get; set; } = "";

            /// <summary>Address pinged to tell whether the internet can be reached.</summary>
            public string ConnectivityCheckHost { get; set; } = "8.8.8.8";

            public bool SendErrorReports { get; set; } = true;

            public bool DDSShowHeatWarning { get; set; } = true;
            public bool DdsTorqueSyncAutotune { get; set; } = false;
            public double DdsTorqueSyncManualReal { get; set; } = 0.2;
            public double DdsTsDeadbandMs { get; set; } = 4.5;
            public double DdsTsCornerGateRms { get; set; } = 0.1;

            public bool OverlaySwitchControlEnabled { get; set; } = false;

            // Per-unit settings, keyed by the device serial.
            public Dictionary<string, MldUnitSettings> MldDeviceSettings { get; set; } = new Dictionary<string, MldUnitSettings>();

            // User-pinned serial port per hardware device type name
            // (see SettingsManager.GetLcdSerialOverride).
            public Dictionary<string, string> LcdSerialOverrides { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Both default paths set a 5-lap fuel average, a low-fuel amount of 10 and a lap target of
        /// 3.5.
        /// </summary>
        public class DashSettings
        {
            public int AvgFuelCalcLapAmount { get; set; }
            public double fuelLapTarget { get; set; }
            public int lowFuelAmount { get; set; }
            public bool metric { get; set; }
        }

        public class DeviceProperties
        {
            public string DeviceName { get; set; }
            public bool IsEnabled { get; set; }
            /// <summary>
            /// 255 is the largest byte value, so a new device entry starts at the top of the
            /// brightness range.
            /// </summary>
            public byte DisplayBrightness { get; set; } = 255;
            public string SelectedLedProfile { get; set; }
            public string SelectedDash { get; set; }
            public string SelectedMiscProfile { get; set; }
            /// <summary>
            /// Starts as an empty list so bindings can be appended without a null check.
            /// </summary>
            public List<DirectInputManager.ControllerBinding> ButtonActions { get; set; } =
                new List<DirectInputManager.ControllerBinding>();
        }

        public class DeviceCombinations
        {
            public string LedSerial { get; set; }
            public string ButtonSerial { get; set; }
            public string LCDSerial { get; set; }
        }

        /// <summary>
        /// The numbers do not follow declaration order, and Errors is 0, the enum's default.
        /// Newtonsoft writes enums as numbers unless configured otherwise, so changing these values
        /// changes how saved files are read back. Description holds the display label.
        /// </summary>
        public enum LoggingLevel
        {
            [Description("Full")]
            Full = 1,
            [Description("None")]
            None = 2,
            [Description("Warnings and Errors")]
            Warnings = 3,
            [Description("Errors Only")]
            Errors = 0,
        }
    }
}
