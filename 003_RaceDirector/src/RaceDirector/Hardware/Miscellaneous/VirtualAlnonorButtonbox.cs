/*
 * Acts as a demo button box by marking itself connected, then initialising virtual LED and button
 * devices built with fixed vendor and product IDs.
 */
using System.Threading.Tasks;

namespace RaceDirector.Hardware.Miscellaneous
{
    internal class VirtualAlnonorButtonbox : AlnonorButtonbox
    {
        // leds
        private const ushort NumLeds = 25;
        private const uint vidController = 0x04d8;
        private const uint pidController = 0xE46F;
        private const uint vidLed = 0x04d8;
        private const uint pidLed = 0xE46E;

        public override async Task<bool> Initialise()
        {
            // Connection is reported before either device initialises, and the method returns true
            // whatever those calls do.
            IsConnected = true;
            await LedDevice.Initialise();
            await ButtonDevice.Initialise();
            return true;
        }

        /// <summary>
        /// Built with the 25-LED count and the LED vendor and product IDs declared above.
        /// </summary>
        public override LedDevice LedDevice { get; set; } = new VirtualLedDevice(NumLeds, vidLed, pidLed, true);

        public override ButtonDevice ButtonDevice { get; set; } = new VirtualButtonDevice(vidController, pidController, true);

        public override string Name { get; set; } = "Alnonor DBX Dashboard Box (Demo)";

        public override string ShortName { get; set; } = "Alnonor DBX Dashboard Box (Demo)";
    }
}
