/*
 * Gives the shared LED page base its MPX settings: the settings folder, the type name, encoder and
 * funky switch effect support, and the wheel's LED device.
 */
using System;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.MPX
{
    /// <summary>
    /// Base class for the MPX LED control
    /// </summary>
    internal class BaseMPXLedControl : BaseLedControl<Grid_MPX>
    {
        protected override string RevPath => AppDomain.CurrentDomain.BaseDirectory + "Settings\\Wheels\\MPX\\";
        protected override string DeviceTypeName => "MPX";
        public override bool SupportsEncoderEffects => true;
        public override bool SupportsFunkySwitchEffects => true;

        /// <summary>
        /// Null when there is no active device.
        /// </summary>
        public override LedDevice GetLedDevice() => ActiveDevice?.LedDevice;
    }
}
