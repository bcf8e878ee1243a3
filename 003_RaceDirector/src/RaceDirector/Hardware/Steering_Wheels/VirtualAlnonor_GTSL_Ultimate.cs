/*
 * Simulates the GTSL Ultimate wheel with virtual LED, display and button devices. Initialise marks
 * the wheel connected, then awaits each device's initialisation in turn, so no physical hardware
 * is needed.
 */
using RaceDirector.Hardware;
using RaceDirector.Hardware.Displays;
using System;
using System.Threading.Tasks;

namespace RaceDirector.Hardware.Steering_Wheels
{
    class VirtualAlnonor_GTSL_Ultimate : Alnonor_GTSL_Ultimate
    {

        private const uint vidController = 0x04D8; // Microchip Technology, Inc. 
        private const uint pidController = 0xE3EE;

        private const uint vidLed = 0x04D8; // Microchip Technology, Inc. 
        private const uint pidLed = 0xE3ED;
     
        /// <summary>
        /// The LED board and the controller share one vendor ID but have separate product IDs; the
        /// virtual LED device is given 32 LEDs.
        /// </summary>
        public override LedDevice LedDevice { get; set; } = new VirtualLedDevice(32, vidLed, pidLed, true);
        public override DisplayDevice DisplayDevice { get; set; } = new VirtualDisplayDevice(typeof(VirtualAlnonor_GTSL_Ultimate));
        public override ButtonDevice ButtonDevice { get; set; } = new VirtualButtonDevice(vidController, pidController, true);

        public override async Task<bool> Initialise()
        {
            IsConnected = true;

            await LedDevice.Initialise();
            await ButtonDevice.Initialise();

            // init display
            if (DisplayDevice != null)
            {
                // The display is skipped when the property has been set to null. The runtime type
                // name is passed, so a subclass would supply its own name.
                await DisplayDevice.Initialise(this.GetType().Name);
            }
            return true;
        }
        public override string Name { get; set; } = "AlnoNor GTSL Ultimate Steering Wheel (Demo)";
        public override string ShortName { get; set; } = "AlnoNor GTSL Ultimate (Demo)";
    }
}
