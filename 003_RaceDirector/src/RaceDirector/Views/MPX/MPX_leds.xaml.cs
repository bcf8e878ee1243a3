/*
 * Code-behind for the LED page. It passes the device to the base control, then points the effects
 * editor and the profile bar at the device's LED device and at this control, reloads profiles and
 * refreshes both. A brightness slider and a text box are kept in step through the
 * _updatingBrightness flag, which stops each change handler from re-triggering the other. The text
 * box is validated and clamped when it loses focus.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using RaceDirector.Classes;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.MPX
{
    /// <summary>
    /// Interaction logic for MPX_Leds.xaml
    /// </summary>
    internal partial class MPX_leds : BaseMPXLedControl
    {
        /// <summary>
        /// True while one brightness control is being written from the other. Both change handlers
        /// return early while it is set, so a change cannot bounce back.
        /// </summary>
        private bool _updatingBrightness = false;

        public MPX_leds(Grid_MPX activeDevice)
        {
            // InitializeComponent runs first so the named elements exist before Initialize and the
            // setup below use them.
            InitializeComponent();
            // Runs before SetupLedEffectsControl, which reads ActiveDevice.
            Initialize(activeDevice);
            
            // Set DataContext for bindings
            this.DataContext = this;
            
            // Setup the LED controls
            SetupLedEffectsControl();
            
            // Setup drag and drop for trash bin
            var trashGrid = LedEffectsControl.FindName("TrashBinTarget") as Grid;
            // TrashBinTarget is looked up in the effects control's own name scope. If it is not
            // found there, null is passed on.
            InitializeDragDrop(trashGrid);
        }

        private void DecrementButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // Button.Tag holds the x:Name of the slider to step. A name that finds no Slider makes
            // the click do nothing.
            Slider correspondingSlider = this.FindName(button.Tag.ToString()) as Slider;
            // Steps down by TickFrequency, clamped at Minimum.
            if (correspondingSlider != null)
                correspondingSlider.Value = Math.Max(correspondingSlider.Minimum, correspondingSlider.Value - correspondingSlider.TickFrequency);
        }

        private void IncrementButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            Slider correspondingSlider = this.FindName(button.Tag.ToString()) as Slider;
            // Steps up by TickFrequency, clamped at Maximum.
            if (correspondingSlider != null)
                correspondingSlider.Value = Math.Min(correspondingSlider.Maximum, correspondingSlider.Value + correspondingSlider.TickFrequency);
        }

        /// <summary>
        /// Only accept numeric input
        /// </summary>
        private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Digits only, one character per event. No dot is allowed, which matches the integer
            // parsing done by the brightness handlers.
            e.Handled = !(new Regex("^[0-9]$").IsMatch(e.Text));
        }
        
        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null check covers the event firing during InitializeComponent, before
            // BrightnessInput has been assigned.
            if (_updatingBrightness || BrightnessInput == null) return;
            
            _updatingBrightness = true;
            // The cast truncates, so a value of 42.7 shows as 42.
            BrightnessInput.Text = ((int)e.NewValue).ToString();
            _updatingBrightness = false;
        }

        /// <summary>
        /// Update the slider when the text changes
        /// </summary>
        private void BrightnessInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingBrightness || BrightnessSlider == null) return;
            
            var textBox = sender as TextBox;
            // Text that is not an integer, such as empty or partial input, leaves the slider
            // unchanged until LostFocus handles it.
            if (textBox != null && int.TryParse(textBox.Text, out int value))
            {
                _updatingBrightness = true;
                // The value is clamped into range, but the box keeps what was typed. For example,
                // entering 250 with Maximum 100 moves the slider to 100 while the text reads 250
                // until focus leaves.
                BrightnessSlider.Value = Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, value));
                _updatingBrightness = false;
            }
        }

        /// <summary>
        /// Validate and finalize when focus is lost
        /// </summary>
        private void BrightnessInput_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                if (!int.TryParse(textBox.Text, out int value))
                {
                    // Unparseable text falls back to the slider's current value.
                    value = (int)BrightnessSlider.Value;
                }
                value = (int)Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, value));
                
                // Both controls are written under the guard, so neither change handler reacts and
                // the text ends up matching the slider.
                _updatingBrightness = true;
                BrightnessSlider.Value = value;
                textBox.Text = value.ToString();
                _updatingBrightness = false;
            }
        }

        /// <summary>
        /// Setup the LED effects control with the current device
        /// </summary>
        private async void SetupLedEffectsControl()
        {
            // The method is async void, so the constructor does not wait for it. Exceptions are
            // caught here because they cannot reach a caller.
            try
            {
                Logging.Info($"MPX_leds: SetupLedEffectsControl - ActiveDevice: {ActiveDevice}");
                Logging.Info($"MPX_leds: SetupLedEffectsControl - LedDevice: {ActiveDevice?.LedDevice}");
                
                // Without an LED device nothing is wired, and the problem is only logged.
                if (ActiveDevice?.LedDevice != null)
                {
                    // Setup LedEffectsControl
                    LedEffectsControl.LedDevice = ActiveDevice.LedDevice;
                    LedEffectsControl.LedController = this;
                    
                    // Setup LedProfileBar
                    LedProfileBar.LedDevice = ActiveDevice.LedDevice;
                    LedProfileBar.LedController = this;
                    
                    // Profiles are reloaded before either control refreshes, so both show the
                    // reloaded set.
                    await ReloadProfiles();
                    LedEffectsControl.RefreshProfilesExternal();
                    
                    // Also refresh LedProfileBar
                    LedProfileBar.RefreshProfiles();
                    
                    Logging.Info("MPX_leds: Controls setup completed successfully");
                }
                else
                {
                    Logging.Error("MPX_leds: ActiveDevice or LedDevice is null - cannot setup controls");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"MPX_leds: Error in SetupLedEffectsControl: {ex.Message}");
            }
        }
    }
}
