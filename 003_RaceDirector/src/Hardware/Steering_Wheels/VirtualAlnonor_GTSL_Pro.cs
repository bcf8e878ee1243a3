/*
 * Simulates the steering wheel for demos: it marks itself connected, then initialises virtual LED
 * and button devices built from fixed vendor and product ids.
 */
using System.Threading.Tasks;

namespace RaceDirector.Hardware.Steering_Wheels
{
    class VirtualAlnonor_GTSL_Pro : Alnonor_GTSL_Pro
    {
        const uint vidController = 0x4D8;
        const uint pidController = 0xE4A9;

        const uint vidLed = 0x4D8;
        const uint pidLed = 0xE4A8;

        public override async Task<bool> Initialise()
        {
            // Set before either device initialises. The awaited device results are discarded, so
            // this method returns true whatever they report.
            IsConnected = true;

            await LedDevice.Initialise();
            await ButtonDevice.Initialise();

            return true;
        }

        /// <summary>
        /// The LED and button devices are separate, each with its own product id, so they are
        /// initialised one after the other.
        /// </summary>
        public override LedDevice LedDevice { get; set; } = new VirtualLedDevice(30, vidLed, pidLed, true);
        public override ButtonDevice ButtonDevice { get; set; } = new VirtualButtonDevice(vidController, pidController, true);

        public override string Name { get; set; } = "AlnoNor GTSL Pro Steering Wheel (Demo)";
        public override string ShortName { get; set; } = "AlnoNor GTSL Pro (Demo)";
    }

}
