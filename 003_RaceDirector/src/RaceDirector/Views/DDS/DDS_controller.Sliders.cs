/*
 * Handles the slider events of a drive controller page: each handler turns the slider position
 * into a real value through a SliderToReal helper, shows that value in brackets, copies the raw
 * position into the paired input box, and marks the profile as changed. The two flags
 * `_isUpdatingFromTextBox` and `_isUpdatingSliders` set which of these side effects run, so typed
 * input and programmatic loads do not echo back. A few controls write to the drive straight away:
 * end stop on every change, torque sync after a 250 ms pause, master gain on every user change,
 * and Kp/Ki once when a drag on the two-axis pad ends. The telemetry effect sliders set FFBManager
 * gains, and the motor test force slider starts a one-second poll of motor current and board
 * temperature. A heat-warning dialog and collapsible effect groups with "active" dots complete the
 * page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Text; // Needed for Encoding
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Shapes;
using Microsoft.Win32; // Needed for OpenFileDialog/SaveFileDialog
using Newtonsoft.Json;
using RaceDirector.Classes;
using RaceDirector.Views.popups;

namespace RaceDirector.Views.DDS
{
    internal partial class DDS_controller : UserControl, INotifyPropertyChanged, IComponentConnector
    {
        /// <summary>
        /// Builds a modal dialog from an icon, a message and a checkbox, then blocks in ShowDialog
        /// until it closes. The checkbox is read only after that, and only an unchecked box changes
        /// settings; leaving it checked never turns a disabled warning back on.
        /// </summary>
        private void ShowHeatWarningPopup()
        {
            // --- SHOW POPUP ---
            var modal = new Modals();
            modal.popupTitle.Text = "Motor heat warning";
            
            // Override widths (keeping the rest standard)
            modal.popupContainer.Width = 440;
            modal.popupContainer.Height = 380;

            // Warning icon
            var icon = new Wpf.Ui.Controls.TextBlock
            {
                Text = "⚠",
                FontSize = 52,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 125, 0)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // The children are added in this order, icon, then message, then checkbox, and they
            // appear in that order.
            modal.popupContent.Children.Add(icon);

            // Message
            var message = new Wpf.Ui.Controls.TextBlock
            {
                Text = "With higher force settings and extensive use the motor will get hot. This is normal behaviour and cannot damage anything internally. The motor is built for this.",
                TextWrapping = TextWrapping.Wrap,
                Style = (Style)FindResource("FontStyleDark"),
                Foreground = new SolidColorBrush(Colors.White)
            };
            modal.popupContent.Children.Add(message);

            // Checkbox
            var checkBox = new CheckBox
            {
                Content = "Show me this warning every time",
                IsChecked = true,
                Foreground = new SolidColorBrush(Colors.White),
                Margin = new Thickness(0, 15, 0, 0)
            };
            modal.popupContent.Children.Add(checkBox);

            // Smaller button
            modal.button.Content = "OK";
            // The button only closes the dialog. The preference is read after ShowDialog returns,
            // so closing the window any other way still applies the checkbox state.
            modal.button.Click += (s, args) => modal.Close();

            // Giving the dialog the main window as owner keeps it in front of that window while it
            // blocks.
            modal.Owner = Application.Current.MainWindow;
            modal.ShowDialog();

            // Save preference AFTER user closes
            if (checkBox.IsChecked != true)
            {
                // IsChecked is a nullable bool, so comparing against true treats both false and
                // null as "don't show again".
                SettingsManager.ActiveSettings.DDSShowHeatWarning = false;
                // The change is persisted at once, so the choice survives a restart even if
                // nothing else saves settings.
                SettingsManager.Save();
            }
        }


        /// <summary>
        /// The text block is null when the slider raises ValueChanged while the XAML is still
        /// loading, before later named elements exist. That is why the whole display update sits
        /// inside this check while MarkProfileAsChanged still runs.
        /// </summary>
        private void SmoothingFilterSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (SmoothingFilterText != null)
            {
                double sliderValue = e.NewValue;
                // The cast truncates rather than rounds: a slider at 42.7 is converted as 42. The
                // input box, by contrast, gets the raw position formatted with "0.#", so it shows
                // "42.7". Invariant culture keeps '.' as the decimal separator whatever the system
                // locale.
                int realValue = SliderToRealSmoothingFilter((int)sliderValue);
                SmoothingFilterText.Text = $"({realValue})";

                // Sync TextBox
                if (SmoothingFilterInput != null && !_isUpdatingFromTextBox)
                    SmoothingFilterInput.Text = sliderValue.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            // Runs for every change, including the first ones raised during loading, so whether
            // the profile is flagged depends on what MarkProfileAsChanged itself checks.
            MarkProfileAsChanged();
        }

        /// <summary>
        /// Same pattern as the smoothing filter: real value shown with two decimals, raw position
        /// mirrored to the input box unless the box itself caused the change.
        /// </summary>
        private void InertiaEffectSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (InertiaEffectText != null)
            {
                double sliderValue = e.NewValue;
                double realValue = SliderToRealInertia((int)sliderValue);
                InertiaEffectText.Text = $"({realValue:F2})";

                // Sync TextBox
                if (InertiaEffectInput != null && !_isUpdatingFromTextBox)
                    InertiaEffectInput.Text = sliderValue.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            MarkProfileAsChanged();
        }

        /// <summary>
        /// Same pattern; the friction real value is shown with two decimals.
        /// </summary>
        private void FrictionEffectSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (FrictionEffectText != null)
            {
                double sliderValue = e.NewValue;
                double realValue = SliderToRealFriction((int)sliderValue);
                FrictionEffectText.Text = $"({realValue:F2})";

                // Sync TextBox
                if (FrictionEffectInput != null && !_isUpdatingFromTextBox)
                    FrictionEffectInput.Text = sliderValue.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            MarkProfileAsChanged();
        }

        /// <summary>
        /// Same pattern; spring centering is shown with three decimals.
        /// </summary>
        private void SpringCenteringSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (SpringCenteringText != null)
            {
                double sliderValue = e.NewValue;
                double realValue = SliderToRealSpringCentering((int)sliderValue);
                SpringCenteringText.Text = $"({realValue:F3})";

                // Sync TextBox
                if (SpringCenteringInput != null && !_isUpdatingFromTextBox)
                    SpringCenteringInput.Text = sliderValue.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            MarkProfileAsChanged();
        }

        /// <summary>
        /// Same pattern; nonlinear damping is shown with two decimals.
        /// </summary>
        private void NonlinearDampingSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (NonlinearDampingText != null)
            {
                double sliderValue = e.NewValue;
                double realValue = SliderToRealNonlinearDamping((int)sliderValue);
                NonlinearDampingText.Text = $"({realValue:F2})";

                // Sync TextBox
                if (NonlinearDampingInput != null && !_isUpdatingFromTextBox)
                    NonlinearDampingInput.Text = sliderValue.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            MarkProfileAsChanged();
        }

        /// <summary>
        /// Besides the usual display update, this moves the Kp/Ki pad thumb and traces drops to
        /// zero. The handler itself sends nothing to the drive; the pad's mouse-up handler writes
        /// Kp and Ki.
        /// </summary>
        private void TorqueControllerKpSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (TorqueControllerKpText != null)
            {
                double sliderValue = e.NewValue;
                double realValue = SliderToRealTorqueControllerKp((int)sliderValue);
                TorqueControllerKpText.Text = $"({realValue:F3})";

                if (TorqueControllerKpInput != null && !_isUpdatingFromTextBox)
                    TorqueControllerKpInput.Text = sliderValue.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            // Keeps the pad thumb in line with a slider moved by the keyboard, the input box or a
            // profile load. While a pad drag is active this call returns at once.
            UpdateKpKiPadThumbFromSliders();
            MarkProfileAsChanged();
            TraceKpKiZero("Kp", e);
        }

        /// <summary>
        /// Logs where a Kp or Ki slider was pushed to (near) zero, only in debug mode.
        /// </summary>
        private void TraceKpKiZero(string which, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (!SettingsManager.ActiveSettings.DebugMode) return;
            // Only a fall across 0.5 is logged: 12 → 0.3 logs, 12 → 5 does not, and 0.3 → 0 does
            // not because the old value was already at most 0.5. The message prints "-> 0" even
            // when the new value is anything up to 0.5.
            if (e.NewValue > 0.5 || e.OldValue <= 0.5) return;
            // Skipping two frames drops this method and the slider handler, so the first frame
            // listed is the code that set the slider. Passing false leaves file and line
            // information out.
            string stack = new System.Diagnostics.StackTrace(2, false).ToString();
            var lines = stack.Split('\n');
            int n = Math.Min(6, lines.Length);
            var framesOut = new List<string>();
            // Keeps at most six frames, strips the carriage return and the leading "   at " from
            // each, and joins them with " <- " so the log line reads from the innermost caller
            // outward.
            for (int i = 0; i < n; i++) framesOut.Add(lines[i].Replace("\r", "").Replace("   at ", "").Trim());
            SoloCommsLog.Log($"KPKI: {which} slider {e.OldValue:0.#} -> 0 (updating={_isUpdatingSliders}) via {string.Join(" <- ", framesOut)}");
        }

        /// <summary>
        /// Mirror of the Kp handler for Ki: three-decimal display, thumb update, profile flag and
        /// zero trace.
        /// </summary>
        private void TorqueControllerKiSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (TorqueControllerKiText != null)
            {
                double sliderValue = e.NewValue;
                double realValue = SliderToRealTorqueControllerKi((int)sliderValue);
                TorqueControllerKiText.Text = $"({realValue:F3})";

                if (TorqueControllerKiInput != null && !_isUpdatingFromTextBox)
                    TorqueControllerKiInput.Text = sliderValue.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            UpdateKpKiPadThumbFromSliders();
            MarkProfileAsChanged();
            TraceKpKiZero("Ki", e);
        }

        /// <summary>
        /// Re-centres the crosshair lines of the Kp/Ki pad when the canvas is resized
        /// and repositions the thumb.
        /// </summary>
        private void KpKiPad_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double w = KpKiPadCanvas.ActualWidth;
            double h = KpKiPadCanvas.ActualHeight;
            // Before the first layout pass the canvas reports zero size; positioning then would
            // divide by zero in the thumb mapping.
            if (w <= 0 || h <= 0) return;

            // Rounding puts the crosshair on whole pixels, so a one-pixel line is not blurred
            // across two.
            double cx = System.Math.Round(w / 2), cy = System.Math.Round(h / 2);

            // Keep the crosshair lines centred and their dash pattern anchored.
            if (KpKiPadVLine != null)
            {
                KpKiPadVLine.X1 = KpKiPadVLine.X2 = cx; KpKiPadVLine.Y1 = 0; KpKiPadVLine.Y2 = h;
                // The dash offset depends on the distance from the line's start to the crossing
                // point, measured in stroke thicknesses, so the dash pattern keeps its place
                // relative to the centre as the canvas resizes. C# remainder keeps the sign of the
                // dividend, so the value is wrapped twice. Example with cy = 100 and thickness 1:
                // 1.5 − 100 = −98.5, % 6 = −2.5, + 6 = 3.5, % 6 = 3.5.
                KpKiPadVLine.StrokeDashOffset = ((1.5 - cy / KpKiPadVLine.StrokeThickness) % 6 + 6) % 6;
            }
            if (KpKiPadHLine != null)
            {
                KpKiPadHLine.Y1 = KpKiPadHLine.Y2 = cy; KpKiPadHLine.X1 = 0; KpKiPadHLine.X2 = w;
                // Same anchoring for the horizontal line, using the horizontal distance to the
                // centre.
                KpKiPadHLine.StrokeDashOffset = ((1.5 - cx / KpKiPadHLine.StrokeThickness) % 6 + 6) % 6;
            }

            // The thumb's pixel position scales with the canvas size, so it has to be recomputed
            // after every resize.
            UpdateKpKiPadThumbFromSliders();
        }

        /// <summary>
        /// Starts a pad drag. The dragging flag is set before the point is applied, so the thumb
        /// updates triggered by the slider changes return early and the thumb stays exactly under
        /// the cursor.
        /// </summary>
        private void KpKiPad_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (KpKiPadCanvas == null) return;
            _kpKiPadDragging = true;
            // Capturing the mouse keeps move and release events arriving when the cursor leaves
            // the canvas. Without it a release outside would leave the drag stuck on.
            KpKiPadCanvas.CaptureMouse();
            ApplyKpKiPadPoint(e.GetPosition(KpKiPadCanvas));
        }

        private void KpKiPad_MouseMove(object sender, MouseEventArgs e)
        {
            // Moves over the pad without a press are ignored.
            if (!_kpKiPadDragging) return;
            ApplyKpKiPadPoint(e.GetPosition(KpKiPadCanvas));
        }

        /// <summary>
        /// Ends a drag and sends Kp and Ki to the drive once per drag, rather than on every mouse
        /// move.
        /// </summary>
        private async void KpKiPad_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_kpKiPadDragging) return;
            _kpKiPadDragging = false;
            KpKiPadCanvas.ReleaseMouseCapture();
            // Called after the flag is cleared, so this time it does run and snaps the thumb to
            // the sliders' final values.
            UpdateKpKiPadThumbFromSliders();
            // Nothing is written during a programmatic slider update or without a connection; the
            // slider values stay local.
            if (_isUpdatingSliders || !SoloManager.IsConnected) return;

            // Converts with the same truncating cast as the slider handlers, so the written values
            // match what the text blocks show.
            double kpReal = SliderToRealTorqueControllerKp((int)TorqueControllerKpSlider.Value);
            double kiReal = SliderToRealTorqueControllerKi((int)TorqueControllerKiSlider.Value);
            UpdateStatus($"Setting Torque Controller Kp {kpReal:F3} / Ki {kiReal:F3}...");
            // The writes run one after the other. Ki is still written when the Kp write reports
            // failure, and the status reports failure if either write returns false.
            bool kpOk = await DdsDriveState.WriteAsync(DdsDriveState.TorqueControllerKp, kpReal, "controller page");
            bool kiOk = await DdsDriveState.WriteAsync(DdsDriveState.TorqueControllerKi, kiReal, "controller page");
            UpdateStatus(kpOk && kiOk
                ? $"Torque Controller set: Kp {kpReal:F3}, Ki {kiReal:F3}"
                : "Failed to set Torque Controller Kp/Ki");
        }

        /// <summary>
        /// Maps a pad point to the two sliders. X runs left to right over Kp 0..100; Y is inverted,
        /// so the top edge is Ki 100. Example on a 200×100 canvas: point (50, 25) gives Kp 25 and
        /// Ki 75, and point (−10, 130) is clamped to (0, 100), giving Kp 0 and Ki 0.
        /// </summary>
        private void ApplyKpKiPadPoint(Point p)
        {
            double w = KpKiPadCanvas.ActualWidth, h = KpKiPadCanvas.ActualHeight;
            if (w <= 0 || h <= 0) return;
            double tx = System.Math.Max(0, System.Math.Min(w, p.X));
            double ty = System.Math.Max(0, System.Math.Min(h, p.Y));

            // Setting Value raises the Kp handler, so the text, input box, profile flag and zero
            // trace all update through the normal path.
            if (TorqueControllerKpSlider != null) TorqueControllerKpSlider.Value = tx / w * 100.0;
            if (TorqueControllerKiSlider != null) TorqueControllerKiSlider.Value = (1.0 - ty / h) * 100.0;

            if (KpKiPadThumb != null)
            {
                // The thumb is placed by its top-left corner, so half its size is subtracted to
                // centre it on the point.
                Canvas.SetLeft(KpKiPadThumb, tx - KpKiPadThumb.Width / 2);
                Canvas.SetTop(KpKiPadThumb, ty - KpKiPadThumb.Height / 2);
            }
        }

        /// <summary>
        /// Inverse of the pad mapping. Example on a 200×100 canvas: Kp 25 and Ki 75 give tx = 50
        /// and ty = 25, which is the point the forward mapping came from.
        /// </summary>
        private void UpdateKpKiPadThumbFromSliders()
        {
            // During a drag the thumb follows the cursor, and recomputing it from the sliders here
            // would fight that position.
            if (_kpKiPadDragging) return;
            if (KpKiPadCanvas == null || KpKiPadThumb == null ||
                TorqueControllerKpSlider == null || TorqueControllerKiSlider == null) return;
            double w = KpKiPadCanvas.ActualWidth, h = KpKiPadCanvas.ActualHeight;
            // A zero-size canvas would put every value at the corner, so the update waits for the
            // next size change.
            if (w <= 0 || h <= 0) return;
            double tx = TorqueControllerKpSlider.Value / 100.0 * w;
            double ty = (1.0 - TorqueControllerKiSlider.Value / 100.0) * h;
            Canvas.SetLeft(KpKiPadThumb, tx - KpKiPadThumb.Width / 2);
            Canvas.SetTop(KpKiPadThumb, ty - KpKiPadThumb.Height / 2);
        }

        /// <summary>
        /// Same pattern as the other effect sliders; the bumpstop real value is shown with one
        /// decimal.
        /// </summary>
        private void BumpstopSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (BumpstopText != null)
            {
                double sliderValue = e.NewValue;
                double realValue = SliderToRealBumpstop((int)sliderValue);
                BumpstopText.Text = $"({realValue:F1})";

                // Sync TextBox
                if (BumpstopInput != null && !_isUpdatingFromTextBox)
                    BumpstopInput.Text = sliderValue.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
            MarkProfileAsChanged();
        }

        /// <summary>
        /// End stop is shown and mirrored as a whole number, moves the dual-thumb display, and is
        /// written to the drive on each user change while the page is on screen and connected.
        /// </summary>
        private void EndStopSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (EndStopText != null)
            {
                EndStopText.Text = $"({e.NewValue:F0})";
                if (EndStopInput != null && !_isUpdatingFromTextBox)
                    EndStopInput.Text = e.NewValue.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            }

            // Keep the dual-thumb display in step with the slider.
            UpdateDualThumbPositions();
            if (_onScreen && !_isUpdatingSliders && SoloManager.IsConnected)
            {
                // The drive receives half the slider value: a slider at 900 writes 450. The
                // returned task is not awaited, so the handler neither waits for nor checks the
                // write, and a drag sends one write per value change.
                DdsDriveState.WriteAsync(DdsDriveState.EndStop, e.NewValue / 2.0, "controller page");
            }
            MarkProfileAsChanged();
        }


        // Slew rate slider is discrete: positions 0..19 map to rates 1..20,
        // position 20 and above means off (0).
        public static double ClampSlewRate(double v)
        {
            // NaN, zero and negatives all mean off (0). Any positive value is rounded and held
            // within 1..SlewRateRealMax: 0.3 rounds to 0 and is raised to 1. Math.Round rounds
            // halves to even, so 2.5 becomes 2.
            if (double.IsNaN(v) || v <= 0) return 0;
            return Math.Max(1, Math.Min(SlewRateRealMax, Math.Round(v)));
        }
        public static double SliderToRealSlewRate(double slider)
        {
            if (double.IsNaN(slider)) return 0;
            // Positions are rounded, so 4.6 counts as position 5 and gives rate 6. Negative
            // positions give rate 1.
            int s = (int)Math.Round(slider);
            return s >= SlewRateSliderMax ? 0 : Math.Max(0, s) + 1;
        }
        public static double RealToSliderSlewRate(double real)
        {
            double v = ClampSlewRate(real);
            // Inverse of the slider mapping: off (0) goes to the SlewRateSliderMax position and
            // rate 6 to position 5. So position 5 → rate 6 → position 5 round-trips.
            return v == 0 ? SlewRateSliderMax : v - 1;
        }

        private void SlewRateSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // The real value is computed before the null check because the text also depends on
            // it; a zero rate is shown as "(off)" instead of "(0)".
            double real = SliderToRealSlewRate(e.NewValue);
            if (SlewRateText != null)
            {
                SlewRateText.Text = real <= 0 ? "(off)" : $"({real:F0})";
                // The input box text comes from SlewRateInputText with the raw slider position,
                // not from the real rate.
                if (SlewRateInput != null && !_isUpdatingFromTextBox)
                    SlewRateInput.Text = SlewRateInputText(e.NewValue);
            }
            MarkProfileAsChanged();
        }

        /// <summary>
        /// Speed limit has no conversion: the slider value itself is shown and mirrored, rounded to
        /// a whole number.
        /// </summary>
        private void SpeedLimitSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (SpeedLimitText != null)
            {
                SpeedLimitText.Text = $"({e.NewValue:F0})";

                // Sync TextBox
                if (SpeedLimitInput != null && !_isUpdatingFromTextBox)
                    SpeedLimitInput.Text = e.NewValue.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            }
            MarkProfileAsChanged();
        }

        private void TorqueSyncSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (TorqueSyncText != null)
            {
                // The text shows the converted torque sync value with three decimals, while the
                // input box keeps the raw slider position.
                TorqueSyncText.Text = $"({DdsTorqueSync.SliderToReal(e.NewValue):F3})";
                if (TorqueSyncInput != null && !_isUpdatingFromTextBox)
                    TorqueSyncInput.Text = e.NewValue.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            }
            // Only user changes after the page has loaded schedule a drive write; profile loads
            // and early XAML events just update the display.
            if (!_isUpdatingSliders && _pageLoaded)
            {
                // The timer and its Tick handler are created once and reused, so the handler is
                // attached only a single time.
                if (_torqueSyncCommitTimer == null)
                {
                    _torqueSyncCommitTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(250),
                    };
                    // When the timer fires it stops itself and sends the slider's value at that
                    // moment, not the value from the event that started it.
                    _torqueSyncCommitTimer.Tick += async (s2, e2) =>
                    {
                        _torqueSyncCommitTimer.Stop();
                        if (TorqueSyncSlider != null)
                            await DdsTorqueSync.SetAsync(DdsTorqueSync.SliderToReal(TorqueSyncSlider.Value), "controller page", notifyUi: false);
                    };
                }
                // Stopping and restarting resets the 250 ms interval. A drag that changes the
                // value every 50 ms therefore produces one write, 250 ms after the last change.
                _torqueSyncCommitTimer.Stop();
                _torqueSyncCommitTimer.Start();
            }
            MarkProfileAsChanged();
        }

        /// <summary>
        /// The input box is synced even for programmatic updates; everything after the
        /// `_isUpdatingSliders` check runs only for user changes.
        /// </summary>
        private async void TfbMasterGainSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbMasterGainInput, e.NewValue);
            if (_isUpdatingSliders) return;   // programmatic update, not a user drag — don't re-push to the DDS
            MarkProfileAsChanged();
            double sliderValue = e.NewValue;
            // The slider is divided by 100 and held within 0..1: 120 becomes 1.0 and −5 becomes 0.
            double intensity = sliderValue / 100.0;
            if (intensity < 0.0) intensity = 0.0;
            if (intensity > 1.0) intensity = 1.0;
            FFBManager.TelemetryMasterGain = (float)intensity;
            // Re-evaluate the profile sync against the new master gain right away.
            DdsProfileSync.Evaluate("master gain (controller page)");
            // The real-value text is refreshed only on this user path, after FFBManager and the
            // profile sync already hold the new gain.
            if (TfbMasterGainRealText != null) TfbMasterGainRealText.Text = $"({intensity:F2})";
            if (!SoloManager.IsConnected) return;
            try
            {
                // The write is awaited inside try/catch so a failure is logged instead of
                // escaping; an exception leaving an async void handler would be raised on the
                // dispatcher.
                await SoloManager.WriteParameterAsync("0x3D", intensity, "SFXT");
            }
            catch (Exception ex)
            {
                Logging.Error("DDS: Failed to write TfbMasterGain (3D): " + ex.Message);
            }
        }
        /// <summary>
        /// Effect sliders share one pattern: sync the input box, stop for programmatic updates,
        /// flag the profile, then set the FFBManager base gain. This one scales the position
        /// through TfbSliderToGain with its own real maximum.
        /// </summary>
        private void TfbRumbleStripSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbRumbleStripInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            FFBManager.RumbleStripBaseGain = TfbSliderToGain(e.NewValue, TfbRumbleStripRealMax);
        }

        private void TfbRoadTextureSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbRoadTextureInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Road texture skips TfbSliderToGain and uses the position divided by 100, so 50
            // becomes 0.5.
            FFBManager.RoadTextureBaseGain = (float)(e.NewValue / 100.0);
        }

        private void TfbEngineVibrationSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbEngineVibrationInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Engine vibration is scaled with TfbEngineVibrationRealMax.
            FFBManager.EngineVibrationBaseGain = TfbSliderToGain(e.NewValue, TfbEngineVibrationRealMax);
        }

        /// <summary>
        /// The motor test sliders write to FFBManager directly. Unlike the effect sliders they sync
        /// no input box, ignore `_isUpdatingSliders` and do not flag the profile.
        /// </summary>
        private void TfbMotorTestHzSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            FFBManager.EngineVibTestHz = (float)e.NewValue;
        }

        private void TfbMotorTestForceSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // Nonzero starts the motor readout poll, 0 stops it.
            FFBManager.ConstantTestForceNm = (float)e.NewValue;
            // The force value stored above is also what each poll tick checks to decide whether to
            // keep running.
            if (e.NewValue > 0) StartMotorMonitorTimer();
            else StopMotorMonitorTimer();
        }

        private void TfbMotorTestDirectionSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            FFBManager.ConstantTestDirectionSeconds = (float)e.NewValue;
        }

        /// <summary>
        /// Creating the timer only when none exists prevents a second one from starting while the
        /// force slider moves between nonzero values.
        /// </summary>
        private void StartMotorMonitorTimer()
        {
            if (_motorMonitorTimer != null) return;
            _motorMonitorTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            _motorMonitorTimer.Tick += MotorMonitorTimer_Tick;
            _motorMonitorTimer.Start();
        }

        /// <summary>
        /// Detaching the handler and dropping the reference lets a later start build a fresh timer.
        /// The readouts are reset even if no timer was running.
        /// </summary>
        private void StopMotorMonitorTimer()
        {
            if (_motorMonitorTimer != null)
            {
                _motorMonitorTimer.Stop();
                _motorMonitorTimer.Tick -= MotorMonitorTimer_Tick;
                _motorMonitorTimer = null;
            }
            MotorCurrentReadout.Text = "-";
            BoardTempReadout.Text = "-";
        }

        private async void MotorMonitorTimer_Tick(object sender, EventArgs e)
        {
            // The poll stops itself once the test force returns to zero or the page unloads,
            // covering cases where the slider handler did not run.
            if (FFBManager.ConstantTestForceNm <= 0f || !_pageLoaded) { StopMotorMonitorTimer(); return; }
            // Without a connection the readouts show dashes, but the timer keeps running, so
            // readings resume after a reconnect.
            if (!SoloManager.IsConnected)
            {
                MotorCurrentReadout.Text = "-";
                BoardTempReadout.Text = "-";
                return;
            }
            // Ticks are async void and can overlap when a read takes longer than the one-second
            // interval; this flag skips a tick while the previous one is still reading.
            if (_motorMonitorBusy) return;
            _motorMonitorBusy = true;
            try
            {
                // 0x8D: motor current, shown as magnitude.
                object cur = await SoloManager.ReadParameterAsync("0x8D", "SFXT");
                // The page may unload while the read is pending, so `_pageLoaded` is checked again
                // after the await. The value is shown as a magnitude, so −1.234 is displayed as
                // "1.23 A".
                if (_pageLoaded && cur != null)
                    MotorCurrentReadout.Text = $"{Math.Abs(Convert.ToDouble(cur)):0.00} A";

                // 0x93: board temperature in thousandths of a degree.
                object temp = await SoloManager.ReadParameterAsync("0x93", "INT32");
                // The raw integer is multiplied by Parameters.BoardTemperatureScale and shown with
                // one decimal.
                if (_pageLoaded && temp != null)
                    BoardTempReadout.Text = $"{Convert.ToDouble(temp) * Parameters.BoardTemperatureScale:0.0} °C";
            }
            catch
            {
                // Missed reads are ignored — next tick retries.
            }
            finally { _motorMonitorBusy = false; }
        }

        /// <summary>
        /// ABS gain is the position divided by 100, without a real maximum.
        /// </summary>
        private void TfbAbsSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbAbsInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            FFBManager.AbsBaseGain = (float)(e.NewValue / 100.0);
        }

        private void TfbAbsFreqSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbAbsFreqInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // The frequency is used as given, in hertz, with no scaling.
            FFBManager.AbsFrequencyHz = (float)e.NewValue;
        }

        private void TfbGearChangeSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbGearChangeInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Gear change is scaled with TfbGearChangeRealMax.
            FFBManager.GearChangeBaseGain = TfbSliderToGain(e.NewValue, TfbGearChangeRealMax);
        }

        private void TfbRevLimiterSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbRevLimiterInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Rev limiter is scaled with TfbRevLimiterRealMax.
            FFBManager.RevLimiterBaseGain = TfbSliderToGain(e.NewValue, TfbRevLimiterRealMax);
        }

        private void TfbTractionControlSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbTractionControlInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Traction control passes a literal 40 as the maximum for TfbSliderToGain instead of a
            // named constant.
            FFBManager.TractionControlBaseGain = TfbSliderToGain(e.NewValue, 40);
        }

        private void TfbPitLimiterSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbPitLimiterInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Pit limiter passes a literal 15 as the maximum.
            FFBManager.PitLimiterBaseGain = TfbSliderToGain(e.NewValue, 15);
        }

        private void TfbPitLimiterFreqSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbPitLimiterFreqInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // The pit limiter frequency is used as given, in hertz.
            FFBManager.PitLimiterFreqHz = (float)e.NewValue;
        }

        private void TfbLockupSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbLockupInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Lockup passes a literal 40 as the maximum.
            FFBManager.LockupBaseGain = TfbSliderToGain(e.NewValue, 40);
        }

        private void TfbWheelSpinSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbWheelSpinInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Wheel spin passes a literal 40 as the maximum.
            FFBManager.WheelSpinBaseGain = TfbSliderToGain(e.NewValue, 40);
        }

        private void AbsFreqToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // This flips the frequency sub-panel and its arrow glyph. Unlike ToggleGroupPanel, it
            // neither flags the profile nor refreshes the group dots.
            bool nowVisible = AbsFreqPanel.Visibility != Visibility.Visible;
            AbsFreqPanel.Visibility = nowVisible ? Visibility.Visible : Visibility.Collapsed;
            AbsFreqToggle.Text = nowVisible ? "▾ Frequency" : "▸ Frequency";
        }

        private void PitFreqToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Same toggle for the pit limiter frequency sub-panel.
            bool nowVisible = PitFreqPanel.Visibility != Visibility.Visible;
            PitFreqPanel.Visibility = nowVisible ? Visibility.Visible : Visibility.Collapsed;
            PitFreqToggle.Text = nowVisible ? "▾ Frequency" : "▸ Frequency";
        }

        /// <summary>
        /// Collapses or expands an effect group and rebuilds its header, so title "Road" becomes "▸
        /// Road" when collapsed and "▾ Road" when expanded. A user toggle counts as a profile
        /// change.
        /// </summary>
        private void ToggleGroupPanel(System.Windows.Controls.StackPanel panel, System.Windows.Controls.TextBlock header, string title)
        {
            if (panel == null || header == null) return;
            bool nowVisible = panel.Visibility != Visibility.Visible;
            panel.Visibility = nowVisible ? Visibility.Visible : Visibility.Collapsed;
            header.Text = (nowVisible ? "▾ " : "▸ ") + title;
            // Programmatic toggles don't mark the profile as changed.
            if (!_isUpdatingSliders) MarkProfileAsChanged();
            // The dots depend on whether each panel is collapsed, so they must be refreshed after
            // every toggle.
            UpdateGroupActiveDots();
        }

        /// <summary>
        /// Shows a group's active dot while its panel is collapsed, the group gain is
        /// above zero and at least one effect inside the group has a nonzero gain.
        /// </summary>
        private void UpdateGroupActiveDots()
        {
            // Example: Road collapsed, RoadGroupGain 0.8 and only the rumble strip gain at 0.3
            // shows the Road dot; expanding the panel, or setting the group gain to 0, hides it
            // again.
            SetActiveDot(RoadGroupActiveDot, RoadGroupPanel,
                FFBManager.RoadGroupGain,
                new[] { FFBManager.RoadTextureBaseGain, FFBManager.RumbleStripBaseGain,
                        FFBManager.SurfaceRumbleBaseGain, FFBManager.BottomingBaseGain });
            SetActiveDot(CarGroupActiveDot, CarGroupPanel,
                FFBManager.CarGroupGain,
                new[] { FFBManager.EngineVibrationBaseGain, FFBManager.GearChangeBaseGain,
                        FFBManager.RevLimiterBaseGain, FFBManager.PitLimiterBaseGain });
            SetActiveDot(TireGroupActiveDot, TireGroupPanel,
                FFBManager.TireGroupGain,
                new[] { FFBManager.AbsBaseGain, FFBManager.TractionControlBaseGain,
                        FFBManager.LockupBaseGain, FFBManager.WheelSpinBaseGain });
            // The force group passes three child gains, the other groups four each.
            SetActiveDot(ForceGroupActiveDot, ForceGroupPanel,
                FFBManager.ForceGroupGain,
                new[] { FFBManager.UndersteerBaseGain, FFBManager.OversteerBaseGain,
                        FFBManager.CorneringForceBaseGain });
        }

        private static void SetActiveDot(System.Windows.Shapes.Ellipse dot, System.Windows.Controls.StackPanel panel,
            float groupGain, params float[] childBaseGains)
        {
            // A null panel counts as hidden, so that group's dot then depends only on its gains.
            if (dot == null) return;
            bool panelHidden = panel == null || panel.Visibility != Visibility.Visible;
            bool groupOn = groupGain > 0f;
            bool anyChildOn = false;
            foreach (float g in childBaseGains)
            {
                // Only a strictly positive gain counts as on, and the loop stops at the first one.
                // With an empty gain array the dot stays collapsed.
                if (g > 0f) { anyChildOn = true; break; }
            }
            dot.Visibility = panelHidden && groupOn && anyChildOn ? Visibility.Visible : Visibility.Collapsed;
        }
    }

}
