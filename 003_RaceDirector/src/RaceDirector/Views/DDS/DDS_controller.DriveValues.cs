/*
 * Drives the DDS dashboard's drive-setting sliders and telemetry effect group controls, and keeps
 * them in step with the device and with other pages. Each drive slider maps to a DdsDriveState
 * parameter: a slider release writes the converted value to the device, and change notifications
 * from other sources flow back into the sliders. The static SliderToReal/RealToSlider pairs turn
 * 0-100 slider positions into device units and back. Profile loading picks a profile, then either
 * pushes its values to the connected drive or shows them only. The shared _isUpdatingSliders flag
 * is set around every programmatic slider write so ValueChanged handlers ignore those writes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Newtonsoft.Json;
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.popups;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using CultureInfo = System.Globalization.CultureInfo;
using DdsDevice = RaceDirector.Hardware.Miscellaneous.DDS;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace RaceDirector.Views.DDS;

/// <summary>
/// DDS Controller - Dashboard
/// - Select DDS profiles in a combobox
/// - Change drive settings using sliders
/// - Send drive settings directly to the device (when connected)
/// - Adjust telemetry effect group gains
/// </summary>
internal partial class DDS_controller : UserControl, INotifyPropertyChanged
{
    private void SpeedLimitInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Text pushed into the box while sliders are being set programmatically must not feed back
        // into the slider.
        if (_isUpdatingSliders) return;
        if (TryParseDecimalInput(SpeedLimitInput.Text, out var value))
        {
            // The upper clamp is a fixed 800 while the lower bound follows the slider minimum; for
            // example, typing 950 moves the slider to 800, and text that does not parse leaves the
            // slider where it is until focus is lost.
            value = Math.Max(SpeedLimitSlider.Minimum, Math.Min(800, value));
            // The flag is held only for the single slider assignment, so slider handlers can tell
            // the change came from typing rather than from dragging.
            _isUpdatingFromTextBox = true;
            SpeedLimitSlider.Value = value;
            _isUpdatingFromTextBox = false;
        }
    }

    private void SpeedLimitInput_LostFocus(object sender, RoutedEventArgs e)
    {
        // Invalid text falls back to the slider's current value, so leaving the box with "abc"
        // restores the last valid number instead of keeping the bad text.
        if (!TryParseDecimalInput(SpeedLimitInput.Text, out var value)) value = SpeedLimitSlider.Value;
        value = Math.Max(SpeedLimitSlider.Minimum, Math.Min(800, value));
        // The box is rewritten as a whole number with invariant culture, so "123.7" becomes "124"
        // and the slider is set to the same clamped value.
        SpeedLimitInput.Text = value.ToString("0", CultureInfo.InvariantCulture);
        SpeedLimitSlider.Value = value;
    }

    private void TorqueSyncInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingSliders) return;
        if (TryParseDecimalInput(TorqueSyncInput.Text, out var value))
        {
            // Torque sync is clamped to 0-100 here, so typing 140 moves the slider to 100.
            value = Math.Max(0, Math.Min(100, value));
            _isUpdatingFromTextBox = true;
            TorqueSyncSlider.Value = value;
            _isUpdatingFromTextBox = false;
        }
    }

    private void TorqueSyncInput_LostFocus(object sender, RoutedEventArgs e)
    {
        // Same fallback as the speed limit box: unparsable text restores the slider value, and the
        // rewritten text is the rounded, clamped whole number.
        if (!TryParseDecimalInput(TorqueSyncInput.Text, out var value)) value = TorqueSyncSlider.Value;
        value = Math.Max(0, Math.Min(100, value));
        TorqueSyncInput.Text = value.ToString("0", CultureInfo.InvariantCulture);
        TorqueSyncSlider.Value = value;
    }

    /// <summary>
    /// Runs the minimum motor force through the same slider-to-amps scaling as the current limit,
    /// so both use one conversion.
    /// </summary>
    internal static double MinMotorForceAmps => SliderToRealCurrentLimit(MinMotorForceNm);

    internal static double SliderToRealCurrentLimit(double sliderValue)
    {
        // Linear scaling that maps a slider value equal to the rated torque onto the maximum
        // current; RealToSliderCurrentLimit is the exact inverse, so a round trip returns the
        // input apart from floating-point error.
        return sliderValue * SoloManager.DdsMaxCurrentAmps / SoloManager.DdsRatedTorqueNm;
    }

    internal static double RealToSliderCurrentLimit(double realAmps)
    {
        return realAmps * SoloManager.DdsRatedTorqueNm / SoloManager.DdsMaxCurrentAmps;
    }

    internal static int SliderToRealSmoothingFilter(int sliderValue)
    {
        // Zero is kept as a special "off" value and is not part of the inverted range.
        if (sliderValue == 0) return 0;
        // Inverted linear map: slider 1 gives 500 and slider 100 gives 500 - 99*499/99 = 1, so a
        // higher slider position means a smaller real value.
        return (int) Math.Round(500 - (sliderValue - 1) * (500 - 1) / 99.0);
    }

    internal static int RealToSliderSmoothingFilter(int realValue)
    {
        // The inverse keeps 0 as 0; otherwise real 500 gives slider 1 and real 1 gives 1 +
        // 499*99/499 = 100.
        if (realValue == 0) return 0;
        return (int) Math.Round(1 + (500 - realValue) * 99.0 / (500 - 1));
    }

    internal static double SliderToRealInertia(int sliderValue)
    {
        // Slider 0-100 maps to 0-10, for example slider 50 gives 5.0.
        return sliderValue * 10.0 / 100.0;
    }

    internal static int RealToSliderInertia(double realValue)
    {
        // Rounds to the nearest whole slider step, so real 5.04 gives slider 50.
        return (int) Math.Round(realValue * 100.0 / 10.0);
    }

    internal static double SliderToRealFriction(int sliderValue)
    {
        // Slider 0-100 maps to 0-1, for example slider 25 gives 0.25.
        return sliderValue / 100.0;
    }

    internal static int RealToSliderFriction(double realValue)
    {
        return (int) Math.Round(realValue * 100.0);
    }

    internal static double SliderToRealSpringCentering(int sliderValue)
    {
        // Slider 0-100 maps to 0-0.3, for example slider 50 gives 0.15.
        return sliderValue * 0.3 / 100.0;
    }

    internal static int RealToSliderSpringCentering(double realValue)
    {
        // The inverse rounds, so real 0.15 gives 0.15*100/0.3 = 50.
        return (int) Math.Round(realValue * 100.0 / 0.3);
    }

    internal static double SliderToRealNonlinearDamping(int sliderValue)
    {
        return sliderValue / 100.0;
    }

    internal static int RealToSliderNonlinearDamping(double realValue)
    {
        return (int) Math.Round(realValue * 100.0);
    }

    internal static double SliderToRealTorqueControllerKp(int sliderValue)
    {
        // Offset linear map: slider 0 gives TorqueControllerKpMin and slider 100 gives
        // TorqueControllerKpMin + 1.076.
        return TorqueControllerKpMin + sliderValue * 1.076 / 100.0;
    }

    internal static int RealToSliderTorqueControllerKp(double realValue)
    {
        // Subtracts the minimum before scaling, so a real value below TorqueControllerKpMin yields
        // a negative slider value that is not clamped here.
        return (int) Math.Round((realValue - TorqueControllerKpMin) * 100.0 / 1.076);
    }

    internal static double SliderToRealTorqueControllerKi(int sliderValue)
    {
        // Slider 0 gives TorqueControllerKiMin and slider 100 gives TorqueControllerKiMin + 0.044.
        return TorqueControllerKiMin + sliderValue * 0.044 / 100.0;
    }

    internal static int RealToSliderTorqueControllerKi(double realValue)
    {
        return (int) Math.Round((realValue - TorqueControllerKiMin) * 100.0 / 0.044);
    }

    internal static double SliderToRealBumpstop(int sliderValue)
    {
        // Slider 0-100 maps to 1-7, for example slider 50 gives 1 + 3 = 4.
        return 1 + sliderValue * 6 / 100.0;
    }

    internal static int RealToSliderBumpstop(double realValue)
    {
        // The inverse subtracts the offset of 1 first, so real 4 gives (4-1)*100/6 = 50.
        return (int) Math.Round((realValue - 1) * 100.0 / 6);
    }

    internal static double SliderToRealTorqueSync(int sliderValue) => DdsTorqueSync.SliderToReal(sliderValue);

    private void RefreshTfbGroupDisplays()
    {
        // Saves the lock's previous value and restores it in finally, so a caller that already
        // holds the lock, such as RenderHostValuesFromMemory, keeps it after this nested call.
        bool oldLock = _isUpdatingSliders;
        _isUpdatingSliders = true;
        try
        {
            // Reads each group gain once so that the group slider and its child sliders show the
            // same values.
            double roadG = FFBManager.RoadGroupGain;
            double carG = FFBManager.CarGroupGain;
            double tireG = FFBManager.TireGroupGain;
            double forceG = FFBManager.ForceGroupGain;
            SetGroupSlider(TfbRoadGroupSlider, TfbRoadGroupInput, roadG);
            SetGroupSlider(TfbCarGroupSlider, TfbCarGroupInput, carG);
            SetGroupSlider(TfbTireGroupSlider, TfbTireGroupInput, tireG);
            SetGroupSlider(TfbForceGroupSlider, TfbForceGroupInput, forceG);
            // child slider = base gain%
            SetGroupChild(TfbRoadTextureSlider, TfbRoadTextureInput, FFBManager.RoadTextureBaseGain * 100.0, roadG);
            // Most child sliders scale their base gain through GainToSlider against a per-effect
            // real maximum; road texture and ABS instead show the base gain times 100 directly.
            SetGroupChild(TfbRumbleStripSlider, TfbRumbleStripInput, GainToSlider(FFBManager.RumbleStripBaseGain, TfbRumbleStripRealMax), roadG);
            SetGroupChild(TfbSurfaceRumbleSlider, TfbSurfaceRumbleInput, GainToSlider(FFBManager.SurfaceRumbleBaseGain, 40), roadG);
            SetGroupChild(TfbBottomingSlider, TfbBottomingInput, GainToSlider(FFBManager.BottomingBaseGain, FFBManager.TfbBottomingRealMax), roadG);
            SetGroupChild(TfbEngineVibrationSlider, TfbEngineVibrationInput, GainToSlider(FFBManager.EngineVibrationBaseGain, TfbEngineVibrationRealMax), carG);
            SetGroupChild(TfbGearChangeSlider, TfbGearChangeInput, GainToSlider(FFBManager.GearChangeBaseGain, TfbGearChangeRealMax), carG);
            SetGroupChild(TfbRevLimiterSlider, TfbRevLimiterInput, GainToSlider(FFBManager.RevLimiterBaseGain, TfbRevLimiterRealMax), carG);
            SetGroupChild(TfbPitLimiterSlider, TfbPitLimiterInput, GainToSlider(FFBManager.PitLimiterBaseGain, 15), carG);
            SetGroupChild(TfbAbsSlider, TfbAbsInput, FFBManager.AbsBaseGain * 100.0, tireG);
            SetGroupChild(TfbTractionControlSlider, TfbTractionControlInput, GainToSlider(FFBManager.TractionControlBaseGain, 40), tireG);
            SetGroupChild(TfbLockupSlider, TfbLockupInput, GainToSlider(FFBManager.LockupBaseGain, 40), tireG);
            SetGroupChild(TfbWheelSpinSlider, TfbWheelSpinInput, GainToSlider(FFBManager.WheelSpinBaseGain, 40), tireG);
            SetGroupChild(TfbUndersteerSlider, TfbUndersteerInput, GainToSlider(FFBManager.UndersteerBaseGain, 100), forceG);
            SetGroupChild(TfbOversteerSlider, TfbOversteerInput, GainToSlider(FFBManager.OversteerBaseGain, 100), forceG);
            SetGroupChild(TfbCorneringForceSlider, TfbCorneringForceInput, GainToSlider(FFBManager.CorneringForceBaseGain, 12), forceG);
        }
        finally { _isUpdatingSliders = oldLock; }
        // Runs after the lock has been restored, outside the try block.
        UpdateGroupActiveDots();
    }

    private static void SetGroupSlider(Slider slider, TextBox input, double groupGain)
    {
        // A group gain of 0.75 shows as 75 on both slider and text box; the null checks let either
        // control be absent.
        double display = Math.Round(groupGain * 100.0 / 1.0); // sliders / inputs show 0-100%
        if (slider != null) slider.Value = display;
        if (input != null) input.Text = ((int) display).ToString(CultureInfo.InvariantCulture);
    }

    private static void SetGroupChild(Slider slider, TextBox input, double basePercent, double groupGain)
    {
        // The child display is rounded and clamped to 0-100, so a base percent of 104.6 shows as
        // 100 and -3 shows as 0.
        double display = Math.Max(0, Math.Min(100, Math.Round(basePercent)));
        // Both controls are re-enabled on every refresh.
        if (slider != null) { slider.Value = display; slider.IsEnabled = true; }
        if (input != null) { input.Text = ((int) display).ToString(CultureInfo.InvariantCulture); input.IsEnabled = true; }
    }

    private void TfbRoadGroupSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Ignores the writes that RefreshTfbGroupDisplays makes to this slider itself, which would
        // otherwise recurse.
        if (_isUpdatingSliders) return;
        MarkProfileAsChanged();
        // Converts the 0-100 slider position into a 0-1 gain, for example 60 becomes 0.6, then
        // redraws every group and child slider from the stored gains.
        FFBManager.RoadGroupGain = (float) (e.NewValue * 1.0 / 100.0);
        RefreshTfbGroupDisplays();
    }

    private void TfbCarGroupSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdatingSliders) return;
        MarkProfileAsChanged();
        FFBManager.CarGroupGain = (float) (e.NewValue * 1.0 / 100.0);
        RefreshTfbGroupDisplays();
    }

    private void TfbTireGroupSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdatingSliders) return;
        MarkProfileAsChanged();
        FFBManager.TireGroupGain = (float) (e.NewValue * 1.0 / 100.0);
        RefreshTfbGroupDisplays();
    }

    private void TfbForceGroupSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdatingSliders) return;
        MarkProfileAsChanged();
        FFBManager.ForceGroupGain = (float) (e.NewValue * 1.0 / 100.0);
        RefreshTfbGroupDisplays();
    }

    private static float TfbSliderToGain(double sliderPercent, double realMax) => FFBManager.TfbSliderToGain(sliderPercent, realMax);

    // ── Live DDS output writes ────────────────────────────────────────────────
    // Drive-setting sliders write to the device on release, through DdsDriveState, so other
    // pages share the same device state.
    private void Slider_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Drive values are committed once on mouse release, not on every ValueChanged during a
        // drag.
        CommitDriveSlider(sender as Slider);
    }

    private async void CommitDriveSlider(Slider slider)
    {
        // Nothing is written while sliders are being set in code or while no device is connected.
        if (_isUpdatingSliders || !SoloManager.IsConnected) return;
        var param = ParamForSlider(slider);
        // Sliders with no drive parameter, such as the group sliders, return null here and are
        // never written.
        if (param == null) return;
        double realValue = param.SliderToReal(slider.Value);
        UpdateStatus($"Setting {param.Name}: slider {slider.Value:0.##} → real {realValue:F2}...");
        // The "controller page" source tag matches the check in DdsDriveState_Changed, so this
        // page's own write is not echoed back into its sliders.
        bool success = await DdsDriveState.WriteAsync(param, realValue, "controller page");
        if (success)
        {
            UpdateStatus($"{param.Name} set: slider {slider.Value:0.##} → real {realValue:F2}");
            // The overlay is refreshed only after the device accepted the value.
            PushLiveToOverlay();
        }
        else UpdateStatus("Failed to set " + param.Name);
    }

    private DdsDriveState.Param ParamForSlider(Slider slider)
    {
        // Must stay the exact mirror of SliderForParam; a slider added to one mapping but not the
        // other will either never be written or never be refreshed from the device.
        if (slider == null) return null;
        if (slider == CurrentLimitSlider) return DdsDriveState.CurrentLimit;
        if (slider == SmoothingFilterSlider) return DdsDriveState.SmoothingFilter;
        if (slider == InertiaEffectSlider) return DdsDriveState.InertiaEffect;
        if (slider == FrictionEffectSlider) return DdsDriveState.FrictionEffect;
        if (slider == SpringCenteringSlider) return DdsDriveState.SpringCentering;
        if (slider == NonlinearDampingSlider) return DdsDriveState.NonlinearDamping;
        if (slider == TorqueControllerKpSlider) return DdsDriveState.TorqueControllerKp;
        if (slider == TorqueControllerKiSlider) return DdsDriveState.TorqueControllerKi;
        if (slider == BumpstopSlider) return DdsDriveState.Bumpstop;
        if (slider == EndStopSlider) return DdsDriveState.EndStop;
        if (slider == SpeedLimitSlider) return DdsDriveState.SpeedLimit;
        if (slider == SlewRateSlider) return DdsDriveState.SlewRate;
        return null;
    }

    private Slider SliderForParam(DdsDriveState.Param p)
    {
        // Reverse of ParamForSlider; torque sync is handled separately through DdsTorqueSync.
        if (p == DdsDriveState.CurrentLimit) return CurrentLimitSlider;
        if (p == DdsDriveState.SmoothingFilter) return SmoothingFilterSlider;
        if (p == DdsDriveState.InertiaEffect) return InertiaEffectSlider;
        if (p == DdsDriveState.FrictionEffect) return FrictionEffectSlider;
        if (p == DdsDriveState.SpringCentering) return SpringCenteringSlider;
        if (p == DdsDriveState.NonlinearDamping) return NonlinearDampingSlider;
        if (p == DdsDriveState.TorqueControllerKp) return TorqueControllerKpSlider;
        if (p == DdsDriveState.TorqueControllerKi) return TorqueControllerKiSlider;
        if (p == DdsDriveState.Bumpstop) return BumpstopSlider;
        if (p == DdsDriveState.EndStop) return EndStopSlider;
        if (p == DdsDriveState.SpeedLimit) return SpeedLimitSlider;
        if (p == DdsDriveState.SlewRate) return SlewRateSlider;
        return null;
    }

    /// <summary>Syncs control sliders with the shared device state. Converted to slider units,
    /// guarded by the ValueChanged feedback lock.</summary>
    private void ApplyDriveStateToSliders()
    {
        // Same save-and-restore lock pattern as RefreshTfbGroupDisplays.
        bool oldLock = _isUpdatingSliders;
        _isUpdatingSliders = true;
        try
        {
            foreach (var p in DdsDriveState.All)
            {
                // Parameters the shared state has no value for yet leave their sliders unchanged.
                if (!DdsDriveState.TryGetReal(p, out var real)) continue;
                var slider = SliderForParam(p);
                if (slider == null) continue;
                double sliderVal = p.RealToSlider(real);
                // The 0.001 tolerance skips writes that would only repeat the current position
                // after a round-trip conversion.
                if (Math.Abs(slider.Value - sliderVal) > 0.001) slider.Value = sliderVal;
            }
            // Torque Sync slider mirrors the shared torque sync state.
            if (SoloManager.IsConnected) TorqueSyncSlider.Value = DdsTorqueSync.CurrentSlider;
            else TorqueSyncSlider.Value = DdsTorqueSync.RealToSlider(DdsTorqueSync.ManualReal);
        }
        finally { _isUpdatingSliders = oldLock; }
        // Runs after the lock is released, so the overlay sees the finished set of values.
        PushLiveToOverlay();
    }

    /// <summary>Device value changed elsewhere (another page, profile load, USB re-sync). Guarded
    /// against feedback: a commit from this page is ignored (we already hold that value).</summary>
    private void DdsDriveState_Changed(DdsDriveState.Param p, double real, string source)
    {
        // Exact string match against the tag used in CommitDriveSlider.
        if (source == "controller page") return;
        // The update is queued on the application dispatcher, so the slider is touched on the UI
        // thread whatever thread raised the event; if no Application exists, nothing happens.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Checked inside the queued action because the page may have unloaded between the
            // event and the moment the action runs.
            if (!_pageLoaded) return;
            var slider = SliderForParam(p);
            if (slider == null) return;
            double sliderVal = p.RealToSlider(real);
            // Skips the write and the "Not Saved" recheck when the slider already shows this
            // value.
            if (Math.Abs(slider.Value - sliderVal) <= 0.001) return;
            bool oldLock = _isUpdatingSliders;
            _isUpdatingSliders = true;
            try { slider.Value = sliderVal; }
            finally { _isUpdatingSliders = oldLock; }
            // The "Not Saved" text is recomputed against the loaded profile after each external
            // change, so it hides again when the drive matches the profile.
            if (_loadedProfile != null) NotSavedText.Visibility = HardwareDiffersFromProfile(_loadedProfile) ? Visibility.Visible : Visibility.Hidden;
            PushLiveToOverlay();
        }));
    }

    private void DdsDriveState_Populated()
    {
        // A full repopulation refreshes every slider at once, not just a single parameter.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_pageLoaded) return;
            ApplyDriveStateToSliders();
            if (_loadedProfile != null) NotSavedText.Visibility = HardwareDiffersFromProfile(_loadedProfile) ? Visibility.Visible : Visibility.Hidden;
        }));
    }

    /// <summary>Another page switched the active profile (or profiles reloaded): reselect it in
    /// our combobox and, while connected, refresh the sliders and host values.</summary>
    private void DdsProfileSync_Changed()
    {
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_pageLoaded) return;
            // Reselect 1:1 whenever our combobox isn't showing the synced profile.
            string target = DdsProfileSync.ActiveProfileName;
            // Runs only when a target name exists and differs from the loaded profile, so a repeat
            // notification for the same profile does not reselect it.
            if (!string.IsNullOrEmpty(target) && _loadedProfile?.ProfileName != target)
            {
                var found = FindProfileByName(target);
                if (found == null)
                {
                    // Created/renamed elsewhere: reload once and retry.
                    _lastSelectedProfileName = target;
                    // The reload may pick its selection from the persisted setting or from the
                    // active profile name, so the found profile is looked up again here and
                    // applied explicitly.
                    LoadProfilesSync();
                    found = FindProfileByName(target);
                }
                if (found != null)
                {
                    // The suppress flag stops ProfileComboBox_SelectionChanged from saving
                    // settings and starting a full profile load for this programmatic selection.
                    _suppressProfileChange = true;
                    ProfileComboBox.SelectedItem = found;
                    _suppressProfileChange = false;
                    _loadedProfile = found;
                    // Keeping the "previous" profile in step matters because
                    // LoadProfileAutomaticallyAsync compares the drive against it.
                    _previousProfileForAuto = found;
                    _lastSelectedProfileName = target;
                    UpdateRatingStars(found);
                }
            }
            // While disconnected the sliders keep whatever the profile load showed; device and
            // host values are mirrored only while connected.
            if (SoloManager.IsConnected)
            {
                ApplyDriveStateToSliders();
                RenderHostValuesFromMemory();
            }
            UpdateSyncIndicators();
        }));
    }

    /// <summary>Connected and not synced shows "Not Saved"; otherwise the indicator is left as is.</summary>
    private void UpdateSyncIndicators()
    {
        // This only ever shows the indicator; hiding it is left to the code paths that compare
        // hardware against the profile.
        if (SoloManager.IsConnected && !DdsProfileSync.IsSynced && NotSavedText != null)
            NotSavedText.Visibility = Visibility.Visible;
    }

    /// <summary>Shows the in-memory values of host-owned settings (TfbMasterGain,
    /// AbsFrequencyHz, PitLimiterFreqHz, the LED and overlay toggles) in the DDS controller sliders.
    /// Display only, no writes here.</summary>
    private void RenderHostValuesFromMemory()
    {
        bool oldLock = _isUpdatingSliders;
        _isUpdatingSliders = true;
        try
        {
            // The master gain is stored as a 0-1 factor and shown as a rounded percentage, for
            // example 0.856 shows as 86 with the real text "(0.86)".
            double masterGain = Math.Round(FFBManager.TelemetryMasterGain * 100.0);
            if (TfbMasterGainSlider != null) TfbMasterGainSlider.Value = masterGain;
            if (TfbMasterGainRealText != null) TfbMasterGainRealText.Text = $"({FFBManager.TelemetryMasterGain:F2})";
            if (TfbMasterGainInput != null) TfbMasterGainInput.Text = ((int) masterGain).ToString(CultureInfo.InvariantCulture);

            double absFreq = Math.Round((double) FFBManager.AbsFrequencyHz);
            if (TfbAbsFreqSlider != null) TfbAbsFreqSlider.Value = absFreq;
            if (TfbAbsFreqInput != null) TfbAbsFreqInput.Text = ((int) absFreq).ToString(CultureInfo.InvariantCulture);

            double pitFreq = Math.Round((double) FFBManager.PitLimiterFreqHz);
            if (TfbPitLimiterFreqSlider != null) TfbPitLimiterFreqSlider.Value = pitFreq;
            if (TfbPitLimiterFreqInput != null) TfbPitLimiterFreqInput.Text = ((int) pitFreq).ToString(CultureInfo.InvariantCulture);

            if (TfbLedRingToggle != null) TfbLedRingToggle.IsChecked = DdsDevice.LedRingEnabled;
            if (TfbLedShowFlagsToggle != null) TfbLedShowFlagsToggle.IsChecked = DdsDevice.LedShowFlags;
            if (TfbLedShowForceToggle != null) TfbLedShowForceToggle.IsChecked = DdsDevice.LedShowForce;
            if (TfbLedForceColorBrush != null)
            {
                uint rgb = DdsDevice.LedForceColorRgb;
                // Unpacks a 0xRRGGBB value; each byte cast keeps the low eight bits, so 0x336699
                // gives red 0x33, green 0x66 and blue 0x99.
                TfbLedForceColorBrush.Color = Color.FromRgb((byte) (rgb >> 16), (byte) (rgb >> 8), (byte) rgb);
            }
            if (OverlayNotificationsToggle != null) OverlayNotificationsToggle.IsChecked = OverlayNotification.Enabled;
            if (OverlayGraphToggle != null) OverlayGraphToggle.IsChecked = OverlayLiveGraph.IsOverlayVisible;
            if (OverlayPedalsToggle != null) OverlayPedalsToggle.IsChecked = OverlayLiveGraph.ShowPedals;
        }
        finally { _isUpdatingSliders = oldLock; }
        // Runs after the lock is restored; RefreshTfbGroupDisplays takes the lock again for its
        // own writes.
        RefreshTfbGroupDisplays();
        UpdateLedRingChildVisibility();
        PushLiveToOverlay();
    }

    //──────────────────────────────────────────────────────────────
    // Helper: load profiles synchronously
    //──────────────────────────────────────────────────────────────
    private void LoadProfilesSync()
    {
        try
        {
            // The returned list is indexed directly below, so the combobox items and
            // preferredIndex refer to the same order.
            var loadedProfiles = DDSProfileManager.LoadProfilesSync("DDS");
            ProfileComboBox.Items.Clear();
            foreach (var profile in loadedProfiles) ProfileComboBox.Items.Add(profile);

            // Priority: persisted selection → active profile while connected → DDS Default.
            string persisted = SettingsManager.ActiveSettings?.DDSSelectedProfile ?? "";
            // A persisted name overrides the current one, and the active profile name overrides
            // both while connected.
            if (!string.IsNullOrEmpty(persisted)) _lastSelectedProfileName = persisted;
            if (SoloManager.IsConnected && !string.IsNullOrEmpty(DdsProfileSync.ActiveProfileName))
                _lastSelectedProfileName = DdsProfileSync.ActiveProfileName;

            int preferredIndex = -1;
            if (!string.IsNullOrEmpty(_lastSelectedProfileName))
                preferredIndex = loadedProfiles.FindIndex(p => p.ProfileName == _lastSelectedProfileName);
            // Falls back to the profile named "DDS Default" when the preferred name is empty or
            // missing from the list.
            if (preferredIndex == -1)
                preferredIndex = loadedProfiles.FindIndex(p => p.ProfileName == "DDS Default");

            // When no profile matches at all, nothing is selected and _loadedProfile keeps its
            // earlier value.
            if (preferredIndex >= 0) // -1 = no profiles yet
            {
                // The selection is suppressed so the combobox handler does not persist it or
                // reload the profile a second time.
                _suppressProfileChange = true;
                ProfileComboBox.SelectedIndex = preferredIndex;
                _loadedProfile = loadedProfiles[preferredIndex];
                _previousProfileForAuto = _loadedProfile;
                _suppressProfileChange = false;
                if (!SoloManager.IsConnected)
                {
                    // Disconnected: the profile itself is the only source of values, so it fills
                    // the sliders.
                    ApplyProfileToSliders(_loadedProfile);
                }
                else
                {
                    // drive already holds the real values — only mirror the profile's UI flags
                    _isUpdatingSliders = true;
                    try
                    {
                        // The handler is invoked directly with null arguments so its handling runs
                        // for the mirrored mode.
                        if (BasicAdvancedToggle != null) { BasicAdvancedToggle.IsChecked = _loadedProfile.AdvancedMode; BasicAdvancedToggle_Changed(null, null); }
                        if (TfbClippingWarningToggle != null) TfbClippingWarningToggle.IsChecked = _loadedProfile.TfbClippingWarning;
                        if (TfbSoundEffectsToggle != null) TfbSoundEffectsToggle.IsChecked = _loadedProfile.TfbSoundEffects;
                    }
                    finally { _isUpdatingSliders = false; }
                    ApplyGroupExpansion(_loadedProfile);
                    // Connected: sliders show the drive and host values in memory, not the
                    // profile's stored numbers.
                    RenderHostValuesFromMemory();
                }
            }

            UpdateRatingStars(_loadedProfile);
        }
        catch (Exception ex)
        {
            // Any failure is logged by message only; the combobox may be left partly filled.
            Logging.Error("DDS Controller: Error loading profiles: " + ex.Message);
        }
    }

    //──────────────────────────────────────────────────────────────
    // Event: Selecting a profile from the combobox
    //──────────────────────────────────────────────────────────────
    private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic selections made under the suppress flag and the empty selection
        // during Items.Clear().
        if (_suppressProfileChange || ProfileComboBox.SelectedItem == null) return;
        DDSProfile profile = ProfileComboBox.SelectedItem as DDSProfile;
        if (profile == null) return;
        _loadedProfile = profile;
        _lastSelectedProfileName = profile.ProfileName;
        // The choice is persisted immediately, before the profile has finished loading.
        SettingsManager.ActiveSettings.DDSSelectedProfile = _lastSelectedProfileName; // per-controller
        SettingsManager.Save();
        // The task is discarded; device write failures are caught and reported inside
        // LoadProfileAsync.
        _ = LoadProfileAsync(profile, "selected");
        UpdateRatingStars(profile);
    }

    /// <summary>Loads a profile from code (detected-controllers switch, auto-select at launch).
    /// When connected and the drive holds unsaved hardware values different from the OUTGOING
    /// profile, the load keeps the drive's values and just selects the profile (LOCAL);
    /// otherwise the user deliberately wants the profile's values on the drive (GLOBAL).</summary>
    private async Task LoadProfileAutomaticallyAsync(DDSProfile profile, string why)
    {
        if (profile == null) return;
        // Compares the drive against the outgoing profile: for example, after a slider tweak the
        // drive differs from it, so the new profile is only selected and the tuning stays on the
        // drive.
        bool keepDrive = SoloManager.IsConnected && _previousProfileForAuto != null && HardwareDiffersFromProfile(_previousProfileForAuto);
        if (!keepDrive)
        {
            await LoadProfileAsync(profile, why);
            return;
        }
        _loadedProfile = profile;
        _previousProfileForAuto = profile;
        ApplyProfileUiOnly(profile);
        // Marks the profile active without asking for its values to be applied, unlike the
        // disconnected path in LoadProfileAsync.
        DdsProfileSync.SetActive(profile, false, "selected by " + why + ", drive keeps its own values");
        // The indicator is forced visible because the drive now holds values that belong to no
        // saved profile.
        NotSavedText.Visibility = Visibility.Visible;
        UpdateSyncIndicators();
        var msg = "DDS Controller: '" + profile.ProfileName + "' selected by " + why + ", but the drive holds unsaved tuning - kept it (drive values, not the profile). Save or reload the profile to decide.";
        Logging.Info(msg);
        // The same message goes to the application log and the device communication log, and a
        // shorter form goes to the overlay.
        SoloCommsLog.Log(msg);
        OverlayNotification.Show("Profile '" + profile.ProfileName + "' selected - drive keeps your unsaved tuning", false);
    }

    /// <summary>The profile's UI state (master gain, group percentages, switches) without writing the
    /// drive — the variant of LoadProfileAsync for "drive wins" selections.</summary>
    private void ApplyProfileUiOnly(DDSProfile profile)
    {
        // The lock is set to false in finally rather than restored to its earlier value.
        _isUpdatingSliders = true;
        try
        {
            // The profile stores the master gain as a percentage, so 80 becomes a 0.8 factor.
            FFBManager.TelemetryMasterGain = (float) (profile.TfbMasterGain / 100.0);
            if (TfbMasterGainSlider != null) TfbMasterGainSlider.Value = profile.TfbMasterGain;
            // Effect gains are pushed into FFBManager before the redraw, because
            // RefreshTfbGroupDisplays reads them back from there.
            ApplyTfbEffectGainsToFfb(profile);
            RefreshTfbGroupDisplays();
            ApplyGroupExpansion(profile);
            PushLedGatesToRuntime();
            UpdateLedRingChildVisibility();
            ApplyOverlayProfileSettings(profile);
        }
        finally { _isUpdatingSliders = false; }
        // Runs after the lock is released so the overlay sees the new values.
        PushLiveToOverlay();
    }

    //──────────────────────────────────────────────────────────────
    // Helper methods: Apply profile to UI sliders/inputs
    //──────────────────────────────────────────────────────────────
    private async Task LoadProfileAsync(DDSProfile profile, string why)
    {
        if (profile == null) return;
        // Updated before any device work, so a later automatic load compares against this profile
        // even when the device write fails.
        _previousProfileForAuto = profile;
        _loadedProfile = profile;
        // The sliders show the profile's values first; when connected, they are replaced below by
        // what the drive reports.
        ApplyProfileToSliders(profile);
        if (SoloManager.IsConnected)
        {
            // An explicit profile selection is a deliberate GLOBAL switch: the profile's values
            // go onto the device.
            try { await ApplyProfileToDeviceAsync(profile); }
            catch (Exception ex)
            {
                Logging.Error("DDS Controller: applying profile '" + profile.ProfileName + "' to the drive failed: " + ex.Message);
                UpdateStatus("Failed to apply profile '" + profile.ProfileName + "' to the drive");
            }
            // show the values the drive actually holds
            ApplyDriveStateToSliders();
            // Any remaining difference between drive and profile, for example after a partial
            // write failure, shows the "Not Saved" text.
            NotSavedText.Visibility = HardwareDiffersFromProfile(profile) ? Visibility.Visible : Visibility.Hidden;
        }
        else
        {
            NotSavedText.Visibility = Visibility.Hidden; // nothing on the device to compare
            // Disconnected: the profile is marked active with its values flagged for use, since no
            // device exists to compare or write.
            DdsProfileSync.SetActive(profile, true, "loaded while disconnected (" + why + ")"); // LOCAL switch
        }
        UpdateSyncIndicators();
        // The log entry says "sent to the drive" whenever connected, including when the device
        // write failed above.
        Logging.Info($"DDS Controller: profile '{profile.ProfileName}' loaded ({why})" + (SoloManager.IsConnected ? " and sent to the drive" : "") + ".");
    }
}
