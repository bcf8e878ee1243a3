/*
 * Holds the hardware half of a wheel that has three USB parts: an HID controller, an HID LED
 * device and an LCD screen. Discovery needs all three and prefers the LCD whose serial matches the
 * one found next to the LED part. Controller actions tagged with this wheel page the dash or
 * toggle launch practice. A launch practice run keeps its state in two nullable timestamps and
 * writes its results into the shared sim data. StartLaunchPractice sets a random start time,
 * MonitorLaunchPractice turns the clutch position into a false start, a reaction time and a
 * release time, and StopLaunchPractice ends the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RaceDirector.Classes;
using RaceDirector.Hardware.Displays;

namespace RaceDirector.Hardware.Steering_Wheels
{
    /// <summary>
    /// The W15's hardware: its USB parts (HID controller and LEDs, Alnonor LCD), how they are found,
    /// the state the controller page binds to, and launch practice.
    /// </summary>
    public partial class Mercedes_W15
    {
        /// <summary>
        /// Number of LEDs passed to the LED device search.
        /// </summary>
        private const ushort NumLeds = 25;
        private const uint VidController = 0x04D8;
        private const uint VidLed = 0x04D8;
        private const uint VidDisplay = 0x2ADD;
        private const uint PidDisplay = 0x1005;
        private const uint PidController = 0xE5DB;
        private const uint PidLed = 0xE5DA;

        private double _clutch;
        private double _bitePoint;
        private bool _updatingFromDevice;
        private bool _sliderDragging;
        private bool[] _buttons;
        private int[] _rotaries;
        private DeviceProperties.WheelMode _wheelMode;
        private DeviceProperties.EncoderSetting[] _encoderSettings;
        private DashMetadata _selectedDash;
        private System.Timers.Timer _launchPracticeTimer;
        /// <summary>
        /// Serial returned by GetMatchingLcdSerial during discovery; it is kept even when the
        /// fallback display was chosen instead.
        /// </summary>
        private string _connectedLcdSerial;

        public virtual LedDevice LedDevice { get; set; }
        public virtual DisplayDevice DisplayDevice { get; set; }
        public virtual ButtonDevice ButtonDevice { get; set; }

        public override string Name { get; set; } = "Mercedes-AMG PETRONAS Formula One Team Sim Racing Steering Wheel (2024)";
        public override string FirmwareName { get; set; } = "w15";
        public override string SideBarName { get; set; } = "W15";
        public override string ShortName { get; set; } = "Mercedes-AMG F1 Team Sim Wheel";
        public override string ImagePath { get; set; } = "/Assets/renders/w15_render.png";
        public override string IconPath { get; set; } = "/Assets/Icons/Normal/w15.png";
        public override string BannerPath { get; set; } = "/Assets/banners/W15_header.png";

        public void SetWheelMode(DeviceProperties.WheelMode mode)
        {
            WheelMode = mode;
        }

        public override async Task<List<GridDevice>> SearchForAvailableDevices()
        {
            var ledDevices = await new LedDevice(NumLeds, VidLed, PidLed, true).SearchForAvailableDevices();
            var buttonDevices = await new ButtonDevice(VidController, PidController, true).SearchForAvailableDevices();
            // All three parts are required: if either search comes back empty, an empty list is
            // returned and this instance is left unchanged.
            if (ledDevices.Count == 0 || buttonDevices.Count == 0)
                return new List<GridDevice>();

            // the LCD on the same hub as the LED controller is this wheel's screen
            var lcd = new AlnonorLCDDevice(VidDisplay, PidDisplay);
            var displays = await lcd.SearchForAvailableDevices();
            var lcdSerial = await lcd.GetMatchingLcdSerial(VidLed, PidLed);
            // If no LCD reports the matched serial, the first LCD found is used; with no LCD at
            // all the result is null.
            var display = displays.FirstOrDefault(d => d.ConnectedSerialNumber == lcdSerial) ?? displays.FirstOrDefault();
            if (display == null)
            {
                Logging.Warn($"{GetType().Name}: controller and LEDs found, but no LCD");
                return new List<GridDevice>();
            }

            // The components are set on a temporary instance and copied onto this one, and the
            // caller receives this same instance.
            CopyConfigurationFrom(new Mercedes_W15
            {
                LedDevice = ledDevices[0],
                ButtonDevice = buttonDevices[0],
                DisplayDevice = display,
                _connectedLcdSerial = lcdSerial,
                DeviceAvailability = DeviceAvailability.Available
            });
            return new List<GridDevice> { this };
        }

        public override async void ResetInBootloader(DeviceType deviceType)
        {
            Logging.FirmwareInfo($"{GetType().Name}: ResetInBootloader ({deviceType}) - resetting into the bootloader");
            // DualHidLed resets the LED device; any other device type resets the controller. The
            // caller cannot await this async void method.
            if (deviceType == DeviceType.DualHidLed)
                await LedDevice.ResetInBootLoader();
            else
                await ButtonDevice.ResetInBootloaderMode();
        }

        /// <summary>Dash page buttons and the launch practice button bound on this wheel.</summary>
        private void HandleController(DirectInputManager.BindingWithDevice action)
        {
            if (action.DeviceName != GetType().Name || DisplayDevice == null)
                return;

            // Each launch practice press toggles the run: it starts one when none is active and
            // otherwise stops it, which also clears a finished run's results flag.
            switch (action.Binding.Action)
            {
                case DirectInputManager.Action.DASH_NEXT_PAGE:
                    DisplayDevice.IncrementPage();
                    break;
                case DirectInputManager.Action.DASH_PREVIOUS_PAGE:
                    DisplayDevice.DecrementPage();
                    break;
                case DirectInputManager.Action.W15_LAUNCH_PRACTICE_ACTIVE:
                    if (!SimConnectorManager.SimDataStruct.launchPractice)   // a finished run keeps its results up until toggled off
                        StartLaunchPractice();
                    else
                        StopLaunchPractice();
                    break;
            }
        }

        private void OnSimStatusChanged(bool running)
        {
            // When the sim stops, any active run is ended; StopLaunchPractice returns at once when
            // none is active.
            if (!running)
                StopLaunchPractice();
        }

        #region Launch practice

        // Launch practice: with the clutch held in, the start comes 1.5 to 3.5 s after the button; the reaction
        // time runs from the start until the clutch leaves the fully pressed position, the release time from
        // there until it is fully out. Letting go before the start is a false start.
        private const double ClutchPressed = 95;
        /// <summary>
        /// The thresholds are percentages of the clutch scaled in MonitorLaunchPractice: a reading
        /// below 95 means the clutch has left full press, and 5 or less means it is fully out.
        /// </summary>
        private const double ClutchReleased = 5;
        /// <summary>
        /// A null value means no run is being timed. A false start, a completed release or a stop
        /// clears it, while the recorded times stay in the sim data.
        /// </summary>
        private DateTime? _launchPracticeStart;
        /// <summary>
        /// Set when the clutch first drops below ClutchPressed after the start; it stays null
        /// before that.
        /// </summary>
        private DateTime? _launchReleaseStart;

        private void StartLaunchPractice()
        {
            // Random.Shared.Next(2000) gives 0 to 1999 ms, so the start falls between 1.5 s and
            // just under 3.5 s from now. A draw of 800, for example, puts it 2.3 s ahead.
            _launchPracticeStart = DateTime.Now.AddMilliseconds(1500 + Random.Shared.Next(2000));
            _launchReleaseStart = null;
            // The sim data is read, changed and then assigned back as a whole, and the assignment
            // is what stores the new values.
            var data = SimConnectorManager.SimDataStruct;
            data.launchPractice = true;
            data.reactionTime = 0;
            data.releaseTime = 0;
            data.falseStart = false;
            SimConnectorManager.SimDataStruct = data;
        }

        private void StopLaunchPractice()
        {
            if (!SimConnectorManager.SimDataStruct.launchPractice)
                return;
            // Only the start time is cleared; the reaction time, release time and false start flag
            // stay as they were.
            _launchPracticeStart = null;
            var data = SimConnectorManager.SimDataStruct;
            data.launchPractice = false;
            SimConnectorManager.SimDataStruct = data;
        }

        private void MonitorLaunchPractice()
        {
            // When no run is active the method returns here, so the clutch position is not written
            // to the sim data either.
            if (_launchPracticeStart is not DateTime start)
                return;

            var now = DateTime.Now;
            // Scales the raw clutch value from 0..65535 to a percentage: 65535 gives 100, 3276
            // gives about 4.999, which counts as released, and 3277 gives about 5.0003, which does
            // not.
            var clutch = _clutch * 100 / 65535;
            var data = SimConnectorManager.SimDataStruct;
            data.realClutchPos = clutch;

            // The first drop below 95 decides the outcome: a drop before the start time is a false
            // start and ends the run, and a later drop records the reaction time. For example, a
            // drop 0.25 s after the start gives a reaction time of 0.25.
            if (_launchReleaseStart == null && clutch < ClutchPressed)
            {
                if (now < start)
                {
                    data.falseStart = true;
                    _launchPracticeStart = null;
                }
                else
                {
                    _launchReleaseStart = now;
                    data.reactionTime = (now - start).TotalSeconds;
                }
            }
            else if (_launchReleaseStart is DateTime releaseStart && clutch <= ClutchReleased)
            {
                data.releaseTime = (now - releaseStart).TotalSeconds;
                _launchPracticeStart = null;
            }

            SimConnectorManager.SimDataStruct = data;
        }

        #endregion
    }
}
