/*
 * Points the shared LED control base at the Brows: its rev-light folder under the app directory
 * and its LED hardware.
 */
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views
{
    internal class BaseBrowsLedControl : BaseLedControl<Brows>
    {
        protected override string RevPath => System.AppDomain.CurrentDomain.BaseDirectory + @"Settings\Dash\browsrevlights\";

        protected override string DeviceTypeName => "Brows";

        public override LedDevice GetLedDevice()
        {
            // Null when no device is active.
            return ActiveDevice?.LedDevice;
        }
    }
}
