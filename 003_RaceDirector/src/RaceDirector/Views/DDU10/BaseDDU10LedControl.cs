/*
 * Fits the generic LED page base to the DDU10. Rev-light files come from a DDU10Revlights folder
 * under the application directory, and DDU10 shift lights are switched on.
 */
using RaceDirector.Hardware;
using RaceDirector.Hardware.DDUs;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views
{
    internal class BaseDDU10LedControl : BaseLedControl<DDU10>
    {
        protected override string RevPath => System.AppDomain.CurrentDomain.BaseDirectory + @"Settings\Dash\DDU10Revlights\";

        protected override string DeviceTypeName => "DDU10";

        public override bool SupportsDDU10ShiftLights => true;

        /// <summary>
        /// Returns null while no device is active.
        /// </summary>
        public override LedDevice GetLedDevice()
        {
            return ActiveDevice?.LedDevice;
        }
    }
}
