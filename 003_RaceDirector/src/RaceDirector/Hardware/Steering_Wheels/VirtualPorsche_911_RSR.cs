/*
 * Demo Porsche 911 RSR wheel that marks itself connected and starts virtual LED, button and
 * display devices instead of real hardware, keeping the base wheel's other settings.
 */
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Encodings;
using RaceDirector.Hardware.Displays;
using System;
using System.Threading.Tasks;

namespace RaceDirector.Hardware.Steering_Wheels
{
    internal class VirtualPorsche_911_RSR : Porsche_911_RSR
    {
        /// <summary>
        /// 32 LEDs. A single vid/pid pair serves both the virtual LED device and the button device.
        /// </summary>
        private const ushort NumLeds = 32;

        private const uint vid = 0x04d8;
        private const uint pid = 0xe7ff;

        public override async Task<bool> Initialise()
        {
            IsConnected = true;

            // Devices start one after another in this order; only the display is null-checked,
            // because the property can be set to null.
            await LedDevice.Initialise();
            await ButtonDevice.Initialise();
            if (DisplayDevice != null)
            {
                await DisplayDevice.Initialise(this.GetType().Name);
            }

            return true;
        }

        public override LedDevice LedDevice { get; set; } = new VirtualLedDevice(NumLeds, vid, pid, false);
        public override DisplayDevice DisplayDevice { get; set; } = new VirtualDisplayDevice(typeof(VirtualPorsche_911_RSR));
        public override ButtonDevice ButtonDevice { get; set; } = new VirtualButtonDevice(vid, pid, false);

        public override string Name { get; set; } = "Porsche 911 RSR Steering Wheel (Demo)";
        public override string ShortName { get; set; } = "Porsche 911 RSR (Demo)";
    }
}
