/*
 * Drives a wheel whose controller and LEDs share one serial device and whose screen is matched to
 * it through the same hub. Discovery needs both the wheel and the screen; it builds the LED device
 * on the button device's serial interface and copies the parts onto this instance. Initialise sets
 * up the display (connect, brightness, dashes), then the LEDs and then the buttons. It then
 * subscribes to paging input and to the wheel's bite point and clutch mode events, reads the
 * current values and starts WatchDog. The _updatingFromDevice flag keeps values that come from the
 * wheel from being sent back to it, and GracefulShutdown clears the LEDs over the serial device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.Displays;
using RaceDirector.Views;
using RaceDirector.Views.P911;

namespace RaceDirector.Hardware.Steering_Wheels
{
    /// <summary>
    /// Porsche 911 RSR steering wheel: controller and LEDs on one serial (COM) device, VoCore screen.
    /// </summary>
    public class Porsche_911_RSR : GridDevice, ILedProfileDevice, IDisplayProfileDevice
    {
        private const ushort NumLeds = 32;
        private const uint Vid = 0x04D8;
        private const uint Pid = 0xE7FF;
        private const uint VidDisplay = 0xC872;
        private const uint PidDisplay = 0x1004;
        private static readonly string _dashesPath = SettingsManager.GetDataPath("P911", "dashes");
        private static readonly string _ledProfilesPath = SettingsManager.GetDataPath("P911", "ledProfiles");

        private double _clutchLeft;
        private double _clutchRight;
        private double _bitePoint;
        /// <summary>
        /// True only while a value received from the wheel is being stored, so the Bitepoint setter
        /// does not send it back.
        /// </summary>
        private bool _updatingFromDevice;
        /// <summary>
        /// While true, OnBitePointChanged discards the wheel's reports so they don't move the
        /// slider under the user.
        /// </summary>
        private bool _sliderDragging;
        private bool[] _buttons;
        private bool[] _hat;
        private int[] _rotaries;
        private DeviceProperties.DualClutchMode _dualClutchMode;
        private DashMetadata _selectedDash;

        public virtual LedDevice LedDevice { get; set; }
        public virtual DisplayDevice DisplayDevice { get; set; }
        public virtual ButtonDevice ButtonDevice { get; set; }

        public override string Name { get; set; } = "Porsche 911 RSR Steering Wheel";
        public override string FirmwareName { get; set; } = "p911";
        public override string SideBarName { get; set; } = "P911 RSR";
        public override string ShortName { get; set; } = "Porsche 911 RSR";
        public override string ImagePath { get; set; } = "/Assets/renders/rsr911_render.png";
        public override string IconPath { get; set; } = "/Assets/Icons/Normal/rsr911.png";
        public override string BannerPath { get; set; } = "/Assets/banners/P911_header.png";

        public override List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }

        /// <summary>
        /// DisplayDevice, LedDevice and ButtonDevice are null until discovery or virtual mode sets
        /// them.
        /// </summary>
        protected override IDeviceComponent[] DeviceComponents => [LedDevice, DisplayDevice, ButtonDevice];

        public override List<TabItem> GetDeviceTabs() =>
        [
            new TabItem { Header = "Controller", Content = new P911_controller(this) },
            new TabItem { Header = "Display", Content = new P911_display(this) },
            new TabItem { Header = "LEDs", Content = new P911_leds(this) },
            new TabItem { Header = "Firmware", Content = new FirmwareUpdate(this) }
        ];

        #region State shown by the controller page

        public bool[] Buttons { get => _buttons; set => SetField(ref _buttons, value); }
        public bool[] Hat { get => _hat; set => SetField(ref _hat, value); }
        public double ClutchLeft { get => _clutchLeft; set => SetField(ref _clutchLeft, value); }
        public double ClutchRight { get => _clutchRight; set => SetField(ref _clutchRight, value); }
        /// <summary>
        /// Rotaries notifies on every assignment, even for the same array instance, because it does
        /// not go through SetField.
        /// </summary>
        public int[] Rotaries { get => _rotaries; set { _rotaries = value; OnPropertyChanged(); } }
        /// <summary>
        /// The private setter limits changes to SetDualClutchMode, the wheel's own report and the
        /// initial read in Initialise.
        /// </summary>
        public DeviceProperties.DualClutchMode DualClutchMode { get => _dualClutchMode; private set => SetField(ref _dualClutchMode, value); }
        public DashMetadata SelectedDash { get => _selectedDash; set => SetField(ref _selectedDash, value); }

        public double Bitepoint
        {
            get => _bitePoint;
            set
            {
                // The value is sent only when SetField reports a change and it did not come from
                // the wheel. For example, a slider move from 40 to 45 is sent, while a wheel
                // report of 45 is only stored.
                if (SetField(ref _bitePoint, value) && !_updatingFromDevice)
                    ButtonDevice.SetBitePoint(value);
            }
        }

        public void SetSliderDragging(bool isDragging) => _sliderDragging = isDragging;

        public void SetDualClutchMode(DeviceProperties.DualClutchMode mode)
        {
            // A change made in the app is stored for the bindings and then written to the wheel; a
            // change from the wheel only updates the property.
            DualClutchMode = mode;
            ButtonDevice.SetDualClutchMode(mode);
        }

        // The wheel sends its bite point and clutch mode when they are changed on the wheel itself.
        private void OnBitePointChanged(double value)
        {
            // Reports that arrive during a drag are discarded, not queued, so the value the drag
            // ends on stays in place.
            if (_sliderDragging)
                return;
            // With the flag set, the setter stores the value and notifies without writing it back.
            _updatingFromDevice = true;
            Bitepoint = value;
            _updatingFromDevice = false;
        }

        private void OnDualClutchModeChanged(DeviceProperties.DualClutchMode mode) => DualClutchMode = mode;

        #endregion

        /// <summary>Dash page buttons bound on the display page.</summary>
        private void HandleController(DirectInputManager.BindingWithDevice action)
        {
            // Only actions tagged with this wheel's runtime type name are handled, and only while
            // a display exists.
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
                // The display also counts as a virtual component here. In virtual mode
                // DeviceVersion repeats the latest published version, or 1.2.3 when there is none;
                // otherwise the version is read from LedDevice.
                var isVirtual = DeviceComponents.Any(c => c is VirtualButtonDevice || c is VirtualLedDevice || c is VirtualDisplayDevice);
                // latest is null when FirmwareVersions is null or has no entry for FirmwareName,
                // which leaves LatestVersion and Filehash null.
                var latest = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName);
                return
                [
                    new FirmwareVersion
                    {
                        Name = "Controller",
                        DeviceType = DeviceType.Serial,
                        LatestVersion = latest?.Version,
                        DeviceVersion = isVirtual ? latest?.Version ?? new Version(1, 2, 3) : LedDevice?.GetFirmwareVersion(),
                        Filename = "Porsche_911_RSR.X.production",
                        Filehash = latest?.Filehash
                    }
                ];
            }
        }

        /// <summary>
        /// The component references are shared with the source, and the LED device is re-parented
        /// to this instance, away from the temporary source.
        /// </summary>
        public void CopyConfigurationFrom(Porsche_911_RSR source)
        {
            LedDevice = source.LedDevice;
            DisplayDevice = source.DisplayDevice;
            ButtonDevice = source.ButtonDevice;
            DeviceAvailability = source.DeviceAvailability;
            if (LedDevice != null)
                LedDevice.ParentDevice = this;
        }

        public override async Task<bool> Initialise()
        {
            // All three components are required; if any is null, the method returns false before
            // anything is touched.
            if (DisplayDevice == null || LedDevice == null || ButtonDevice == null)
                return false;

            try
            {
                // The owner type and the settings lookup use this class itself, while the dash
                // loading below uses the runtime type name.
                DisplayDevice.ParentDeviceType = typeof(Porsche_911_RSR);
                await DisplayDevice.Connect();
                await DisplayDevice.Initialise("P911");
                // A null ActiveSettings, or a missing entry for this type, becomes false here and
                // leaves the brightness unchanged.
                if (SettingsManager.ActiveSettings?.EnabledDevices.TryGetValue(typeof(Porsche_911_RSR), out var deviceProperties) == true)
                    DisplayDevice.SetBrightness(deviceProperties.DisplayBrightness);
                DisplayDevice.Dashes = DisplayDevice.LoadDashes(_dashesPath, GetType().Name);
                SelectedDash = DisplayDevice.GetSelectedDash(GetType().Name);
                if (SelectedDash != null)
                {
                    // MaxPage is the last page index: a dash with 3 pages gives 2.
                    DisplayDevice.MaxPage = SelectedDash.pages.Length - 1;
                    DisplayDevice.SetDash("DDUDash", SelectedDash);
                }

                // The LEDs and buttons are initialised only after the display; if a display step
                // fails, the catch block skips them.
                LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath, GetType().Name);
                LedDevice.ParentDevice = this;
                await LedDevice.Initialise();
                await ButtonDevice.Initialise();

                // Removing each handler before adding it keeps one subscription when Initialise
                // runs again.
                DirectInputManager.ControllerAction -= HandleController;
                DirectInputManager.ControllerAction += HandleController;
                var serial = ButtonDevice.GetSerialDevice();
                if (serial != null)
                {
                    serial.BitePointChanged -= OnBitePointChanged;
                    serial.BitePointChanged += OnBitePointChanged;
                    serial.DualClutchModeChanged -= OnDualClutchModeChanged;
                    serial.DualClutchModeChanged += OnDualClutchModeChanged;
                }
                try
                {
                    // The current values are stored without being sent back, and the finally block
                    // clears the flag even if the read throws, so later slider changes still reach
                    // the wheel.
                    _updatingFromDevice = true;
                    Bitepoint = await ButtonDevice.GetBitePointAsync();
                    DualClutchMode = ButtonDevice.GetDualClutchMode();
                }
                catch (Exception ex)
                {
                    // A failed read only logs a warning; initialisation still returns true.
                    Logging.Warn($"{GetType().Name}: Could not read the bite point: {ex.Message}");
                }
                finally
                {
                    _updatingFromDevice = false;
                }

                // WatchDog is started and not awaited, so its outcome is not observed here.
                _ = Task.Run(WatchDog);
                RefreshDeviceAvailability();
                return true;
            }
            catch (Exception ex)
            {
                // A failure at any step returns false; event subscriptions made before the failure
                // remain in place.
                Logging.Error($"{GetType().Name}: Error during device initialization: {ex}");
                return false;
            }
        }

        /// <summary>Turns the LEDs off before the wheel is disabled.</summary>
        public async Task GracefulShutdown()
        {
            // Nothing happens when LedDevice is null or has no serial device.
            var serial = LedDevice?.GetSerialDevice();
            if (serial != null)
                await serial.ClearAllLedsV1();
        }

        public override async Task<List<GridDevice>> SearchForAvailableDevices()
        {
            // Only the first button device is used; an empty search returns an empty list and
            // leaves this instance unchanged.
            var buttonDevices = await new ButtonDevice(Vid, Pid).SearchForAvailableDevices();
            if (buttonDevices.Count == 0)
                return new List<GridDevice>();

            // the VoCore on the same hub as the wheel is its screen
            var vocoreSerial = DevicePairMatcher.GetMatchingVoCoreSerialByLEDType(Vid, Pid);
            // A null or empty matched serial gives no display, and the wheel is then not reported
            // at all.
            var display = string.IsNullOrEmpty(vocoreSerial) ? null : VoCoreDevice.CreateFromCachedSerial(VidDisplay, PidDisplay, vocoreSerial);
            if (display == null)
            {
                Logging.Warn($"{GetType().Name}: wheel found, but no matching VoCore screen");
                return new List<GridDevice>();
            }

            // LEDs and controller share the wheel's one COM port
            var ledDevice = new LedDevice(NumLeds, Vid, Pid);
            // The LED device uses the button device's serial interface, so both parts talk through
            // one port.
            ledDevice.SetHardwareInterface(buttonDevices[0].GetSerialDevice());
            // The components are set on a temporary instance and copied onto this one; the caller
            // receives this same instance.
            CopyConfigurationFrom(new Porsche_911_RSR
            {
                LedDevice = ledDevice,
                ButtonDevice = buttonDevices[0],
                DisplayDevice = display,
                DeviceAvailability = DeviceAvailability.Available
            });
            return new List<GridDevice> { this };
        }

        /// <summary>
        /// deviceType is only logged, since the reset always goes through the button device; the
        /// caller cannot await this async void method.
        /// </summary>
        public override async void ResetInBootloader(DeviceType deviceType)
        {
            Logging.FirmwareInfo($"{GetType().Name}: ResetInBootloader ({deviceType}) - resetting into the bootloader");
            await ButtonDevice.ResetInBootloaderMode();
        }

        /// <summary>
        /// Runs the async switch on the thread pool and blocks the calling thread until it
        /// completes.
        /// </summary>
        public void SwitchToVirtualMode() => Task.Run(SwitchToVirtualModeAsync).Wait();

        public async Task SwitchToVirtualModeAsync()
        {
            Logging.Info($"{GetType().Name}: Switching to virtual device components");
            LedDevice = new VirtualLedDevice(NumLeds, Vid, Pid, false) { ParentDevice = this };
            // The display is replaced together with the LEDs and buttons, so DeviceComponents then
            // lists only virtual parts and FirmwareUpdates treats the wheel as virtual.
            DisplayDevice = new VirtualDisplayDevice(GetType());
            ButtonDevice = new VirtualButtonDevice(Vid, Pid, false);
            LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath, GetType().Name);
            // This assignment is not wrapped in _updatingFromDevice, so if the value differs from
            // the stored one, the setter sends it to the virtual button device.
            Bitepoint = ButtonDevice.GetBitePoint();
        }

        /// <summary>
        /// Replaces the current LED device's profiles with those read from disk; it needs LedDevice
        /// to be set and returns true once the load completes.
        /// </summary>
        public async Task<bool> reloadProfiles()
        {
            LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath, GetType().Name);
            return true;
        }
    }
}
