/*
 * Drives the DDS controller page for automatic profile selection, the steering end-stop control,
 * drive enable/disable, overlay toggles, button-binding dialogs, error-register display, the
 * Basic/Advanced layout and the current-limit heat warning. A timer tick compares the running sim,
 * car and track with the last values seen, learns new cars and tracks, then loads either a
 * matching preset's profile or the default profile. Programmatic changes to the profile combo box
 * and the drive toggle are wrapped in `_suppressProfileChange` and `_suppressDriveToggle`, so
 * handlers that check these flags can tell them apart from user actions. `_trackWidth` is shared
 * by the degree/pixel conversions, so it must be set by the canvas size handler before thumbs and
 * fill are positioned. Device writes go through `SoloManager` and report back through
 * `UpdateStatus`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RaceDirector.Classes;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using NumberBox = Wpf.Ui.Controls.NumberBox;
using MessageBoxExResult = Wpf.Ui.Controls.MessageBoxResult;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// Interaction logic for DDS_controller.xaml
    /// </summary>
    internal partial class DDS_controller
    {
        
        /// <summary>
        /// Acts only when the sim/car/track triple changes, so a steady session costs one
        /// comparison per tick. Exceptions are logged rather than rethrown, which keeps a bad read
        /// or a preset error from escaping the tick handler.
        /// </summary>
        private void PresetCheckTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Missing settings count as presets disabled.
                if (!(SettingsManager.ActiveSettings?.DDSPresetsEnabled ?? false))
                    return;

                var data = SimConnectorManager.SimDataStruct;
                string currentSim = SimConnectorManager.RunningSimName;
                // Null car or track becomes "", so a null reading and an empty one compare equal
                // with the stored previous values.
                string currentCar = data.carId ?? "";
                string currentTrack = data.trackName ?? "";

                // Any one field changing triggers re-evaluation; for example, a track change with
                // the same car and sim runs the whole matching again.
                if (currentSim == _previousSim && currentCar == _previousCar && currentTrack == _previousTrack)
                    return;

                // The previous values are stored before the sim-name check, so an empty sim is
                // remembered too and is not reprocessed on later ticks until something changes.
                _previousSim = currentSim;
                _previousCar = currentCar;
                _previousTrack = currentTrack;

                // With no sim name nothing is learned or applied, although the triple has already
                // been recorded above.
                if (string.IsNullOrWhiteSpace(currentSim))
                    return;

                // Always learn candidates
                if (!string.IsNullOrWhiteSpace(currentCar))
                    DDSPresetManager.LearnCar(currentSim, currentCar);
                // Learning runs whether or not a preset later matches, so new cars and tracks
                // become candidates even when the default profile ends up loaded.
                if (!string.IsNullOrWhiteSpace(currentTrack))
                    DDSPresetManager.LearnTrack(currentSim, currentTrack);

                // Find best matching preset
                var matchedPreset = DDSPresetManager.FindMatchingPreset(currentSim, currentCar, currentTrack);

                // A matched preset wins; otherwise the configured default profile is loaded.
                if (matchedPreset != null)
                {
                    Logging.Info($"DDS Presets: detected sim='{currentSim}', car='{currentCar}', track='{currentTrack}' — matched preset (Sim: {matchedPreset.Simulator}, Car: {matchedPreset.Car}, Track: {matchedPreset.Track}) → profile '{matchedPreset.ProfileName}'");
                    ApplyPresetProfile(matchedPreset);
                }
                else
                {
                    // This name is used only in the log line; `ApplyDefaultProfile` reads the same
                    // setting itself.
                    var fallbackName = SettingsManager.ActiveSettings?.DDSDefaultProfile ?? "DDS Default";
                    Logging.Info($"DDS Presets: detected sim='{currentSim}', car='{currentCar}', track='{currentTrack}' — no preset matched, using default profile '{fallbackName}'");
                    ApplyDefaultProfile();
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS Controller: Error checking presets: {ex.Message}");
            }
        }

        /// <summary>
        /// Selects the combo box entry whose name equals the default profile setting and starts
        /// loading it. If no entry has that name, nothing happens and no warning is logged. Unlike
        /// the preset path, it does not store the profile as `DDSSelectedProfile`.
        /// </summary>
        private void ApplyDefaultProfile()
        {
            try
            {
                string defaultProfileName = SettingsManager.ActiveSettings?.DDSDefaultProfile ?? "DDS Default";
                // Skips a reload when the default is already the loaded profile, so repeated ticks
                // without a preset do not reload it.
                if (_loadedProfile?.ProfileName == defaultProfileName)
                    return;

                for (int i = 0; i < ProfileComboBox.Items.Count; i++)
                {
                    if (ProfileComboBox.Items[i] is DDSProfile profile &&
                        profile.ProfileName == defaultProfileName)
                    {
                        Logging.Info($"DDS Controller: Auto-loading default profile '{defaultProfileName}'");
                        // The flag brackets only the `SelectedIndex` assignment, so code that
                        // checks it can tell this selection from a user's; it is cleared again
                        // right after.
                        _suppressProfileChange = true;
                        ProfileComboBox.SelectedIndex = i;
                        // `_loadedProfile` is set before the asynchronous load finishes, so the
                        // name check at the top returns early on later calls even while loading is
                        // still in progress.
                        _loadedProfile = profile;
                        _suppressProfileChange = false;
                        // Not awaited, so the status message below can appear before the profile
                        // has finished loading.
                        LoadProfileAutomaticallyAsync(profile, "default profile");
                        UpdateStatus($"Loaded default profile: {defaultProfileName}");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS Controller: Error applying default profile: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds the preset's profile by name in the combo box, selects it, persists it as the
        /// selected profile and starts loading it. It then tells the preset manager which preset
        /// was applied.
        /// </summary>
        private void ApplyPresetProfile(DDSPreset preset)
        {
            try
            {
                // Matching is by profile name, so two presets that point to the same profile do
                // not cause a reload when switching between them.
                if (_loadedProfile?.ProfileName == preset.ProfileName)
                    return;

                for (int i = 0; i < ProfileComboBox.Items.Count; i++)
                {
                    if (ProfileComboBox.Items[i] is DDSProfile profile &&
                        profile.ProfileName == preset.ProfileName)
                    {
                        Logging.Info($"DDS Controller: Auto-loading profile '{preset.ProfileName}' from preset (Sim: {preset.Simulator}, Car: {preset.Car}, Track: {preset.Track})");
                        _suppressProfileChange = true;
                        ProfileComboBox.SelectedIndex = i;
                        _loadedProfile = profile;
                        _suppressProfileChange = false;
                        // The chosen profile is written to settings and saved right away, so the
                        // selection survives a restart.
                        _lastSelectedProfileName = profile.ProfileName;
                        SettingsManager.ActiveSettings.DDSSelectedProfile = _lastSelectedProfileName;
                        SettingsManager.Save();
                        LoadProfileAutomaticallyAsync(profile, $"preset {preset.Simulator}/{preset.Car}/{preset.Track}");
                        // Called only after the load has been started, never when the profile is
                        // missing from the list.
                        DDSPresetManager.NotifyPresetApplied(preset, preset.ProfileName);
                        return;
                    }
                }

                // Reached only when no combo box item has the preset's profile name. The previous
                // sim/car/track are already stored, so this preset is not tried again until one of
                // them changes.
                Logging.Warn($"DDS Controller: Preset profile '{preset.ProfileName}' not found in profile list");
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS Controller: Error applying preset profile: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps an angle to an x position on the track: 0° is the centre and ±MaxDegreesPerSide are
        /// the two edges. With a width of 400 and MaxDegreesPerSide = M, an angle of M/2 gives 200
        /// + 0.5 × 200 = 300.
        /// </summary>
        private double DegreesToPixel(double degrees)
        {
            return (_trackWidth / 2) + (degrees / MaxDegreesPerSide) * (_trackWidth / 2);
        }

        /// <summary>
        /// Inverse of `DegreesToPixel`: x = 300 on a 400-wide track gives (300 − 200) / 200 × M =
        /// M/2.
        /// </summary>
        private double PixelToDegrees(double pixel)
        {
            return ((pixel - (_trackWidth / 2)) / (_trackWidth / 2)) * MaxDegreesPerSide;
        }

        
        /// <summary>
        /// The new width is stored even when it is below 20, so the conversions use it; only
        /// resizing the track and repositioning the thumbs is skipped for such tiny layouts.
        /// </summary>
        private void DualThumbCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _trackWidth = e.NewSize.Width;
            if (_trackWidth < 20) return;

            if (DualThumbTrack != null)
                DualThumbTrack.Width = _trackWidth;

            UpdateDualThumbPositions();
        }

        /// <summary>
        /// `EndStopSlider` holds the full lock-to-lock range, so each thumb sits at plus or minus
        /// half of it. For example, 900 places the thumbs at −450° and +450°.
        /// </summary>
        private void UpdateDualThumbPositions()
        {
            if (DualThumbCanvas == null || LeftThumb == null || RightThumb == null)
                return;

            double halfEndStop = EndStopSlider.Value / 2.0;
            // Each thumb's left edge is placed 9 px left of its angle position.
            double leftPos = DegreesToPixel(-halfEndStop) - 9; 
            double rightPos = DegreesToPixel(halfEndStop) - 9;

            Canvas.SetLeft(LeftThumb, leftPos);
            Canvas.SetLeft(RightThumb, rightPos);
        }

        /// <summary>
        /// Draws a bar from the centre to the current wheel angle, clamped to the end stops. With
        /// an end stop of 900 and an angle of −600°, the angle clamps to −450° and the bar runs
        /// from the −450° pixel to the centre.
        /// </summary>
        private void UpdateDualThumbFill(double currentAngleDeg)
        {
            if (DualThumbFill == null || DualThumbCanvas == null) return;

            double halfEndStop = EndStopSlider.Value / 2.0;
            double clampedAngle = Math.Max(-halfEndStop, Math.Min(halfEndStop, currentAngleDeg));

            double centerPixel = _trackWidth / 2;
            double anglePixel = DegreesToPixel(clampedAngle);

            // Min and max let the same code handle angles on either side of the centre: the bar
            // always starts at the smaller x and has a non-negative width.
            double leftPos = Math.Min(centerPixel, anglePixel);
            double width = Math.Max(centerPixel, anglePixel) - leftPos;

            
            Canvas.SetLeft(DualThumbFill, leftPos);
            DualThumbFill.Width = width;
        }

        /// <summary>
        /// Capturing the mouse keeps move and up events coming to the thumb after the pointer
        /// leaves it. This lets the drag continue, and lets `MouseUp` still release the capture.
        /// </summary>
        private void DualThumb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _isDraggingThumb = true;
            ((UIElement)sender).CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Either thumb sets the same symmetric range from the pointer's distance to the centre.
        /// For example, a pointer at 300° from the centre gives 600 × 2 = 600? No: 300 × 2 = 600,
        /// which is kept. A pointer at 700° gives 1400 and is clamped to 1200, and one at 50° gives
        /// 100 and is raised to 180.
        /// </summary>
        private void DualThumb_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDraggingThumb) return;

            var pos = e.GetPosition(DualThumbCanvas);
            double degrees = Math.Abs(PixelToDegrees(pos.X));

            
            degrees = Math.Max(180, Math.Min(1200, degrees * 2));
            degrees = Math.Round(degrees);

            // Only the slider and thumbs change while dragging; the device is written once, on
            // release.
            EndStopSlider.Value = degrees;
            UpdateDualThumbPositions();
        }

        /// <summary>
        /// The half end stop is written to the drive only on release, and only when a connection
        /// exists. The returned task is discarded, so a failed write is not reported here.
        /// </summary>
        private void DualThumb_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _isDraggingThumb = false;
            ((UIElement)sender).ReleaseMouseCapture();
            e.Handled = true;

            if (SoloManager.IsConnected)
            {
                _ = DdsDriveState.WriteAsync(DdsDriveState.EndStop, EndStopSlider.Value / 2.0, "controller page");
            }
        }

        #region Event Handlers - Controls

        /// <summary>
        /// Ignored before the page has loaded and during programmatic changes. Otherwise it writes
        /// 1 to parameter 0x08. If the write fails, the toggle is put back under suppression so
        /// that `Unchecked` does not send a second write.
        /// </summary>
        private async void DriveToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (!_pageLoaded || _suppressDriveToggle) return;

            UpdateStatus("Enabling drive...");
            bool success = await SoloManager.WriteParameterAsync("0x08", 1, "UINT32");

            if (success)
            {
                UpdateDriveStatus(true);
                UpdateStatus("Drive enabled");
            }
            else
            {
                _suppressDriveToggle = true;
                DriveToggle.IsChecked = false;
                _suppressDriveToggle = false;
                UpdateStatus("Failed to enable drive");
            }
        }

        /// <summary>
        /// Mirror of the checked handler: it writes 0 to parameter 0x08 and re-checks the toggle
        /// without a device write if the write fails.
        /// </summary>
        private async void DriveToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_pageLoaded || _suppressDriveToggle) return;

            UpdateStatus("Disabling drive...");
            bool success = await SoloManager.WriteParameterAsync("0x08", 0, "UINT32");

            if (success)
            {
                UpdateDriveStatus(false);
                UpdateStatus("Drive disabled");
            }
            else
            {
                _suppressDriveToggle = true;
                DriveToggle.IsChecked = true;
                _suppressDriveToggle = false;
                UpdateStatus("Failed to disable drive");
            }
        }

        #endregion

        #region Event Handlers - Overlay Toggles

        /// <summary>
        /// The enabled state always follows the toggle. The confirmation popup appears only when
        /// `_isUpdatingSliders` is not set, so loading values into the controls does not pop it up.
        /// </summary>
        private void OverlayNotificationsToggle_Changed(object sender, RoutedEventArgs e)
        {
            Views.popups.OverlayNotification.Enabled = OverlayNotificationsToggle.IsChecked ?? false;
            if (!_isUpdatingSliders && Views.popups.OverlayNotification.Enabled)
            {
                Views.popups.OverlayNotification.Show("Overlay notifications enabled");
            }
            MarkProfileAsChanged();
        }

        private void OverlayPedalsToggle_Changed(object sender, RoutedEventArgs e)
        {
            Views.popups.OverlayLiveGraph.ShowPedals = OverlayPedalsToggle.IsChecked ?? false;
            Views.popups.OverlayLiveGraph.RefreshPedalVisibility();
            MarkProfileAsChanged();
        }

        /// <summary>
        /// `Toggle` flips visibility, so it is called only when the wanted state differs from the
        /// actual one; calling it unconditionally would invert an overlay that is already correct.
        /// Unlike the tuning overlay handler, this one marks the profile dirty even while
        /// `_isUpdatingSliders` is set.
        /// </summary>
        private void OverlayGraphToggle_Changed(object sender, RoutedEventArgs e)
        {
            bool want = OverlayGraphToggle.IsChecked ?? false;
            bool isVisible = Views.popups.OverlayLiveGraph.IsOverlayVisible;
            Logging.Info($"DDS: overlay graph toggle changed - want={want}, visible={isVisible}, updatingSliders={_isUpdatingSliders}");
            if (want && !isVisible)
            {
                Views.popups.OverlayLiveGraph.Toggle();
            }
            else if (!want && isVisible)
            {
                Views.popups.OverlayLiveGraph.Toggle();
            }
            MarkProfileAsChanged();
        }

        /// <summary>
        /// Only an actual user change marks the profile dirty; values applied while
        /// `_isUpdatingSliders` is set do not.
        /// </summary>
        private void TuningOverlayToggle_Changed(object sender, RoutedEventArgs e)
        {
            bool want = TuningOverlayToggle.IsChecked ?? false;
            bool visible = Views.popups.DDSTuningOverlay.IsShown;
            if (want != visible)
                Views.popups.DDSTuningOverlay.Toggle();
            if (!_isUpdatingSliders)
                MarkProfileAsChanged();
        }

        #endregion

        #region Event Handlers - Button Bindings

        /// <summary>
        /// Each binding button opens the dialog for its action, then refreshes every binding label,
        /// because the dialog receives the whole binding list and may change other entries too.
        /// </summary>
        private void BtnBindResetErrors_Click(object sender, RoutedEventArgs e)
        {
            BindDdsAction(Classes.DirectInputManager.Action.DDS_RESET_ERRORS);
            UpdateAllBindingUIs();
        }

        private void BtnBindCurrentUp_Click(object sender, RoutedEventArgs e)
        {
            BindDdsAction(Classes.DirectInputManager.Action.DDS_CURRENT_LIMIT_UP);
            UpdateAllBindingUIs();
        }

        private void BtnBindCurrentDown_Click(object sender, RoutedEventArgs e)
        {
            BindDdsAction(Classes.DirectInputManager.Action.DDS_CURRENT_LIMIT_DOWN);
            UpdateAllBindingUIs();
        }

        private void BtnBindTfbMuteToggle_Click(object sender, RoutedEventArgs e)
        {
            BindDdsAction(Classes.DirectInputManager.Action.DDS_TFB_MUTE_TOGGLE);
            UpdateAllBindingUIs();
        }

        private void BtnBindTuningOverlay_Click(object sender, RoutedEventArgs e)
        {
            BindDdsAction(Classes.DirectInputManager.Action.DDS_TUNING_OVERLAY_TOGGLE);
            UpdateAllBindingUIs();
        }

        private void BtnBindMark_Click(object sender, RoutedEventArgs e)
        {
            BindDdsAction(Classes.DirectInputManager.Action.DDS_MARK_DATA);
            UpdateAllBindingUIs();
        }

        /// <summary>
        /// Does nothing unless the DDS device is in `EnabledDevices`. A missing or empty action
        /// list is replaced with a new list. If the action has no binding yet, a "Not configured"
        /// placeholder is added before the dialog opens, so the dialog always edits an entry that
        /// is in the list.
        /// </summary>
        private void BindDdsAction(Classes.DirectInputManager.Action action)
        {
            var settings = SettingsManager.ActiveSettings;
            if (!settings.EnabledDevices.TryGetValue(typeof(RaceDirector.Hardware.Miscellaneous.DDS), out var props))
                return;

            if (props.ButtonActions == null || !props.ButtonActions.Any())
            {
                props.ButtonActions = new List<Classes.DirectInputManager.ControllerBinding>();
            }

            var existingBinding = props.ButtonActions.FirstOrDefault(x => x.Action == action);
            if (existingBinding == null)
            {
                existingBinding = new Classes.DirectInputManager.ControllerBinding
                {
                    Action = action,
                    Guid = Guid.NewGuid(),
                    Name = "Not configured",
                    Button = null
                };
                props.ButtonActions.Add(existingBinding);
            }

            var bindingWindow = new Views.popups.Modals_Controller(action, existingBinding, props.ButtonActions);
            bindingWindow.Owner = Application.Current.MainWindow;
            // `ShowDialog` blocks until the binding window closes, so `DialogResult` and
            // `PressedButton` are final when they are read below.
            bindingWindow.ShowDialog();

            // A null result leaves the binding untouched. A false result clears the button and
            // saves. A true result hands the pressed button to `FunkySwitchLearner.Store`.
            if (bindingWindow.DialogResult.HasValue)
            {
                if (bindingWindow.DialogResult.Value == false)
                {
                    existingBinding.Button = null;
                    existingBinding.Name = "Not configured";
                    SettingsManager.Save();
                }
                else FunkySwitchLearner.Store(props, existingBinding, bindingWindow.PressedButton);
            }
        }

        /// <summary>
        /// Shows "Button N (name)" only when a binding exists and has a button number. A missing
        /// device, a missing binding or a null button all show "Not configured".
        /// </summary>
        private void UpdateBindingButton(System.Windows.Controls.Button button, Classes.DirectInputManager.Action action)
        {
            if (button == null) return;

            var settings = SettingsManager.ActiveSettings;
            if (settings.EnabledDevices.TryGetValue(typeof(RaceDirector.Hardware.Miscellaneous.DDS), out var props))
            {
                var binding = props.ButtonActions?.FirstOrDefault(x => x.Action == action);
                if (binding != null && binding.Button.HasValue)
                {
                    ((ContentControl)button).Content = $"Button {binding.Button} ({binding.Name})";
                }
                else
                {
                    ((ContentControl)button).Content = "Not configured";
                }
            }
            else
            {
                ((ContentControl)button).Content = "Not configured";
            }
        }

        private void UpdateAllBindingUIs()
        {
            UpdateBindingButton(BtnBindResetErrors, Classes.DirectInputManager.Action.DDS_RESET_ERRORS);
            UpdateBindingButton(BtnBindCurrentUp, Classes.DirectInputManager.Action.DDS_CURRENT_LIMIT_UP);
            UpdateBindingButton(BtnBindCurrentDown, Classes.DirectInputManager.Action.DDS_CURRENT_LIMIT_DOWN);
            UpdateBindingButton(BtnBindTfbMuteToggle, Classes.DirectInputManager.Action.DDS_TFB_MUTE_TOGGLE);
            UpdateBindingButton(BtnBindTuningOverlay, Classes.DirectInputManager.Action.DDS_TUNING_OVERLAY_TOGGLE);
            UpdateBindingButton(BtnBindMark, Classes.DirectInputManager.Action.DDS_MARK_DATA);
        }

        /// <summary>
        /// Posted to the dispatcher because the trigger may arrive off the UI thread. The status
        /// reads the slider's value at the time the posted action runs, with one decimal.
        /// </summary>
        private void OnCurrentLimitUpTriggered()
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_pageLoaded) return;
                UpdateStatus($"Motor force: {CurrentLimitSlider.Value:F1} Nm");
            }));
        }

        private void OnCurrentLimitDownTriggered()
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_pageLoaded) return;
                UpdateStatus($"Motor force: {CurrentLimitSlider.Value:F1} Nm");
            }));
        }

        /// <summary>
        /// Returns without doing anything when the drive is not connected; otherwise the reset runs
        /// on the UI thread with the overlay notification enabled.
        /// </summary>
        private async void OnResetErrorsTriggered()
        {
            if (!SoloManager.IsConnected) return;

            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await BtnResetErrors_Execute(showOverlay: true);
            });
        }

        /// <summary>
        /// All reset paths (button, bound input, `ResetErrorsAsync`) share this method. After a
        /// successful write of 0 to parameter 0x20, it re-reads the error register so the UI
        /// reflects what the drive now reports.
        /// </summary>
        private async Task BtnResetErrors_Execute(bool showOverlay = false)
        {
            // Coalesce a burst of reset requests into one reset.
            if (Interlocked.CompareExchange(ref _resetErrorsInFlight, 1, 0) != 0)
            {
                // A second request that arrives while a reset is still awaiting returns
                // immediately. For example, two button presses 50 ms apart produce one write.
                return;
            }
            try
            {
                UpdateStatus("Resetting errors...");
                bool success = await SoloManager.WriteParameterAsync("0x20", 0, "UINT32");
                if (success)
                {
                    UpdateStatus("Errors reset");
                    await ReadAndUpdateErrorRegister();
                    if (showOverlay) Views.popups.OverlayNotification.Show("Errors Reset");
                }
                else
                {
                    UpdateStatus("Failed to reset errors");
                    if (showOverlay) Views.popups.OverlayNotification.Show("Reset Errors Failed");
                }
            }
            finally
            {
                // Cleared in `finally`, so an exception during the write or the re-read cannot
                // leave resets blocked for good.
                Interlocked.Exchange(ref _resetErrorsInFlight, 0);
            }
        }

        /// <summary>
        /// Opens the control panel applet through the shell, since it is not an executable file. A
        /// failure is logged and shown in the status line instead of being thrown.
        /// </summary>
        private void BtnWindowsCalibration_Click(object sender, RoutedEventArgs e)
        {
            // joy.cpl opens the Windows game-controllers dialog.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "joy.cpl",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS: failed to open Windows game controllers panel: {ex.Message}");
                UpdateStatus("Could not open the Windows game controllers panel");
            }
        }

        /// <summary>
        /// Writes 1 to parameter 0x1F and reports the result in the status line; the page state is
        /// not otherwise changed.
        /// </summary>
        private async void BtnResetPosition_Click(object sender, RoutedEventArgs e)
        {
            UpdateStatus("Resetting position...");
            bool success = await SoloManager.WriteParameterAsync("0x1F", 1, "UINT32");
            if (success)
            {
                UpdateStatus("Position reset");
            }
            else
            {
                UpdateStatus("Failed to reset position");
            }
        }

        private async void BtnResetErrors_Click(object sender, RoutedEventArgs e)
        {
            await BtnResetErrors_Execute(showOverlay: false);
        }

        /// <summary>
        /// Entry point for code outside this page; it uses the same coalescing as the button,
        /// without the overlay notification.
        /// </summary>
        internal Task ResetErrorsAsync() => BtnResetErrors_Execute(showOverlay: false);

        #endregion

        #region Error Register

        /// <summary>
        /// The event may be raised off the UI thread, so the update is posted to the dispatcher. It
        /// is dropped if the page has not loaded by the time it runs.
        /// </summary>
        private void SoloManager_OnErrorRegisterChanged(uint errorRegister)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_pageLoaded) return;
                UpdateErrorUI(errorRegister);
            }));
        }

        /// <summary>
        /// Reads parameter 0xA1 and, when the value converts to a number, truncates it to `uint`
        /// and passes it to `SoloManager.UpdateErrorRegister`. If the conversion fails, nothing is
        /// updated.
        /// </summary>
        private async Task ReadAndUpdateErrorRegister()
        {
            object errorVal = await SoloManager.ReadParameterAsync("0xA1", "UINT32");
            if (SoloManager.TryToDouble(errorVal, out double errNum))
            {
                uint errReg = (uint)errNum;
                SoloManager.UpdateErrorRegister(errReg);
            }
        }

        /// <summary>
        /// A register of 0 clears the error text and tooltip and gives the reset button the
        /// secondary style. Any non-zero value shows a readable description, with the raw value
        /// added in debug mode: for example, 256 becomes "[0x00000100]".
        /// </summary>
        private void UpdateErrorUI(uint errorRegister)
        {
            if (ErrorRegisterText != null)
            {
                if (errorRegister != 0)
                {
                    string friendly = Hardware.Miscellaneous.DDS.DescribeErrorRegister(errorRegister);
                    ErrorRegisterText.Text = SettingsManager.ActiveSettings.DebugMode
                        ? $"Error: {friendly} [0x{errorRegister:X8}]"
                        : $"Error: {friendly}";
                    ErrorRegisterText.ToolTip = Hardware.Miscellaneous.DDS.DescribeErrorRegisterDetail(errorRegister);
                }
                else
                {
                    ErrorRegisterText.Text = "";
                    ErrorRegisterText.ToolTip = null;
                }
            }

            if (BtnResetErrors != null)
            {
                // The accent style makes the reset button stand out only while an error is
                // present.
                if (errorRegister != 0)
                    BtnResetErrors.Style = (Style)FindResource("AccentPillButton");
                else
                    BtnResetErrors.Style = (Style)FindResource("SecondaryPillButton");
            }

            UpdateStoStatus(errorRegister);
        }

        /// <summary>
        /// Without a connection the indicator shows "Unknown" whatever the register holds.
        /// Otherwise, only bit 0x100 decides between "Active" and "OK": 0x00000104 has it set, and
        /// 0x00000004 does not.
        /// </summary>
        private void UpdateStoStatus(uint errorRegister)
        {
            if (StoStatusIndicator == null || StoStatusText == null) return;

            if (!SoloManager.IsConnected)
            {
                StoStatusIndicator.Fill = UnknownBrush;
                StoStatusText.Text = "STO: Unknown";
                return;
            }

            bool stoActive = (errorRegister & 0x100) != 0;

            if (stoActive)
            {
                StoStatusIndicator.Fill = DisconnectedBrush;
                StoStatusText.Text = "STO: Active (emergency stop)";
            }
            else
            {
                StoStatusIndicator.Fill = ConnectedBrush;
                StoStatusText.Text = "STO: OK";
            }
        }

        /// <summary>
        /// Sets the toggle under suppression, so the checked/unchecked handlers do not write the
        /// drive parameter again for a state that came from the device.
        /// </summary>
        private void UpdateDriveStatus(bool enabled)
        {
            _suppressDriveToggle = true;
            DriveToggle.IsChecked = enabled;
            _suppressDriveToggle = false;
            DriveStatusText.Text = enabled ? "Enabled" : "Disabled";
        }

        #endregion

        #region Basic/Advanced Toggle

        /// <summary>
        /// Every advanced section follows the toggle. The motor test and autotune cards also
        /// require debug mode, so they stay hidden in advanced mode when debug mode is off.
        /// </summary>
        private void BasicAdvancedToggle_Changed(object sender, RoutedEventArgs e)
        {
            bool advanced = BasicAdvancedToggle.IsChecked ?? false;
            var advVisibility = advanced ? Visibility.Visible : Visibility.Collapsed;

            if (TorqueControlTuningCard != null)
                TorqueControlTuningCard.Visibility = advVisibility;

            if (SpeedLimitSection != null)
                SpeedLimitSection.Visibility = advVisibility;
            if (SlewRateSection != null)
                SlewRateSection.Visibility = advVisibility;
            if (TorqueSyncSection != null)
                TorqueSyncSection.Visibility = advVisibility;
            if (InertiaEffectSection != null)
                InertiaEffectSection.Visibility = advVisibility;
            if (NonlinearDampingSection != null)
                NonlinearDampingSection.Visibility = advVisibility;

            if (TelemetryFfbCard != null)
                TelemetryFfbCard.Visibility = advVisibility;

            if (MotorTestCard != null)
                MotorTestCard.Visibility = advanced && SettingsManager.ActiveSettings.DebugMode
                    ? Visibility.Visible : Visibility.Collapsed;
            if (TorqueSyncAutotuneCard != null)
                TorqueSyncAutotuneCard.Visibility = advanced && SettingsManager.ActiveSettings.DebugMode
                    ? Visibility.Visible : Visibility.Collapsed;

            // The two cards always move together, and the move is decided only by the in-sim tools
            // card's current parent. This keeps repeated calls from removing and re-adding them.
            if (InSimToolsCard != null && TogglesCard != null &&
                MiddleColumnPanel != null && RightColumnPanel != null)
            {
                var target = advanced ? RightColumnPanel : MiddleColumnPanel;
                if (InSimToolsCard.Parent != target)
                {
                    (InSimToolsCard.Parent as Panel)?.Children.Remove(InSimToolsCard);
                    (TogglesCard.Parent as Panel)?.Children.Remove(TogglesCard);

                    if (advanced)
                    {
                        // Inserting at index 1 places the cards after the right column's first
                        // child, which requires that column to already hold at least one child. In
                        // basic mode they are appended to the end of the middle column.
                        RightColumnPanel.Children.Insert(1, InSimToolsCard);
                        RightColumnPanel.Children.Insert(2, TogglesCard);
                    }
                    else
                    {
                        MiddleColumnPanel.Children.Add(InSimToolsCard);
                        MiddleColumnPanel.Children.Add(TogglesCard);
                    }
                }
            }
        }

        #endregion

        #region Slider Changed Events (all mark dirty)

        /// <summary>
        /// Shows the converted current limit with two decimals. The input box is mirrored in
        /// invariant culture (for example, 12.5 becomes "12.5") except when the change came from
        /// that box, which leaves the user's text alone.
        /// </summary>
        private void CurrentLimitSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (CurrentLimitRealText != null)
                CurrentLimitRealText.Text = $"({SliderToRealCurrentLimit(e.NewValue):F2})";

            if (CurrentLimitInput != null && !_isUpdatingFromTextBox)
                CurrentLimitInput.Text = e.NewValue.ToString("0.##", CultureInfo.InvariantCulture);

            // The heat warning is considered only for changes made after the page has loaded and
            // not while values are being applied, so loading a high profile does not raise it.
            if (!_isUpdatingSliders && _pageLoaded)
                MaybeShowHeatWarning(e.OldValue, e.NewValue);

            MarkProfileAsChanged();
        }

        /// <summary>
        /// Warns only on an upward crossing of 80 % of the slider maximum. With a maximum of 20 the
        /// threshold is 16: moving from 15.5 to 16.5 warns, moving from 16.5 to 17 does not, and
        /// moving from 15 to 16 does not, because 16 is not above the threshold. The warning can be
        /// turned off in settings.
        /// </summary>
        private void MaybeShowHeatWarning(double oldValue, double newValue)
        {
            double threshold = CurrentLimitSlider.Maximum * 0.8;
            if (newValue <= threshold || oldValue > threshold) return;
            if (_heatWarningOpen || !SettingsManager.ActiveSettings.DDSShowHeatWarning) return;

            // Guard against a drag that crosses back and forth across the threshold:
            // only one warning window at a time, shown after the slider handler returns.
            _heatWarningOpen = true;
            // The flag is cleared in `finally` once `ShowHeatWarningPopup` returns or throws, so a
            // later crossing can warn again.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try { ShowHeatWarningPopup(); }
                finally { _heatWarningOpen = false; }
            }));
        }
        
        #endregion
    }
}
