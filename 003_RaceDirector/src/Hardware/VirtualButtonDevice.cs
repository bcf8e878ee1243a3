/*
 * Stands in for a physical button box as a ButtonDevice that talks to no hardware. Connecting,
 * initialising, bootloader reset and encoder-mode writes just report success, while reads return
 * fixed values or whatever the matching setter last stored. Wheel mode, bite point and dual-clutch
 * mode are kept in per-instance fields, so a set followed by a get works without any device.
 * Button and hat states come from two static arrays shared by every instance. Pedal and handbrake
 * profiles are rebuilt on each call from straight-line curves made by CreateLinearCurve.
 */
using RaceDirector.Classes;
using static RaceDirector.Classes.DirectInputManager;
using RaceDirector.Views.popups;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RaceDirector.Hardware
{
    internal class VirtualButtonDevice : ButtonDevice
    {
        /// <summary>
        /// Static, so all virtual devices share one array, and GetButtonsState returns this same
        /// instance rather than a copy: any change a caller makes is seen by every later reader.
        /// Nothing in this class writes to it, so its entries stay at the default false.
        /// </summary>
        private static readonly bool[] _cachedButtonState = new bool[127];
        private static readonly bool[] _cachedHatState = new bool[8];

        private DeviceProperties.WheelMode wheelMode;
        /// <summary>
        /// Starts at 50 and then holds whatever SetBitePoint last stored, with no range check.
        /// </summary>
        private double _bitepoint = 50;
        private DeviceProperties.DualClutchMode _dualClutchMode = DeviceProperties.DualClutchMode.None;

        public VirtualButtonDevice(uint vid, uint pid, bool isHidDevice = false) : base(vid, pid, isHidDevice)
        {

        }

        /// <summary>
        /// Always yields an empty list, so a search never finds devices of this kind.
        /// </summary>
        internal override Task<List<ButtonDevice>> SearchForAvailableDevices()
        {
            List<ButtonDevice> devices = new List<ButtonDevice>();
            return Task.FromResult(devices);
        }
        public override Task<bool> Connect()
        {
            // Only the flag changes; CheckIfConnected ignores it and returns true either way.
            IsConnected = true;
            return Task.FromResult(IsConnected);
        }

        public override Task Disconnect()
        {
            IsConnected = false;
            return Task.CompletedTask;
        }

        public override Task<bool> Initialise()
        {
            return Task.FromResult(true);
        }

        public override bool[] GetButtonsState()
        {
            return _cachedButtonState;
        }

        public override bool[] GetHatState()
        {
            return _cachedHatState;
        }

        public override int GetAxisState(ControllerDevice.Axis axis)
        {
            return 0;
        }

        public override DeviceProperties.WheelMode GetWheelMode()
        {
            return this.wheelMode;
        }
        public override void SetWheelMode(DeviceProperties.WheelMode value)
        {
            this.wheelMode = value;
        }

        /// <summary>
        /// A new array on each call, alternating Absolute and Incremental across eight entries.
        /// SetEncoderMode does not change it.
        /// </summary>
        public override DeviceProperties.EncoderSetting[] GetEncoderSettings()
        {
            return new DeviceProperties.EncoderSetting[] {
                DeviceProperties.EncoderSetting.Absolute,
                DeviceProperties.EncoderSetting.Incremental,
                DeviceProperties.EncoderSetting.Absolute,
                DeviceProperties.EncoderSetting.Incremental,
                DeviceProperties.EncoderSetting.Absolute,
                DeviceProperties.EncoderSetting.Incremental,
                DeviceProperties.EncoderSetting.Absolute,
                DeviceProperties.EncoderSetting.Incremental,
            };
        }

        /// <summary>
        /// refresh is ignored, and each call returns a new array holding the fixed values one to
        /// nine.
        /// </summary>
        public override int[] GetEncoderPosition(bool refresh = false)
        {
            return new int[]
            {
                1,2,3,4,5,6,7,8,9
            };
        }

        public override double GetBitePoint()
        {
            return _bitepoint;
        }

        public override Task<bool> SetBitePoint(double value)
        {
            _bitepoint = value;
            return Task.FromResult(true);
        }

        public override Task<bool> SetEncoderMode(DeviceProperties.EncoderSetting[] value)
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Writes a firmware log entry and reports success, but no reset takes place.
        /// </summary>
        public override Task<bool> ResetInBootloaderMode()
        {
            Classes.Logging.FirmwareInfo($"{this.GetType().Name}: ResetInBootloaderMode - resetting into the bootloader");
            return Task.FromResult(true);
        }

        public override System.Version GetFirmwareVersion()
        {
            return new System.Version(1, 2, 3);
        }

        public override bool CheckIfConnected()
        {
            return true;
        }

        public override DeviceProperties.DualClutchMode GetDualClutchMode()
        {
            return _dualClutchMode;
        }

        /// <summary>
        /// The field is set synchronously before the await, and that await has already completed,
        /// so GetDualClutchMode sees the new value as soon as the call returns.
        /// </summary>
        public override async void SetDualClutchMode(DeviceProperties.DualClutchMode value)
        {
            _dualClutchMode = value;
            await Task.CompletedTask;
        }

        // Pedal
        public override void SetPedalProfile(ButtonDevice.PedalType pedalType, List<RaceDirector.Views.PedalGraph.ChartPoints> curvePoints)
        {
        }

        public override void CalibratePedal(ButtonDevice.PedalType pedalType, bool calibrate)
        {
        }

        /// <summary>
        /// A new profile is built on every call, so a caller that edits its points does not affect
        /// later results.
        /// </summary>
        public override async Task<IEnumerable<PedalProfile>> GetPedalProfile()
        {
            PedalProfile defaultProfile = new PedalProfile
            {
                ProfileName = "Virtual Default",
                Pedals = new List<Pedal>
                {
                    new Pedal { PedalName = "Clutch", chartPoints = CreateLinearCurve(7) },
                    new Pedal { PedalName = "Brake", chartPoints = CreateLinearCurve(7) },
                    new Pedal { PedalName = "Throttle", chartPoints = CreateLinearCurve(7) }
                }
            };

            return await Task.FromResult(new List<PedalProfile> { defaultProfile });
        }

        /// <summary>
        /// Spreads pointCount points evenly from 0 to 100, with Y equal to X. For 7 points, 100*i/6
        /// rounds to 0, 17, 33, 50, 67, 83, 100; for 5 points it gives 0, 25, 50, 75, 100.
        /// </summary>
        private List<ChartPoints> CreateLinearCurve(int pointCount = 7)
        {
            var points = new List<ChartPoints>();
            for (int i = 0; i < pointCount; i++)
            {
                int position = (int)Math.Round(100.0 * i / (pointCount - 1));
                points.Add(new ChartPoints { X = position, Y = position });
            }
            return points;
        }

        public override string GetBrakeRawValue()
        {
            return "0";
        }

        // Handbrake
        public override async Task<IEnumerable<HandbrakeProfile>> GetHandbrakeProfile()
        {
            // Same shape as the pedal profile, but with a single five-point handbrake curve.
            HandbrakeProfile defaultProfile = new HandbrakeProfile
            {
                ProfileName = "Virtual Default",
                Pedals = new List<Pedal>
                {
                    new Pedal { PedalName = "Handbrake", chartPoints = CreateLinearCurve(5) }
                }
            };
            return await Task.FromResult(new List<HandbrakeProfile> { defaultProfile });
        }

    }
}
