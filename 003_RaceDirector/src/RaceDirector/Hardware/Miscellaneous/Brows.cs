/*
 * Drives a light bar built from nine-LED modules through one LedDevice component, found over USB
 * by a fixed vid/pid pair or replaced with a VirtualLedDevice for demo use. The constructor reads
 * the module count from SettingsManager and sizes the static NumLeds from it. Changing
 * BrowsEnabled writes the count back and resizes the colour buffer. SearchForAvailableDevices
 * installs a found hardware LedDevice before Initialise loads profiles from the browsrevlights
 * folder, initialises the component and, for non-virtual devices, starts the watchdog.
 * GetDeviceTabs and FirmwareUpdates expose the device to the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Views;

// ReSharper disable once CheckNamespace
namespace RaceDirector.Hardware.Miscellaneous
{
    /// <summary>
    /// A GridDevice whose component list holds only LedDevice (see DeviceComponents), so every LED,
    /// profile and firmware operation goes through that one object.
    /// </summary>
    internal class Brows : GridDevice, ILedProfileDevice
    {
        private SerialDevice _v1SerialDevice;
        /// <summary>
        /// The same vid/pid pair is passed to every LedDevice and VirtualLedDevice created here, so
        /// search, hardware and demo components all use it.
        /// </summary>
        private const uint vid = 0x04D8; //Microchip VID as brows is based on Pixie
        private const uint pid = 0xE690;

        /// <summary>
        /// Filled lazily by GetFirmwareVersion and stays null until it is first requested.
        /// </summary>
        private System.Version _firmwareVersion;

        private const string IconOutline =
            "M73.55,9.75A2.7,2.7,0,1,0,78.95,9.75A2.7,2.7,0,1,0,73.55,9.75Z M65.3,9.75A2.7,2.7,0,1,0,70.7,9.75A2.7,2.7,0,1,0,65.3,9.75Z M57.05,9.75A2.7,2.7,0,1,0,62.45,9.75A2.7,2.7,0,1,0,57.05,9.75Z M48.8,9.75A2.7,2.7,0,1,0,54.2,9.75A2.7,2.7,0,1,0,48.8,9.75Z M40.55,9.75A2.7,2.7,0,1,0,45.95,9.75A2.7,2.7,0,1,0,40.55,9.75Z M32.3,9.75A2.7,2.7,0,1,0,37.7,9.75A2.7,2.7,0,1,0,32.3,9.75Z M24.05,9.75A2.7,2.7,0,1,0,29.45,9.75A2.7,2.7,0,1,0,24.05,9.75Z M15.8,9.75A2.7,2.7,0,1,0,21.2,9.75A2.7,2.7,0,1,0,15.8,9.75Z M7.55,9.75A2.7,2.7,0,1,0,12.95,9.75A2.7,2.7,0,1,0,7.55,9.75Z M7.25,1.75C4.21,1.75,1.75,4.21,1.75,7.25L1.75,18.25C1.75,19.08,2.42,19.75,3.25,19.75L83.25,19.75C84.08,19.75,84.75,19.08,84.75,18.25L84.75,7.25C84.75,4.21,82.29,1.75,79.25,1.75L7.25,1.75Z M83.25,21.25L3.25,21.25C1.6,21.25,0.25,19.9,0.25,18.25L0.25,7.25C0.25,3.39,3.39,0.25,7.25,0.25L79.25,0.25C83.11,0.25,86.25,3.39,86.25,7.25L86.25,18.25C86.25,19.9,84.9,21.25,83.25,21.25Z";
        
        public virtual LedDevice LedDevice { get; set; }
        
        // BrowsEnabled represents the number of modules (0, 1, or 2) - default is 2 modules (18 LEDs)
        private int _browsEnabled = 2;
        /// <summary>
        /// The module count, nine LEDs per module; for example, going from 2 to 1 turns NumLeds
        /// from 18 into 9 and calls ResizeLedColours(9).
        /// </summary>
        public int BrowsEnabled
        {
            get => _browsEnabled;
            set
            {
                // Everything below runs only when SetField returns true, so assigning the current
                // value neither saves nor resizes.
                if (SetField(ref _browsEnabled, value))
                {
                    // Store the old count for comparison
                    ushort oldNumLeds = NumLeds;
                    
                    // Update NumLeds when BrowsEnabled changes (9 LEDs per module)
                    NumLeds = (ushort)(value * 9);
                    OnPropertyChanged(nameof(NumLeds));
                    
                    // Save to settings
                    SaveBrowsEnabledToSettings(value);
                    
                    // If LED count changed and LedDevice is initialized, resize LedColours array
                    if (oldNumLeds != NumLeds && LedDevice != null)
                    {
                        // Resize the LedColours array to match the new LED count
                        LedDevice.ResizeLedColours(NumLeds);
                        Logging.Info(
                            $"Brows: LED count changed from {oldNumLeds} to {NumLeds}. LedColours array resized - you can now add LEDs to effects immediately.",
                            "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");
                    }
                }
            }
        }
        
        /// <summary>
        /// Saves BrowsEnabled to settings (number of modules: 0, 1, or 2)
        /// </summary>
        private void SaveBrowsEnabledToSettings(int value)
        {
            // Failures are logged and swallowed, so a settings error never undoes the change the
            // setter has already made.
            try
            {
                // With no active settings the count lives only in memory and is lost on restart.
                if (SettingsManager.ActiveSettings != null)
                {
                    SettingsManager.ActiveSettings.BrowsModuleAmount = value;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Brows: Failed to save BrowsEnabled to settings: {ex.Message}", "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");
            }
        }
        
        /// <summary>
        /// Loads BrowsEnabled from settings (number of modules: 0, 1, or 2)
        /// </summary>
        private void LoadBrowsEnabledFromSettings()
        {
            try
            {
                // When ActiveSettings is null, both _browsEnabled and NumLeds keep their current
                // values.
                if (SettingsManager.ActiveSettings != null)
                {
                    // Stored in settings as module amount directly
                    _browsEnabled = SettingsManager.ActiveSettings.BrowsModuleAmount;
                    
                    // Fall back to the default of 2 modules
                    if (_browsEnabled == 0)
                    {
                        // A stored 0 is treated as unset and replaced with 2 in memory and in
                        // settings, so a count of 0 made through the setter does not survive a
                        // reload.
                        Logging.Warn("Brows: BrowsModuleAmount was 0 in settings, defaulting to 2 modules", "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");
                        _browsEnabled = 2;
                        SettingsManager.ActiveSettings.BrowsModuleAmount = 2;
                    }
                    
                    // Update NumLeds to match
                    NumLeds = (ushort)(_browsEnabled * 9);
                }
            }
            catch (Exception ex)
            {
                // After an exception the count keeps whatever value it had reached before the
                // failing step.
                Logging.Error($"Brows: Failed to load BrowsEnabled from settings: {ex.Message}", "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");
            }
        }
        
        /// <summary>
        /// Static, so one value is shared by every Brows and VirtualBrows instance; whichever
        /// instance last loaded or set its module count decides the size of new LedDevice objects.
        /// </summary>
        private static ushort NumLeds = 18; // Default: 2 modules * 9 = 18 LEDs

        /// <summary>
        /// Sealed, so VirtualBrows cannot change it. With the default true, ResetInBootloader only
        /// logs and does not reset.
        /// </summary>
        public sealed override bool IsV1Device { get; set; } = true;

        /// <summary>
        /// Set once a hardware LedDevice has been adopted or virtual mode has been entered, which
        /// lets SearchForAvailableDevices return early.
        /// </summary>
        private bool _deviceConfigured = false;

        /// <summary>
        /// The folder under the application base directory that both Initialise and reloadProfiles
        /// load LED profiles from.
        /// </summary>
        protected static readonly string _ledProfilesPath =
            AppDomain.CurrentDomain.BaseDirectory + @"\Settings\Dash\browsrevlights";

        public override List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }
        public override string Name { get; set; } = "GRID Brows";
        public override string FirmwareName { get; set; } = "brows";

        public override string SideBarName { get; set; } = "Brows";
        public override string ShortName { get; set; } = "GRID Brows";
        public override string ImagePath { get; set; } = "/Assets/brows_render.png";
        public override string IconPath { get; set; } = "/Assets/Icons/Normal/brows.png";
        public override string IconPathData { get; set; } = IconOutline;
        public override string BannerPath { get; set; } = "/Assets/banners/brows_header.png";
        public SerialDevice V1SerialDevice => _v1SerialDevice;

        public Brows()
        {
            // Settings are loaded first so the component is sized to the stored module count; for
            // example, a stored 1 gives a 9-LED device.
            LoadBrowsEnabledFromSettings();
            NumLeds = (ushort)(BrowsEnabled * 9);
            // The exact-type comparison means a derived LedDevice already in place is kept, while
            // null or a plain LedDevice is replaced with a freshly sized one.
            if (LedDevice == null || LedDevice.GetType() == typeof(LedDevice))
            {
                LedDevice = new LedDevice(NumLeds, vid, pid);
            }
        }

        /// <summary>
        /// Builds two tabs, LED settings and firmware update, and passes this device to each view.
        /// </summary>
        public override List<TabItem> GetDeviceTabs()
        {
            
            List<TabItem> items = new List<TabItem>();
                        
            items.Add(new TabItem { Header = "LEDs",Content = new Brows_leds(this) });
            items.Add(new TabItem { Header = "Firmware", Content = new FirmwareUpdate(this) });

            return items;
        }

        /// <summary>
        /// A new array is built on each read; its single entry is the current LedDevice, which may
        /// be null.
        /// </summary>
        protected override IDeviceComponent[] DeviceComponents => new IDeviceComponent[] { LedDevice };

        public override FirmwareVersion[] FirmwareUpdates
        {
            get
            {
                // Any VirtualLedDevice among the components means there is no hardware to query
                // for a version.
                var hasVirtualLedInstance = DeviceComponents != null && DeviceComponents.Any(c => c != null && c is VirtualLedDevice);
                // The published firmware entry whose DeviceType matches FirmwareName; this is null
                // when the list is missing or has no match.
                System.Version latestVersion = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName)?.Version;
                // A virtual device reports the latest published version, or 1.2.3 when none is
                // known, so its device and latest versions match whenever a latest one exists.
                // Hardware asks LedDevice, and gets null if LedDevice is null.
                var version = hasVirtualLedInstance ? latestVersion ?? new System.Version(1, 2, 3) : (LedDevice?.GetFirmwareVersion());

                return new[]
                {
                    new FirmwareVersion
                    {
                        Name = "LEDs",
                        DeviceType = DeviceType.Serial,
                        LatestVersion = latestVersion,
                        DeviceVersion = version,
                        Filename = "Grid_Brows.X.production",
                        Filehash = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName)?.Filehash
                    }
                };
            }
        }

        /// <summary>
        /// Needs LedDevice set, normally by SearchForAvailableDevices. Profiles and ParentDevice
        /// are assigned before LedDevice.Initialise runs.
        /// </summary>
        public override async Task<bool> Initialise()
        {
            if (LedDevice == null) 
            {
                Logging.Error("Brows: LedDevice is NULL during Initialise", "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");
                return false;
            }

            try
            {
                LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath);
                LedDevice.ParentDevice = this;

                await LedDevice.Initialise();
              

                // Task.Run is not awaited, so Initialise returns true without waiting on the
                // watchdog; devices marked Virtual get no watchdog.
                if (DeviceAvailability != DeviceAvailability.Virtual)
                {
                    try
                    {
                        // No cancellation token is required here, as we do not want to cancel the watchdog
                        _ = Task.Run(WatchDog);
                    }
                    catch (OperationCanceledException)
                    {
                        Logging.Info($"Watchdog for {ShortName} stopped", "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure in profile loading or component initialisation is reported as false
                // rather than rethrown.
                Logging.Error($"Brows: Error in Initialise() - {ex.Message}", "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");
                return false;
            }
        }

        /// <summary>
        /// Returns itself without probing when configured and Available. Otherwise it probes with a
        /// temporary LedDevice sized to the current NumLeds.
        /// </summary>
        public override async Task<List<GridDevice>> SearchForAvailableDevices()
        {
            // Return cached result if device is already configured and available
            if (_deviceConfigured && DeviceAvailability == DeviceAvailability.Available && DeviceAvailability != DeviceAvailability.Unavailable)
            {
                return new List<GridDevice> { this };
            }

            // Only search if not already configured or device is unavailable
            if (DeviceAvailability == DeviceAvailability.Unavailable)
            {
                // Clearing the flag on Unavailable forces a fresh probe and lets a newly found
                // device replace the old component.
                _deviceConfigured = false;
            }

            var previousAvailability = DeviceAvailability;

            var searchLedDevice = new LedDevice(NumLeds, vid, pid);
            var ledDevices = await searchLedDevice.SearchForAvailableDevices();

            if (ledDevices.Count == 0)
            {
                // With no match, Unknown becomes Unavailable, while any other earlier state, such
                // as Available, is kept as it was.
                DeviceAvailability = previousAvailability == DeviceAvailability.Unknown ? DeviceAvailability.Unavailable : previousAvailability;
                return await Task.FromResult(new List<GridDevice>());
            }

            // Availability is set back to Unknown after adoption; nothing in this method marks it
            // Available.
            DeviceAvailability = DeviceAvailability.Unknown;
            // Only the first match is adopted and any further matching devices are ignored.
            LedDevice = ledDevices[0];
            _deviceConfigured = true;

            return await Task.FromResult(new List<GridDevice> { this });
        }
       
        /// <summary>
        /// Switch to virtual mode for demonstration - replaces device components with virtual versions
        /// </summary>
        public void SwitchToVirtualMode()
        {
            // Swaps in a VirtualLedDevice sized to the current NumLeds. Profiles are not loaded
            // and the component is not initialised here; that still needs Initialise.
            var deviceName = GetType().Name;
            Logging.Info($"{deviceName}: Switching to virtual device components",
                "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");

            // Replace device components with virtual versions
            LedDevice = new VirtualLedDevice(NumLeds, vid, pid);

            // Set parent device reference
            if (LedDevice != null)
            {
                LedDevice.ParentDevice = this;
            }

            // Mark device as configured so it won't try to search for hardware
            _deviceConfigured = true;

            // Set virtual mode defaults
            SetVirtualModeDefaults();

            Logging.Info($"{deviceName}: Successfully switched to virtual mode",
                "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");
        }

        /// <summary>
        /// Async version of virtual mode switching that performs heavy operations on background thread
        /// </summary>
        public async System.Threading.Tasks.Task SwitchToVirtualModeAsync()
        {
            // Takes the same steps as SwitchToVirtualMode, except that SetVirtualModeDefaults runs
            // on the thread pool and is awaited.
            var deviceName = GetType().Name;
            Logging.Info($"{deviceName}: Switching to virtual device components (async)",
                "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");

            // Replace device components with virtual versions (lightweight operation)
            LedDevice = new VirtualLedDevice(NumLeds, vid, pid);

            // Set parent device reference
            if (LedDevice != null)
            {
                LedDevice.ParentDevice = this;
            }

            // Mark device as configured so it won't try to search for hardware
            _deviceConfigured = true;

            // Set virtual mode defaults on background thread
            await System.Threading.Tasks.Task.Run(() =>
            {
                SetVirtualModeDefaults();
            });

            Logging.Info($"{deviceName}: Successfully switched to virtual mode (async)",
                "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");
        }

        /// <summary>
        /// Set default values for virtual mode
        /// </summary>
        private void SetVirtualModeDefaults()
        {
            try
            {
                Logging.Info($"{GetType().Name}: Virtual mode defaults applied", "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");
            }
            catch (Exception ex)
            {
                Logging.Error($"{GetType().Name}: Error setting virtual mode defaults: {ex.Message}", "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");
            }
        }

        /// <summary>
        /// An existing List&lt;LedProfile&gt; is cleared in place before being replaced, so any
        /// holder of the old list reference sees it empty.
        /// </summary>
        public async Task<bool> reloadProfiles()
        {
            var profileList = LedDevice?.LedProfiles as List<LedProfile>;
            if (profileList != null)
            {
                profileList.Clear();
            }
            LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath);
            return true;
        }

        /// <summary>
        /// Being async void, callers cannot await the reset or observe its exceptions. The
        /// LedDevice reset is requested only when IsV1Device is false.
        /// </summary>
        public override async void ResetInBootloader(DeviceType deviceType)
        {
            Logging.FirmwareInfo($"{GetType().Name}: ResetInBootloader ({deviceType}) - resetting into the bootloader", "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Hardware\\Miscellaneous\\Brows.cs");

            if (!IsV1Device) {
                await LedDevice.ResetInBootLoader();
                return;
            }
        }

        /// <summary>
        /// Fetches and caches the version on first use, then compares it with
        /// GetLatestFirmwareVersion using System.Version ordering.
        /// </summary>
        public virtual async Task<bool> IsFirmwareUpdateAvailable()
        {
            if (_firmwareVersion == null) _firmwareVersion = await GetFirmwareVersion();

            return GetLatestFirmwareVersion() > _firmwareVersion;
        }

        public async virtual Task<System.Version> GetFirmwareVersion()
        {
            if (_firmwareVersion == null) _firmwareVersion = new System.Version(0, 0, 0, 0);

            return _firmwareVersion;
        }
    }
}
