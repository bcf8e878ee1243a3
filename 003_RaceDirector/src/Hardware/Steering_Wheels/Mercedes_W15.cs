using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using System.Threading;
using RaceDirector.Classes;
using RaceDirector.Hardware.Displays;
using Wpf.Ui.Controls;
using RaceDirector.Views.W15;
using System.Windows;
using static RaceDirector.Hardware.DeviceProperties;
using RaceDirector.Views;
using rfWrapper;
using static RaceDirector.Classes.LedProfile;

using static RaceDirector.Classes.SettingsManager;


namespace RaceDirector.Hardware.Steering_Wheels
{
    public partial class Mercedes_W15 : GridDevice, ILedProfileDevice, IDisplayProfileDevice
    {
        public double Clutch { get => _clutch; set => SetField(ref _clutch, value); }
        public double Bitepoint
        {
            get => _bitePoint;
            set
            {
                if (SetField(ref _bitePoint, value))
                {
                    // Only set bite point if we're not updating from device
                    if (!_updatingFromDevice)
                    {
                        this.ButtonDevice.SetBitePoint(value);
                    }
                    OnPropertyChanged("Bitepoint");
                }
            }
        }
        public bool[] Buttons { get => _buttons; set { _buttons = value; OnPropertyChanged("Buttons"); } }

        public int[] Rotaries
        {
            get => _rotaries;
            set
            {
                _rotaries = value;
                // Process encoders when button states change
                UpdateIncrementalEncoder(0, 17, 16);  // Encoder 1 (R1)
                UpdateIncrementalEncoder(1, 29, 28);  // Encoder 2 (R2)
                UpdateIncrementalEncoder(2, 39, 38);  // Encoder 3 (R3)
                UpdateIncrementalEncoder(3, 51, 50);  // Encoder 4 (R4)
                UpdateIncrementalEncoder(4, 63, 62);  // Encoder 5 (R5)
                UpdateIncrementalEncoder(5, 73, 72);  // Encoder 6 (R6)
                UpdateIncrementalEncoder(6, 85, 84);  // Encoder 7 (R7)
                UpdateIncrementalEncoder(7, 101, 100);  // Encoder 8 (Paddle L - Star wheel)
                UpdateIncrementalEncoder(8, 103, 102);  // Encoder 9 (Paddle R - Cross wheel) 
                MonitorLaunchPractice();
                OnPropertyChanged("Rotaries");
            }
        }

        /// <summary>
        /// Updates encoder values based on decrease/increase button pairs
        /// </summary>
        private void UpdateIncrementalEncoder(int encoderIndex, int negativeButtonIndex, int positiveButtonIndex)
        {
            // Ensure arrays and indices are valid
            if (_buttons == null || _encoderSettings == null || _rotaries == null) return;
            if (negativeButtonIndex >= _buttons.Length || positiveButtonIndex >= _buttons.Length) return;
            if (encoderIndex >= _rotaries.Length) return;

            // Check if this is Star Wheel (encoderIndex 7)
            if (encoderIndex == 7)
            {
                // Star Wheel: 97 = left, 98 = right, 99 = center
                if (_wheelMode == RaceDirector.Hardware.DeviceProperties.WheelMode.Simple)
                {
                    _rotaries[encoderIndex] = _buttons[negativeButtonIndex] ? 97 :
                                              _buttons[positiveButtonIndex] ? 98 : 99;
                }
                // In Direct mode, let device firmware handle star wheel values - don't override
            }
            else
            {
                // Map encoder index to correct _encoderSettings array index
                // encoder 0-6 map directly to _encoderSettings[0-6] (R1-R7)
                // encoder 8 (cross wheel) maps to _encoderSettings[7]
                int settingsIndex = encoderIndex;
                if (encoderIndex == 8) { // Cross Wheel: encoderIndex 8 → _encoderSettings[7]
                    settingsIndex = encoderIndex - 1;
                }
                
                // Validate settingsIndex bounds for other encoders
                if (settingsIndex >= _encoderSettings.Length) return;
                
                // Regular incremental encoder processing
                if (_encoderSettings[settingsIndex] == EncoderSetting.Incremental || _wheelMode == RaceDirector.Hardware.DeviceProperties.WheelMode.Simple)
                {
                    _rotaries[encoderIndex] = _buttons[negativeButtonIndex] ? 97 :
                                              _buttons[positiveButtonIndex] ? 98 : 99;
                }
                else // Potentiometer mode - keep device value
                {
                    _rotaries[encoderIndex] = _rotaries[encoderIndex]; // this is needed to force update upon overwriting the _encoderSettings array with fetched data (list.count is 0)
                }
            }
        }
        public RaceDirector.Hardware.DeviceProperties.WheelMode WheelMode
        {
            get => _wheelMode;
            set
            {
                if (SetField(ref _wheelMode, value))
                {
                    // Only send to device if we're not updating from device
                    if (!_updatingFromDevice)
                    {
                        this.ButtonDevice.SetWheelMode(value);
                    }
                    OnPropertyChanged("WheelMode");
                }
            }
        }

        public DeviceProperties.EncoderSetting[] EncoderSettings
        {
            get => _encoderSettings;
            set
            {
                _encoderSettings = value;
                OnPropertyChanged("EncoderSettings");
            }
        }

        public override List<System.Windows.Controls.TabItem> GetDeviceTabs()
        {
            List<TabItem> items = new(4)
            {
                new TabItem { Header = "Controller", Content = new W15_controller(this) },
                new TabItem { Header = "Display", Content = new W15_display(this) },
                new TabItem { Header = "LEDs", Content = new W15_leds(this) },
                new TabItem { Header = "Firmware", Content = new FirmwareUpdate(this) },
                new TabItem { Header = "Support", Content = new W15_support() }
            };

            return items;
        }

        public override List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }
        public DashMetadata SelectedDash { get => _selectedDash; set => SetField(ref _selectedDash, value); }

        protected override IDeviceComponent[] DeviceComponents => [LedDevice, DisplayDevice, ButtonDevice];

        public override FirmwareVersion[] FirmwareUpdates
        {
            get
            {
                bool isVirtual = DeviceComponents != null && DeviceComponents.Any(c => c is VirtualButtonDevice || c is VirtualLedDevice || c is VirtualDisplayDevice);
                Version latestController = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName + "_controller")?.Version;
                Version latestLed = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName + "_led")?.Version;

                return
                [
                    new FirmwareVersion
                    {
                        Name = "Controller",
                        DeviceType = DeviceType.DualHidController,
                        LatestVersion = latestController,
                        DeviceVersion = isVirtual ? latestController ?? new Version(1,2,3) : this.ButtonDevice.GetFirmwareVersion(),
                        Filename = "Alnonor_W15_Controller_HID.X.production",
                        Filehash = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName + "_controller")?.Filehash
                    },
                    new FirmwareVersion
                    {
                        Name = "LEDs",
                        DeviceType = DeviceType.DualHidLed,
                        LatestVersion = latestLed,
                        DeviceVersion = isVirtual ? latestLed ?? new Version(1,2,3) : this.LedDevice.GetFirmwareVersion(),
                        Filename = "Alnonor_W15_Leds_HID.X.production",
                        Filehash = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName + "_led")?.Filehash
                    }
                ];
            }
        }

        static readonly string _dashesPath = SettingsManager.GetDataPath("W15", "dashes");
        static readonly string _ledProfilesPath = SettingsManager.GetDataPath("W15", "ledProfiles");

        // Copy configuration from an existing device instance
        public void CopyConfigurationFrom(Mercedes_W15 source)
        {
            // Copy device components
            this.DisplayDevice = source.DisplayDevice;
            this.LedDevice = source.LedDevice;
            this.ButtonDevice = source.ButtonDevice;
            this.DeviceAvailability = source.DeviceAvailability;
            
            // Copy connection state
            this._connectedLcdSerial = source._connectedLcdSerial;
            
            // Ensure LED device has correct parent reference
            if (this.LedDevice != null)
            {
                this.LedDevice.ParentDevice = this;
            }
        }

        public override async Task<bool> Initialise()
        {
            if (DisplayDevice == null || LedDevice == null || ButtonDevice == null)
                return false;

            try
            {
                // load and set dashes from file
                DisplayDevice.ParentDeviceType = typeof(Mercedes_W15);
                await DisplayDevice.Connect();
                await DisplayDevice.Initialise("W15"); // Init LCD communication
                
                // Restore saved brightness from device settings
                byte savedBrightness = 255; // Default to maximum brightness
                if (SettingsManager.ActiveSettings?.EnabledDevices.TryGetValue(typeof(Mercedes_W15), out var deviceProps) == true)
                {
                    savedBrightness = deviceProps.DisplayBrightness;
                    Logging.Info($"W15: Loaded brightness {savedBrightness} ({(int)(savedBrightness / 2.55)}%) from settings");
                }
                DisplayDevice.SetBrightness(savedBrightness);
                
                DisplayDevice.Dashes = DisplayDevice.LoadDashes(_dashesPath);
                SelectedDash = DisplayDevice.GetSelectedDash();
                DisplayDevice.MaxPage = SelectedDash.pages.Length - 1;
                DisplayDevice.SetDash("DDUDash", SelectedDash);

                LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath);
                LedDevice.ParentDevice = this;
                await LedDevice.Initialise();

                await ButtonDevice.Initialise();

                // Subscribe to controller events for LCD operations
                DirectInputManager.ControllerAction -= HandleController;
                DirectInputManager.ControllerAction += HandleController;

                // Subscribe to device properties changed event for HID devices
                if (ButtonDevice.IsHidDevice)
                {
                    HidDevice.DevicePropertiesChanged += devicePropertiesChanged;
                }

                // Pre-fetch device properties on initialization to ensure they're available immediately
                try
                {
                    var fetchedMode = this.ButtonDevice.GetWheelMode();
                    var fetchedBitepoint = this.ButtonDevice.GetBitePoint();
                    var fetchedEncoderSettings = this.ButtonDevice.GetEncoderSettings();
                    
                    _updatingFromDevice = true;
                    try
                    {
                        _wheelMode = fetchedMode;
                        _bitePoint = fetchedBitepoint;
                        _encoderSettings = fetchedEncoderSettings;
                    }
                    finally
                    {
                        _updatingFromDevice = false;
                    }
                    
                    // Notify UI of fetched values
                    OnPropertyChanged("WheelMode");
                    OnPropertyChanged("Bitepoint");
                    OnPropertyChanged("EncoderSettings");
                }
                catch (Exception ex)
                {
                    Logging.Error($"{GetType().Name}: Error pre-fetching device properties: {ex.Message}");
                    // Set default values if fetching fails
                    _wheelMode = WheelMode.Simple;
                    _bitePoint = 50.0;
                    OnPropertyChanged("WheelMode");
                    OnPropertyChanged("Bitepoint");
                }

                try { Task.Run(WatchDog); }
                catch (OperationCanceledException) { Logging.Info($"Watchdog for {ShortName} stopped"); }

                // refresh device availability
                RefreshDeviceAvailability();

                // Start launch practice monitoring timer
                _launchPracticeTimer = new System.Timers.Timer(50); // Check every 50ms
                _launchPracticeTimer.Elapsed += (sender, e) => MonitorLaunchPractice();
                _launchPracticeTimer.AutoReset = true; // Restart timer after elapsed
                _launchPracticeTimer.Start();

                // Subscribe to simulator status changes
                RaceDirector.Classes.SimConnectorManager.OnSimulatorStatusChanged += OnSimStatusChanged;

                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"Error during device initialization: {ex}");
                return false;
            }
        }
        
        public override async Task<bool> Disconnect(bool forcePage)
        {
            try
            {
                // Stop the Launch Practice timer
                Logging.Info($"W15: Disconnecting - stopping launch practice timer...");
                if (_launchPracticeTimer != null)
                {
                    _launchPracticeTimer.Stop();
                    _launchPracticeTimer.Dispose();
                    _launchPracticeTimer = null;
                    Logging.Info($"W15: Launch practice timer stopped and disposed");
                }
                
                // Unsubscribe from simulator status changes
                RaceDirector.Classes.SimConnectorManager.OnSimulatorStatusChanged -= OnSimStatusChanged;
                
                // Unsubscribe from device properties changed events to prevent memory leaks
                if (ButtonDevice.IsHidDevice)
                {
                    HidDevice.DevicePropertiesChanged -= devicePropertiesChanged;
                }
                
                Logging.Info($"W15: Cleanup complete, calling base Disconnect");
            }
            catch (Exception ex)
            {
                Logging.Error($"W15: Error during Disconnect cleanup: {ex.Message}");
            }
            
            // Call base disconnect
            return await base.Disconnect(forcePage);
        }
        
        private async void devicePropertiesChanged()
        {
            // Fetch the current values from device without triggering setter logic
            double newBitepoint = this.ButtonDevice.GetBitePoint();
            var newWheelMode = this.ButtonDevice.GetWheelMode();
            var newEncoderSettings = this.ButtonDevice.GetEncoderSettings();
            
            // Set flag to prevent setters from sending values back to device
            _updatingFromDevice = true;
            try
            {
                // Only update if not actively dragging the slider
                if (!_sliderDragging || Math.Abs(newBitepoint - _bitePoint) < 1.0)
                {
                    // Ignore 0 value unless the current value is 0
                    if (newBitepoint > 0 || _bitePoint == 0)
                    {
                        Bitepoint = newBitepoint;
                        
                        // If dragging and we got confirmation, clear the flag
                        if (_sliderDragging && Math.Abs(newBitepoint - _bitePoint) < 1.0)
                        {
                            _sliderDragging = false;
                        }
                    }
                }
                WheelMode = newWheelMode;
                EncoderSettings = newEncoderSettings;
            }
            finally
            {
                _updatingFromDevice = false;
            }
        }
        
        // Called when slider dragging state changes
        public void SetSliderDragging(bool isDragging)
        {
            _sliderDragging = isDragging;
        }
        
        // Method for external access to updating from device flag
        public void SetUpdatingFromDevice(bool updating)
        {
            _updatingFromDevice = updating;
        }
        
        /// <summary>
        /// Switch to virtual device mode with comprehensive device component replacement
        /// </summary>
        public void SwitchToVirtualMode()
        {
            Logging.Info($"{GetType().Name}: Switching to virtual device components");
            
            // Switch device components to virtual implementations
            LedDevice = new VirtualLedDevice(25, 0x04D8, PidLed, false);
            DisplayDevice = new VirtualDisplayDevice(GetType());
            ButtonDevice = new VirtualButtonDevice(0x04D8, PidController, false);
            
            // Update parent device reference
            if (LedDevice != null)
            {
                LedDevice.ParentDevice = this;
            }
            
            // Load default LED profile for virtual LEDs
            LoadVirtualLedProfile().Wait();
            
            // Restore default values for UI testing
            SetVirtualModeDefaults();
            
            Logging.Info($"{GetType().Name}: Successfully switched to virtual mode");
        }
        
        /// <summary>
        /// Switch to virtual device mode with comprehensive device component replacement (async version)
        /// </summary>
        public async Task SwitchToVirtualModeAsync()
        {
            Logging.Info($"{GetType().Name}: Switching to virtual device components (async)");
            
            // Switch device components to virtual implementations
            LedDevice = new VirtualLedDevice(25, 0x04D8, PidLed, false);
            DisplayDevice = new VirtualDisplayDevice(GetType());
            ButtonDevice = new VirtualButtonDevice(0x04D8, PidController, false);
            
            // Update parent device reference
            if (LedDevice != null)
            {
                LedDevice.ParentDevice = this;
            }
            
            // Load default LED profile for virtual LEDs
            await LoadVirtualLedProfile();
            
            // Restore default values for UI testing
            SetVirtualModeDefaults();
            
            Logging.Info($"{GetType().Name}: Successfully switched to virtual mode (async)");
        }
        
        /// <summary>
        /// Set default values for virtual mode testing
        /// </summary>
        private void SetVirtualModeDefaults()
        {
            try
            {
                // Set default values that resemble a functional wheel
                Bitepoint = 80; // Default clutch bite point
                WheelMode = Hardware.DeviceProperties.WheelMode.Simple;
                Buttons = new bool[127]; // All buttons released by default
                EncoderSettings = new DeviceProperties.EncoderSetting[8]; // Default encoder settings
                Rotaries = [99, 99, 99, 99, 99, 99, 99, 99, 99];
                
                // Set display brightness to maximum for visibility
                if (DisplayDevice != null)
                {
                    DisplayDevice.Brightness = 255;
                }
                
                Logging.Info($"{GetType().Name}: Virtual mode defaults applied");
            }
            catch (Exception ex)
            {
                Logging.Error($"{GetType().Name}: Error setting virtual mode defaults: {ex.Message}");
            }
        }

        /// <summary>
        /// Load default LED profile for virtual device mode
        /// </summary>
        private async Task LoadVirtualLedProfile()
        {
            try
            {
                if (LedDevice != null)
                {
                    var profiles = await LedProfileManager.LoadProfiles(_ledProfilesPath, GetType().Name);
                    LedDevice.LedProfiles = profiles;
                    
                    // Select the first profile by default
                    if (profiles is { } && profiles.Any())
                    {
                        LedDevice.SelectedLedProfile = profiles.First();
                        Logging.Info($"{GetType().Name}: Selected default LED profile: {profiles.First().Name}");
                    }

                    Logging.Info($"{GetType().Name}: Virtual LED profiles loaded successfully ({profiles?.Count() ?? 0} profiles)");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"{GetType().Name}: Error loading virtual LED profile: {ex.Message}");
            }
        }

        public async Task<bool> reloadProfiles()
        {
            (LedDevice?.LedProfiles as List<LedProfile>)?.Clear();

            LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath);
            
            if (LedDevice.LedProfiles is { } && LedDevice.LedProfiles.Any())
            {
                string deviceTypeName = GetType().Name;
                string defaultProfileName = LedProfile.GetDefaultProfileName(deviceTypeName);
                var defaultProfile = LedDevice.LedProfiles.FirstOrDefault(p => p.Name == defaultProfileName);
                
                // Check if device has a saved profile selection
                if (SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(GetType(), out var device) && !string.IsNullOrEmpty(device.SelectedLedProfile))
                {
                    var savedProfile = LedDevice.LedProfiles.FirstOrDefault(p => p.Name == device.SelectedLedProfile);
                    LedDevice.SelectedLedProfile = savedProfile ?? defaultProfile ?? LedDevice.LedProfiles.First();
                }
                else
                {
                    // No saved profile, use default profile for this device type
                    LedDevice.SelectedLedProfile = defaultProfile ?? LedDevice.LedProfiles.First();
                }
            }

            return true;
        }
    }
}
