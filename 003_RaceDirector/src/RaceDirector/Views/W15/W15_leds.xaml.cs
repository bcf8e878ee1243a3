/*
 * Drives the LED settings page for a Mercedes_W15. The constructor initializes the base LED
 * control with the device, binds the page to itself, starts profile setup and wires drag-and-drop
 * to the trash bin inside the effects control. Setup hands the LED device and this page to the
 * effects control and profile bar, then reloads profiles. The brightness slider and its text box
 * mirror each other, and a shared flag stops each update from echoing back.
 */
using RaceDirector.Classes;
using RaceDirector.Hardware.Steering_Wheels;
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceDirector.Views.W15
{
    /// <summary>
    /// Interaction logic for W15_leds.xaml
    /// </summary>
    internal partial class W15_leds:BaseW15LedControl
    {
        /// <summary>
        /// True while one brightness handler writes to the other control, so the resulting change
        /// event returns early instead of looping.
        /// </summary>
        private bool _updatingBrightness = false;
        public W15_leds(Mercedes_W15 activeDevice)
        {
            InitializeComponent();
            Initialize(activeDevice);
            DataContext = this;
            // SetupControls is async void and not awaited, so the constructor goes on to drag-drop
            // setup as soon as profile reloading first yields.
            SetupControls();
            
            // Initialize DragDropHandler
            InitializeDragDrop(LedEffectsControl.FindName("TrashBinTarget") as Grid);
        }

        /// <summary>
        /// The button's Tag names the slider to step; the value moves down one TickFrequency and
        /// stops at Minimum, so 3 with step 5 and Minimum 0 becomes 0.
        /// </summary>
        private void DecrementButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            if (FindName(button.Tag.ToString()) is Slider slider)
                slider.Value = Math.Max(slider.Minimum, slider.Value - slider.TickFrequency);
        }
        private void IncrementButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            if (FindName(button.Tag.ToString()) is Slider slider)
                slider.Value = Math.Min(slider.Maximum, slider.Value + slider.TickFrequency);
        }
        /// <summary>
        /// Only one digit character per text input event is accepted: typing "7" passes, "-" or "."
        /// is blocked.
        /// </summary>
        private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]$");
        }

        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // BrightnessInput can still be null if the slider raises ValueChanged while the XAML
            // is loading.
            if (_updatingBrightness || BrightnessInput == null) return;
            _updatingBrightness = true;
            // The cast truncates, so 42.7 shows as 42.
            BrightnessInput.Text = ((int)e.NewValue).ToString();
            _updatingBrightness = false;
        }

        private void BrightnessInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingBrightness || BrightnessSlider == null) return;
            // Unparsable text leaves the slider alone; an out-of-range number is clamped for the
            // slider only, so the box keeps the typed text until focus leaves.
            if (sender is TextBox textBox && int.TryParse(textBox.Text, out int value))
            {
                _updatingBrightness = true;
                BrightnessSlider.Value = Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, value));
                _updatingBrightness = false;
            }
        }

        private void BrightnessInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Empty or non-numeric text falls back to the slider's current value.
                if (!int.TryParse(textBox.Text, out int value))
                    value = (int)BrightnessSlider.Value;
                value = (int)Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, value));
                _updatingBrightness = true;
                BrightnessSlider.Value = value;
                // Both controls get the clamped value, so typing 150 with a Maximum of 100 ends
                // with 100 in each.
                textBox.Text = value.ToString();
                _updatingBrightness = false;
            }
        }
        private async void SetupControls()
        {
            try
            {
                Logging.Info($"W15_leds: SetupControls - ActiveDevice: {ActiveDevice}");
                Logging.Info($"W15_leds: SetupControls - LedDevice: {ActiveDevice?.LedDevice}");
                
                // Without an LED device nothing is wired and only an error is logged.
                if (ActiveDevice?.LedDevice != null)
                {
                    // Configure LED Effects Control
                    LedEffectsControl.LedDevice = ActiveDevice.LedDevice;
                    LedEffectsControl.LedController = this;
                    
                    // Configure Profile Bar
                    LedProfileBar.LedDevice = ActiveDevice.LedDevice;
                    LedProfileBar.LedController = this;
                    
                    // Load profiles and refresh UI
                    await ReloadProfiles();
                    // These refreshes run only after profiles finish loading, so both controls
                    // show the reloaded set.
                    LedEffectsControl.RefreshProfilesExternal();
                    LedProfileBar.RefreshProfiles();
                    
                    Logging.Info("W15_leds: Controls setup completed successfully");
                }
                else
                {
                    Logging.Error("W15_leds: ActiveDevice or LedDevice is null - cannot setup controls");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from ReloadProfiles, ends here and only its message
                // is logged.
                Logging.Error($"W15_leds: Error in SetupControls: {ex.Message}");
            }
        }
    }
}
