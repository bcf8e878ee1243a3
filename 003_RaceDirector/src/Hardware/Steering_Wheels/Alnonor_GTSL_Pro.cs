/*
 * Drives a steering wheel built from two HID parts, an LED board and a controller, each matched by
 * its own vendor and product id. SearchForAvailableDevices looks both up and hands the first of
 * each to AdoptFoundDevices. Initialise then loads the LED profiles, initialises the LEDs and then
 * the buttons, subscribes to property reports and starts the watchdog. Bite point and dual-clutch
 * mode flow both ways: the UI setters write to the controller, and DevicePropertiesChanged reads
 * the wheel's values back under a flag that stops them being written again. The virtual ids, file
 * names and AdoptFoundDevices let a subclass reuse this flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Views;
using RaceDirector.Views.GTSL_Pro;

namespace RaceDirector.Hardware.Steering_Wheels
{
    /// <summary>
    /// AlnoNor GTSL Pro steering wheel: HID controller and HID LEDs. Base of the GTSL Ultimate, which adds a screen.
    /// </summary>
    public class Alnonor_GTSL_Pro : GridDevice, ILedProfileDevice
    {
        private double _clutchLeft;
        private double _clutchRight;
        private double _bitePoint;
        /// <summary>
        /// True only while DevicePropertiesChanged copies device values in, so the Bitepoint setter
        /// does not send them straight back to the wheel.
        /// </summary>
        private bool _updatingFromDevice;
        /// <summary>
        /// Set by the page while the user drags the bite-point slider; device reports then leave
        /// the slider alone.
        /// </summary>
        private bool _sliderDragging;
        private bool[] _buttons;
        private int[] _rotaries;
        private DeviceProperties.DualClutchMode _dualClutchMode;

        /// <summary>
        /// LED count for both the LED search and the virtual LED part, so one override changes
        /// both.
        /// </summary>
        protected virtual ushort NumLeds => 30;
        protected virtual uint VidController => 0x04D8;
        protected virtual uint PidController => 0xE4A9;
        protected virtual uint VidLed => 0x04D8;
        protected virtual uint PidLed => 0xE4A8;
        protected virtual string ControllerFirmwareFilename => "Alnonor_GTSL_Pro_Controls.X.production";
        protected virtual string LedFirmwareFilename => "Alnonor_GTSL_Pro_Leds.X.production";
        public virtual string LedProfilesPath => SettingsManager.GetDataPath("GTSL_Pro", "ledProfiles");

        public virtual LedDevice LedDevice { get; set; }
        public virtual ButtonDevice ButtonDevice { get; set; }

        public override string Name { get; set; } = "AlnoNor GTSL Pro Steering Wheel";
        public override string FirmwareName { get; set; } = "gtsl_pro";
        public override string SideBarName { get; set; } = "GTSL Pro";
        public override string ShortName { get; set; } = "AlnoNor GTSL Pro";
        public override string ImagePath { get; set; } = "/Assets/renders/gtsl_pro_render.png";
        public override string IconPath { get; set; } = "/Assets/Icons/Normal/gtsl_pro.png";
        public override string BannerPath { get; set; } = "/Assets/banners/GTSL_Pro_header.png";

        public override List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }

        /// <summary>
        /// Either part may be null before a search or a switch to virtual mode.
        /// </summary>
        protected override IDeviceComponent[] DeviceComponents => [LedDevice, ButtonDevice];

        public override List<TabItem> GetDeviceTabs() =>
        [
            new TabItem { Header = "Controller", Content = new GTSL_Pro_controller(this) },
            new TabItem { Header = "LEDs", Content = new GTSL_Pro_leds(this) },
            new TabItem { Header = "Firmware", Content = new FirmwareUpdate(this) },
            new TabItem { Header = "Support", Content = new GTSL_Pro_support() }
        ];

        #region State shown by the controller page

        public bool[] Buttons { get => _buttons; set => SetField(ref _buttons, value); }
        /// <summary>
        /// Raises a change on every assignment, including when the same array is assigned again.
        /// </summary>
        public int[] Rotaries { get => _rotaries; set { _rotaries = value; OnPropertyChanged(); } }
        public double ClutchLeft { get => _clutchLeft; set => SetField(ref _clutchLeft, value); }
        public double ClutchRight { get => _clutchRight; set => SetField(ref _clutchRight, value); }
        public DeviceProperties.DualClutchMode DualClutchMode { get => _dualClutchMode; private set => SetField(ref _dualClutchMode, value); }

        public double Bitepoint
        {
            get => _bitePoint;
            set
            {
                // Writes to the controller only when SetField reports a change and the value did
                // not come from the device. Worked example: dragging the slider to 40 sends 40,
                // while a device report of 40 sends nothing.
                if (SetField(ref _bitePoint, value) && !_updatingFromDevice)
                    ButtonDevice.SetBitePoint(value);
            }
        }

        public void SetSliderDragging(bool isDragging) => _sliderDragging = isDragging;

        public void SetDualClutchMode(DeviceProperties.DualClutchMode mode)
        {
            // The setter is private, so the mode changes only here or from a device report.
            DualClutchMode = mode;
            ButtonDevice.SetDualClutchMode(mode);
        }

        // The device reports its settings after a change on the wheel itself.
        private void DevicePropertiesChanged()
        {
            _updatingFromDevice = true;
            try
            {
                // Skipped while dragging, so a report cannot snap the slider away from the user's
                // pointer.
                if (!_sliderDragging)
                    Bitepoint = ButtonDevice.GetBitePoint();
                // The mode is always taken from the device, whether or not the slider is being
                // dragged.
                DualClutchMode = ButtonDevice.GetDualClutchMode();
            }
            finally
            {
                // Cleared in finally, so UI writes still reach the device even after a getter
                // throws.
                _updatingFromDevice = false;
            }
        }

        #endregion

        public override FirmwareVersion[] FirmwareUpdates
        {
            get
            {
                // If either part is a virtual type, both entries report the latest version as
                // installed, or 1.2.3 when no latest version is known.
                var isVirtual = DeviceComponents.Any(c => c is VirtualButtonDevice || c is VirtualLedDevice || c is Displays.VirtualDisplayDevice);
                FirmwareVersion Firmware(string name, string suffix, DeviceType deviceType, string filename, Version deviceVersion)
                {
                    // Worked example: "gtsl_pro" plus "_controller" looks up the entry whose
                    // DeviceType is "gtsl_pro_controller". With no list or no match, the version
                    // and hash stay null.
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

                return
                [
                    Firmware("Controller", "_controller", DeviceType.DualHidController, ControllerFirmwareFilename, ButtonDevice?.GetFirmwareVersion()),
                    Firmware("LEDs", "_led", DeviceType.DualHidLed, LedFirmwareFilename, LedDevice?.GetFirmwareVersion())
                ];
            }
        }

        public override async Task<bool> Initialise()
        {
            // Both parts must have been set by a search or virtual mode; otherwise this fails
            // without touching either.
            if (LedDevice == null || ButtonDevice == null)
                return false;

            try
            {
                // Profiles are assigned before LedDevice.Initialise, and the parent is set again
                // because Initialise can follow either adoption or virtual mode.
                LedDevice.LedProfiles = await LoadProfiles(LedProfilesPath, GetType().Name);
                LedDevice.ParentDevice = this;
                await LedDevice.Initialise();
                await ButtonDevice.Initialise();

                // Unsubscribing first keeps exactly one handler when Initialise runs more than
                // once.
                HidDevice.DevicePropertiesChanged -= DevicePropertiesChanged;
                HidDevice.DevicePropertiesChanged += DevicePropertiesChanged;
                // Reads the current settings now rather than waiting for the next report.
                DevicePropertiesChanged();

                _ = Task.Run(WatchDog);
                RefreshDeviceAvailability();
                return true;
            }
            catch (Exception ex)
            {
                // On failure the parts keep whatever state they had reached, and the caller gets
                // false.
                Logging.Error($"{GetType().Name}: Error during device initialization: {ex}");
                return false;
            }
        }

        public override async Task<bool> Disconnect(bool forcePage)
        {
            // Unsubscribing before the base disconnect means no report reaches this wheel once it
            // is disconnected.
            HidDevice.DevicePropertiesChanged -= DevicePropertiesChanged;
            return await base.Disconnect(forcePage);
        }

        public override async Task<List<GridDevice>> SearchForAvailableDevices()
        {
            // Each search builds a temporary part with this wheel's ids; only the first match of
            // each kind is kept, so with several wheels attached this instance takes the first
            // pair.
            var ledDevices = await new LedDevice(NumLeds, VidLed, PidLed, true).SearchForAvailableDevices();
            var buttonDevices = await new ButtonDevice(VidController, PidController, true).SearchForAvailableDevices();
            // AdoptFoundDevices runs only when both lists are non-empty, and its returning false
            // also yields an empty list.
            if (ledDevices.Count == 0 || buttonDevices.Count == 0 || !await AdoptFoundDevices(ledDevices[0], buttonDevices[0]))
                return new List<GridDevice>();
            return new List<GridDevice> { this };
        }

        /// <summary>Takes the found controller and LEDs as this wheel's parts (the Ultimate also needs its screen).</summary>
        protected virtual Task<bool> AdoptFoundDevices(LedDevice ledDevice, ButtonDevice buttonDevice)
        {
            LedDevice = ledDevice;
            LedDevice.ParentDevice = this;
            ButtonDevice = buttonDevice;
            DeviceAvailability = DeviceAvailability.Available;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Being async void, it returns to the caller at the first await. DualHidLed resets the LED
        /// board, and every other type resets the controller.
        /// </summary>
        public override async void ResetInBootloader(DeviceType deviceType)
        {
            Logging.FirmwareInfo($"{GetType().Name}: ResetInBootloader ({deviceType}) - resetting into the bootloader");
            if (deviceType == DeviceType.DualHidLed)
                await LedDevice.ResetInBootLoader();
            else
                await ButtonDevice.ResetInBootloaderMode();
        }

        /// <summary>
        /// Blocks the caller until the switch completes; Task.Run keeps the inner awaits off the
        /// caller's context.
        /// </summary>
        public void SwitchToVirtualMode() => Task.Run(SwitchToVirtualModeAsync).Wait();

        public virtual async Task SwitchToVirtualModeAsync()
        {
            Logging.Info($"{GetType().Name}: Switching to virtual device components");
            // The virtual parts use the same ids and LED count as the real ones.
            LedDevice = new VirtualLedDevice(NumLeds, VidLed, PidLed, true) { ParentDevice = this };
            ButtonDevice = new VirtualButtonDevice(VidController, PidController, true);
            LedDevice.LedProfiles = await LoadProfiles(LedProfilesPath, GetType().Name);
            // The flag is clear here, so a bite point that differs from the current one is written
            // to the virtual controller.
            Bitepoint = ButtonDevice.GetBitePoint();
        }

        public async Task<bool> reloadProfiles()
        {
            // Replaces the LED profiles and returns true; an exception from loading reaches the
            // caller instead.
            LedDevice.LedProfiles = await LoadProfiles(LedProfilesPath, GetType().Name);
            return true;
        }
    }
}
