/*
 * Adapts the shared LED control to DDU5 devices, reading rev-light settings from the DDURevlights
 * folder under the application's base directory.
 */
using RaceDirector.Hardware;
using RaceDirector.Hardware.DDUs;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.DDU
{
    internal class BaseDDULedControl : BaseLedControl<DDU5>
    {
        protected override string RevPath => System.AppDomain.CurrentDomain.BaseDirectory + @"Settings\Dash\DDURevlights\";

        protected override string DeviceTypeName => "DDU5";

        public override bool SupportsDDU5ShiftLights => true;

        public override LedDevice? GetLedDevice()
        {
            // Yields null when no device is active.
            return ActiveDevice?.LedDevice;
        }
    }
}
