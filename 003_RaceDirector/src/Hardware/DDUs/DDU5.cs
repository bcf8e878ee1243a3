/*
 * Represents a DDU5 dash unit as a GridDevice that pairs one LED device with one display device.
 * The version flag IsV1Device picks the pair: a V1 pair of a serial LED board and a VoCore
 * display, or a V2 pair of an HID LED board and an Alnonor LCD. SearchForAvailableDevices probes
 * hardware, V2 first, builds a temporary DDU5 for what it finds and copies those components onto
 * the instance the caller holds. Initialise must then run to connect the display, load dashes and
 * LED profiles, hook controller paging and start the watchdog. The LED count follows the brow
 * module amount kept in settings, and both virtual-mode switches swap in simulated components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.Displays;
using RaceDirector.Views;
using RaceDirector.Views.DDU;
using DevicePairMatcher = RaceDirector.Classes.DevicePairMatcher;
using SettingsManager = RaceDirector.Classes.SettingsManager;

namespace RaceDirector.Hardware.DDUs
{
    /// <summary>
    /// Holds one LED device and two display properties; which display is live depends on
    /// IsV1Device, which DeviceComponents, Initialise and HandleController all read the same way.
    /// </summary>
    class DDU5 : GridDevice, ILedProfileDevice, IDisplayProfileDevice
    {
        /// <summary>
        /// The initial 56 equals the brow formula below for four modules, but the constructor
        /// recomputes it from settings before building any component, so this value only lasts
        /// until then.
        /// </summary>
        public ushort NumLeds { get; set; } = 56;

        private int _browsEnabled = 0;
        /// <summary>
        /// Number of brow modules; each adds 9 LEDs to a base of 20, e.g. 2 modules give 20 + 18 =
        /// 38.
        /// </summary>
        public int BrowsEnabled
        {
            get => _browsEnabled;
            set
            {
                // Everything below runs only when SetField reports a change, so assigning the same
                // value neither saves settings nor resizes the LED buffer.
                if (SetField(ref _browsEnabled, value))
                {
                    var old = NumLeds;
                    this.NumLeds = (ushort)(20 + (value * 9));
                    // NumLeds is an auto-property that raises no notification of its own, so the
                    // change is announced here for bindings.
                    OnPropertyChanged(nameof(NumLeds));
                    // Saved at once, so any DDU5 constructed later, including the temporary ones
                    // SearchForAvailableDevices creates, starts with the same count.
                    SaveBrowsEnabledToSettings(value);

                    // The colour buffer is resized only when an LED device exists and the count
                    // really moved; otherwise the new count applies when a device is next built
                    // from NumLeds.
                    if (old != NumLeds && LedDevice != null)
                    {
                        this.LedDevice.ResizeLedColours(NumLeds);
                        Logging.Info($"DDU5: LED count changed from {old} to {NumLeds}. LedColours array resized - you can now add LEDs to effects immediately.");
                    }
                }
            }
        }

        /// <summary>
        /// Writes the amount into the active settings object; with no active settings nothing is
        /// saved, and any exception is logged instead of thrown, so the property setter never fails
        /// because of it.
        /// </summary>
        private void SaveBrowsEnabledToSettings(int value)
        {
            try
            {
                if (SettingsManager.ActiveSettings != null)
                {
                    SettingsManager.ActiveSettings.DDU5BrowsModuleAmount = value;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDU5: Failed to save DDU5BrowsModuleAmount to settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Called first in the constructor; it writes the backing field directly, bypassing the
        /// setter, so loading triggers no save, no notification and no LED resize. Without active
        /// settings the field stays 0, which gives 20 LEDs.
        /// </summary>
        private void LoadBrowsEnabledFromSettings()
        {
            try
            {
                if (SettingsManager.ActiveSettings != null)
                {
                    this._browsEnabled = SettingsManager.ActiveSettings.DDU5BrowsModuleAmount;
                    // Same formula as the setter, e.g. a stored amount of 3 gives 20 + 27 = 47
                    // LEDs.
                    this.NumLeds = (ushort)(20 + (_browsEnabled * 9));
                    Logging.Info($"DDU5: Loaded DDU5BrowsModuleAmount={_browsEnabled}, NumLeds={NumLeds}");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDU5: Failed to load DDU5BrowsModuleAmount from settings: {ex.Message}");
            }
        }
        
        /// <summary>
        /// The constructor assigns these properties, and they are reassigned afterwards by object
        /// initializers in SearchForAvailableDevices, by CopyConfigurationFrom and by the
        /// virtual-mode switches.
        /// </summary>
        public virtual LedDevice LedDevice { get; set; }
        /// <summary>
        /// The display read when IsV1Device is true; DisplayDevice is read otherwise.
        /// </summary>
        public virtual DisplayDevice DisplayDeviceV1 { get; set; }
        public virtual DisplayDevice DisplayDevice { get; set; }
        
        private SerialDevice _v1SerialDevice;
        
        public SerialDevice V1SerialDevice => _v1SerialDevice;
        
        // Device version detection
        public override bool IsV1Device { get; set; } = false;
        
        // Device configuration state (v3.1+)
        private bool _deviceConfigured = false;

        public override List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }

        private DashMetadata _selectedDash;

        /// <summary>
        /// Set from the live display during Initialise; its page count also fixes that display's
        /// MaxPage.
        /// </summary>
        public DashMetadata SelectedDash
        {
            get => _selectedDash;
            set => SetField(ref _selectedDash, value);
        }

        /// <summary>
        /// Builds new tab pages on every call, and each view receives this device, so the views
        /// work on whichever components are assigned when they act.
        /// </summary>
        public override List<TabItem> GetDeviceTabs() =>
            new List<TabItem>
            {
                new TabItem
                {
                    Header = "Display",
                    Content = new DDU_display(this)
                },
                new TabItem
                {
                    Header = "LEDs",
                    Content = new DDU_leds(this)
                },
                new TabItem
                {
                    Header = "Firmware",
                    Content = new FirmwareUpdate(this)
                }
            };

        protected override IDeviceComponent[] DeviceComponents
        {
            // Takes the LED device plus the display that matches IsV1Device and drops nulls, so
            // the array holds zero, one or two entries; FirmwareUpdates scans it for virtual
            // components.
            get => IsV1Device
                ? new IDeviceComponent[] { LedDevice, DisplayDeviceV1 }
                    .Where(d => d != null)
                    .ToArray()
                : new IDeviceComponent[] { LedDevice, DisplayDevice }
                    .Where(d => d != null)
                    .ToArray();
        }
        
        // GRID Device Properties (v3.1+ GridDevice base class)
        public override string Name { get; set; } = "GRID DDU5 Display Unit";
        /// <summary>
        /// Key looked up in UpdateProgram.FirmwareVersions; V1 uses it as is, while V2 appends
        /// "v2".
        /// </summary>
        public override string FirmwareName { get; set; } = "ddu5";
        public override string SideBarName { get; set; } = "DDU5";
        public override string ShortName { get; set; } = "GRID DDU5";
        public override string ImagePath { get; set; } = "/Assets/ddu_render.png";
        public override string IconPath { get; set; } = "/Assets/Icons/Normal/ddu5.png";
        public override string IconPathData { get; set; } = "M20.54,21.15L127.54,21.15A1,1,0,0,1,128.54,22.15L128.54,85.95A1,1,0,0,1,127.54,86.95L20.54,86.95A1,1,0,0,1,19.54,85.95L19.54,22.15A1,1,0,0,1,20.54,21.15Z M138.33,47.8L142.33,47.8L142.33,49.3L138.33,49.3Z M99.59,10.15L103.59,10.15L103.59,11.65L99.59,11.65Z M75.63,8.88L79.63,8.88L79.63,10.38L75.63,10.38Z M37.7,10.89L41.7,10.89L41.7,12.39L37.7,12.39Z M5.92,41.3L9.92,41.3L9.92,42.8L5.92,42.8Z M5.92,47.8L9.92,47.8L9.92,49.3L5.92,49.3Z M44.66,10.15L48.66,10.15L48.66,11.65L44.66,11.65Z M82.62,9.05L86.62,9.05L86.62,10.55L82.62,10.55Z M106.55,10.89L110.55,10.89L110.55,12.39L106.55,12.39Z M138.33,41.3L142.33,41.3L142.33,42.8L138.33,42.8Z M138.33,54.3L142.33,54.3L142.33,55.8L138.33,55.8Z M89.61,9.38L93.61,9.38L93.61,10.88L89.61,10.88Z M61.63,9.05L65.63,9.05L65.63,10.55L61.63,10.55Z M5.92,60.8L9.92,60.8L9.92,62.3L5.92,62.3Z M5.92,34.8L9.92,34.8L9.92,36.3L5.92,36.3Z M5.92,54.3L9.92,54.3L9.92,55.8L5.92,55.8Z M54.64,9.38L58.64,9.38L58.64,10.88L54.64,10.88Z M68.62,8.88L72.62,8.88L72.62,10.38L68.62,10.38Z M138.33,60.8L142.33,60.8L142.33,62.3L138.33,62.3Z M138.33,34.8L142.33,34.8L142.33,36.3L138.33,36.3Z M144.29,8.45C146.54,8.99,148.12,11,148.12,13.31L148.12,84.81C148.12,85.68,148.01,86.55,147.78,87.4L144.7,98.88C143.88,101.94,141.11,104.07,137.94,104.07L10.3,104.07C7.13,104.07,4.36,101.94,3.54,98.88L0.46,87.4C0.23,86.56,0.12,85.69,0.12,84.81L0.12,13.31C0.12,11,1.7,8.99,3.95,8.45C50.07,-2.65,98.17,-2.65,144.29,8.45Z";
        public override string BannerPath { get; set; } = "/Assets/banners/DDU5_header.png";
        
        private const string IconOutline = "M20.54,21.15L127.54,21.15A1,1,0,0,1,128.54,22.15L128.54,85.95A1,1,0,0,1,127.54,86.95L20.54,86.95A1,1,0,0,1,19.54,85.95L19.54,22.15A1,1,0,0,1,20.54,21.15Z M138.33,47.8L142.33,47.8L142.33,49.3L138.33,49.3Z M99.59,10.15L103.59,10.15L103.59,11.65L99.59,11.65Z M75.63,8.88L79.63,8.88L79.63,10.38L75.63,10.38Z M37.7,10.89L41.7,10.89L41.7,12.39L37.7,12.39Z M5.92,41.3L9.92,41.3L9.92,42.8L5.92,42.8Z M5.92,47.8L9.92,47.8L9.92,49.3L5.92,49.3Z M44.66,10.15L48.66,10.15L48.66,11.65L44.66,11.65Z M82.62,9.05L86.62,9.05L86.62,10.55L82.62,10.55Z M106.55,10.89L110.55,10.89L110.55,12.39L106.55,12.39Z M138.33,41.3L142.33,41.3L142.33,42.8L138.33,42.8Z M138.33,54.3L142.33,54.3L142.33,55.8L138.33,55.8Z M89.61,9.38L93.61,9.38L93.61,10.88L89.61,10.88Z M61.63,9.05L65.63,9.05L65.63,10.55L61.63,10.55Z M5.92,60.8L9.92,60.8L9.92,62.3L5.92,62.3Z M5.92,34.8L9.92,34.8L9.92,36.3L5.92,36.3Z M5.92,54.3L9.92,54.3L9.92,55.8L5.92,55.8Z M54.64,9.38L58.64,9.38L58.64,10.88L54.64,10.88Z M68.62,8.88L72.62,8.88L72.62,10.38L68.62,10.38Z M138.33,60.8L142.33,60.8L142.33,62.3L138.33,62.3Z M138.33,34.8L142.33,34.8L142.33,36.3L138.33,36.3Z M144.29,8.45C146.54,8.99,148.12,11,148.12,13.31L148.12,84.81C148.12,85.68,148.01,86.55,147.78,87.4L144.7,98.88C143.88,101.94,141.11,104.07,137.94,104.07L10.3,104.07C7.13,104.07,4.36,101.94,3.54,98.88L0.46,87.4C0.23,86.56,0.12,85.69,0.12,84.81L0.12,13.31C0.12,11,1.7,8.99,3.95,8.45C50.07,-2.65,98.17,-2.65,144.29,8.45Z";
        
        // LED constants
        private const uint VidLeds = 0x04D8;
        /// <summary>
        /// V1 LED product id, used only by the V1 probe in SearchForAvailableDevices and by the V1
        /// VoCore pairing lookups.
        /// </summary>
        private const uint PidLeds = 0xE677;
        
        // Display constants
        private const uint VidDisplay = 0xC872;
        /// <summary>
        /// V1 display pair, used for the default VoCore display in the constructor and for the
        /// display built from a matched serial.
        /// </summary>
        private const uint PidDisplay = 0x1004;
        
        // V2 LED constants
        private const uint VidLedsV2 = 0x04D8; // Updated for v3.1.2 - V2 uses same VID as V1
        /// <summary>
        /// Used by the constructor's default LED device, the V2 probe, both virtual-mode switches,
        /// and GetMatchingLcdSerial to pair the LCD with this LED board.
        /// </summary>
        private const uint PidLedsV2 = 0xE547;
        
        // V2 Display constants  
        private const uint VidDisplayV2 = 0x2ADD; // Updated for v3.1.2 - corrected V2 display VID
        /// <summary>
        /// V2 display pair, used for the default Alnonor LCD in the constructor and for the V2 LCD
        /// search.
        /// </summary>
        private const uint PidDisplayV2 = 0x1005;
        
        /// <summary>
        /// Dash folder that Initialise loads into the live display.
        /// </summary>
        private static readonly string _dashesPath = AppDomain.CurrentDomain.BaseDirectory + @"\Settings\Dash\DDUDash";
        /// <summary>
        /// LED profile folder read by Initialise, reloadProfiles and LoadVirtualLedProfile.
        /// </summary>
        private static readonly string _ledProfilesPath = AppDomain.CurrentDomain.BaseDirectory + @"\Settings\Dash\DDURevlights";
        
        /// <summary>
        /// Builds default components, so a plain new DDU5 has an LED device and both displays. The
        /// constructor runs before any object initializer, so the assignments in
        /// SearchForAvailableDevices replace these defaults afterwards.
        /// </summary>
        public DDU5()
        {
            LoadBrowsEnabledFromSettings();
            // Recomputed from BrowsEnabled, so without active settings the count is 20 rather than
            // the initial 56.
            this.NumLeds = (ushort)(20 + (this.BrowsEnabled * 9));
            
            if (LedDevice == null)
            {
                // The default LED device is V2-style (V2 product id, last flag true) whatever
                // hardware is found later.
                LedDevice = new LedDevice(NumLeds, VidLeds, PidLedsV2, true);
            }
            
            if (DisplayDeviceV1 == null)
            {
                DisplayDeviceV1 = new VoCoreDevice(VidDisplay, PidDisplay);
            }
            
            if (DisplayDevice == null)
            {
                DisplayDevice = new AlnonorLCDDevice(VidDisplayV2, PidDisplayV2);
            }
        }
        
        // Firmware versions
        public override FirmwareVersion[] FirmwareUpdates
        {
            get
            {
                // True when any current component is a simulated LED or display device.
                var isFromVirtualMode = DeviceComponents != null &&
                                        DeviceComponents.Any(c =>
                                            c is VirtualLedDevice ||
                                            c is VirtualDisplayDevice);

                // The V1 and V2 entries differ in device type, firmware key and file name; each
                // branch returns exactly one entry.
                if (IsV1Device)
                {
                    // V1 DDU5 - Serial-based firmware updates
                    return new[]
                    {
                        new FirmwareVersion
                        {
                            Name = "DDU5 V1",
                            DeviceType = DeviceType.Serial,
                            LatestVersion = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName)?.Version,
                            DeviceVersion = bool.Equals(isFromVirtualMode, false) ? (LedDevice?.GetFirmwareVersion() ?? null) : (UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName)?.Version) ?? new Version(1, 2, 3),
                            Filename = "Grid_DDU.X.production", // V1 DDU5 filename
                            Filehash = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName)?.Filehash
                        }
                    };
                }
                else
                {
                    // V2 DDU5 - HID-based firmware updates
                    return new[]
                    {
                        new FirmwareVersion
                        {
                            Name = "DDU5 V2",
                            DeviceType = DeviceType.SingleHidLed,
                            LatestVersion = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName + "v2")?.Version,
                            DeviceVersion = bool.Equals(isFromVirtualMode, false) ? (LedDevice?.GetFirmwareVersion() ?? null) : (UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName + "v2")?.Version) ?? new Version(1, 2, 3),
                            Filename = "Grid_DDU5.X.production", // V2 DDU5 filename
                            Filehash = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName + "v2")?.Filehash
                        }
                    };
                }
            }
        }
        
        /// <summary>
        /// Returns false without touching hardware when there is no LED device. Any exception in
        /// the steps below also returns false, including one thrown when no selected dash comes
        /// back. True means the display and LED device were initialised, the controller handler is
        /// attached and the watchdog has been started.
        /// </summary>
        public override async Task<bool> Initialise()
        {
            RaceDirector.Classes.SettingsManager.DeviceProperties deviceProps = default;
            
            // Resolved once here, so the V1/V2 choice must already be settled, normally by
            // SearchForAvailableDevices.
            var currentDisplayDevice = IsV1Device ? DisplayDeviceV1 : DisplayDevice;

            if (LedDevice == null)
            {
                return false;
            }
            
            try
            {
                // Initialize display device (skip for LED-only devices)
                if (currentDisplayDevice != null)
                {
                    // Add delay for V1 devices to prevent display plugin conflicts
                    if (IsV1Device)
                    {
                        Logging.Info("DDU5: Adding startup delay to prevent display plugin conflicts");
                        await Task.Delay(1000); // 1 second delay for V1 devices
                    }
                    
                    // Set parent device type for display brightness control
                    currentDisplayDevice.ParentDeviceType = typeof(DDU5);
                    
                    // Connect runs before Initialise, which receives the product id string "DDU5"
                    // or "DDU5V2".
                    await currentDisplayDevice.Connect();

                    var productId = IsV1Device ? "DDU5" : "DDU5V2";
                    await currentDisplayDevice.Initialise(productId);

                    // Load saved brightness from settings (restores last saved value)
                    var savedBrightness = (byte)255;
                    // Brightness stays at 255 unless this device type has saved properties. The
                    // logged percent divides by 2.55, e.g. 128 gives 50%.
                    if (SettingsManager.ActiveSettings?.EnabledDevices.TryGetValue(typeof(DDU5), out deviceProps) == true)
                    {
                        savedBrightness = deviceProps.DisplayBrightness;
                        Logging.Info($"DDU5: Loaded brightness {savedBrightness} ({(int)(savedBrightness / 2.55)}%) from settings");
                    }
                    
                    // Set the display brightness to the saved value
                    currentDisplayDevice.SetBrightness(savedBrightness);

                    // Dashes must be loaded before GetSelectedDash can pick one from them.
                    currentDisplayDevice.Dashes =
                        DisplayDevice.LoadDashes(_dashesPath);
                    
                    SelectedDash = currentDisplayDevice.GetSelectedDash();

                    // Pages are zero-based, so a dash with 3 pages gives MaxPage 2.
                    currentDisplayDevice.MaxPage = SelectedDash.pages.Length - 1;

                    currentDisplayDevice.SetDash("DDUDash", SelectedDash);
                }
                
                // Set reduced LED count for V1 devices
                if (IsV1Device)
                {
                    // For V1 this runs after the display setup and forces 20 LEDs whatever the
                    // brow setting is; it bypasses BrowsEnabled, so nothing is saved or resized.
                    NumLeds = 20;
                }
                
                // Profiles and ParentDevice are set before LedDevice.Initialise runs.
                LedDevice.LedProfiles =
                    (await LoadProfiles(_ledProfilesPath));
                LedDevice.ParentDevice = this;
                
                await LedDevice.Initialise();
                
                // Removing the handler before adding it keeps a single subscription even when
                // Initialise runs more than once.
                DirectInputManager.ControllerAction -= HandleController;
                DirectInputManager.ControllerAction += HandleController;
                
                // Now that both LED and Display devices are initialized, update availability
                RefreshDeviceAvailability();
                
                // Start watchdog for device health monitoring (after full initialization)
                try
                {
                    var deviceType = IsV1Device ? "V1 Serial" : "V2 HID";
                    Logging.Info($"DDU5 {deviceType}: Starting watchdog for {ShortName}");
                    // The watchdog task is not awaited: Initialise returns true without waiting
                    // for it, and exceptions the task throws later don't reach this try block.
                    _ = Task.Run(WatchDog); // Fire-and-forget watchdog task
                }
                catch (OperationCanceledException)
                {
                    Logging.Info($"Watchdog for {ShortName} stopped");
                }
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        // Hardware device management
        public override async Task<List<GridDevice>> SearchForAvailableDevices()
        {
            // If already configured (V1 or V2) and still available (or Unknown during discovery), return current device
            if (_deviceConfigured && (IsV1Device || DeviceAvailability == DeviceAvailability.Available) && DeviceAvailability != DeviceAvailability.Unavailable)
            {
                // A configured device skips probing: a V1 device is kept unless marked
                // Unavailable, and a V2 device is kept only while Available. The configured flag
                // is set after a copy in this method or by the virtual-mode switches.
                return new List<GridDevice> { this };
            }

            // If device became unavailable, reset configuration to allow re-discovery
            if (DeviceAvailability == DeviceAvailability.Unavailable)
            {
                // Unavailable clears both the configured flag and the version flag, so the probes
                // below run and can settle on either version.
                _deviceConfigured = false;
                IsV1Device = false; // Reset to allow re-detection
            }
            
            // Kept so that a failed search can restore it; an Unknown state becomes Unavailable on
            // failure.
            var previousAvailability = DeviceAvailability;
            
            var devices = new List<DDU5>();
            
            // First try to detect V2 devices
            ushort numLeds = (ushort)(20 + (this.BrowsEnabled * 9));
            // This local shadows the LedDevice property; it is only a probe, and the LED device
            // that gets used comes from its search results.
            var LedDevice = new LedDevice(numLeds, VidLeds, PidLedsV2, true);
            var v2LedDevices = await LedDevice.SearchForAvailableDevices();
            
            // V2 is tried first; V1 is probed only when no V2 LED board is found.
            if (v2LedDevices.Count > 0)
            {
                // V2 DDU5 detected - use HID devices with proper LCD matching
                var v2DisplayDevice = new AlnonorLCDDevice(VidDisplayV2, PidDisplayV2);
                // Lists every V2 LCD; the pairing below decides which one belongs to this LED
                // board.
                var v2DisplayDevices = await v2DisplayDevice.SearchForAvailableDevices();
                
                // Get the preferred LCD serial from DevicePairMatcher
                var matchingLCDSerial = await v2DisplayDevice.GetMatchingLcdSerial(VidLedsV2, PidLedsV2);
                
                // Find the LCD that matches the preferred serial
                int matchingLCD = -1;
                
                Logging.Info($"DDU5: Looking for LCD with serial '{matchingLCDSerial}' among {v2DisplayDevices.Count} devices");
                
                // The first pass uses exact, case-sensitive equality and stops at the first hit.
                for (int i = 0; i < v2DisplayDevices.Count; i++)
                {
                    // Use the AlnonorLCDDevice interface available property to get the connected serial
                    var connectedSerial = v2DisplayDevices[i].ConnectedSerialNumber;
                    
                    Logging.Info($"DDU5: Checking device {i}: ConnectedSerialNumber='{connectedSerial}'");
                    
                    if (connectedSerial == matchingLCDSerial)
                    {
                        Logging.Info($"DDU5: ✓ Found matching LCD at index {i}");
                        matchingLCD = i;
                        break;
                    }
                }
                
                // Use the matching LCD, or fallback to the first LCD if no match found
                DisplayDevice selectedDisplay = null;
                // Fallback order: an exact match, then a case-insensitive pass when a serial was
                // returned, then the first LCD when no serial came back. A returned serial with no
                // matching LCD, or no LCDs at all, leaves selectedDisplay null, and the V2 device
                // is still created without a display.
                if (matchingLCD >= 0)
                {
                    selectedDisplay = v2DisplayDevices[matchingLCD];
                    Logging.Info($"DDU5: Using matched LCD at index {matchingLCD} with serial '{matchingLCDSerial}'");
                }
                else if (!string.IsNullOrEmpty(matchingLCDSerial) && v2DisplayDevices.Count > 0)
                {
                    // Serial was found but matching failed - this is a critical diagnostic
                    Logging.Warn($"DDU5: Matched serial '{matchingLCDSerial}' not found in v2DisplayDevices list! Searching by serial...");
                    // Try to find the display device with this exact serial via direct approach
                    for (int i = 0; i < v2DisplayDevices.Count; i++)
                    {
                        var connectedSerial = v2DisplayDevices[i].ConnectedSerialNumber;
                        // This pass differs from the first only in ignoring case.
                        if (string.Equals(connectedSerial, matchingLCDSerial, StringComparison.OrdinalIgnoreCase))
                        {
                            Logging.Info($"DDU5: ✓ Found LCD match via case-insensitive comparison at index {i}");
                            selectedDisplay = v2DisplayDevices[i];
                            break;
                        }
                    }
                    if (selectedDisplay == null)
                    {
                        Logging.Warn($"DDU5: Still no match found - LCD serial mismatch! Expected: '{matchingLCDSerial}'");
                    }
                }
                else if (v2DisplayDevices.Count > 0)
                {
                    Logging.Warn($"DDU5: No matched serial returned from GetMatchingLcdSerial, using first available LCD");
                    selectedDisplay = v2DisplayDevices[0];
                }
                
                // Constructing a DDU5 reruns the constructor (settings load and default
                // components) before the initializer overwrites them with the first V2 LED device
                // found and the chosen LCD.
                var v2Device = new DDU5
                {
                    DisplayDevice = selectedDisplay,
                    LedDevice = v2LedDevices.Count > 0 ? v2LedDevices[0] : null,
                    IsV1Device = false,
                    NumLeds = numLeds
                };
                
                // Marked Available so that CopyConfigurationFrom carries this state onto the
                // caller's instance.
                v2Device.DeviceAvailability = DeviceAvailability.Available;
                devices.Add(v2Device);
            }
            else
            {
                // Try V1 detection with port-based VoCore matching
                var v1LedDevice = new LedDevice(20, VidLeds, PidLeds, false); // V1 GENERAL devices have 20 LEDs
                // The V1 probe uses the V1 product id, 20 LEDs and false for the last flag.
                var v1LedDevices = await v1LedDevice.SearchForAvailableDevices();
                
                if (v1LedDevices.Count > 0)
                {
                    // Set up the V1 LED device properly
                    var serialDevice = v1LedDevices[0].GetSerialDevice();
                    // The probe object itself, not the found entry, becomes the V1 LED device, so
                    // it is bound here to the first result's serial device; if that is null, the
                    // probe stays unbound.
                    if (serialDevice != null)
                    {
                        v1LedDevice.SetHardwareInterface(serialDevice);
                    }
                    
                    // DDU5 V1 uses port-based approach
                    Logging.Info($"DDU5: Using port-based VoCore matching system");
                    
                    // Port-based VoCore matching
                    var matchingVoCoreSerial = DevicePairMatcher.GetMatchingVoCoreSerialByLEDType(VidLeds, PidLeds);
                    // When the stored pairing has no VoCore, discovery runs again, then once more
                    // after a 1 second wait. If there is still no match, or discovery throws, the
                    // method returns an empty list so a later search can try again. These early
                    // returns leave DeviceAvailability untouched.
                    if (string.IsNullOrEmpty(matchingVoCoreSerial))
                    {
                        Logging.Warn("DDU5 V1: Port-based matching failed during runtime, attempting fresh VoCore discovery (this is normal for runtime connection)");
                        
                        // During runtime: First attempt - perform fresh discovery
                        try
                        {
                            // Perform comprehensive LibUSB discovery
                            await DevicePairMatcher.DiscoverVoCoresWithLibUsbPorts();
                            
                            // Try matching again with fresh discovered data
                            matchingVoCoreSerial = DevicePairMatcher.GetMatchingVoCoreSerialByLEDType(VidLeds, PidLeds);
                            
                            // Second attempt with delay if still not found
                            if (string.IsNullOrEmpty(matchingVoCoreSerial))
                            {
                                Logging.Info("DDU5 V1: VoCore not found on first attempt, waiting 1 second and retrying (VoCore may still be initializing)");
                                await Task.Delay(1000); // Wait 1 second for VoCore to initialize
                                
                                // Retry after delay
                                await DevicePairMatcher.DiscoverVoCoresWithLibUsbPorts();
                                matchingVoCoreSerial = DevicePairMatcher.GetMatchingVoCoreSerialByLEDType(VidLeds, PidLeds);
                            }
                            
                            if (!string.IsNullOrEmpty(matchingVoCoreSerial))
                            {
                                Logging.Info($"DDU5 V1: Fresh discovery found matching VoCore: {matchingVoCoreSerial}");
                            }
                            else
                            {
                                Logging.Warn("DDU5 V1: VoCore not yet available - LED found but VoCore still initializing, will retry on next search");
                                return new List<GridDevice>(); // Return empty list to trigger retry
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Error($"DDU5 V1: Error during fresh VoCore discovery: {ex.Message}");
                            return new List<GridDevice>(); // Return empty list to trigger retry
                        }
                    }
                    
                    Logging.Info($"DDU5: Port-based matching found VoCore {matchingVoCoreSerial}");
                    
                    // Create display device using the exact matched VoCore serial (no re-validation during runtime)
                    var matchedDisplayDevice = VoCoreDevice.CreateFromCachedSerial(VidDisplay, PidDisplay, matchingVoCoreSerial);
                    
                    // A null from CreateFromCachedSerial also ends the search with an empty list.
                    if (matchedDisplayDevice == null)
                    {
                        return new List<GridDevice>();
                    }
                    
                    Logging.Info($"DDU5: Successfully created VoCore display device with serial {matchingVoCoreSerial}");
                    
                    // Both display properties get the same VoCore object, so the V1 display is set
                    // whichever property is read.
                    var v1Device = new DDU5
                    {
                        DisplayDevice = matchedDisplayDevice,
                        DisplayDeviceV1 = matchedDisplayDevice, // Set V1 specific display too
                        LedDevice = v1LedDevice,
                        IsV1Device = true,
                        NumLeds = 20
                    };
                    
                    // Marked Available for the same reason as the V2 device, so the copy carries
                    // it over.
                    v1Device.DeviceAvailability = DeviceAvailability.Available;
                    devices.Add(v1Device);
                }
                else
                {
                    // Restore previous availability when nothing is found during discovery
                    DeviceAvailability = previousAvailability == DeviceAvailability.Unknown ? DeviceAvailability.Unavailable : previousAvailability;
                }
            }
            
            // Transition to unknown during initialization (consistency with other devices)
            if (devices.Count == 0)
            {
                // e.g. a previous Unknown becomes Unavailable, while a previous Available or
                // Unavailable is kept.
                DeviceAvailability = previousAvailability == DeviceAvailability.Unknown ? DeviceAvailability.Unavailable : previousAvailability;
                return new List<GridDevice>();
            }

            // Set before the copy; CopyConfigurationFrom then replaces it with the found device's
            // state, which both branches set to Available.
            DeviceAvailability = DeviceAvailability.Unknown;
            
            // CRITICAL: Copy configuration back to the instance that MainWindow still references
            if (devices.Count > 0)
            {
                var foundDevice = devices[0];

                // Only copy when we actually discovered a different instance
                if (!ReferenceEquals(foundDevice, this))
                {
                    CopyConfigurationFrom(foundDevice);
                    // CRITICAL: Set configured flag AFTER copying to preserve it
                    _deviceConfigured = true;
                }
                // Callers get this instance back rather than the temporary one, so references held
                // elsewhere stay valid.
                return new List<GridDevice> { this }; // Return this instance with configuration
            }
            
            return devices.Cast<GridDevice>().ToList();
        }
        
        // Configuration copying for device state management
        public void CopyConfigurationFrom(DDU5 source)
        {
            // Components are shared, not cloned: afterwards the source and this instance point to
            // the same LED and display objects. NumLeds is not copied, and the configured flag is
            // left to the caller.
            IsV1Device = source.IsV1Device;
            _v1SerialDevice = source._v1SerialDevice;
            DisplayDevice = source.DisplayDevice;
            DisplayDeviceV1 = source.DisplayDeviceV1;

            // Use the LED device from source
            LedDevice = source.LedDevice;
            
            // Copy device availability
            DeviceAvailability = source.DeviceAvailability;
            
            // Update parent device reference to point to this instance
            if (LedDevice != null)
            {
                // Repointed so the LED device reports to this instance rather than to the
                // temporary source.
                LedDevice.ParentDevice = this;
            }
        }
        
        /// <summary>
        /// Clears the current list in place when it is a List&lt;LedProfile&gt;, so anything else
        /// holding that same list sees it empty, then assigns the newly loaded profiles.
        /// </summary>
        public async Task<bool> reloadProfiles()
        {
            (LedDevice?.LedProfiles as List<LedProfile>)?.Clear();
            LedDevice.LedProfiles =
                (await LoadProfiles(_ledProfilesPath));
            
            return true;
        }
        
        // Firmware management
        public override async void ResetInBootloader(DeviceType deviceType)
        {
            // Only a V2 device is reset into the bootloader through its LED device; for a V1
            // device the method only logs.
            Logging.FirmwareInfo($"{GetType().Name}: ResetInBootloader ({deviceType}) - resetting into the bootloader");
            
            // DDU5 V2 (HID) - use LED device bootloader reset
            if (!IsV1Device)
            {
                await LedDevice.ResetInBootLoader();
                return;
            }
        }

        /// <summary>
        /// Cached firmware version; in this class it is filled once and never refreshed.
        /// </summary>
        private System.Version _firmwareVersion;
        
        public virtual async Task<bool> IsFirmwareUpdateAvailable()
        {
            if (_firmwareVersion == null) _firmwareVersion = await GetFirmwareVersion();
            
            var latest = GetLatestFirmwareVersion();
            return latest > _firmwareVersion;
        }
        
        public virtual async Task<System.Version> GetFirmwareVersion()
        {
            // Always return a valid version - testing should show "Virtual" when not in bootloader
            // but firmware update functions should still work
            if (_firmwareVersion == null) _firmwareVersion = new System.Version(0, 0, 0, 0);
            return _firmwareVersion;
        }
        
        // Virtual mode support
        
        
        public void SwitchToVirtualMode()
        {
            // Follows the same steps as SwitchToVirtualModeAsync, but blocks on the profile load
            // with Wait instead of awaiting it.
            Logging.Info($"{GetType().Name}: Switching to virtual device components");
            
            // Replace hardware-based device components with virtual equivalents
            LedDevice = new VirtualLedDevice(NumLeds, VidLeds, PidLedsV2, false);
            // Both display properties are replaced, so a simulated display is present whichever
            // version flag is read; the virtual LED device above is sized from the current
            // NumLeds.
            DisplayDevice = new VirtualDisplayDevice(GetType());
            DisplayDeviceV1 = new VirtualDisplayDevice(GetType());
            
            // Set device type for virtual mode - default to V2 for consistency
            IsV1Device = false;
            
            // Clear V1 specific settings if present
            _v1SerialDevice = null;
            
            // Mark device as configured since we're using virtual mode
            _deviceConfigured = true;
            
            // Update parent device reference
            if (LedDevice != null)
            {
                // Points the new virtual LED device back at this instance, as Initialise and
                // CopyConfigurationFrom do for hardware.
                LedDevice.ParentDevice = this;
            }
            
            // Load virtual profiles for simulation (synchronously for simplicity)
            LoadVirtualLedProfile().Wait();
            
            // Set reasonable defaults for virtual mode
            SetVirtualModeDefaults();
            
            // The device is now flagged as a configured V2, so SearchForAvailableDevices returns
            // it without probing while its availability allows.
            Logging.Info($"{GetType().Name}: Successfully switched to virtual mode");
        }
        
        // Async version for post-activation virtual mode switching
        public async Task SwitchToVirtualModeAsync()
        {
            // Order: replace components, force V2, clear the serial device, mark configured,
            // repoint the LED parent, load profiles, then apply brightness defaults.
            Logging.Info($"{GetType().Name}: Switching to virtual device components (async)");
            
            // Replace hardware-based device components with virtual equivalents
            LedDevice = new VirtualLedDevice(NumLeds, VidLeds, PidLedsV2, false);
            DisplayDevice = new VirtualDisplayDevice(GetType());
            DisplayDeviceV1 = new VirtualDisplayDevice(GetType());
            
            // Set device type for virtual mode - default to V2 for consistency
            IsV1Device = false;
            
            // Clear V1 specific settings if present
            _v1SerialDevice = null;
            
            // Mark device as configured since we're using virtual mode
            _deviceConfigured = true;
            
            // Update parent device reference
            if (LedDevice != null)
            {
                // Repointed before the profile load so the new LED device already reports to this
                // instance.
                LedDevice.ParentDevice = this;
            }
            
            // Load virtual profiles for simulation (truly async)
            await LoadVirtualLedProfile();
            
            // Set reasonable defaults for virtual mode
            SetVirtualModeDefaults();
            
            Logging.Info($"{GetType().Name}: Successfully switched to virtual mode (async)");
        }
        
        /// <summary>
        /// Sets both displays to full brightness 255; any failure is logged and swallowed, so the
        /// mode switch still completes.
        /// </summary>
        private void SetVirtualModeDefaults()
        {
            try
            {
                // Set display brightness levels to maximum for visibility during simulation
                if (DisplayDevice != null)
                {
                    DisplayDevice.Brightness = 255;
                }
                
                if (DisplayDeviceV1 != null)
                {
                    DisplayDeviceV1.Brightness = 255;
                }
                
                // LED device brightness is handled through profiles, no explicit setting needed
                
                Logging.Info($"{GetType().Name}: Virtual mode defaults applied");
            }
            catch (Exception ex)
            {
                Logging.Error($"{GetType().Name}: Error setting virtual mode defaults: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Loads through LedProfileManager.LoadProfiles with the type name, not through the
        /// LoadProfiles call Initialise uses. It makes the first profile the selected one; when
        /// none are found nothing is selected and the count logs as 0. Errors are logged and not
        /// rethrown.
        /// </summary>
        private async Task LoadVirtualLedProfile()
        {
            try
            {
                if (LedDevice != null)
                {
                    // Load LED profiles using standard LED profile discovery logic
                    var profiles = await LedProfileManager.LoadProfiles(_ledProfilesPath, GetType().Name);
                    // Profiles are assigned before selection, so the selected profile comes from
                    // the same list the device holds.
                    LedDevice.LedProfiles = profiles;
                    
                    // Auto-select first available LED profile from discovery logic
                    if (profiles?.Any() == true)
                    {
                        // Select first profile from the discovery list
                        LedDevice.SelectedLedProfile = profiles.First();
                        Logging.Info($"{GetType().Name}: Selected default LED profile: {profiles.First().Name}");
                    }
                    
                    Logging.Info($"{GetType().Name}: Virtual LED profiles loaded successfully ({profiles?.Count ?? 0} profiles)");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"{GetType().Name}: Error loading virtual LED profile: {ex.Message}");
                // Continue without profiles - virtual device will handle gracefully
            }
        }





        /// <summary>
        /// Handles page actions delivered through DirectInputManager.ControllerAction, to which
        /// Initialise subscribes. Only next-page and previous-page are acted on; anything else is
        /// logged.
        /// </summary>
        private void HandleController(DirectInputManager.BindingWithDevice action)
        {
            Logging.Info($"DDU5 HandleController: Device={Name}, ActionDevice={action.DeviceName}, Action={action.Binding.Action}");
            
            // Actions carry a device name, and only those naming this class's type ("DDU5") are
            // handled; all others are dropped with a warning.
            if (action.DeviceName != GetType().Name)
            {
                Logging.Warn($"DDU5 HandleController: Device name mismatch. Expected={GetType().Name}, Got={action.DeviceName}");
                return;
            }
            
            // Same V1/V2 display choice as Initialise; with no display the action is logged as an
            // error and dropped.
            var currentDisplayDevice = IsV1Device ? DisplayDeviceV1 : DisplayDevice;
            if (currentDisplayDevice == null)
            {
                Logging.Error($"DDU5 HandleController: Display device is null (IsV1Device={IsV1Device})");
                return;
            }

            switch (action.Binding.Action)
            {
                case DirectInputManager.Action.DASH_NEXT_PAGE:
                    Logging.Info($"DDU5 HandleController: Executing next page (current page: {currentDisplayDevice.Page})");
                    // Paging is delegated to the display, whose MaxPage was set from the selected
                    // dash in Initialise.
                    currentDisplayDevice.IncrementPage();
                    break;

                case DirectInputManager.Action.DASH_PREVIOUS_PAGE:
                    Logging.Info($"DDU5 HandleController: Executing previous page (current page: {currentDisplayDevice.Page})");
                    currentDisplayDevice.DecrementPage();
                    break;
                    
                default:
                    Logging.Warn($"DDU5 HandleController: Unhandled action {action.Binding.Action}");
                    break;
            }
        }
    }
}
