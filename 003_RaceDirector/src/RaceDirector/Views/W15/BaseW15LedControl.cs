/*
 * Configures the shared LED editor for W15 wheels by pointing it at the W15 settings folder and
 * device label, reporting W15 shift-light support and reaching the LED device through the active
 * wheel. It adds one W15-only effect type and passes every other effect type to the base. Effects
 * are only created on the device's selected profile, so nothing is added when no device or no
 * profile is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RaceDirector.Hardware;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.W15
{
    internal class BaseW15LedControl : BaseLedControl<Hardware.Steering_Wheels.Mercedes_W15>
    {
        /// <summary>
        /// Built by plain string concatenation, so it relies on BaseDirectory ending with a
        /// separator; the result is a folder path ending in a backslash.
        /// </summary>
        protected override string RevPath => AppDomain.CurrentDomain.BaseDirectory + @"Settings\Wheels\W15\";
        protected override string DeviceTypeName => "W15";

        public override bool SupportsW15ShiftLights => true;

        public override LedDevice GetLedDevice()
        {
            // Returns null when no wheel is active, and the callers here deal with that through
            // null-conditional checks.
            return ActiveDevice?.LedDevice;
        }

        protected override void CreateNewEffect(string effectType)
        {
            // This guard covers both branches, so when there is no device or no selected profile
            // the base creation is skipped too.
            if (GetLedDevice()?.SelectedLedProfile == null) return;

            if (effectType == "GearBasedShiftW15")
            {
                // Fifteen entries keyed 3 to 17, in runs of three that form a symmetric green,
                // yellow, red, yellow, green pattern.
                var colors = new ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>
                {
                    new KeyValuePair<int, System.Windows.Media.Color>(3, System.Windows.Media.Color.FromRgb(0, 255, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(4, System.Windows.Media.Color.FromRgb(0, 255, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(5, System.Windows.Media.Color.FromRgb(0, 255, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(6, System.Windows.Media.Color.FromRgb(255, 255, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(7, System.Windows.Media.Color.FromRgb(255, 255, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(8, System.Windows.Media.Color.FromRgb(255, 255, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(9, System.Windows.Media.Color.FromRgb(255, 0, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(10, System.Windows.Media.Color.FromRgb(255, 0, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(11, System.Windows.Media.Color.FromRgb(255, 0, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(12, System.Windows.Media.Color.FromRgb(255, 255, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(13, System.Windows.Media.Color.FromRgb(255, 255, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(14, System.Windows.Media.Color.FromRgb(255, 255, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(15, System.Windows.Media.Color.FromRgb(0, 255, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(16, System.Windows.Media.Color.FromRgb(0, 255, 0)),
                    new KeyValuePair<int, System.Windows.Media.Color>(17, System.Windows.Media.Color.FromRgb(0, 255, 0))
                };
                var newEffect = new Classes.LedEffects.GearBasedShiftLightsEffectW15(colors, 76, 95)
                {
                    Name = "New Gear-Based Shift Effect",
                    Enabled = true
                };
                // The effect is appended to the selected profile's list, and a frame update is
                // then forced so the LEDs reflect the list that now holds the new effect.
                GetLedDevice().SelectedLedProfile.LedEffects.Add(newEffect);
                GetLedDevice().ForceFrameUpdate();
            }
            else
            {
                // Every other effect type name, including unknown ones, goes to the shared base
                // logic.
                base.CreateNewEffect(effectType);
            }
        }
    }
}
