/*
 * Drives a wheel whose controller and LEDs share one serial device. Discovery finds the button
 * device and builds an LED device on top of its serial interface. SearchForAvailableDevices
 * configures this same instance by copying from a temporary one, then returns a list holding only
 * this instance. Initialise loads LED profiles, initialises the LEDs and then the buttons,
 * subscribes to the wheel's bite point and dual clutch mode events, reads their current values and
 * starts WatchDog in the background. The Bitepoint setter writes to the hardware unless
 * _updatingFromDevice is set, which stops values that came from the wheel from being echoed back
 * to it; _sliderDragging makes the wheel's reports give way to a drag in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Views;
using RaceDirector.Views.MPX;

namespace RaceDirector.Hardware.Steering_Wheels
{
    /// <summary>
    /// Grid MPX steering wheel: controller and LEDs on one serial (COM) device.
    /// </summary>
    public class Grid_MPX : GridDevice, ILedProfileDevice
    {
        private const ushort NumLeds = 87;
        private const uint Vid = 0x04D8;
        private const uint Pid = 0xE792;
        private static readonly string _ledProfilesPath = SettingsManager.GetDataPath("MPX", "ledProfiles");

        private double _clutchLeft;
        private double _clutchRight;
        private double _bitePoint;
        /// <summary>
        /// True only while a value received from the wheel is being stored, so the Bitepoint setter
        /// stores it and raises the change notification but does not send it back.
        /// </summary>
        private bool _updatingFromDevice;
        /// <summary>
        /// While true, OnBitePointChanged drops the wheel's reports so they don't move the slider
        /// under the user.
        /// </summary>
        private bool _sliderDragging;
        private bool[] _buttons;
        private bool[] _hat;
        private int[] _rotaries;
        private DeviceProperties.DualClutchMode _dualClutchMode;

        public virtual LedDevice LedDevice { get; set; }
        public virtual ButtonDevice ButtonDevice { get; set; }

        public override string Name { get; set; } = "Grid MPX Steering Wheel";
        public override string FirmwareName { get; set; } = "mpx";
        public override string SideBarName { get; set; } = "MPX";
        public override string ShortName { get; set; } = "Grid MPX";
        public override string ImagePath { get; set; } = "/Assets/renders/mpx_render.png";
        public override string IconPath { get; set; } = "/Assets/Icons/Normal/mpx.png";
        public override string BannerPath { get; set; } = "/Assets/banners/MPX_header.png";

        public override List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }

        protected override IDeviceComponent[] DeviceComponents => [LedDevice, ButtonDevice];

        public override List<TabItem> GetDeviceTabs() =>
        [
            new TabItem { Header = "Controller", Content = new MPX_controller(this) },
            new TabItem { Header = "LEDs", Content = new MPX_leds(this) },
            new TabItem { Header = "Firmware", Content = new FirmwareUpdate(this) },
            new TabItem { Header = "Support", Content = new MPX_support() }
        ];

        #region State shown by the controller page

        public bool[] Buttons { get => _buttons; set => SetField(ref _buttons, value); }
        public bool[] Hat { get => _hat; set => SetField(ref _hat, value); }
        public double ClutchLeft { get => _clutchLeft; set => SetField(ref _clutchLeft, value); }
        public double ClutchRight { get => _clutchRight; set => SetField(ref _clutchRight, value); }
        /// <summary>
        /// Rotaries notifies on every assignment, even when the same array instance is assigned
        /// again, because it does not go through SetField.
        /// </summary>
        public int[] Rotaries { get => _rotaries; set { _rotaries = value; OnPropertyChanged(); } }
        /// <summary>
        /// The private setter limits changes to three paths: SetDualClutchMode, which also writes
        /// to the wheel; the wheel's own report; and the initial read in Initialise.
        /// </summary>
        public DeviceProperties.DualClutchMode DualClutchMode { get => _dualClutchMode; private set => SetField(ref _dualClutchMode, value); }

        public double Bitepoint
        {
            get => _bitePoint;
            set
            {
                // SetField's false result means the value did not change, so nothing is sent. For
                // example, a stored 40 set to 40 again sends nothing, and a new 45 arriving from
                // the wheel is stored but not sent.
                if (!SetField(ref _bitePoint, value) || _updatingFromDevice)
                    return;
                // the MPX firmware takes the bite point as a float
                var serial = ButtonDevice.GetSerialDevice();
                // The serial device's own bite point call is used when one is available; without
                // one, the write goes through ButtonDevice.
                if (serial != null)
                    serial.SetClutchBitePointMPX(value);
                else
                    ButtonDevice.SetBitePoint(value);
            }
        }

        public void SetSliderDragging(bool isDragging) => _sliderDragging = isDragging;

        /// <summary>
        /// A change made in the app is stored first, for the bindings, and then sent to the wheel,
        /// whereas a change reported by the wheel is only stored.
        /// </summary>
        public void SetDualClutchMode(DeviceProperties.DualClutchMode mode)
        {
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
            // Setting the flag around the assignment lets the setter store the value and notify,
            // without writing it back to the wheel that just sent it.
            _updatingFromDevice = true;
            Bitepoint = value;
            _updatingFromDevice = false;
        }

        private void OnDualClutchModeChanged(DeviceProperties.DualClutchMode mode) => DualClutchMode = mode;

        #endregion

        public override FirmwareVersion[] FirmwareUpdates
        {
            get
            {
                // The wheel counts as virtual if any component is virtual. In that case
                // DeviceVersion repeats the latest published version, or 1.2.3 when no entry
                // exists. Otherwise the version is read from LedDevice, which shares the
                // controller's serial interface, and it is null while LedDevice is null.
                var isVirtual = DeviceComponents.Any(c => c is VirtualButtonDevice || c is VirtualLedDevice);
                // latest is null when FirmwareVersions is null or has no entry named like
                // FirmwareName; LatestVersion and Filehash are then null as well.
                var latest = UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName);
                return
                [
                    new FirmwareVersion
                    {
                        Name = "Controller",
                        DeviceType = DeviceType.Serial,
                        LatestVersion = latest?.Version,
                        DeviceVersion = isVirtual ? latest?.Version ?? new Version(1, 2, 3) : LedDevice?.GetFirmwareVersion(),
                        Filename = "Grid_MPX.X.production",
                        Filehash = latest?.Filehash
                    }
                ];
            }
        }

        /// <summary>
        /// The component references are assigned, not copied, so the source and this instance share
        /// them. The LED device is then re-parented, so that it points at this instance and not at
        /// the temporary source.
        /// </summary>
        public void CopyConfigurationFrom(Grid_MPX source)
        {
            LedDevice = source.LedDevice;
            ButtonDevice = source.ButtonDevice;
            DeviceAvailability = source.DeviceAvailability;
            if (LedDevice != null)
                LedDevice.ParentDevice = this;
        }

        public override async Task<bool> Initialise()
        {
            // Both components are required; with either one null, the method returns false before
            // anything is touched.
            if (LedDevice == null || ButtonDevice == null)
                return false;

            try
            {
                // The profiles and the parent are set before the LED device initialises, and the
                // buttons initialise only after the LEDs.
                LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath, GetType().Name);
                LedDevice.ParentDevice = this;
                await LedDevice.Initialise();
                await ButtonDevice.Initialise();

                var serial = ButtonDevice.GetSerialDevice();
                if (serial != null)
                {
                    // Removing each handler before adding it keeps one subscription when
                    // Initialise is called again.
                    serial.BitePointChanged -= OnBitePointChanged;
                    serial.BitePointChanged += OnBitePointChanged;
                    serial.DualClutchModeChanged -= OnDualClutchModeChanged;
                    serial.DualClutchModeChanged += OnDualClutchModeChanged;
                }
                try
                {
                    // The current values are stored with the flag set so they are not written back
                    // to the wheel. The finally block clears the flag even when the read throws; a
                    // flag left set would stop every later slider change from reaching the wheel.
                    _updatingFromDevice = true;
                    Bitepoint = await ButtonDevice.GetBitePointAsync();
                    DualClutchMode = ButtonDevice.GetDualClutchMode();
                }
                catch (Exception ex)
                {
                    // A failed read only logs a warning; initialisation continues and still
                    // returns true.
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
                // If something fails after the event subscriptions were made, those subscriptions
                // stay in place even though the method returns false.
                Logging.Error($"{GetType().Name}: Error during device initialization: {ex}");
                return false;
            }
        }

        public override async Task<List<GridDevice>> SearchForAvailableDevices()
        {
            // Only the first button device found is used. An empty search returns an empty list
            // and leaves this instance unchanged.
            var buttonDevices = await new ButtonDevice(Vid, Pid).SearchForAvailableDevices();
            if (buttonDevices.Count == 0)
                return new List<GridDevice>();

            // LEDs and controller share the wheel's one COM port
            var ledDevice = new LedDevice(NumLeds, Vid, Pid);
            // The LED device is given the button device's serial interface, so both components
            // talk through the wheel's single port.
            ledDevice.SetHardwareInterface(buttonDevices[0].GetSerialDevice());
            // The new components are built on a temporary object and then copied in, so the caller
            // gets back the same instance it called this method on.
            CopyConfigurationFrom(new Grid_MPX
            {
                LedDevice = ledDevice,
                ButtonDevice = buttonDevices[0],
                DeviceAvailability = DeviceAvailability.Available
            });
            return new List<GridDevice> { this };
        }

        /// <summary>
        /// As an async void method it cannot be awaited by the caller. deviceType is only logged,
        /// because the reset always goes through the button device that serves both parts.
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
            ButtonDevice = new VirtualButtonDevice(Vid, Pid, false);
            LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath, GetType().Name);
            // This assignment is not wrapped in _updatingFromDevice, so if the virtual value
            // differs from the stored one, the setter sends it on to the virtual button device.
            Bitepoint = ButtonDevice.GetBitePoint();
        }

        /// <summary>
        /// Replaces the current LED device's profiles with those loaded from disk; it needs
        /// LedDevice to be set and returns true once the load completes.
        /// </summary>
        public async Task<bool> reloadProfiles()
        {
            LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath, GetType().Name);
            return true;
        }
    }
}
