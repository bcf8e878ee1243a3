/*
 * Keeps the TFB settings panel's sliders, numeric boxes, collapsible groups and LED toggles in
 * step with each other and with the runtime. Each numeric box is paired with a slider: the
 * slider's ValueChanged writes a rounded copy into the box, the box's TextChanged writes a clamped
 * value live into the slider, and LostFocus clamps and rewrites both in canonical form. Two shared
 * flags prevent feedback loops: _isUpdatingSliders marks a profile load, during which edits are
 * neither pushed to FFBManager nor marked as profile changes, and _isUpdatingFromTextBox stops a
 * box-driven slider change from being echoed back into the box being typed in. LED toggles and the
 * force colour are copied into static fields on the hardware DDS class.
 */
using RaceDirector.Classes;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Slider = System.Windows.Controls.Slider;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// Interaktionslogik für DDS_controller.xaml
    /// </summary>
    internal partial class DDS_controller : UserControl, INotifyPropertyChanged
    {
        #region Personalized panels
        #region TFB panel-Handlers

        // ── TFB collapsible group persistence ────────────────────────────────
        // Apply each card's saved expansion flags from the active profile and refresh
        // the dots after profile reloads / controller initialisation.
        private void ApplyGroupExpansion(DDSProfile profile)
        {
            // A null profile leaves every group as it is and skips the dot refresh as well.
            if (profile == null) return;
            // The previous flag value is saved and restored rather than reset to false, so a call
            // made inside an outer profile load does not end that load's guard early.
            bool wasUpdating = _isUpdatingSliders;
            _isUpdatingSliders = true;
            try
            {
                // Header texts must match the titles the click handlers pass, or a toggle would
                // rename its header.
                SetGroupExpanded(RoadGroupPanel, RoadGroupToggle, "Road effects", profile.TfbRoadGroupExpanded);
                SetGroupExpanded(CarGroupPanel,  CarGroupToggle,  "Car effects",  profile.TfbCarGroupExpanded);
                SetGroupExpanded(TireGroupPanel, TireGroupToggle, "Tire effects", profile.TfbTireGroupExpanded);
                SetGroupExpanded(ForceGroupPanel, ForceGroupToggle, "Force effects", profile.TfbForceGroupExpanded);
            }
            finally
            {
                // Restored in finally so an exception from a panel update cannot leave every
                // slider handler permanently muted.
                _isUpdatingSliders = wasUpdating;
            }
            // Runs after the guard is lifted and once for all four groups, rather than once per
            // group.
            UpdateGroupActiveDots();
        }

        // Shows or hides a group panel and sets the chevron in its header text.
        private static void SetGroupExpanded(StackPanel panel, TextBlock header, string title, bool expanded)
        {
            // Either element may be null; each is updated independently, so a missing header does
            // not stop the panel from being shown or hidden.
            if (panel != null) panel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
            // The chevron points down when expanded and right when collapsed, e.g. collapsed Tire
            // gives "▸ Tire effects".
            if (header != null) header.Text = (expanded ? "▾ " : "▸ ") + title;
        }

        // Returns true when a panel is currently expanded (used when toggling
        // so we know which direction to flip the chevron and persist).
        private static bool IsGroupExpanded(StackPanel panel)
            => panel == null || panel.Visibility == Visibility.Visible;

        // ── Group collapse/expand (persisted per-profile) ───────────────────
        // Chevron + title header click handlers.
        private void RoadGroupToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => ToggleGroupPanel(RoadGroupPanel, RoadGroupToggle, "Road effects");
        /// <summary>
        /// All four header handlers differ only in the panel, header and title they hand to
        /// ToggleGroupPanel.
        /// </summary>
        private void CarGroupToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => ToggleGroupPanel(CarGroupPanel,  CarGroupToggle,  "Car effects");
        private void TireGroupToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => ToggleGroupPanel(TireGroupPanel, TireGroupToggle, "Tire effects");
        private void ForceGroupToggle_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
            => ToggleGroupPanel(ForceGroupPanel, ForceGroupToggle, "Force effects");

        /// <summary>
        /// The slider handlers for understeer, oversteer, cornering force, surface rumble and
        /// bottoming follow one pattern: mirror into the box, stop if loading, mark the profile
        /// dirty, push a gain to FFBManager.
        /// </summary>
        private void TfbUndersteerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Box sync runs before the load guard so boxes also show the values a profile load
            // puts on the sliders.
            SyncTfbInputFromSlider(TfbUndersteerInput, e.NewValue);
            if (_isUpdatingSliders) return;   // profile-load: don't overwrite user-chosen gains
            MarkProfileAsChanged();
            // The second argument to TfbSliderToGain differs per effect; understeer and oversteer
            // both use 100.
            FFBManager.UndersteerBaseGain = TfbSliderToGain(e.NewValue, 100.0);
        }

        private void TfbOversteerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbOversteerInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Same limit of 100 as understeer.
            FFBManager.OversteerBaseGain = TfbSliderToGain(e.NewValue, 100.0);
        }

        private void TfbCorneringForceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbCorneringForceInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Cornering force uses 12 as the second argument instead of 100.
            FFBManager.CorneringForceBaseGain = TfbSliderToGain(e.NewValue, 12.0);
        }

        private void TfbSurfaceRumbleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbSurfaceRumbleInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Surface rumble uses 40 as the second argument.
            FFBManager.SurfaceRumbleBaseGain = TfbSliderToGain(e.NewValue, 40.0);
        }

        private void TfbBottomingSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SyncTfbInputFromSlider(TfbBottomingInput, e.NewValue);
            if (_isUpdatingSliders) return;
            MarkProfileAsChanged();
            // Bottoming takes its second argument from FFBManager rather than a literal.
            FFBManager.BottomingBaseGain = TfbSliderToGain(e.NewValue, FFBManager.TfbBottomingRealMax);
        }

        // Mirrors a slider's value into its paired numeric box (copy side of the
        // Copy/Validate two-way sync). Skipped while _isUpdatingFromTextBox is set,
        // so a value that came from the box itself is never echoed back onto it —
        // which would reformat the typed text mid-edit and jump the cursor.
        private void SyncTfbInputFromSlider(TextBox box, double value)
        {
            // A null box is tolerated so the handler can run before the named element exists.
            if (box == null || _isUpdatingFromTextBox) return;
            // Math.Round uses banker's rounding by default: 37.6 shows "38", 2.5 shows "2" and 3.5
            // shows "4". Invariant culture keeps the text parseable by TryParseDecimalInput.
            box.Text = ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
        }

        // Numeric entry: TextChanged writes back to the slider as the user types
        // (validate side of the two-way sync), LostFocus clamps and commits.
        private void TfbMasterGainInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbMasterGainInput, TfbMasterGainSlider);
        /// <summary>
        /// Every Tfb*Input pair below delegates to the two shared bodies with its own box and
        /// slider; adding an effect means adding both handlers and wiring them to the new controls.
        /// </summary>
        private void TfbMasterGainInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbMasterGainInput, TfbMasterGainSlider);

        private void TfbRoadGroupInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbRoadGroupInput, TfbRoadGroupSlider);
        private void TfbRoadGroupInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbRoadGroupInput, TfbRoadGroupSlider);

        private void TfbCarGroupInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbCarGroupInput, TfbCarGroupSlider);
        private void TfbCarGroupInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbCarGroupInput, TfbCarGroupSlider);

        private void TfbTireGroupInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbTireGroupInput, TfbTireGroupSlider);
        private void TfbTireGroupInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbTireGroupInput, TfbTireGroupSlider);

        private void TfbForceGroupInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbForceGroupInput, TfbForceGroupSlider);
        private void TfbForceGroupInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbForceGroupInput, TfbForceGroupSlider);

        // Per-effect handlers. All are these thin wrappers so each
        // one is named, styleable and easy to grep.
        private void TfbRoadTextureInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbRoadTextureInput, TfbRoadTextureSlider);
        private void TfbRoadTextureInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbRoadTextureInput, TfbRoadTextureSlider);

        private void TfbEngineVibrationInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbEngineVibrationInput, TfbEngineVibrationSlider);
        private void TfbEngineVibrationInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbEngineVibrationInput, TfbEngineVibrationSlider);

        private void TfbRumbleStripInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbRumbleStripInput, TfbRumbleStripSlider);
        private void TfbRumbleStripInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbRumbleStripInput, TfbRumbleStripSlider);

        private void TfbAbsInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbAbsInput, TfbAbsSlider);
        private void TfbAbsInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbAbsInput, TfbAbsSlider);

        private void TfbAbsFreqInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbAbsFreqInput, TfbAbsFreqSlider);
        private void TfbAbsFreqInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbAbsFreqInput, TfbAbsFreqSlider);

        private void TfbGearChangeInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbGearChangeInput, TfbGearChangeSlider);
        private void TfbGearChangeInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbGearChangeInput, TfbGearChangeSlider);

        private void TfbRevLimiterInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbRevLimiterInput, TfbRevLimiterSlider);
        private void TfbRevLimiterInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbRevLimiterInput, TfbRevLimiterSlider);

        private void TfbTractionControlInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbTractionControlInput, TfbTractionControlSlider);
        private void TfbTractionControlInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbTractionControlInput, TfbTractionControlSlider);

        private void TfbPitLimiterInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbPitLimiterInput, TfbPitLimiterSlider);
        private void TfbPitLimiterInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbPitLimiterInput, TfbPitLimiterSlider);

        private void TfbPitLimiterFreqInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbPitLimiterFreqInput, TfbPitLimiterFreqSlider);
        private void TfbPitLimiterFreqInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbPitLimiterFreqInput, TfbPitLimiterFreqSlider);

        private void TfbLockupInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbLockupInput, TfbLockupSlider);
        private void TfbLockupInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbLockupInput, TfbLockupSlider);

        private void TfbWheelSpinInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbWheelSpinInput, TfbWheelSpinSlider);
        private void TfbWheelSpinInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbWheelSpinInput, TfbWheelSpinSlider);

        private void TfbUndersteerInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbUndersteerInput, TfbUndersteerSlider);
        private void TfbUndersteerInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbUndersteerInput, TfbUndersteerSlider);

        private void TfbOversteerInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbOversteerInput, TfbOversteerSlider);
        private void TfbOversteerInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbOversteerInput, TfbOversteerSlider);

        private void TfbCorneringForceInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbCorneringForceInput, TfbCorneringForceSlider);
        private void TfbCorneringForceInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbCorneringForceInput, TfbCorneringForceSlider);

        private void TfbSurfaceRumbleInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbSurfaceRumbleInput, TfbSurfaceRumbleSlider);
        private void TfbSurfaceRumbleInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbSurfaceRumbleInput, TfbSurfaceRumbleSlider);

        private void TfbBottomingInput_TextChanged(object sender, TextChangedEventArgs e)
            => HandleTfbInputChanged(TfbBottomingInput, TfbBottomingSlider);
        private void TfbBottomingInput_LostFocus(object sender, RoutedEventArgs e)
            => HandleTfbInputLostFocus(TfbBottomingInput, TfbBottomingSlider);

        // Shared body for the live (TextChanged) side of a pair: parse the typed value
        // and write it to the slider. _isUpdatingFromTextBox keeps the slider's
        // ValueChanged handler from echoing the value back into the box mid-edit.
        private void HandleTfbInputChanged(TextBox box, Slider slider)
        {
            // Text changes made by a profile load are ignored so they do not write back into
            // sliders that are being set.
            if (_isUpdatingSliders) return;
            if (box == null || slider == null) return;
            // Partial or invalid text, such as empty or ".", leaves the slider where it is and the
            // box keeps the typed text.
            if (!TryParseDecimalInput(box.Text, out double val)) return;
            // Clamped to the slider's own range: with a 0..200 slider, typing "250" moves the
            // slider to 200 while the box still shows "250" until focus leaves.
            val = Math.Max(slider.Minimum, Math.Min(slider.Maximum, val));
            _isUpdatingFromTextBox = true;
            // The flag is cleared in finally so a throwing setter cannot leave every later
            // slider-to-box sync disabled.
            try { slider.Value = val; }
            finally { _isUpdatingFromTextBox = false; }
        }

        // Shared body for the commit (LostFocus) side: parse, clamp, and re-display the
        // canonical whole-percent value, which re-syncs both box and slider.
        private void HandleTfbInputLostFocus(TextBox box, Slider slider)
        {
            // Unlike the live side, this has no profile-load guard, so a commit always normalises
            // the text.
            if (box == null || slider == null) return;
            // Unparseable text falls back to the slider's current value, so clearing the box and
            // leaving restores the previous number.
            if (!TryParseDecimalInput(box.Text, out double val)) val = slider.Value;
            val = Math.Max(slider.Minimum, Math.Min(slider.Maximum, val));
            // The box shows the rounded whole number while the slider receives the clamped,
            // unrounded value: "12,5" gives box "12" and slider 12.5.
            box.Text = ((int)Math.Round(val)).ToString(CultureInfo.InvariantCulture);
            slider.Value = val;
        }

        // ── On/Off toggles ──────────────────────────────────────────────────
        // Flipping a toggle pushes the LED gates to the runtime and marks the profile
        // as changed so the on/off state persists with the profile. The
        // isUpdatingSliders guard avoids saving every checkbox during a profile load.
        private void TfbToggle_Changed(object sender, RoutedEventArgs e)
        {
            // During a profile load the toggle states change without being pushed or saved.
            if (_isUpdatingSliders) return;
            PushLedGatesToRuntime();
            MarkProfileAsChanged();
        }
     
        // Toggle the LED Ring sub-options (flags/force/colours) to mirror the parent toggle.
        private void TfbLedRingToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Visibility is updated before the load guard so the sub-options also follow toggles
            // set by a profile load.
            UpdateLedRingChildVisibility();
            if (_isUpdatingSliders) return;
            PushLedGatesToRuntime();
            MarkProfileAsChanged();
        }
        private void UpdateLedRingChildVisibility()
        {
            // Returns early when either element is not yet assigned, which can happen if the event
            // fires while the XAML is still being loaded.
            if (LedRingSubOptions == null || TfbLedRingToggle == null) return;
            // IsChecked is a nullable bool; an indeterminate toggle counts as off and hides the
            // sub-options.
            LedRingSubOptions.Visibility = TfbLedRingToggle.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
        }
        // Push the FFB-thread LED gates straight from the toggle states.
        private void PushLedGatesToRuntime()
        {
            // A missing toggle or an indeterminate state writes false, so the gate is only open
            // when the toggle is definitely checked.
            global::RaceDirector.Hardware.Miscellaneous.DDS.LedRingEnabled = TfbLedRingToggle?.IsChecked == true;
            global::RaceDirector.Hardware.Miscellaneous.DDS.LedShowFlags   = TfbLedShowFlagsToggle?.IsChecked == true;
            global::RaceDirector.Hardware.Miscellaneous.DDS.LedShowForce   = TfbLedShowForceToggle?.IsChecked == true;
            // With no brush the stored colour is left untouched rather than reset.
            if (TfbLedForceColorBrush != null)
            {
                var c = TfbLedForceColorBrush.Color;
                // Packs the colour as 0x00RRGGBB and drops alpha: R=255, G=128, B=0 gives
                // 0xFF8000.
                global::RaceDirector.Hardware.Miscellaneous.DDS.LedForceColorRgb = (uint)(c.R << 16 | c.G << 8 | c.B);
            }
        }
        // Click the LED force-colour picker square to chose a color. Builds the modal
        // directly on the current colour and only persists when the user confirms —
        // Cancel leaves the on-screen and stored color untouched.
        private void TfbLedForceColor_Click(object sender, MouseButtonEventArgs e)
        {
            // Without the brush there is no colour to start from or to write back, so the click
            // does nothing.
            if (TfbLedForceColorBrush == null) return;
            var picker = new RaceDirector.Views.popups.Modals_ColorPicker
            {
                Owner = System.Windows.Application.Current.MainWindow,
                SelectedColor = TfbLedForceColorBrush.Color
            };
            // ShowDialog blocks until the modal closes; only a DialogResult of true counts as a
            // confirmation, so false or null leave everything unchanged.
            picker.ShowDialog();
            if (picker.DialogResult == true)
            {
                // The on-screen brush is updated even during a profile load; only pushing and
                // marking the profile are skipped then.
                TfbLedForceColorBrush.Color = picker.SelectedColor;
                // Picking a static colour means the user wants it, not rainbow.
                if (DdsLedRing.ForceRainbow)
                {
                    // ForceRainbow is cleared and NotifyChanged raised only when rainbow was on,
                    // so confirming a colour while it is already off raises no change
                    // notification.
                    DdsLedRing.ForceRainbow = false;
                    DdsLedRing.NotifyChanged();
                }
                if (!_isUpdatingSliders)
                {
                    PushLedGatesToRuntime();
                    MarkProfileAsChanged();
                }
            }
        }
        // Parse a "#RRGGBB" string into a Color, falling back on bad input.
        private static Color ParseHexColor(string hex, Color fallback)
        {
            // Null, empty or blank input returns the fallback without calling the converter.
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            // ColorConverter also accepts forms besides "#RRGGBB", such as named colours and
            // "#AARRGGBB"; any exception it throws for bad text is swallowed and the fallback
            // returned.
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch { return fallback; }
        }

        private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only digits and the '.' / ',' decimal separators get through.
            string input = e.Text;
            // One rejected character marks the whole input chunk as handled, so none of it reaches
            // the box.
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                // No minus sign is allowed, so negative values cannot be typed; char.IsDigit
                // accepts any Unicode decimal digit, not only 0-9.
                if (!(char.IsDigit(c) || c == '.' || c == ','))
                {
                    e.Handled = true;
                    break;
                }
            }
        }


        // Try to parse user input treating commas and dots as decimal separators.
        private bool TryParseDecimalInput(string text, out double value)
        {
            // Empty or blank text reports failure with value 0; callers treat failure as "keep the
            // slider value".
            if (string.IsNullOrWhiteSpace(text)) {
                value = 0.0;
                return false;
            }
            // Normalize comma → dot so both separators are accepted regardless of locale.
            text = text.Replace(',', '.');
            // NumberStyles.Any also admits surrounding whitespace, a leading sign, parentheses,
            // exponents and the invariant currency sign.
            return double.TryParse(text,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out value);
        }

        // ── Current limit box ────────────────────────────────────────────────
        private void CurrentLimitInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The current-limit, smoothing, inertia, friction, spring, damping and torque
            // controller pairs repeat the shared Tfb logic inline, each with its own range and
            // display format.
            if (_isUpdatingSliders) return;
            if (TryParseDecimalInput(CurrentLimitInput.Text, out double val))
            {
                // The lower bound is a fixed 0.5 instead of the slider's Minimum, so typing "0"
                // moves the slider to 0.5; the upper bound follows the slider.
                val = Math.Max(0.5, Math.Min(CurrentLimitSlider.Maximum, val));
                _isUpdatingFromTextBox = true;
                CurrentLimitSlider.Value = val;
                // Unlike the shared Tfb body, the flag is reset without try/finally.
                _isUpdatingFromTextBox = false;
            }
        }

        private void CurrentLimitInput_LostFocus(object sender, RoutedEventArgs e)
        {
            // These handlers have no null checks, so they expect both controls to exist.
            if (!TryParseDecimalInput(CurrentLimitInput.Text, out double val))
                val = CurrentLimitSlider.Value;
            val = Math.Max(0.5, Math.Min(CurrentLimitSlider.Maximum, val));
            // "0.##" shows up to two decimals and drops trailing zeros: 3.456 shows "3.46" and
            // 4.50 shows "4.5".
            CurrentLimitInput.Text = val.ToString("0.##", CultureInfo.InvariantCulture);
            CurrentLimitSlider.Value = val;
        }

        // ── Smoothing filter box ─────────────────────────────────────────────
        private void SmoothingFilterInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingSliders) return;
            if (TryParseDecimalInput(SmoothingFilterInput.Text, out double val))
            {
                // Smoothing uses a fixed 0..100 range rather than the slider's Minimum and
                // Maximum.
                val = Math.Max(0.0, Math.Min(100.0, val));
                _isUpdatingFromTextBox = true;
                SmoothingFilterSlider.Value = val;
                _isUpdatingFromTextBox = false;
            }
        }

        private void SmoothingFilterInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!TryParseDecimalInput(SmoothingFilterInput.Text, out double val))
                val = SmoothingFilterSlider.Value;
            val = Math.Max(0.0, Math.Min(100.0, val));
            // "0.#" keeps at most one decimal: 42.27 shows "42.3" and 40.0 shows "40".
            SmoothingFilterInput.Text = val.ToString("0.#", CultureInfo.InvariantCulture);
            SmoothingFilterSlider.Value = val;
        }

        // ── Inertia effect box ───────────────────────────────────────────────
        private void InertiaEffectInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingSliders) return;
            if (TryParseDecimalInput(InertiaEffectInput.Text, out double val))
            {
                // Inertia uses the same fixed 0..100 range and one-decimal display as smoothing.
                val = Math.Max(0.0, Math.Min(100.0, val));
                _isUpdatingFromTextBox = true;
                InertiaEffectSlider.Value = val;
                _isUpdatingFromTextBox = false;
            }
        }

        private void InertiaEffectInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!TryParseDecimalInput(InertiaEffectInput.Text, out double val))
                val = InertiaEffectSlider.Value;
            val = Math.Max(0.0, Math.Min(100.0, val));
            InertiaEffectInput.Text = val.ToString("0.#", CultureInfo.InvariantCulture);
            InertiaEffectSlider.Value = val;
        }

        // ── Friction effect box ──────────────────────────────────────────────
        private void FrictionEffectInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingSliders) return;
            if (TryParseDecimalInput(FrictionEffectInput.Text, out double val))
            {
                // Friction is clamped to the fixed 0..100 range.
                val = Math.Max(0.0, Math.Min(100.0, val));
                _isUpdatingFromTextBox = true;
                FrictionEffectSlider.Value = val;
                _isUpdatingFromTextBox = false;
            }
        }

        private void FrictionEffectInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!TryParseDecimalInput(FrictionEffectInput.Text, out double val))
                val = FrictionEffectSlider.Value;
            val = Math.Max(0.0, Math.Min(100.0, val));
            FrictionEffectInput.Text = val.ToString("0.#", CultureInfo.InvariantCulture);
            FrictionEffectSlider.Value = val;
        }

        // ── Spring effect box ────────────────────────────────────────────────
        private void SpringCenteringInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingSliders) return;
            if (TryParseDecimalInput(SpringCenteringInput.Text, out double val))
            {
                // Spring centering is clamped to the fixed 0..100 range.
                val = Math.Max(0.0, Math.Min(100.0, val));
                _isUpdatingFromTextBox = true;
                SpringCenteringSlider.Value = val;
                _isUpdatingFromTextBox = false;
            }
        }

        private void SpringCenteringInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!TryParseDecimalInput(SpringCenteringInput.Text, out double val))
                val = SpringCenteringSlider.Value;
            val = Math.Max(0.0, Math.Min(100.0, val));
            SpringCenteringInput.Text = val.ToString("0.#", CultureInfo.InvariantCulture);
            SpringCenteringSlider.Value = val;
        }

        // ── Nonlinear Lateral Damping box ────────────────────────────────────
        private void NonlinearDampingInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingSliders) return;
            if (TryParseDecimalInput(NonlinearDampingInput.Text, out double val))
            {
                // Nonlinear damping is clamped to the fixed 0..100 range.
                val = Math.Max(0.0, Math.Min(100.0, val));
                _isUpdatingFromTextBox = true;
                NonlinearDampingSlider.Value = val;
                _isUpdatingFromTextBox = false;
            }
        }

        private void NonlinearDampingInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!TryParseDecimalInput(NonlinearDampingInput.Text, out double val))
                val = NonlinearDampingSlider.Value;
            val = Math.Max(0.0, Math.Min(100.0, val));
            NonlinearDampingInput.Text = val.ToString("0.#", CultureInfo.InvariantCulture);
            NonlinearDampingSlider.Value = val;
        }

        // ── Torque Controller Kp / Ki boxes ──────────────────────────────────
        private void TorqueControllerKpInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingSliders) return;
            if (TryParseDecimalInput(TorqueControllerKpInput.Text, out double val))
            {
                // Kp and Ki are each clamped to the fixed 0..100 range and shown with one decimal.
                val = Math.Max(0.0, Math.Min(100.0, val));
                _isUpdatingFromTextBox = true;
                TorqueControllerKpSlider.Value = val;
                _isUpdatingFromTextBox = false;
            }
        }

        private void TorqueControllerKpInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!TryParseDecimalInput(TorqueControllerKpInput.Text, out double val))
                val = TorqueControllerKpSlider.Value;
            val = Math.Max(0.0, Math.Min(100.0, val));
            TorqueControllerKpInput.Text = val.ToString("0.#", CultureInfo.InvariantCulture);
            TorqueControllerKpSlider.Value = val;
        }

        private void TorqueControllerKiInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingSliders) return;
            if (TryParseDecimalInput(TorqueControllerKiInput.Text, out double val))
            {
                val = Math.Max(0.0, Math.Min(100.0, val));
                _isUpdatingFromTextBox = true;
                TorqueControllerKiSlider.Value = val;
                _isUpdatingFromTextBox = false;
            }
        }

        private void TorqueControllerKiInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!TryParseDecimalInput(TorqueControllerKiInput.Text, out double val))
                val = TorqueControllerKiSlider.Value;
            val = Math.Max(0.0, Math.Min(100.0, val));
            TorqueControllerKiInput.Text = val.ToString("0.#", CultureInfo.InvariantCulture);
            TorqueControllerKiSlider.Value = val;
        }

        // ── Bumpstop / End Stop numeric input boxes ──────────────────────────

        private void BumpstopInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingSliders) return;
            if (TryParseDecimalInput(BumpstopInput.Text, out double val))
            {
                // Bumpstop takes its bounds from the slider itself, so changing the slider's range
                // in XAML changes what the box accepts.
                double clamped = Math.Max(BumpstopSlider.Minimum, Math.Min(BumpstopSlider.Maximum, val));
                _isUpdatingFromTextBox = true;
                BumpstopSlider.Value = clamped;
                _isUpdatingFromTextBox = false;
            }
        }

        private void BumpstopInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!TryParseDecimalInput(BumpstopInput.Text, out double val))
                val = BumpstopSlider.Value;
            // The commit side uses the same slider bounds as the live side.
            val = Math.Max(BumpstopSlider.Minimum, Math.Min(BumpstopSlider.Maximum, val));
            BumpstopInput.Text = val.ToString("0.#", CultureInfo.InvariantCulture);
            BumpstopSlider.Value = val;
        }

        private void EndStopInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only the end-stop handlers guard against a missing slider.
            if (_isUpdatingSliders || EndStopSlider == null) return;
            if (TryParseDecimalInput(EndStopInput.Text, out double val))
            {
                // End stop is clamped to a fixed 180..1200 regardless of the slider's own range:
                // typing "90" moves the slider to 180.
                val = Math.Max(180.0, Math.Min(1200.0, val));
                _isUpdatingFromTextBox = true;
                EndStopSlider.Value = val;
                _isUpdatingFromTextBox = false;
            }
        }

        private void EndStopInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (EndStopSlider == null) return;
            if (!TryParseDecimalInput(EndStopInput.Text, out double val))
                val = EndStopSlider.Value;
            val = Math.Max(180.0, Math.Min(1200.0, val));
            // "0" displays whole numbers only: 540.6 shows "541".
            EndStopInput.Text = val.ToString("0", CultureInfo.InvariantCulture);
            EndStopSlider.Value = val;
        }

        // ── Slew Rate numeric input box ─────────────────────────────────────
        // Committed like the other numeric boxes: Enter (also swallows the beep) or
        // focus loss parses the typed supplier value, maps it back onto the slider
        // curve and displays the canonical form ("Off" at the off end).
        internal static string SlewRateInputText(double sliderPosition)
        {
            // Any real value at or below zero reads "Off"; otherwise it is shown as a whole
            // number.
            var real = SliderToRealSlewRate(sliderPosition);
            return real <= 0 ? "Off" : real.ToString("0", CultureInfo.InvariantCulture);
        }

        private void SlewRateInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is handled; every other key is left unhandled so it keeps bubbling.
            if (e.Key != Key.Enter) return; // other keys bubble to global shortcuts
            ApplySlewRateInput();
            // Marking Enter handled stops it from travelling further once the value is applied.
            e.Handled = true;
        }

        private void SlewRateInput_LostFocus(object sender, RoutedEventArgs e)
            => ApplySlewRateInput();

        /// <summary>
        /// Unlike the other boxes, the slew-rate box has no live TextChanged sync; changes reach
        /// the slider only through Enter or focus loss.
        /// </summary>
        private void ApplySlewRateInput()
        {
            // Unparseable (eg empty) → show the slider's current value back.
            var pos = TryParseDecimalInput(SlewRateInput.Text, out double supplier)
                ? RealToSliderSlewRate(supplier)
                : SlewRateSlider.Value;
            // "Off" does not parse, so committing it falls back to the current slider position and
            // leaves it unchanged.
            SlewRateSlider.Value = pos; // ValueChanged updates runtime + label live
            // The text is rebuilt from the position just applied, so the box always shows the
            // canonical form, e.g. "Off" or a whole number.
            SlewRateInput.Text = SlewRateInputText(pos);
        }
        #endregion
        #endregion
    }
}
