/*
 * Specializes the shared LED control for the Porsche_963 wheel. It takes the profile folder and
 * the type name from the active device, and it turns on encoder and RSR shift light effects. It
 * also adds one extra effect type, built with preset LED colors, and passes every other effect
 * type to the base class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.P963
{
    class BaseP963LedControl : BaseLedControl<Porsche_963>
    {
        /// <summary>
        /// Falls back to the Settings\Wheels\P963 folder under the app base directory when no
        /// device is active; a trailing backslash is appended in both cases.
        /// </summary>
        protected override string RevPath => (ActiveDevice?.LedProfilesPath ?? AppDomain.CurrentDomain.BaseDirectory + "Settings\\Wheels\\P963") + "\\";
        protected override string DeviceTypeName => ActiveDevice?.GetType().Name ?? "P963";
        
        public override bool SupportsEncoderEffects => true;
        public override bool SupportsRSRShiftLights => true;

        public override LedDevice GetLedDevice()
        {
            return ActiveDevice?.LedDevice;
        }

        protected override void CreateNewEffect(string effectType)
        {
            // A missing device and a missing selected profile both end the call here, because the
            // null-conditional yields null for either one.
            if (GetLedDevice()?.SelectedLedProfile == null) return;
            
            if (effectType == "GearBasedShift")
            {
                // LEDs 15 to 17 get green, 18 to 21 get red and 22 to 24 get cyan, ten entries in
                // all.
                ObservableCollection<KeyValuePair<int, Color>> newList = new ObservableCollection<KeyValuePair<int, Color>>
                {
                    new KeyValuePair<int, Color>(15, Color.FromRgb(0,255,0)),
                    new KeyValuePair<int, Color>(16, Color.FromRgb(0,255,0)),
                    new KeyValuePair<int, Color>(17, Color.FromRgb(0,255,0)),
                    new KeyValuePair<int, Color>(18, Color.FromRgb(255,0,0)),
                    new KeyValuePair<int, Color>(19, Color.FromRgb(255,0,0)),
                    new KeyValuePair<int, Color>(20, Color.FromRgb(255,0,0)),
                    new KeyValuePair<int, Color>(21, Color.FromRgb(255,0,0)),
                    new KeyValuePair<int, Color>(22, Color.FromRgb(0,255,255)),
                    new KeyValuePair<int, Color>(23, Color.FromRgb(0,255,255)),
                    new KeyValuePair<int, Color>(24, Color.FromRgb(0,255,255)),
                };
                
                GearBasedShiftLightsEffectP963 newEffect = new GearBasedShiftLightsEffectP963(newList, 76, 95, 2000);
                newEffect.Name = "New Gear-Based Shift Effect";
                newEffect.Enabled = true;
                
                GetLedDevice().SelectedLedProfile.LedEffects.Add(newEffect);
                // Requests a frame refresh right after the new effect joins the selected profile.
                GetLedDevice().ForceFrameUpdate();
            }
            else
            {
                base.CreateNewEffect(effectType);
            }
        }
    }
}
