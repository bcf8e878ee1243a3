/*
 * Code-behind for the Porsche 911 RSR LED page, built on the shared BaseP911LedControl. The
 * constructor initializes the base with the device. It then points the LED effects control and the
 * profile bar at the device's LED device, with this page as their controller, and enables
 * drag-and-drop with the effects control's trash bin grid as a target. A brightness slider and a
 * text box are kept in step in both directions, and a guard flag stops each update from echoing
 * back. Step buttons and a digit filter handle the remaining input.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RaceDirector.Annotations;
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.P911
{
    internal partial class P911_leds : BaseP911LedControl
    {
        /// <summary>
        /// True while one brightness control is writing to the other. The ValueChanged and
        /// TextChanged handlers return early while it is set, so a slider change that rewrites the
        /// text does not move the slider again, and the reverse is also blocked.
        /// </summary>
        private bool _updatingBrightness = false;

        public P911_leds(Porsche_911_RSR activeDevice) : base()
        {
            InitializeComponent();
            // Runs before the LED setup below, which reads ActiveDevice and its LedDevice.
            Initialize(activeDevice);

            DataContext = this;

            // Set up LED controls
            SetupLedEffectsControl();
            
            // Initialize drag-and-drop functionality
            InitializeDragDrop(LedEffectsControl.FindName("TrashBinTarget") as Grid);
        }



        /// <summary>
        /// Decrement button click handler
        /// Retrieves slider instance by searching name from Tag and decreasing the value by its tick frequency
        /// </summary>
        private void DecrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;

            // Example: with Value 50, TickFrequency 10 and Minimum 0 the result is 40, and from 5
            // it clamps to 0.
            if (FindName(button.Tag.ToString()) is Slider slider) slider.Value = Math.Max(slider.Minimum, slider.Value - slider.TickFrequency);
        }

        /// <summary>
        /// Increment button click handler
        /// Retrieves slider instance by searching name from Tag and increasing the value by its tick frequency
        /// </summary>
        private void IncrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;

            if (FindName(button.Tag.ToString()) is Slider slider) slider.Value = Math.Min(slider.Maximum, slider.Value + slider.TickFrequency);
        }



        private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // A period is refused here, so only whole numbers can be typed, which matches the
            // int.TryParse in the text handlers.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]$");
        }

        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null check covers ValueChanged firing while the XAML is still loading, before
            // the text box field has been assigned.
            if (_updatingBrightness || BrightnessInput == null) return;
            
            _updatingBrightness = true;
            // The cast truncates, so 42.7 shows as 42.
            BrightnessInput.Text = ((int)e.NewValue).ToString();
            _updatingBrightness = false;
        }

        private void BrightnessInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingBrightness || BrightnessSlider == null) return;
            
            var textBox = sender as TextBox;
            // Text that does not parse, such as an empty box, leaves the slider unchanged. A
            // number out of range is clamped: 150 with Maximum 100 moves the slider to 100 but
            // leaves 150 in the box until focus leaves.
            if (textBox != null && int.TryParse(textBox.Text, out int value))
            {
                _updatingBrightness = true;
                BrightnessSlider.Value = Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, value));
                _updatingBrightness = false;
            }
        }

        /// <summary>
        /// When focus leaves, the text is normalized. Unparsable text falls back to the slider's
        /// current value, and the result is clamped and written to both controls so they agree
        /// again.
        /// </summary>
        private void BrightnessInput_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                if (!int.TryParse(textBox.Text, out int value))
                    value = (int)BrightnessSlider.Value;
                
                value = (int)Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, value));
                _updatingBrightness = true;
                BrightnessSlider.Value = value;
                textBox.Text = value.ToString();
                _updatingBrightness = false;
            }
        }


        // Helper method to set up LedEffectsControl with current device
        private async void SetupLedEffectsControl()
        {
            // Declared async void, so the constructor cannot await it and the rest runs after the
            // constructor returns once ReloadProfiles yields. Exceptions are therefore caught and
            // logged here.
            try
            {
                Logging.Info($"P911_leds: SetupLedEffectsControl - ActiveDevice: {ActiveDevice}");
                Logging.Info($"P911_leds: SetupLedEffectsControl - LedDevice: {ActiveDevice?.LedDevice}");
                
                if (ActiveDevice?.LedDevice != null)
                {
                    // Both controls get the same LED device and this page as controller before the
                    // profiles are reloaded, so the refresh below works against this device.
                    LedEffectsControl.LedDevice = ActiveDevice.LedDevice;
                    LedEffectsControl.LedController = this;
                    LedProfileBar.LedDevice = ActiveDevice.LedDevice;
                    LedProfileBar.LedController = this;
                    
                    // IMPORTANT: Reload profiles first to clear stale data
                    await ReloadProfiles();
                    
                    // Now refresh the UI with the reloaded profiles
                    LedEffectsControl.RefreshProfilesExternal();
                    LedProfileBar.RefreshProfiles();
                    Logging.Info("P911_leds: Controls setup completed successfully");
                }
                else
                {
                    Logging.Error("P911_leds: ActiveDevice or LedDevice is null - cannot setup controls");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"P911_leds: Error in SetupLedEffectsControl: {ex.Message}");
            }
        }

    }
}
