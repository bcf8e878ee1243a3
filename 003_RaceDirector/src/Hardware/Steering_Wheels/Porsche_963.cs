/*
 * Wraps one steering wheel built from three USB parts (a button and clutch controller, an LED
 * strip and an LCD) as one grid device. SearchForAvailableDevices finds the parts and stores them
 * in LedDevice, ButtonDevice and DisplayDevice, or SwitchToVirtualModeAsync puts virtual parts
 * there instead. Initialise then connects the screen, loads dashes and LED profiles, and
 * subscribes to the input and device-report events. Settings flow both ways: a change made in the
 * UI is written to the button device, while DevicePropertiesChanged pulls what the wheel reports
 * and uses _updatingFromDevice so those values are not written back. Virtual ids, paths and file
 * names let a derived wheel reuse all of this with its own hardware.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.Displays;
using RaceDirector.Views;
using RaceDirector.Views.P963;

namespace RaceDirector.Hardware.Steering_Wheels
{
    /// <summary>
    /// Porsche 963 steering wheel: HID controller and LEDs (one USB id), LCD screen. Base of the Alnonor MK3,
    /// which has its own USB ids, screen type, firmware files and LED folder.
    /// </summary>
    public class Porsche_963 : GridDevice, ILedProfileDevice, IDisplayProfileDevice
    {
        private const ushort NumLeds = 28;
        /// <summary>
        /// Static and not virtual, unlike LedProfilesPath, so a derived wheel reads dashes from
        /// this same folder; Initialise passes the runtime type name along with it.
        /// </summary>
        private static readonly string _dashesPath = SettingsManager.GetDataPath("P963", "dashes");

        private double _clutchLeft;
        private double _clutchRight;
        private double _bitePoint;
        /// <summary>
        /// Set only while DevicePropertiesChanged runs, so the Bitepoint setter does not send a
        /// value the wheel just reported back to the wheel.
        /// </summary>
        private bool _updatingFromDevice;
        /// <summary>
        /// True during a slider drag, so a device report does not move the bite point under the
        /// pointer.
        /// </summary>
        private bool _sliderDragging;
        private bool[] _buttons;
        private bool[] _hat;
        private DeviceProperties.WheelMode _wheelMode;
        private DeviceProperties.DualClutchMode _dualClutchMode;
        private DeviceProperties.EncoderSetting[] _encoderSettings;
        private int[] _encoderPositions;
        private DashMetadata _selectedDash;

        /// <summary>
        /// The controller and LED ids here are equal, which makes IsDualDevice false and gives one
        /// combined firmware entry.
        /// </summary>
        protected virtual uint VidController => 0x04D8;
        protected virtual uint PidController => 0xE46D;
        protected virtual uint VidLed => 0x04D8;
        protected virtual uint PidLed => 0xE46D;
        protected virtual uint VidDisplay => 0x2ADD;
        protected virtual uint PidDisplay => 0x1005;
        protected virtual string DisplayTypeName => "P963";
        /// <summary>
        /// The LED firmware defaults to the controller's file, which fits the combined device where
        /// both share one id.
        /// </summary>
        protected virtual string ControllerFirmwareFilename => "Porsche_963.X.production";
        protected virtual string LedFirmwareFilename => ControllerFirmwareFilename;
        public virtual string LedProfilesPath => SettingsManager.GetDataPath("P963", "ledProfiles");

        public virtual LedDevice LedDevice { get; set; }
        public virtual DisplayDevice DisplayDevice { get; set; }
        public virtual ButtonDevice ButtonDevice { get; set; }

        public override string Name { get; set; } = "Porsche 963 Steering Wheel";
        public override string FirmwareName { get; set; } = "p963";
        public override string SideBarName { get; set; } = "P963";
        public override string ShortName { get; set; } = "Porsche 963";
        public override string ImagePath { get; set; } = "/Assets/renders/963_render.png";
        public override string IconPath { get; set; } = "/Assets/Icons/Normal/p963.png";
        public override string BannerPath { get; set; } = "/Assets/banners/P963_header.png";

        public override List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }

        protected override IDeviceComponent[] DeviceComponents => [LedDevice, DisplayDevice, ButtonDevice];

        // Controller and LEDs on one USB id are one combined HID device, on two ids two devices with a firmware each.
        private bool IsDualDevice => PidController != PidLed;

        public override List<TabItem> GetDeviceTabs() =>
        [
            new TabItem { Header = "Controller", Content = new P963_controller(this) },
            new TabItem { Header = "Display", Content = new P963_display(this) },
            new TabItem { Header = "LEDs", Content = new P963_leds(this) },
            new TabItem { Header = "Firmware", Content = new FirmwareUpdate(this) },
            new TabItem { Header = "Support", Content = new P963_support() }
        ];

        #region State shown by the controller page

        public bool[] Buttons { get => _buttons; set => SetField(ref _buttons, value); }
        public bool[] Hat { get => _hat; set => SetField(ref _hat, value); }
        public double ClutchLeft { get => _clutchLeft; set => SetField(ref _clutchLeft, value); }
        public double ClutchRight { get => _clutchRight; set => SetField(ref _clutchRight, value); }
        public int[] EncoderPositions { get => _encoderPositions; set => SetField(ref _encoderPositions, value); }
        public DeviceProperties.EncoderSetting[] EncoderSettings { get => _encoderSettings; set => SetField(ref _encoderSettings, value); }
        /// <summary>
        /// The setter is private: outside code changes the mode through SetWheelMode, which also
        /// writes it to the wheel, while DevicePropertiesChanged sets it here without a write.
        /// </summary>
        public DeviceProperties.WheelMode WheelMode { get => _wheelMode; private set => SetField(ref _wheelMode, value); }
        public DeviceProperties.DualClutchMode DualClutchMode { get => _dualClutchMode; private set => SetField(ref _dualClutchMode, value); }
        public DashMetadata SelectedDash { get => _selectedDash; set => SetField(ref _selectedDash, value); }

        public double Bitepoint
        {
            get => _bitePoint;
            set
            {
                // Writes to the wheel only when SetField returns true and the change did not come
                // from a device report; a reported value just updates the binding.
                if (SetField(ref _bitePoint, value) && !_updatingFromDevice)
                    ButtonDevice.SetBitePoint(value);
            }
        }

        /// <summary>
        /// While true, DevicePropertiesChanged leaves Bitepoint untouched.
        /// </summary>
        public void SetSliderDragging(bool isDragging) => _sliderDragging = isDragging;

        public void SetWheelMode(DeviceProperties.WheelMode mode)
        {
            WheelMode = mode;
            ButtonDevice.SetWheelMode(mode);
        }

        public void SetDualClutchMode(DeviceProperties.DualClutchMode mode)
        {
            DualClutchMode = mode;
            ButtonDevice.SetDualClutchMode(mode);
        }

        // The device reports its settings after a change on the wheel itself.
        private void DevicePropertiesChanged()
        {
            // The flag is set before any assignment and cleared in finally, so an exception from
            // the button device cannot leave the Bitepoint setter unable to write.
            _updatingFromDevice = true;
            try
            {
                if (!_sliderDragging)
                    Bitepoint = ButtonDevice.GetBitePoint();
                WheelMode = ButtonDevice.GetWheelMode();
                DualClutchMode = ButtonDevice.GetDualClutchMode();
                EncoderSettings = ButtonDevice.GetEncoderSettings();
            }
            finally
            {
                _updatingFromDevice = false;
            }
        }

        #endregion

        /// <summary>Dash page buttons bound on the display page.</summary>
        private void HandleController(DirectInputManager.BindingWithDevice action)
        {
            // Comparing the binding's device name with the runtime type name lets a derived wheel
            // react only to its own bindings; before a display exists nothing happens.
            if (action.DeviceName != GetType().Name || DisplayDevice == null)
                return;
            if (action.Binding.Action == DirectInputManager.Action.DASH_NEXT_PAGE)
                DisplayDevice.IncrementPage();
            else if (action.Binding.Action == DirectInputManager.Action.DASH_PREVIOUS_PAGE)
                DisplayDevice.DecrementPage();
        }

        public override FirmwareVersion[] FirmwareUpdates
        {
            get
            {
                // When any part is virtual, each entry reports the latest known version as
                // installed, or 1.2.3 when no latest entry exists.
                var isVirtual = DeviceComponents.Any(c => c is VirtualButtonDevice || c is VirtualLedDevice || c is VirtualDisplayDevice);
                FirmwareVersion Firmware(string name, string suffix, DeviceType deviceType, string filename, Version deviceVersion)
                {
                    // The update list is keyed by FirmwareName plus a suffix: with the default
                    // name this is p963 for one combined device, or p963_controller and p963_led
                    // for two; a missing list or key leaves LatestVersion and Filehash null.
                    var latest = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName + suffix);
                    return new FirmwareVersion
                    {
                        Name = name,
                        DeviceType = deviceType,
                        LatestVersion = latest?.Version,
                        DeviceVersion = isVirtual ? latest?.Version ?? new Version(1, 2, 3) : deviceVersion,
                        Filename = filename,
                        Filehash = latest?.Filehash
                    };
                }

                // One combined HID device gets a single entry; two ids give separate controller
                // and LED entries, each with its own file and installed version.
                if (!IsDualDevice)
                    return [Firmware("Controller", "", DeviceType.SingleHidCombined, ControllerFirmwareFilename, ButtonDevice?.GetFirmwareVersion())];
                return
                [
                    Firmware("Controller", "_controller", DeviceType.DualHidController, ControllerFirmwareFilename, ButtonDevice?.GetFirmwareVersion()),
                    Firmware("LEDs", "_led", DeviceType.DualHidLed, LedFirmwareFilename, LedDevice?.GetFirmwareVersion())
                ];
            }
        }

        public override async Task<bool> Initialise()
        {
            // All three parts must have been found or made virtual; otherwise nothing is touched
            // and false is returned.
            if (DisplayDevice == null || LedDevice == null || ButtonDevice == null)
                return false;

            try
            {
                DisplayDevice.ParentDeviceType = GetType();
                await DisplayDevice.Connect();
                await DisplayDevice.Initialise(DisplayTypeName);
                // Brightness is applied only when the settings hold an entry for this runtime
                // type.
                if (SettingsManager.ActiveSettings?.EnabledDevices.TryGetValue(GetType(), out var deviceProperties) == true)
                    DisplayDevice.SetBrightness(deviceProperties.DisplayBrightness);
                DisplayDevice.Dashes = DisplayDevice.LoadDashes(_dashesPath, GetType().Name);
                SelectedDash = DisplayDevice.GetSelectedDash(GetType().Name);
                if (SelectedDash != null)
                {
                    // MaxPage is the last page index: a dash with 3 pages gives 2.
                    DisplayDevice.MaxPage = SelectedDash.pages.Length - 1;
                    DisplayDevice.SetDash("DDUDash", SelectedDash);
                }

                LedDevice.LedProfiles = await LoadProfiles(LedProfilesPath, GetType().Name);
                LedDevice.ParentDevice = this;
                await LedDevice.Initialise();
                await ButtonDevice.Initialise();

                // Removing before adding keeps a repeated Initialise from subscribing twice, which
                // would turn one button press into two page changes.
                DirectInputManager.ControllerAction -= HandleController;
                DirectInputManager.ControllerAction += HandleController;
                HidDevice.DevicePropertiesChanged -= DevicePropertiesChanged;
                HidDevice.DevicePropertiesChanged += DevicePropertiesChanged;
                // Pulls the wheel's current settings once, because the event fires only after a
                // change on the wheel.
                DevicePropertiesChanged();

                _ = Task.Run(WatchDog);
                RefreshDeviceAvailability();
                return true;
            }
            catch (Exception ex)
            {
                // Any failure in the sequence is logged and reported as false; parts already
                // connected are left as they are.
                Logging.Error($"{GetType().Name}: Error during device initialization: {ex}");
                return false;
            }
        }

        public override async Task<bool> Disconnect(bool forcePage)
        {
            // Stops device reports from updating this wheel's properties before the base class
            // disconnects.
            HidDevice.DevicePropertiesChanged -= DevicePropertiesChanged;
            return await base.Disconnect(forcePage);
        }

        public override async Task<List<GridDevice>> SearchForAvailableDevices()
        {
            var ledDevices = await new LedDevice(NumLeds, VidLed, PidLed, true).SearchForAvailableDevices();
            var buttonDevices = await new ButtonDevice(VidController, PidController, true).SearchForAvailableDevices();
            if (ledDevices.Count == 0 || buttonDevices.Count == 0)
                return new List<GridDevice>();

            // the LCD on the same hub as the LEDs is this wheel's screen
            var lcd = new AlnonorLCDDevice(VidDisplay, PidDisplay);
            var displays = await lcd.SearchForAvailableDevices();
            // Prefers the display whose serial matches the one paired with the LED ids; without a
            // match the first display found is used.
            var lcdSerial = await lcd.GetMatchingLcdSerial(VidLed, PidLed);
            var display = displays.FirstOrDefault(d => d.ConnectedSerialNumber == lcdSerial) ?? displays.FirstOrDefault();
            if (display == null)
            {
                Logging.Warn($"{GetType().Name}: controller and LEDs found, but no LCD");
                return new List<GridDevice>();
            }

            // Only the first device of each list is used, and the components are stored only after
            // all three were found.
            LedDevice = ledDevices[0];
            LedDevice.ParentDevice = this;
            ButtonDevice = buttonDevices[0];
            DisplayDevice = display;
            DeviceAvailability = DeviceAvailability.Available;
            return new List<GridDevice> { this };
        }

        public override async void ResetInBootloader(DeviceType deviceType)
        {
            Logging.FirmwareInfo($"{GetType().Name}: ResetInBootloader ({deviceType}) - resetting into the bootloader");
            // Only DualHidLed goes to the LED part; SingleHidCombined and DualHidController both
            // reset the button device, which on a single id serves both.
            if (deviceType == DeviceType.DualHidLed)
                await LedDevice.ResetInBootLoader();
            else
                await ButtonDevice.ResetInBootloaderMode();
        }

        /// <summary>
        /// Blocks the calling thread until the switch finishes; Task.Run keeps the awaits off the
        /// caller's context.
        /// </summary>
        public void SwitchToVirtualMode() => Task.Run(SwitchToVirtualModeAsync).Wait();

        public async Task SwitchToVirtualModeAsync()
        {
            Logging.Info($"{GetType().Name}: Switching to virtual device components");
            LedDevice = new VirtualLedDevice(NumLeds, VidLed, PidLed, false) { ParentDevice = this };
            DisplayDevice = new VirtualDisplayDevice(GetType());
            ButtonDevice = new VirtualButtonDevice(VidController, PidController, false);
            LedDevice.LedProfiles = await LoadProfiles(LedProfilesPath, GetType().Name);
            Bitepoint = ButtonDevice.GetBitePoint();
            EncoderSettings = ButtonDevice.GetEncoderSettings();
        }

        public async Task<bool> reloadProfiles()
        {
            // Always returns true; an exception from LoadProfiles reaches the caller.
            LedDevice.LedProfiles = await LoadProfiles(LedProfilesPath, GetType().Name);
            return true;
        }
    }
}
