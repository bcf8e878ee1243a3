using RaceDirector.Hardware;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Views.Shared;
using System;

namespace RaceDirector.Views.GTSL_Pro
{
    /// <summary>
    /// Base class for GTSL Pro series LED controls.
    /// Provides common functionality for both GTSL Pro and GTSL Ultimate.
    /// </summary>
    internal class BaseGTSL_ProLedControl : BaseLedControl<Alnonor_GTSL_Pro>
    {
        protected override string RevPath => (ActiveDevice?.LedProfilesPath ?? System.AppDomain.CurrentDomain.BaseDirectory + @"Settings\Wheels\GTSL_Pro") + @"\";
        protected override string DeviceTypeName => ActiveDevice?.GetType().Name ?? "GTSL_Pro";
        
        public override bool SupportsW15ShiftLights => false; // GTSL_Pro doesn't use W15 shift lights
        public override bool SupportsEncoderEffects => false;
        public override bool SupportsGTSL_ProShiftLights => ActiveDevice is not Alnonor_GTSL_Ultimate; // GTSL_Pro, not Ultimate
        public override bool SupportsGTSL_UltimateShiftLights => ActiveDevice is Hardware.Steering_Wheels.Alnonor_GTSL_Ultimate; // GTSL Ultimate
        
        public override LedDevice? GetLedDevice() => ActiveDevice?.LedDevice;
    }
}
