/*
 * Simulates the Grid MPX wheel with virtual LED and button devices and no display; Initialise
 * marks the wheel connected, then initialises the LEDs before the buttons.
 */
using RaceDirector.Hardware;
using System;
using System.Threading.Tasks;

namespace RaceDirector.Hardware.Steering_Wheels
{
    class VirtualGrid_MPX : Grid_MPX
    {
        private const ushort NumLeds = 87;
        private const uint VidV1 = 0x04D8; // Microchip Technology, Inc. 
        private const uint PidV1 = 0xE792;

        /// <summary>
        /// Both virtual devices use one vendor and product ID pair, unlike the GTSL wheel's
        /// separate LED and controller IDs; 87 LEDs are emulated.
        /// </summary>
        public override LedDevice LedDevice { get; set; } = new VirtualLedDevice(NumLeds, VidV1, PidV1, false);
        public override ButtonDevice ButtonDevice { get; set; } = new VirtualButtonDevice(VidV1, PidV1,false);

        public override async Task<bool> Initialise()
        {
            IsConnected = true;

            await LedDevice.Initialise();
            await ButtonDevice.Initialise();

            return true;
        }

        public override string Name { get; set; } = "Grid MPX Steering Wheel (Demo)";
        public override string ShortName { get; set; } = "Grid MPX (Demo)";
    }
}
