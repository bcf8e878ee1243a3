/*
 * Pushes a stored DDSProfile into the controller and, separately, onto the drive.
 * ApplyProfileToSliders fills the sliders, entry fields, real-unit texts and toggles. It then
 * publishes the Telemetry Force Boost gains to FFBManager and applies the overlay and LED state.
 * ApplyProfileToDeviceAsync converts the profile to drive units and writes each parameter in
 * sequence while DdsProfileSync evaluation is suspended, then runs one evaluation pass.
 * HardwareDiffersFromProfile compares the sliders against a profile within a 0.01 tolerance. When
 * the tuning overlay has already written to the drive, the controls are refreshed from the drive
 * state instead of being written again.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using HidSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaceDirector.Classes;
using RaceDirector.Views.popups;

namespace RaceDirector.Views.DDS
{
    internal partial class DDS_controller : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The tuning overlay has written new values to the device. The hardware already carries
        /// those values, so we do not write them again; we refresh the controls from the drive state
        /// and flag the profile as changed.
        /// </summary>
        /// <param name="overlayProfile">The parameters the overlay sent; only checked for null.</param>
        private void OnTuningOverlayValuesChanged(DDSProfile overlayProfile)
        {
            // Nothing is refreshed or marked as changed until _pageLoaded is set, and a null
            // profile is ignored.
            if (overlayProfile == null || !_pageLoaded) return;
            // The sliders are taken from the drive state first, then the host-side values are
            // rendered, and only then is the profile flagged as changed.
            ApplyDriveStateToSliders();
            RenderHostValuesFromMemory();
            MarkProfileAsChanged();
        }

        /// <summary>
        /// Sets every control from the profile, then publishes the profile's force-feedback gains
        /// and overlay settings to the runtime; it does not write to the drive.
        /// </summary>
        private void ApplyProfileToSliders(DDSProfile profile)
        {
            // Captured before any slider is touched, so MaybeShowHeatWarning can compare the
            // previous current-limit position with the new one.
            double oldLimit = CurrentLimitSlider.Value;

            // Held true while the controls are populated; the finally block resets it even if a
            // step throws.
            _isUpdatingSliders = true;
            try
            {
                // The drive's own current limit is the reference: clamp the profile value to it.
                double realLimit = Math.Min(profile.CurrentLimit, SoloManager.DdsMaxCurrentAmps);
                // Example: a profile limit of 25 A on a drive whose maximum is 20 A gives
                // realLimit 20, and the slider receives RealToSliderCurrentLimit(20).
                double sliderLimit = RealToSliderCurrentLimit(realLimit);
                CurrentLimitSlider.Value = sliderLimit;
                SmoothingFilterSlider.Value = profile.SmoothingFilter;
                InertiaEffectSlider.Value = profile.InertiaEffect;
                FrictionEffectSlider.Value = profile.FrictionEffect;
                SpringCenteringSlider.Value = profile.SpringCentering;
                NonlinearDampingSlider.Value = profile.NonlinearDamping;
                TorqueControllerKpSlider.Value = profile.CurrentControllerKp;
                TorqueControllerKiSlider.Value = profile.CurrentControllerKi;
                BumpstopSlider.Value = profile.Bumpstop;
                EndStopSlider.Value = profile.EndStop;

                SpeedLimitSlider.Value = profile.SpeedLimit;
                // The profile stores the slew rate in real units, so it is mapped into slider
                // coordinates, the same coordinates HardwareDiffersFromProfile compares against.
                SlewRateSlider.Value = RealToSliderSlewRate(profile.SlewRate);
                // Torque->current sync follows the global setting, not the profile. The slider shows
                // the current sync gain when the drive is connected, otherwise the stored manual gain.
                bool autotune = SettingsManager.ActiveSettings.DdsTorqueSyncAutotune;
                // The profile contributes nothing to the torque sync value; the slider comes
                // either from the live DdsTorqueSync state or from its stored manual gain.
                double syncSlider = SoloManager.IsConnected ? DdsTorqueSync.CurrentSlider : DdsTorqueSync.RealToSlider(DdsTorqueSync.ManualReal);
                TorqueSyncSlider.Value = syncSlider;
                // The checkbox is guarded for null, but TorqueSyncAutotune.AutoEnabled is set from
                // the global setting either way.
                if (TorqueSyncAutotuneCheck != null) TorqueSyncAutotuneCheck.IsChecked = autotune;
                TorqueSyncAutotune.AutoEnabled = autotune;

                // The entry field shows the slider position, not amps; amps appear in
                // CurrentLimitRealText. With "0.##", 12.5 prints as "12.5" and 12 as "12".
                if (CurrentLimitInput != null) CurrentLimitInput.Text = sliderLimit.ToString("0.##", CultureInfo.InvariantCulture);
                // Invariant culture keeps '.' as the decimal separator regardless of the system
                // locale, and "0.#" shows at most one decimal.
                if (SmoothingFilterInput != null) SmoothingFilterInput.Text = profile.SmoothingFilter.ToString("0.#", CultureInfo.InvariantCulture);
                if (InertiaEffectInput != null) InertiaEffectInput.Text = profile.InertiaEffect.ToString("0.#", CultureInfo.InvariantCulture);
                if (FrictionEffectInput != null) FrictionEffectInput.Text = profile.FrictionEffect.ToString("0.#", CultureInfo.InvariantCulture);
                if (SpringCenteringInput != null) SpringCenteringInput.Text = profile.SpringCentering.ToString("0.#", CultureInfo.InvariantCulture);
                if (NonlinearDampingInput != null) NonlinearDampingInput.Text = profile.NonlinearDamping.ToString("0.#", CultureInfo.InvariantCulture);
                if (TorqueControllerKpInput != null) TorqueControllerKpInput.Text = profile.CurrentControllerKp.ToString("0.#", CultureInfo.InvariantCulture);
                if (TorqueControllerKiInput != null) TorqueControllerKiInput.Text = profile.CurrentControllerKi.ToString("0.#", CultureInfo.InvariantCulture);
                if (BumpstopInput != null) BumpstopInput.Text = profile.Bumpstop.ToString("0.#", CultureInfo.InvariantCulture);
                // End stop and speed limit are shown without decimals.
                if (EndStopInput != null) EndStopInput.Text = profile.EndStop.ToString("0", CultureInfo.InvariantCulture);
                if (SpeedLimitInput != null) SpeedLimitInput.Text = profile.SpeedLimit.ToString("0", CultureInfo.InvariantCulture);
                // The entry text is built from the slider coordinate, not from the stored real
                // slew rate.
                if (SlewRateInput != null) SlewRateInput.Text = SlewRateInputText(RealToSliderSlewRate(profile.SlewRate));
                if (TorqueSyncInput != null) TorqueSyncInput.Text = syncSlider.ToString("0", CultureInfo.InvariantCulture);

                // The right rail shows the values in the drive's own units.
                if (CurrentLimitRealText != null) CurrentLimitRealText.Text = $"({realLimit:F2})";
                // Each profile value is cast to int before conversion, so a fractional value is
                // truncated: 42.7 converts as 42. These are the same conversions the device write
                // uses.
                if (SmoothingFilterText != null) SmoothingFilterText.Text = $"({SliderToRealSmoothingFilter((int)profile.SmoothingFilter)})";
                if (InertiaEffectText != null) InertiaEffectText.Text = $"({SliderToRealInertia((int)profile.InertiaEffect):F2})";
                if (FrictionEffectText != null) FrictionEffectText.Text = $"({SliderToRealFriction((int)profile.FrictionEffect):F2})";
                if (SpringCenteringText != null) SpringCenteringText.Text = $"({SliderToRealSpringCentering((int)profile.SpringCentering):F3})";
                if (NonlinearDampingText != null) NonlinearDampingText.Text = $"({SliderToRealNonlinearDamping((int)profile.NonlinearDamping):F2})";
                if (TorqueControllerKpText != null) TorqueControllerKpText.Text = $"({SliderToRealTorqueControllerKp((int)profile.CurrentControllerKp):F3})";
                if (TorqueControllerKiText != null) TorqueControllerKiText.Text = $"({SliderToRealTorqueControllerKi((int)profile.CurrentControllerKi):F3})";
                if (BumpstopText != null) BumpstopText.Text = $"({SliderToRealBumpstop((int)profile.Bumpstop):F1})";
                // The end stop text shows the stored profile value itself, with no decimals.
                if (EndStopText != null) EndStopText.Text = $"({profile.EndStop:F0})";
                if (SpeedLimitText != null) SpeedLimitText.Text = $"({profile.SpeedLimit:F0})";
                // A clamped slew rate of 0 or below shows as "(off)"; 12 shows as "(12)".
                if (SlewRateText != null) SlewRateText.Text = ClampSlewRate(profile.SlewRate) <= 0 ? "(off)" : $"({ClampSlewRate(profile.SlewRate):F0})";
                // The sync slider is converted back to its real gain and shown to three decimals.
                if (TorqueSyncText != null) TorqueSyncText.Text = $"({DdsTorqueSync.SliderToReal(syncSlider):F3})";

                // Telemetry Force Boost: values from the profile, in percent (0-100).
                if (TfbMasterGainSlider != null) TfbMasterGainSlider.Value = profile.TfbMasterGain;
                // The master gain is stored as a percent, so 75 shows as "(0.75)".
                if (TfbMasterGainRealText != null) TfbMasterGainRealText.Text = $"({profile.TfbMasterGain / 100.0:F2})";
                if (TfbRoadTextureSlider != null) TfbRoadTextureSlider.Value = profile.TfbRoadTexture;
                if (TfbEngineVibrationSlider != null) TfbEngineVibrationSlider.Value = profile.TfbEngineVibration;
                if (TfbRumbleStripSlider != null) TfbRumbleStripSlider.Value = profile.TfbRumbleStrip;
                if (TfbAbsSlider != null) TfbAbsSlider.Value = profile.TfbAbs;
                if (TfbAbsFreqSlider != null) TfbAbsFreqSlider.Value = profile.TfbAbsFreq;
                if (TfbGearChangeSlider != null) TfbGearChangeSlider.Value = profile.TfbGearChange;
                if (TfbRevLimiterSlider != null) TfbRevLimiterSlider.Value = profile.TfbRevLimiter;
                // Math.Round uses banker's rounding by default, so 62.5 shows as "62" and 63.5 as
                // "64".
                if (TfbMasterGainInput != null) TfbMasterGainInput.Text = ((int)Math.Round(profile.TfbMasterGain)).ToString(CultureInfo.InvariantCulture);
                if (TfbRoadTextureInput != null) TfbRoadTextureInput.Text = ((int)Math.Round(profile.TfbRoadTexture)).ToString(CultureInfo.InvariantCulture);
                if (TfbEngineVibrationInput != null) TfbEngineVibrationInput.Text = ((int)Math.Round(profile.TfbEngineVibration)).ToString(CultureInfo.InvariantCulture);
                if (TfbRumbleStripInput != null) TfbRumbleStripInput.Text = ((int)Math.Round(profile.TfbRumbleStrip)).ToString(CultureInfo.InvariantCulture);
                if (TfbAbsInput != null) TfbAbsInput.Text = ((int)Math.Round(profile.TfbAbs)).ToString(CultureInfo.InvariantCulture);
                if (TfbAbsFreqInput != null) TfbAbsFreqInput.Text = ((int)Math.Round(profile.TfbAbsFreq)).ToString(CultureInfo.InvariantCulture);
                if (TfbGearChangeInput != null) TfbGearChangeInput.Text = ((int)Math.Round(profile.TfbGearChange)).ToString(CultureInfo.InvariantCulture);
                if (TfbRevLimiterInput != null) TfbRevLimiterInput.Text = ((int)Math.Round(profile.TfbRevLimiter)).ToString(CultureInfo.InvariantCulture);
                // The individual Telemetry Force Boost effects, each with its own slider and entry field.
                ApplyTfbEffectSlidersFromProfile(profile);
                // Each toggle is set only when its control exists.
                if (TfbClippingWarningToggle != null) TfbClippingWarningToggle.IsChecked = profile.TfbClippingWarning;
                if (TfbSoundEffectsToggle != null) TfbSoundEffectsToggle.IsChecked = profile.TfbSoundEffects;
                if (TfbLedRingToggle != null) TfbLedRingToggle.IsChecked = profile.TfbLedRing;
                if (TfbLedShowFlagsToggle != null) TfbLedShowFlagsToggle.IsChecked = profile.TfbLedShowFlags;
                if (TfbLedShowForceToggle != null) TfbLedShowForceToggle.IsChecked = profile.TfbLedShowForce;
                // Colors.Blue is passed as the fallback colour for the stored LED force colour.
                if (TfbLedForceColorBrush != null) TfbLedForceColorBrush.Color = ParseHexColor(profile.TfbLedForceColor, Colors.Blue);
                DdsLedRing.ApplyFrom(profile);
                if (OverlayNotificationsToggle != null) OverlayNotificationsToggle.IsChecked = profile.OverlayNotifications;
                if (OverlayGraphToggle != null) OverlayGraphToggle.IsChecked = profile.OverlayGraph;
                if (OverlayPedalsToggle != null) OverlayPedalsToggle.IsChecked = profile.OverlayPedals;
                if (TuningOverlayToggle != null) TuningOverlayToggle.IsChecked = profile.OverlayTuning;
                if (BasicAdvancedToggle != null)
                {
                    // Setting IsChecked raises no event when the value is unchanged, so the
                    // handler is called directly afterwards to apply the basic/advanced layout in
                    // every case. It runs while _isUpdatingSliders is still true.
                    BasicAdvancedToggle.IsChecked = profile.AdvancedMode;
                    BasicAdvancedToggle_Changed(null, null);
                }
            }
            finally
            {
                // Cleared before the heat warning and the runtime pushes below, so those steps run
                // with the flag off.
                _isUpdatingSliders = false;
            }

            // Compares the slider position from before the apply with the position just set from
            // the profile.
            MaybeShowHeatWarning(oldLimit, CurrentLimitSlider.Value);

            // Percent values become 0-1 gains: 80 gives 0.8f. Some effects divide by 100 directly;
            // others go through TfbSliderToGain with their slider's real maximum.
            FFBManager.TelemetryMasterGain = (float)(profile.TfbMasterGain / 100.0);
            FFBManager.RumbleStripBaseGain = TfbSliderToGain(profile.TfbRumbleStrip, TfbRumbleStripRealMax);
            FFBManager.RoadTextureBaseGain = (float)(profile.TfbRoadTexture / 100.0);
            FFBManager.EngineVibrationBaseGain = TfbSliderToGain(profile.TfbEngineVibration, TfbEngineVibrationRealMax);
            FFBManager.AbsBaseGain = (float)(profile.TfbAbs / 100.0);
            // The ABS frequency slider value is passed through unchanged as hertz.
            FFBManager.AbsFrequencyHz = (float)profile.TfbAbsFreq;
            FFBManager.GearChangeBaseGain = TfbSliderToGain(profile.TfbGearChange, TfbGearChangeRealMax);
            FFBManager.RevLimiterBaseGain = TfbSliderToGain(profile.TfbRevLimiter, TfbRevLimiterRealMax);
            // The group gains and the remaining per-effect gains are published before the group
            // displays are refreshed.
            ApplyTfbEffectGainsToFfb(profile);
            RefreshTfbGroupDisplays();
            ApplyGroupExpansion(profile);
            PushLedGatesToRuntime();
            UpdateLedRingChildVisibility();
            // Overlay windows are shown or hidden to match the profile before PushLiveToOverlay
            // runs.
            ApplyOverlayProfileSettings(profile);
            PushLiveToOverlay();
        }

        /// <summary>
        /// Applies the per-effect Telemetry Force Boost sliders and entry fields from a profile.
        /// </summary>
        /// <param name="profile">The profile to read.</param>
        private void ApplyTfbEffectSlidersFromProfile(DDSProfile profile)
        {
            // Same null-guarded pattern as ApplyProfileToSliders: the slider takes the raw stored
            // value and the entry field takes it rounded to an integer.
            if (TfbTractionControlSlider != null) TfbTractionControlSlider.Value = profile.TfbTractionControl;
            if (TfbPitLimiterSlider != null) TfbPitLimiterSlider.Value = profile.TfbPitLimiter;
            if (TfbPitLimiterFreqSlider != null) TfbPitLimiterFreqSlider.Value = profile.TfbPitLimiterFreq;
            if (TfbLockupSlider != null) TfbLockupSlider.Value = profile.TfbLockup;
            if (TfbWheelSpinSlider != null) TfbWheelSpinSlider.Value = profile.TfbWheelSpin;
            if (TfbUndersteerSlider != null) TfbUndersteerSlider.Value = profile.TfbUndersteer;
            if (TfbOversteerSlider != null) TfbOversteerSlider.Value = profile.TfbOversteer;
            if (TfbCorneringForceSlider != null) TfbCorneringForceSlider.Value = profile.TfbCorneringForce;
            if (TfbSurfaceRumbleSlider != null) TfbSurfaceRumbleSlider.Value = profile.TfbSurfaceRumble;
            if (TfbBottomingSlider != null) TfbBottomingSlider.Value = profile.TfbBottoming;
            // Entry fields use Math.Round with banker's rounding, so 12.5 shows as "12".
            if (TfbTractionControlInput != null) TfbTractionControlInput.Text = ((int)Math.Round(profile.TfbTractionControl)).ToString(CultureInfo.InvariantCulture);
            if (TfbPitLimiterInput != null) TfbPitLimiterInput.Text = ((int)Math.Round(profile.TfbPitLimiter)).ToString(CultureInfo.InvariantCulture);
            if (TfbPitLimiterFreqInput != null) TfbPitLimiterFreqInput.Text = ((int)Math.Round(profile.TfbPitLimiterFreq)).ToString(CultureInfo.InvariantCulture);
            if (TfbLockupInput != null) TfbLockupInput.Text = ((int)Math.Round(profile.TfbLockup)).ToString(CultureInfo.InvariantCulture);
            if (TfbWheelSpinInput != null) TfbWheelSpinInput.Text = ((int)Math.Round(profile.TfbWheelSpin)).ToString(CultureInfo.InvariantCulture);
            if (TfbUndersteerInput != null) TfbUndersteerInput.Text = ((int)Math.Round(profile.TfbUndersteer)).ToString(CultureInfo.InvariantCulture);
            if (TfbOversteerInput != null) TfbOversteerInput.Text = ((int)Math.Round(profile.TfbOversteer)).ToString(CultureInfo.InvariantCulture);
            if (TfbCorneringForceInput != null) TfbCorneringForceInput.Text = ((int)Math.Round(profile.TfbCorneringForce)).ToString(CultureInfo.InvariantCulture);
            if (TfbSurfaceRumbleInput != null) TfbSurfaceRumbleInput.Text = ((int)Math.Round(profile.TfbSurfaceRumble)).ToString(CultureInfo.InvariantCulture);
            if (TfbBottomingInput != null) TfbBottomingInput.Text = ((int)Math.Round(profile.TfbBottoming)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Publishes the Telemetry Force Boost group gains and per-effect base gains to the FFB manager.
        /// </summary>
        /// <param name="profile">The profile to read.</param>
        private static void ApplyTfbEffectGainsToFfb(DDSProfile profile)
        {
            // Group gains are stored in percent: 50 becomes 0.5f.
            FFBManager.RoadGroupGain = (float)(profile.TfbRoadGroupGain / 100.0);
            FFBManager.CarGroupGain = (float)(profile.TfbCarGroupGain / 100.0);
            FFBManager.TireGroupGain = (float)(profile.TfbTireGroupGain / 100.0);
            FFBManager.ForceGroupGain = (float)(profile.TfbForceGroupGain / 100.0);

            // Each effect passes its own real maximum to TfbSliderToGain. Bottoming is the only
            // one that takes its maximum from FFBManager.TfbBottomingRealMax instead of a literal.
            FFBManager.TractionControlBaseGain = TfbSliderToGain(profile.TfbTractionControl, 40.0);
            FFBManager.PitLimiterBaseGain = TfbSliderToGain(profile.TfbPitLimiter, 15.0);
            // The pit limiter frequency goes through unchanged as hertz.
            FFBManager.PitLimiterFreqHz = (float)profile.TfbPitLimiterFreq;
            FFBManager.LockupBaseGain = TfbSliderToGain(profile.TfbLockup, 40.0);
            FFBManager.WheelSpinBaseGain = TfbSliderToGain(profile.TfbWheelSpin, 40.0);
            FFBManager.UndersteerBaseGain = TfbSliderToGain(profile.TfbUndersteer, 100.0);
            FFBManager.OversteerBaseGain = TfbSliderToGain(profile.TfbOversteer, 100.0);
            FFBManager.CorneringForceBaseGain = TfbSliderToGain(profile.TfbCorneringForce, 12.0);
            FFBManager.SurfaceRumbleBaseGain = TfbSliderToGain(profile.TfbSurfaceRumble, 40.0);
            FFBManager.BottomingBaseGain = TfbSliderToGain(profile.TfbBottoming, FFBManager.TfbBottomingRealMax);
        }

        /// <summary>
        /// Pushes the Telemetry Force Boost master gain (register 3D) to the device for the active profile.
        /// </summary>
        /// <param name="gain01">The gain, 0-1.</param>
        private async Task PushMasterGainToDeviceAsync(double gain01)
        {
            // With no drive connected this returns without writing or logging.
            if (!SoloManager.IsConnected) return;
            // A failed write is logged and swallowed, so the returned task still completes
            // normally.
            try { await SoloManager.WriteParameterAsync("0x3D", gain01, "SFXT"); }
            catch (Exception ex) { Logging.Error("DDS: Failed to write TfbMasterGain (3D) on profile switch: " + ex.Message); }
        }

        /// <summary>
        /// Whether the controls currently hold values that differ from the given profile.
        /// </summary>
        /// <param name="profile">The displayed profile.</param>
        /// <returns>True when the driver has changed something away from this profile.</returns>
        private bool HardwareDiffersFromProfile(DDSProfile profile)
        {
            // Without a profile there is nothing to differ from, so the result is false.
            if (profile == null) return false;
            // Each value is compared in slider coordinates, and the chain stops at the first
            // difference. Example: a slider at 50.005 against a profile value of 50 differs by
            // 0.005, which is within tolerance.
            return DiffersBy(CurrentLimitSlider, RealToSliderCurrentLimit(profile.CurrentLimit), 0.01)
                || DiffersBy(SmoothingFilterSlider, profile.SmoothingFilter, 0.01)
                || DiffersBy(InertiaEffectSlider, profile.InertiaEffect, 0.01)
                || DiffersBy(FrictionEffectSlider, profile.FrictionEffect, 0.01)
                || DiffersBy(SpringCenteringSlider, profile.SpringCentering, 0.01)
                || DiffersBy(NonlinearDampingSlider, profile.NonlinearDamping, 0.01)
                || DiffersBy(TorqueControllerKpSlider, profile.CurrentControllerKp, 0.01)
                || DiffersBy(TorqueControllerKiSlider, profile.CurrentControllerKi, 0.01)
                || DiffersBy(BumpstopSlider, profile.Bumpstop, 0.01)
                || DiffersBy(EndStopSlider, profile.EndStop, 0.01)
                || DiffersBy(SpeedLimitSlider, profile.SpeedLimit, 0.01)
                // The slew rate is compared in slider coordinates.
                || DiffersBy(SlewRateSlider, RealToSliderSlewRate(profile.SlewRate), 0.01)
                || DiffersBy(TfbMasterGainSlider, profile.TfbMasterGain, 0.01);
        }

        /// <summary>
        /// A missing slider never counts as a difference. The test is strictly greater than eps, so
        /// a gap of exactly 0.01 is treated as equal.
        /// </summary>
        private static bool DiffersBy(Slider slider, double profileValue, double eps)
        {
            return slider != null && Math.Abs(slider.Value - profileValue) > eps;
        }

        /// <summary>
        /// Applies the profile's overlay visibility settings to the overlay popup windows.
        /// </summary>
        /// <param name="profile">The newly active profile.</param>
        private void ApplyOverlayProfileSettings(DDSProfile profile)
        {
            // Notifications toggle
            OverlayNotification.Enabled = profile.OverlayNotifications;

            // Graph visibility
            bool wantOverlayChart = profile.OverlayGraph;
            // Toggle is called only on a mismatch, so an overlay already in the wanted state is
            // left as it is.
            bool overlayChartShown = OverlayLiveGraph.IsOverlayVisible;
            if (wantOverlayChart != overlayChartShown)
            {
                OverlayLiveGraph.Toggle();
            }

            // Rear pedal force/position bars ride along on the graph, per profile
            OverlayLiveGraph.ShowPedals = profile.OverlayPedals;
            // ShowPedals is set first so the refresh sees the profile's value.
            OverlayLiveGraph.RefreshPedalVisibility();

            // Driver tuning overlay visibility (stored in the profile)
            if (profile.OverlayTuning != DDSTuningOverlay.IsShown)
                DDSTuningOverlay.Toggle();
        }

        /// <summary>
        /// Wraps the device writes in an evaluation suspension and evaluates once afterwards. If a
        /// write throws, the suspension scope is still disposed, but the final Evaluate is skipped
        /// and the exception reaches the caller.
        /// </summary>
        private async Task ApplyProfileToDeviceAsync(DDSProfile profile)
        {
            // The profile is the device's new reference point while it is held, so sync evaluation
            // is suspended: the values read back during the apply would otherwise compare against
            // the profile on record and clear or flag the active profile mid-write. Evaluation
            // resumes with a pass once the values are sent.
            using (DdsProfileSync.SuspendEvaluation())
            {
                // The profile is made active before any write, so it is already the reference when
                // sync evaluation resumes.
                DdsProfileSync.SetActive(profile, true, "profile sent to the drive");
                // Evaluation stays suspended until this await completes and the using block
                // disposes the scope.
                await ApplyProfileToDeviceCoreAsync(profile);
            }
            // Runs after the suspension scope has ended, so this pass compares the drive against
            // the newly active profile.
            DdsProfileSync.Evaluate($"profile '{profile.ProfileName}' applied");
        }

        /// <summary>
        /// Writes each parameter in turn, awaiting each one, so the drive receives them in this
        /// order. A write that throws stops the sequence, and the success status is never shown.
        /// </summary>
        private async Task ApplyProfileToDeviceCoreAsync(DDSProfile profile)
        {
            UpdateStatus($"Applying profile '{profile.ProfileName}'...");
            // The same source label is passed to every write.
            string source = $"profile '{profile.ProfileName}'";

            // The profile value drives the write directly (not the CurrentLimit slider), so the device
            // gets the stored limit even when its slider range is narrower than the profile value.
            double currentLimit = Math.Min(profile.CurrentLimit, SoloManager.DdsMaxCurrentAmps);
            // Example: a 30 A profile on a 20 A drive is reported in the status line, logged as a
            // warning, and written as 20 A.
            if (currentLimit < profile.CurrentLimit)
            {
                UpdateStatus($"Profile current limit {profile.CurrentLimit:F1} A exceeds {SoloManager.DdsModelName} maximum, clamped to {currentLimit:F1} A");
                Logging.Warn($"DDS: profile '{profile.ProfileName}' current limit {profile.CurrentLimit:F1} A clamped to {currentLimit:F1} A ({SoloManager.DdsModelName})");
            }
            await DdsDriveState.WriteAsync(DdsDriveState.CurrentLimit, currentLimit, source);
            // Profile values are cast to int and converted with the same helpers the right-rail
            // texts use, so the written values match what the controls display.
            await DdsDriveState.WriteAsync(DdsDriveState.SmoothingFilter, SliderToRealSmoothingFilter((int)profile.SmoothingFilter), source);
            await DdsDriveState.WriteAsync(DdsDriveState.InertiaEffect, SliderToRealInertia((int)profile.InertiaEffect), source);
            await DdsDriveState.WriteAsync(DdsDriveState.FrictionEffect, SliderToRealFriction((int)profile.FrictionEffect), source);
            await DdsDriveState.WriteAsync(DdsDriveState.SpringCentering, SliderToRealSpringCentering((int)profile.SpringCentering), source);
            await DdsDriveState.WriteAsync(DdsDriveState.NonlinearDamping, SliderToRealNonlinearDamping((int)profile.NonlinearDamping), source);
            await DdsDriveState.WriteAsync(DdsDriveState.TorqueControllerKp, SliderToRealTorqueControllerKp((int)profile.CurrentControllerKp), source);
            await DdsDriveState.WriteAsync(DdsDriveState.TorqueControllerKi, SliderToRealTorqueControllerKi((int)profile.CurrentControllerKi), source);
            await DdsDriveState.WriteAsync(DdsDriveState.Bumpstop, SliderToRealBumpstop((int)profile.Bumpstop), source);
            // The speed limit is clamped to 400-800; the end stop goes through its slider mapping.
            double speedLimit = Math.Max(400.0, Math.Min(800.0, profile.SpeedLimit));
            // The end stop is stored in slider units and mapped to drive units through its own
            // DdsDriveState conversion.
            await DdsDriveState.WriteAsync(DdsDriveState.EndStop, DdsDriveState.EndStop.SliderToReal(profile.EndStop), source);
            // The speed limit was clamped above: a stored 350 is sent as 400 and 900 as 800.
            await DdsDriveState.WriteAsync(DdsDriveState.SpeedLimit, speedLimit, source);
            // The slew rate is an integer 0-20 supplied in the drive's own coordinates (0 = off), so
            // the profile value goes through unchanged apart from the safety clamp.
            double slewRate = ClampSlewRate(profile.SlewRate);
            // The 1e-9 tolerance means a message is logged only when the clamp actually changed
            // the value; the clamped value is the one written.
            if (Math.Abs(slewRate - profile.SlewRate) > 1e-9)
            {
                Logging.Info($"DDS: profile '{profile.ProfileName}' slew rate {profile.SlewRate:0.##} is outside 0 / 1-20, sent as {slewRate:0}");
            }
            await DdsDriveState.WriteAsync(DdsDriveState.SlewRate, slewRate, source);
            // The Torque->current sync follows the global setting, so the profile does not write it.
            await SoloManager.WriteParameterAsync("0x3D", profile.TfbMasterGain / 100.0, "SFXT");
            // Shown only after every write has completed.
            UpdateStatus($"Profile '{profile.ProfileName}' applied");
        }

        /// <summary>
        /// Converts a recorded Telemetry Force Boost gain (~1.0) to its slider position
        /// (0-10000), given the slider's real-value maximum.
        /// </summary>
        /// <param name="gain">The recorded gain.</param>
        /// <param name="realMax">The slider's real-value maximum.</param>
        /// <returns>The slider position.</returns>
        private static double GainToSlider(float gain, double realMax) => Math.Round(gain * 10000.0 / realMax);
    }
}
