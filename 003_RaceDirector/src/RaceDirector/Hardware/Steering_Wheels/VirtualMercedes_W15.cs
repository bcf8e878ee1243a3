/*
 * Demo Mercedes W15 wheel that replaces the LED, button and display devices with virtual ones and
 * marks itself connected on initialisation. It can therefore be used without hardware while
 * keeping the base wheel's other settings.
 */
using HidSharp.Reports;
using HidSharp.Reports.Encodings;
using HidSharp;
using RaceDirector.Hardware.Displays;
using System;
using System.Threading.Tasks;

namespace RaceDirector.Hardware.Steering_Wheels
{
    internal class VirtualMercedes_W15 : Mercedes_W15
    {
        /// <summary>
        /// Unlike the other demo wheels, this one keeps separate controller and LED product ids and
        /// passes true as the last device argument.
        /// </summary>
        private const ushort NumLeds = 25;

        private const uint vidController = 0x04d8;
        private const uint pidController = 0xe5db;

        private const uint vidLed = 0x04d8;
        private const uint pidLed = 0xe5da;
        /// <summary>
        /// Awaits the LEDs, then the buttons, then the display if one is set. It returns true once
        /// all three finish. An exception from any device propagates after IsConnected is already
        /// true.
        /// </summary>
        public override async Task<bool> Initialise()
        {
            IsConnected = true;

            await LedDevice.Initialise();
            await ButtonDevice.Initialise();
            if (DisplayDevice != null)
            {
                // Passes the runtime class name, which is "VirtualMercedes_W15" unless a subclass
                // is used.
                await DisplayDevice.Initialise(this.GetType().Name);
            }

            return true;
        }

        public override LedDevice LedDevice { get; set; } = new VirtualLedDevice(NumLeds, vidLed, pidLed, true);
        public override DisplayDevice DisplayDevice { get; set; } = new VirtualDisplayDevice(typeof(VirtualMercedes_W15));
        public override ButtonDevice ButtonDevice { get; set; } = new VirtualButtonDevice(vidController, pidController, true);

        public override string Name { get; set; } = "Mercedes-AMG PETRONAS Formula One Team Sim Racing Steering Wheel (2024) (Demo)";
        public override string ShortName { get; set; } = "Mercedes-AMG F1 Team Sim Wheel (Demo)";
    }
}
