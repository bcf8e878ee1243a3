/*
 * Adds an LCD screen to a base steering wheel class. It overrides the LED count, product ids,
 * firmware filenames and profile path, puts the display in the component list and adds a Display
 * tab. During discovery, AdoptFoundDevices chooses an LCD before it hands the found LEDs and
 * buttons to the base class, and it rejects the wheel when there is no screen. Initialise sets up
 * the screen first: it connects, applies the saved brightness, loads dashes and the selected dash,
 * and subscribes to dash paging input. Only then does it defer to the base class, so a display
 * failure stops the whole wheel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.Displays;
using RaceDirector.Views;
using RaceDirector.Views.GTSL_Pro;

namespace RaceDirector.Hardware.Steering_Wheels
{
    /// <summary>
    /// AlnoNor GTSL Ultimate steering wheel: a GTSL Pro with its own USB ids and LED count and an LCD screen.
    /// </summary>
    public class Alnonor_GTSL_Ultimate : Alnonor_GTSL_Pro, IDisplayProfileDevice
    {
        private const uint VidDisplay = 0x2ADD;
        private const uint PidDisplay = 0x1005;
        private static readonly string _dashesPath = SettingsManager.GetDataPath("GTSL_Ultimate", "dashes");

        private DashMetadata _selectedDash;

        protected override ushort NumLeds => 32;
        protected override uint PidController => 0xE3EE;
        protected override uint PidLed => 0xE3ED;
        protected override string ControllerFirmwareFilename => "Alnonor_GTSL_Ultimate_Controls.X.production";
        protected override string LedFirmwareFilename => "Alnonor_GTSL_Ultimate_Leds.X.production";
        public override string LedProfilesPath => SettingsManager.GetDataPath("GTSL_Ultimate", "ledProfiles");

        public virtual DisplayDevice DisplayDevice { get; set; }
        public DashMetadata SelectedDash { get => _selectedDash; set => SetField(ref _selectedDash, value); }

        public override string Name { get; set; } = "AlnoNor GTSL Ultimate Steering Wheel";
        public override string FirmwareName { get; set; } = "gtsl_ultimate";
        public override string SideBarName { get; set; } = "GTSL Ultimate";
        public override string ShortName { get; set; } = "AlnoNor GTSL Ultimate";
        public override string ImagePath { get; set; } = "/Assets/renders/gtsl_ultimate_render.png";
        public override string IconPath { get; set; } = "/Assets/Icons/Normal/gtsl_ultimate.png";
        public override string BannerPath { get; set; } = "/Assets/banners/GTSL_Ultimate_header.png";

        /// <summary>
        /// DisplayDevice is null in this list until AdoptFoundDevices or SwitchToVirtualModeAsync
        /// sets it.
        /// </summary>
        protected override IDeviceComponent[] DeviceComponents => [LedDevice, DisplayDevice, ButtonDevice];

        public override List<TabItem> GetDeviceTabs() =>
        [
            new TabItem { Header = "Controller", Content = new GTSL_Pro_controller(this) },
            new TabItem { Header = "Display", Content = new GTSL_Ultimate_display(this) },
            new TabItem { Header = "LEDs", Content = new GTSL_Pro_leds(this) },
            new TabItem { Header = "Firmware", Content = new FirmwareUpdate(this) },
            new TabItem { Header = "Support", Content = new GTSL_Pro_support() }
        ];

        public override async Task<bool> Initialise()
        {
            // Without a display, the method returns false before the base class is initialised, so
            // the LEDs and buttons are not initialised either.
            if (DisplayDevice == null)
                return false;

            try
            {
                // The display gets its owning type before it connects; the same runtime type keys
                // the settings lookup and the dash files below.
                DisplayDevice.ParentDeviceType = GetType();
                await DisplayDevice.Connect();
                await DisplayDevice.Initialise("GTSL_Ultimate");
                // The "== true" turns a null ActiveSettings, or a missing entry for this wheel
                // type, into false, and the display brightness is then left unchanged.
                if (SettingsManager.ActiveSettings?.EnabledDevices.TryGetValue(GetType(), out var deviceProperties) == true)
                    DisplayDevice.SetBrightness(deviceProperties.DisplayBrightness);
                DisplayDevice.Dashes = DisplayDevice.LoadDashes(_dashesPath, GetType().Name);
                SelectedDash = DisplayDevice.GetSelectedDash(GetType().Name);
                if (SelectedDash != null)
                {
                    // MaxPage is the last page index: a dash with 4 pages gives MaxPage 3.
                    DisplayDevice.MaxPage = SelectedDash.pages.Length - 1;
                    DisplayDevice.SetDash("DDUDash", SelectedDash);
                }
                // Removing the handler before adding it keeps a single subscription if Initialise
                // runs again, so one button press pages only once.
                DirectInputManager.ControllerAction -= HandleController;
                DirectInputManager.ControllerAction += HandleController;
            }
            catch (Exception ex)
            {
                // Any failure in the display steps is logged and returns false without the base
                // initialisation running.
                Logging.Error($"{GetType().Name}: Error initialising the display: {ex}");
                return false;
            }

            return await base.Initialise();
        }

        /// <summary>Dash page buttons bound on the display page.</summary>
        private void HandleController(DirectInputManager.BindingWithDevice action)
        {
            // ControllerAction carries input for every device, so only actions tagged with this
            // wheel's runtime type name are handled, and only while a display exists.
            if (action.DeviceName != GetType().Name || DisplayDevice == null)
                return;
            if (action.Binding.Action == DirectInputManager.Action.DASH_NEXT_PAGE)
                DisplayDevice.IncrementPage();
            else if (action.Binding.Action == DirectInputManager.Action.DASH_PREVIOUS_PAGE)
                DisplayDevice.DecrementPage();
        }

        /// <summary>
        /// Returning false here, without calling the base method, leaves the found LEDs and buttons
        /// unadopted when no LCD is present.
        /// </summary>
        protected override async Task<bool> AdoptFoundDevices(LedDevice ledDevice, ButtonDevice buttonDevice)
        {
            // the LCD on the same hub as the LEDs is this wheel's screen
            var lcd = new AlnonorLCDDevice(VidDisplay, PidDisplay);
            var displays = await lcd.SearchForAvailableDevices();
            var lcdSerial = await lcd.GetMatchingLcdSerial(VidLed, PidLed);
            // If no LCD reports the serial matched to the LED part, or that lookup finds nothing,
            // the first LCD found is used; an empty search result gives null.
            var display = displays.FirstOrDefault(d => d.ConnectedSerialNumber == lcdSerial) ?? displays.FirstOrDefault();
            if (display == null)
            {
                Logging.Warn($"{GetType().Name}: controller and LEDs found, but no LCD");
                return false;
            }

            DisplayDevice = display;
            return await base.AdoptFoundDevices(ledDevice, buttonDevice);
        }

        public override async Task SwitchToVirtualModeAsync()
        {
            // The display is replaced before the base call, so every component is virtual once the
            // base class has swapped the LEDs and buttons.
            DisplayDevice = new VirtualDisplayDevice(GetType());
            await base.SwitchToVirtualModeAsync();
        }
    }
}
