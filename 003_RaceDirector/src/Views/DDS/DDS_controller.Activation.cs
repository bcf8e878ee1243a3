/*
 * Runs the DDS page's activation and teardown, its TorqueSync autotune controls, and the animated
 * wheel image. ActivateAsync fills the page's controls from persisted settings and shared static
 * state under the _isUpdatingSliders guard. It attaches handlers to static events, starts the
 * timers, and reads drive state from the wheel only when connected and the cache is empty.
 * Deactivate stops the timers, detaches those handlers and cancels autotune. Handlers that may be
 * raised off the UI thread queue their work through the dispatcher before touching controls. The
 * wheel image combines streamed position samples, stored under a lock, with the Windows joystick
 * axis through a slowly learned offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RaceDirector.Classes;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.popups;
using Newtonsoft.Json;

namespace RaceDirector.Views.DDS
{
    using DDS = RaceDirector.Hardware.Miscellaneous.DDS;
    /// <summary>
    /// Interaction logic for DDS_controller.xaml
    /// </summary>
    internal partial class DDS_controller : UserControl, INotifyPropertyChanged
    {
        
        /// <summary>
        /// Sets the page up each time it is shown: UI state first, then event subscriptions and
        /// timers, and only at the end the awaited hardware reads, so the page already shows cached
        /// values while those reads are pending.
        /// </summary>
        private async Task ActivateAsync()
        {
            // Queued dispatcher callbacks return early while this flag is false, so it is set
            // before any subscription below can deliver one.
            _pageLoaded = true;

            // Populate sliders from the autotune-owned value. Do NOT push on page-load.
            {
                // The previous guard value is saved and restored instead of being forced to false,
                // so a nested update keeps an outer guard raised; while raised,
                // TorqueSyncAutotuneCheck_Changed returns at once and does not toggle autotune or
                // re-save settings.
                bool wasUpdating = _isUpdatingSliders;
                _isUpdatingSliders = true;
                try
                {
                    if (TorqueSyncSlider != null) TorqueSyncSlider.Value = DdsTorqueSync.CurrentSlider;
                    if (TorqueSyncAutotuneCheck != null)
                        TorqueSyncAutotuneCheck.IsChecked = SettingsManager.ActiveSettings.DdsTorqueSyncAutotune;
                }
                catch { }
                finally { _isUpdatingSliders = wasUpdating; }
            }

            // Calls the toggle handler directly with null arguments to apply the current
            // basic/advanced state without a real toggle event.
            BasicAdvancedToggle_Changed(null, null);
            ApplyDebugVisibility();
            UpdateWindowsCalibrationButton();
            UpdateDeviceTypeUI();

            // Each subscription in this method removes the handler before adding it; removing an
            // unattached handler is a no-op, so repeated activations leave one attachment per
            // handler.
            SoloManager.StaticPropertyChanged -= SoloManager_StaticPropertyChanged;
            SoloManager.StaticPropertyChanged += SoloManager_StaticPropertyChanged;

            // Subscribe to DDS control events from main window buttons
            DDS.OnResetErrorsTriggered -= OnResetErrorsTriggered;
            DDS.OnResetErrorsTriggered += OnResetErrorsTriggered;

            // Cross-window input mirroring: a change from another source
            // arrives here and is mirrored onto the matching on-screen control.
            DdsTorqueSync.Changed -= DdsTorqueSync_Changed;
            DdsTorqueSync.Changed += DdsTorqueSync_Changed;

            // The page only picks up autotune state events while visible.
            TorqueSyncAutotune.OnStateChanged -= TorqueSyncAutotune_OnStateChangedUi;
            TorqueSyncAutotune.OnStateChanged += TorqueSyncAutotune_OnStateChangedUi;
            // Applied now because the state event only reports later changes.
            UpdateTorqueSyncManualLock();

            // Tuning overlay value changes write through to the persisted profile.
            DDSTuningOverlay.ProfileValuesChanged -= OnTuningOverlayValuesChanged;
            DDSTuningOverlay.ProfileValuesChanged += OnTuningOverlayValuesChanged;

            // Current limit spin events light up the matching on-screen buttons.
            DDS.OnCurrentLimitUpTriggered -= OnCurrentLimitUpTriggered;
            DDS.OnCurrentLimitUpTriggered += OnCurrentLimitUpTriggered;
            DDS.OnCurrentLimitDownTriggered -= OnCurrentLimitDownTriggered;
            DDS.OnCurrentLimitDownTriggered += OnCurrentLimitDownTriggered;

            // Drive state read-back results.
            DdsDriveState.Changed -= DdsDriveState_Changed;
            DdsDriveState.Changed += DdsDriveState_Changed;
            DdsDriveState.Populated -= DdsDriveState_Populated;
            DdsDriveState.Populated += DdsDriveState_Populated;

            // Another control surface saved/loaded a profile
            DdsProfileSync.Changed -= DdsProfileSync_Changed;
            DdsProfileSync.Changed += DdsProfileSync_Changed;

            // Show the current error registry now, then mirror changes.
            SoloManager.OnErrorRegisterChanged -= SoloManager_OnErrorRegisterChanged;
            SoloManager.OnErrorRegisterChanged += SoloManager_OnErrorRegisterChanged;
            // Shows the last known error register immediately; the subscription above only reports
            // later changes.
            UpdateErrorUI(SoloManager.LastErrorRegister);

            UpdateAllBindingUIs();
            OverlayNotification.Enabled = SettingsManager.ActiveSettings.OverlayNotificationsEnabled;

            OverlayLiveGraph.ShowPedals = SettingsManager.ActiveSettings.OverlayGraphShowPedals;
            {
                // Overlay toggles are set from the overlays' current state under the guard, so
                // handlers that check _isUpdatingSliders ignore these programmatic changes.
                bool wasUpdating = _isUpdatingSliders;
                _isUpdatingSliders = true;
                try
                {
                    OverlayNotificationsToggle.IsChecked = OverlayNotification.Enabled;
                    OverlayGraphToggle.IsChecked = OverlayLiveGraph.IsOverlayVisible;
                    OverlayPedalsToggle.IsChecked = OverlayLiveGraph.ShowPedals;
                    TuningOverlayToggle.IsChecked = DDSTuningOverlay.IsShown;
                }
                finally
                {
                    _isUpdatingSliders = wasUpdating;
                }
            }

            // Keeps the toggle in step when the tuning overlay is shown or hidden from elsewhere.
            DDSTuningOverlay.VisibilityChanged -= TuningOverlay_VisibilityChanged;
            DDSTuningOverlay.VisibilityChanged += TuningOverlay_VisibilityChanged;

            UpdatePedalToggleVisibility();

            // Start wheel rotation animation
            UpdateWheelRotationTimer();

            // Dual-thumb range bar, segment + rotation cues
            try { if (_onScreen) UpdateDualThumbPositions(); }
            catch (Exception dtEx) { Logging.Error("DDS WheelImage: dual thumb bar update failed: " + dtEx.Message); }

            // Load saved profile list
            LoadProfilesSync();

            // Initialize route-relevant data (active profile, mode) — no state read-back.
            SimDataStruct.DataStruct simData = SimConnectorManager.SimDataStruct;
            // Records the sim, car and track at activation, mapping null to empty, before the
            // preset check timer is started.
            _previousSim = simData.runningSim ?? "";
            _previousCar = simData.carId ?? "";
            _previousTrack = simData.trackName ?? "";
            StartPresetCheckTimer();

            // Read the drive state only if the cache is not yet populated.
            if (SoloManager.IsConnected)
            {
                // A full read-back happens only when the shared drive-state cache is empty;
                // otherwise values cached from an earlier visit are reused, and either way they
                // are applied to the sliders next.
                if (!DdsDriveState.IsPopulated)
                    await ReadAllParametersAsync();

                ApplyDriveStateToSliders();

                // Device extras are read once per connection; SoloManager_StaticPropertyChanged
                // clears this flag on disconnect so the next connected activation reads them
                // again.
                if (!_deviceExtrasReadThisSession)
                    await ReadDeviceExtrasAsync();

                // The "not saved" marker appears only when connected hardware differs from the
                // loaded profile; with no connection it is hidden because there is nothing to
                // compare.
                if (_loadedProfile != null && HardwareDiffersFromProfile(_loadedProfile))
                {
                    NotSavedText.Visibility = Visibility.Visible;
                }
            }
            else if (_loadedProfile != null)
            {
                NotSavedText.Visibility = Visibility.Collapsed;
            }

            UpdateSyncIndicators();
        }

        #region Device identification (model + rated torque)

        /// <summary>
        /// Shows the actual device model on the page and sets the current slider maximum
        /// to the model's rated torque. Nothing is pushed to the wheel here.
        /// </summary>
        private void UpdateDeviceTypeUI()
        {
            // An empty or null model name collapses the label rather than showing a blank line.
            string modelName = SoloManager.DdsModelName;
            if (DeviceTypeText != null)
            {
                DeviceTypeText.Text = modelName;
                DeviceTypeText.Visibility = string.IsNullOrEmpty(modelName) ? Visibility.Collapsed : Visibility.Visible;
            }

            double ratedTorque = SoloManager.DdsRatedTorqueNm; // Nm
            // Maximum is written only on a real change; WPF coerces a Value above a lowered
            // Maximum, which can raise the slider's ValueChanged.
            if (CurrentLimitSlider != null && CurrentLimitSlider.Maximum != ratedTorque)
            {
                CurrentLimitSlider.Maximum = ratedTorque;
            }
        }

        #endregion

        /// <summary>
        /// Shows the pedals-in-graph toggle only if a pedal set is currently connected.
        /// </summary>
        private void UpdatePedalToggleVisibility()
        {
            // Collapsed removes the row from layout, so the panel closes up when no pedals are
            // connected.
            OverlayPedalsRow.Visibility = OverlayLiveGraph.ArePedalsConnected
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Hide the Windows calibration button while a DDS is attached and already
        // calibrated in Windows; show it otherwise.
        private void UpdateWindowsCalibrationButton()
        {
            // The variable is true when the button should be hidden: connected and calibrated
            // collapses it, while disconnected gives false and keeps it visible; the && also skips
            // IsWindowsCalibrated when not connected.
            bool show = SoloManager.IsConnected && DDS.IsWindowsCalibrated();
            BtnWindowsCalibration.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The host left the screen: stop everything and drop live events.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Hands the page-hidden transition of _liveness to ApplyLivenessStep instead of
            // tearing down here directly.
            ApplyLivenessStep(_liveness.PageHidden());
        }

        /// <summary>
        /// Called when the page is hidden or closed - stops all events and activities.
        /// </summary>
        private void Deactivate()
        {
            // Cleared first so dispatcher callbacks already queued see it and return without
            // touching the page.
            _pageLoaded = false;
            StopWheelRotationTimer();
            StopPresetCheckTimer();
            StopMotorMonitorTimer();

            SoloManager.StaticPropertyChanged -= SoloManager_StaticPropertyChanged;
            SoloManager.OnErrorRegisterChanged -= SoloManager_OnErrorRegisterChanged;

            DDS.OnResetErrorsTriggered -= OnResetErrorsTriggered;
            DDS.OnCurrentLimitUpTriggered -= OnCurrentLimitUpTriggered;
            DDS.OnCurrentLimitDownTriggered -= OnCurrentLimitDownTriggered;
            DdsDriveState.Changed -= DdsDriveState_Changed;
            DdsDriveState.Populated -= DdsDriveState_Populated;
            DdsProfileSync.Changed -= DdsProfileSync_Changed;
            DDSTuningOverlay.VisibilityChanged -= TuningOverlay_VisibilityChanged;
            TorqueSyncAutotune.OnStatus -= TorqueSyncAutotune_OnStatus;
            TorqueSyncAutotune.OnFinished -= TorqueSyncAutotune_OnFinished;
            TorqueSyncAutotune.OnValueApplied -= TorqueSyncAutotune_OnValueApplied;
            TorqueSyncAutotune.OnStateChanged -= TorqueSyncAutotune_OnStateChangedUi;
            DdsTorqueSync.Changed -= DdsTorqueSync_Changed;

            // Handlers are detached before Cancel, so any status or finish event raised by the
            // cancellation does not reach this page.
            TorqueSyncAutotune.Cancel();
        }

        #region TorqueSync autotune ("Average forces" page)

        /// <summary>
        /// Programmatic changes made under the guard are ignored; only a user click changes
        /// autotune and settings.
        /// </summary>
        private void TorqueSyncAutotuneCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_isUpdatingSliders)
                return;

            bool enabled = TorqueSyncAutotuneCheck?.IsChecked == true;
            // Unsubscribe first so the handler is attached only once.
            TorqueSyncAutotune.OnValueApplied -= TorqueSyncAutotune_OnValueApplied;
            TorqueSyncAutotune.OnValueApplied += TorqueSyncAutotune_OnValueApplied;
            // Set before the lock refresh, which reads AutoEnabled back to decide whether the
            // manual panel is greyed out.
            TorqueSyncAutotune.AutoEnabled = enabled;
            UpdateTorqueSyncManualLock();
            // Persisted so the next ActivateAsync restores the checkbox to this state.
            SettingsManager.ActiveSettings.DdsTorqueSyncAutotune = enabled;
            SettingsManager.Save();
        }

        // Autotune owns the TorqueSync value while enabled: grey out the manual controls.
        private void UpdateTorqueSyncManualLock()
        {
            // Returns while the named control is null, so the method can run before the visual
            // tree is built.
            if (TorqueSyncManualPanel == null)
                return;

            bool auto = TorqueSyncAutotune.AutoEnabled;
            TorqueSyncManualPanel.IsEnabled = !auto;
            // Example: autotune on gives IsEnabled false and opacity 0.5, so the panel is visible
            // but cannot be used; off restores 1.0.
            TorqueSyncManualPanel.Opacity = auto ? 0.5 : 1.0;
            if (TorqueSyncSlider != null)
            {
                TorqueSyncSlider.Opacity = auto ? 0.5 : 1.0;
                TorqueSyncSlider.ToolTip = auto ? "Autotune is controlling TorqueSync" : null;
            }
        }

        // Autotune state changed: refresh the manual-control lock on the UI thread.
        private void TorqueSyncAutotune_OnStateChangedUi(TorqueSyncAutotune.AutoState state, string detail)
        {
            // The state event may come from any thread, so the refresh is queued on the
            // application dispatcher; a null Application.Current during shutdown skips it.
            Application.Current?.Dispatcher.BeginInvoke(new Action(UpdateTorqueSyncManualLock));
        }

        #region Cross-window mirroring (DdsTorqueSync)

        // A TorqueSync change from another source: mirror it into the slider and the text boxes.
        private void DdsTorqueSync_Changed(double value01, string source)
        {
            // Marshals to the page's dispatcher; the comparison runs there so it sees the slider's
            // current value.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (TorqueSyncSlider == null)
                    return;

                // The slider moves only on a real change.
                if (Math.Abs(TorqueSyncSlider.Value - DdsTorqueSync.RealToSlider(value01)) < 0.5)
                    return;

                bool wasUpdating = _isUpdatingSliders;
                _isUpdatingSliders = true;
                try
                {
                    double slider = DdsTorqueSync.RealToSlider(value01);
                    TorqueSyncSlider.Value = slider;
                    // The int cast truncates, so a slider value of 41.9 shows "41" in the input
                    // while the text shows the real value to three places, e.g. "(0.512)".
                    if (TorqueSyncInput != null) TorqueSyncInput.Text = ((int)slider).ToString(CultureInfo.InvariantCulture);
                    if (TorqueSyncText != null) TorqueSyncText.Text = $"({value01:F3})";
                }
                finally
                {
                    _isUpdatingSliders = wasUpdating;
                }
            }));
        }

        #endregion
        #region Servo dynamics (dead-band + cornering gate) — "Auto-tuned" Advanced row

        private void TsDeadbandSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label follows every change, even under the guard, so it always matches the
            // slider.
            if (TsDeadbandText != null) TsDeadbandText.Text = e.NewValue.ToString("0.0", CultureInfo.InvariantCulture);
            if (_isUpdatingSliders) return;
            // Stored in memory only; TsServoKnob_MouseUp saves on release, so a drag writes the
            // settings file once rather than on every step.
            SettingsManager.ActiveSettings.DdsTsDeadbandMs = e.NewValue;
        }

        private void TsCornerGateSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TsCornerGateText != null) TsCornerGateText.Text = e.NewValue.ToString("0.00", CultureInfo.InvariantCulture);
            if (_isUpdatingSliders) return;
            SettingsManager.ActiveSettings.DdsTsCornerGateRms = e.NewValue;
        }

        /// <summary>
        /// Saves before notifying autotune, so the knob values are already in ActiveSettings when
        /// autotune is told they changed.
        /// </summary>
        private void TsServoKnob_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isUpdatingSliders) return;
            SettingsManager.Save();
            // Let autotune pick up the new knob values.
            TorqueSyncAutotune.NotifyKnobsChanged();
            string msg = string.Format(CultureInfo.InvariantCulture,
                "Autotune: servo knobs set - deadband {0:0.0} ms, corner gate {1:0.00} rad RMS",
                SettingsManager.ActiveSettings.DdsTsDeadbandMs,
                SettingsManager.ActiveSettings.DdsTsCornerGateRms);
            // The same text goes to the general log and to the comms log.
            Logging.Info(msg);
            SoloCommsLog.Log(msg);
        }

        #endregion

        // Autotune pushed a TorqueSync value: mirror it into the manual-position UI.
        private void TorqueSyncAutotune_OnValueApplied(double value01)
        {
            // Unlike DdsTorqueSync_Changed there is no 0.5 threshold here; every applied value
            // overwrites the slider, input and text.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                bool wasUpdating = _isUpdatingSliders;
                _isUpdatingSliders = true;
                try
                {
                    double slider = DdsTorqueSync.RealToSlider(value01);
                    if (TorqueSyncSlider != null) TorqueSyncSlider.Value = slider;
                    if (TorqueSyncInput != null) TorqueSyncInput.Text = ((int)slider).ToString(CultureInfo.InvariantCulture);
                    if (TorqueSyncText != null) TorqueSyncText.Text = $"({value01:F3})";
                }
                finally
                {
                    _isUpdatingSliders = wasUpdating;
                }
            }));
        }

        /// <summary>
        /// The button toggles the run: a click during a run cancels it, and the caption goes back
        /// to "Start autotune" in TorqueSyncAutotune_OnFinished.
        /// </summary>
        private void TorqueSyncAutotuneButton_Click(object sender, RoutedEventArgs e)
        {
            if (TorqueSyncAutotune.IsRunning)
            {
                TorqueSyncAutotune.Cancel();
                return;
            }

            // Listen for status and completion of the run.
            TorqueSyncAutotune.OnStatus -= TorqueSyncAutotune_OnStatus;
            TorqueSyncAutotune.OnStatus += TorqueSyncAutotune_OnStatus;
            TorqueSyncAutotune.OnFinished -= TorqueSyncAutotune_OnFinished;
            TorqueSyncAutotune.OnFinished += TorqueSyncAutotune_OnFinished;
            // The slider value is converted to real units as the starting point, or NaN when the
            // slider is absent.
            double start = TorqueSyncSlider != null ? DdsTorqueSync.SliderToReal(TorqueSyncSlider.Value) : double.NaN;
            // The caption changes only when Start reports that a run began.
            if (TorqueSyncAutotune.Start(start))
                TorqueSyncAutotuneButton.Content = "Stop";
        }

        private void TorqueSyncAutotune_OnStatus(string message)
        {
            // Status may come from a worker thread, so the text is set on the page's dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (TorqueSyncAutotuneStatus != null) TorqueSyncAutotuneStatus.Text = message;
            }));
        }

        /// <summary>
        /// A null result means the run was cancelled: the button is reset but the slider is left
        /// alone and the profile is not marked as changed.
        /// </summary>
        private void TorqueSyncAutotune_OnFinished(double? result)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (TorqueSyncAutotuneButton != null) TorqueSyncAutotuneButton.Content = "Start autotune";
                if (!result.HasValue) return; // cancelled: slider unchanged

                bool wasUpdating = _isUpdatingSliders;
                _isUpdatingSliders = true;
                try
                {
                    // Only sync the page's UI state here.
                    double slider = DdsTorqueSync.RealToSlider(result.Value);
                    if (TorqueSyncSlider != null) TorqueSyncSlider.Value = slider;
                    if (TorqueSyncInput != null) TorqueSyncInput.Text = ((int)slider).ToString(CultureInfo.InvariantCulture);
                    if (TorqueSyncText != null) TorqueSyncText.Text = $"({result.Value:F3})";
                }
                finally
                {
                    _isUpdatingSliders = wasUpdating;
                }
                // Runs after the guard is restored, and only for a real result, so a finished
                // autotune run flags the profile as differing from its saved copy.
                MarkProfileAsChanged();
            }));
        }
        #endregion
        #region Tuning overlay toggle

        /// <summary>
        /// Mirrors the overlay's visibility into the toggle under the guard, so handlers that check
        /// _isUpdatingSliders ignore the echo.
        /// </summary>
        private void TuningOverlay_VisibilityChanged(bool shown)
        {
            if (TuningOverlayToggle == null) return;

            bool wasUpdating = _isUpdatingSliders;
            _isUpdatingSliders = true;
            try
            {
                TuningOverlayToggle.IsChecked = shown;
            }
            finally
            {
                _isUpdatingSliders = wasUpdating;
            }
        }
        #endregion
        #region Solo Manager Event Handlers

        private void SoloManager_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Guard against null Application.Current during shutdown
            if (Application.Current == null) return;

            if (e.PropertyName == nameof(SoloManager.IsConnected))
            {
                // Cleared at once on the raising thread, before dispatch, so ActivateAsync reads
                // device extras again after the wheel reconnects.
                if (!SoloManager.IsConnected)
                    _deviceExtrasReadThisSession = false;
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The page may be deactivated between queueing and running, so the flag is
                    // checked inside the queued action.
                    if (!_pageLoaded) return;

                    OnPropertyChanged(nameof(ConnectionStatusText));
                    OnPropertyChanged(nameof(ConnectionStatusColor));
                    UpdateErrorUI(SoloManager.LastErrorRegister);
                    UpdateSyncIndicators();
                }));
            }
            else if (e.PropertyName == nameof(SoloManager.HardwareVersion))
            {
                // A new hardware version may mean a different model or rated torque, so the slider
                // maximum and the slider values are reapplied.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!_pageLoaded) return;
                    UpdateDeviceTypeUI();
                    ApplyDriveStateToSliders();
                }));
            }
        }
        #endregion
        #region Wheel Rotation Timer (Visual Feedback)

        // ~60 Hz display tick; position samples arrive through the streaming event.
        private void StartWheelRotationTimer()
        {
            // Returns if a timer already exists, so repeated starts never create a second timer or
            // a second streaming subscription.
            if (_wheelRotationTimer != null) return;
            SoloManager.OnStreamingDataReceived -= OnWheelStreamingData;
            SoloManager.OnStreamingDataReceived += OnWheelStreamingData;
            TryFindDdsJoystick();
            // 16 ms gives about 62 ticks per second; each tick uses only the newest stored sample.
            _wheelRotationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _wheelRotationTimer.Tick += WheelRotationTimer_Tick;
            _wheelRotationTimer.Start();
        }

        private void TryFindDdsJoystick()
        {
            // Stamped before scanning, even if the scan fails, so ReadAxisDegrees rescans at most
            // once every two seconds.
            _lastJoystickScan = DateTime.UtcNow;
            try
            {
                DirectInputManager.GetConnectedDevices();
                foreach (var c in DirectInputManager.Controllers?.ToList()
                         ?? new System.Collections.Generic.List<DirectInputManager.ControllerDevice>())
                {
                    string name = c?.Name ?? "";
                    // Devices are matched by case-insensitive substrings of their names; others
                    // are skipped.
                    if (name.IndexOf("Direct-Drive", StringComparison.OrdinalIgnoreCase) < 0
                        && name.IndexOf("AlnoNor", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // A device that is not connected and cannot be connected is skipped, and the
                    // scan moves on to the next candidate.
                    if (!c.IsConnected && !c.Connect()) continue;

                    _ddsJoystick = c;
                    _joystickErrors = 0;
                    // A new axis has no known relation to the position register, so the offset is
                    // learned again.
                    _wheelOffsetKnown = false; // fresh axis = fresh epoch
                    Logging.Info($"DDS WheelImage: motion from Windows axis on '{c.Name}', centre from 0xA0");
                    return;
                }
            }
            catch (Exception ex)
            {
                Logging.Warn("DDS WheelImage: joystick scan failed: " + ex.Message);
            }
        }

        // SoloManager sample callback (serial dispatch thread): keep the newest
        // position of the batch; any number of updates since the last tick is fine.
        private void OnWheelStreamingData(Dictionary<string, double[]> data)
        {
            // Only the last position in the batch is kept, written under the lock because the UI
            // tick reads it from another thread; _wheelNewBatch tells the tick that a fresh sample
            // arrived.
            if (data == null || !data.TryGetValue("Position", out double[] positions)
                || positions == null || positions.Length == 0)
                return;
            lock (_wheelSampleLock)
            {
                _wheelLastPos = positions[positions.Length - 1];
                _wheelHasData = true;
                _wheelNewBatch = true;
            }
        }

        // Windows' view of the wheel in degrees (-range/2..+range/2), scaled by the
        // endstop setting.
        private double? ReadAxisDegrees()
        {
            if (_ddsJoystick == null)
            {
                // Without a joystick, null is returned at once and a rescan happens once two
                // seconds have passed since the previous one.
                if ((DateTime.UtcNow - _lastJoystickScan) > TimeSpan.FromSeconds(2)) TryFindDdsJoystick();
                return null;
            }
            try
            {
                int ax = _ddsJoystick.GetAxis(RaceDirector.Classes.DirectInputManager.ControllerDevice.Axis.X); // 0-65535
                _joystickErrors = 0;
                // Maps the raw range to -1..1: 0 gives -1, 65535 gives +1, and 49151 gives about
                // 0.5, which with an endstop of 900 yields about 225 degrees.
                double normalized = (ax - 32767.5) / 32767.5;             // -1..1
                return normalized * EndStopSlider.Value / 2.0;
            }
            catch (Exception axEx)
            {
                // Only the first failure of a run is logged; success resets the count, and the
                // 31st consecutive failure drops the joystick so a later read rescans.
                if (++_joystickErrors == 1)
                    Logging.Warn($"DDS WheelImage: axis read failed on '{_ddsJoystick.Name}': {axEx.Message}");
                if (_joystickErrors > 30) { _ddsJoystick = null; _joystickErrors = 0; _wheelOffsetKnown = false; }
                return null;
            }
        }

        private void WheelRotationTimer_Tick(object sender, EventArgs e)
        {
            if (WheelRotateTransform == null) return;

            bool hasData;
            bool newBatch;
            double lastPos;
            // Copies the shared sample and clears _wheelNewBatch under the lock, so each batch
            // feeds offset learning at most once.
            lock (_wheelSampleLock)
            {
                hasData = _wheelHasData;
                newBatch = _wheelNewBatch;
                _wheelNewBatch = false;
                lastPos = _wheelLastPos;
            }
            if (!hasData) return;

            // Converts the position register to degrees, with the sign flipped so that positive
            // means right.
            double newAngle = -lastPos / EncoderPulsesPerDegree;
            DateTime now = DateTime.UtcNow;
            // The first tick after a reset has no previous time and assumes 16 ms.
            double tickWallMs = _wheelLastTickUtc == DateTime.MinValue
                ? 16.0
                : (now - _wheelLastTickUtc).TotalMilliseconds;
            _wheelLastTickUtc = now;

            double resultantAngle; // + = right

            double? windowsAngle = ReadAxisDegrees();
            // Without an axis the register angle is used directly, and the last axis reading is
            // forgotten so speed is not computed across the gap.
            if (windowsAngle == null)
            {
                resultantAngle = newAngle;
                _wheelLastAxisDeg = double.NaN;
            }
            else
            {
                // Speed comes from the axis change over the tick's real duration: 2 degrees in 16
                // ms is 125 deg/s, and the 0.2 smoothing moves a resting estimate of 0 to 25 on
                // that tick.
                double axisSpeed = double.IsNaN(_wheelLastAxisDeg) || tickWallMs <= 0 ? 0
                    : Math.Abs(windowsAngle.Value - _wheelLastAxisDeg) * 1000.0 / tickWallMs;
                _wheelLastAxisDeg = windowsAngle.Value;
                _wheelSpeedDegPerSec += (axisSpeed - _wheelSpeedDegPerSec) * 0.2;

                // An endstop change rescales the axis: re-learn the offset after a short hold.
                double rotation = EndStopSlider.Value;
                // On the first tick _wheelLastRotation is NaN, so the value is only recorded; a
                // later endstop change drops the offset, resets speed and holds for
                // WheelRotationChangeHoldMs.
                if (rotation != _wheelLastRotation)
                {
                    if (!double.IsNaN(_wheelLastRotation))
                    {
                        _wheelOffsetKnown = false;
                        _wheelHoldUntilUtc = now.AddMilliseconds(WheelRotationChangeHoldMs);
                        _wheelSpeedDegPerSec = 0;
                    }
                    _wheelLastRotation = rotation;
                }

                bool frozen = now < _wheelHoldUntilUtc;

                // While the wheel is still, let the offset estimate slowly track the
                // difference between the position register and the Windows axis.
                if (newBatch && !frozen)
                {
                    double sample = newAngle - windowsAngle.Value;
                    if (!_wheelOffsetKnown)
                    {
                        _wheelTargetOffsetDeg = _wheelOffsetDeg = sample;
                        _wheelOffsetKnown = true;
                    }
                    else if (_wheelSpeedDegPerSec < WheelOffsetLearnMaxDegPerSec)
                    {
                        if (Math.Abs(sample - _wheelTargetOffsetDeg) > WheelOffsetSnapDeg)
                            _wheelTargetOffsetDeg = _wheelOffsetDeg = sample;
                        else
                            _wheelTargetOffsetDeg += (sample - _wheelTargetOffsetDeg) * WheelOffsetLearnRate;
                    }
                }

                // During the hold or before any offset exists, the position register alone drives
                // the image.
                if (frozen || !_wheelOffsetKnown)
                {
                    resultantAngle = newAngle;
                }
                else
                {
                    // The Windows axis drives the motion; the offset glides towards its target.
                    double fadeFraction = 1.0 - Math.Exp(-Math.Max(0.0, tickWallMs) / WheelOffsetFadeTauMs);
                    _wheelOffsetDeg += (_wheelTargetOffsetDeg - _wheelOffsetDeg) * fadeFraction;
                    resultantAngle = windowsAngle.Value + _wheelOffsetDeg;
                }
            }

            // Changes under 0.1 degree are not written to the transform, but the range bar fill is
            // still updated with the angle.
            if (Math.Abs(WheelRotateTransform.Angle - resultantAngle) > 0.1)
                WheelRotateTransform.Angle = resultantAngle;

            UpdateDualThumbFill(resultantAngle);
        }

        private void StopWheelRotationTimer()
        {
            // Unsubscribes first so no new samples arrive, then resets all learning state: the NaN
            // rotation makes the next first tick record without a hold, and MinValue makes it
            // assume 16 ms.
            SoloManager.OnStreamingDataReceived -= OnWheelStreamingData;
            if (_wheelRotationTimer != null)
            {
                _wheelRotationTimer.Stop();
                _wheelRotationTimer.Tick -= WheelRotationTimer_Tick;
                _wheelRotationTimer = null;
            }
            lock (_wheelSampleLock) { _wheelHasData = false; _wheelNewBatch = false; }
            _wheelOffsetKnown = false;
            _wheelSpeedDegPerSec = 0;
            _wheelLastRotation = double.NaN;
            _wheelHoldUntilUtc = DateTime.MinValue;
            _wheelLastAxisDeg = double.NaN;
            _wheelLastTickUtc = DateTime.MinValue;
        }
        #endregion
        #region ScrollViewer Mouse Wheel Handler

        /// <summary>
        /// Forces mouse wheel scrolling to be quicker
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Scrolls by a third of Delta; a standard notch of 120 moves 40 units, and a
                // positive Delta scrolls up by reducing the offset.
                double scrollAmount = e.Delta / 3.0;
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - scrollAmount);
                // Marked handled so the ScrollViewer's own, slower scrolling does not also run.
                e.Handled = true;
            }
        }
        #endregion
        #region Preset Check Timer

        private void StartPresetCheckTimer()
        {
            // Ticks once per second on the UI dispatcher.
            _presetCheckTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000)
            };
            _presetCheckTimer.Tick += PresetCheckTimer_Tick;
            _presetCheckTimer.Start();
        }

        private void StopPresetCheckTimer()
        {
            // Does nothing when no timer exists; the Tick handler is removed so a stopped timer
            // keeps no link to the page.
            if (_presetCheckTimer != null)
            {
                _presetCheckTimer.Stop();
                _presetCheckTimer.Tick -= PresetCheckTimer_Tick;
                _presetCheckTimer = null;
            }
        }
        #endregion
    }
}
