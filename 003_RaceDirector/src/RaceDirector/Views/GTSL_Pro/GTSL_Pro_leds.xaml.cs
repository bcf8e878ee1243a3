/*
 * Backs the LED settings view of a steering wheel. After the base class is set up with the device,
 * it gives the device's LED device and this control to an effects editor and a profile bar,
 * reloads profiles, and sets up drag-and-drop with the editor's trash-bin target. A brightness
 * slider and its text box mirror each other, with a flag that stops each update from echoing back.
 * Step buttons move the slider named by their Tag.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Classes;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.GTSL_Pro
{
    /// <summary>
    /// Interaction logic for GTSL_Pro_leds.xaml
    /// </summary>
    internal partial class GTSL_Pro_leds : BaseGTSL_ProLedControl
    {
        /// <summary>
        /// Shared by the three brightness handlers: set while one of them writes to the slider or
        /// text box, so the other change handler returns instead of writing back.
        /// </summary>
        private bool _updatingBrightness = false;
        
        public GTSL_Pro_leds(Alnonor_GTSL_Pro activeDevice)
        {
            InitializeComponent();
            Initialize(activeDevice);
            DataContext = this;

            // Async void: the constructor doesn't wait for it, so the drag-drop setup below may
            // run before profiles finish loading; exceptions are caught and logged inside.
            SetupLedEffectsControl();

            // Looks up the trash-bin Grid in the effects control's own name scope; the cast yields
            // null if it is missing or not a Grid.
            var trashBinTarget = LedEffectsControl.FindName("TrashBinTarget") as Grid;
            InitializeDragDrop(trashBinTarget);
        }
        
        private void DecrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            if (FindName(button.Tag.ToString()) is Slider slider)
                slider.Value = Math.Max(slider.Minimum, slider.Value - slider.TickFrequency);
        }
        
        private void IncrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            if (FindName(button.Tag.ToString()) is Slider slider)
                slider.Value = Math.Min(slider.Maximum, slider.Value + slider.TickFrequency);
        }
        
        private void NumericInput_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Only a single digit passes per input, so a minus sign or decimal point is swallowed.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]$");
        }
        
        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null checks cover events raised during InitializeComponent, before every named
            // element has been assigned.
            if (_updatingBrightness || BrightnessInput == null) return;
            
            _updatingBrightness = true;
            // The cast truncates toward zero: 42.7 is shown as 42.
            BrightnessInput.Text = ((int)e.NewValue).ToString();
            _updatingBrightness = false;
        }
        
        private void BrightnessInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingBrightness || BrightnessSlider == null) return;
            
            // Text that doesn't parse, such as an empty box, leaves the slider alone. Example:
            // with Maximum 100, typing 150 sets the slider to 100 but the text keeps 150 until
            // focus leaves.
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
                // Text that doesn't parse falls back to the slider's current value.
                if (!int.TryParse(textBox.Text, out int value))
                    value = (int)BrightnessSlider.Value;

                value = (int)Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, value));

                // Both writes happen under the flag so neither change handler reacts to them.
                _updatingBrightness = true;
                BrightnessSlider.Value = value;
                textBox.Text = value.ToString();
                _updatingBrightness = false;
            }
        }

        private async void SetupLedEffectsControl()
        {
            try
            {
                Logging.Info($"GTSL_Pro_leds: SetupLedEffectsControl - ActiveDevice: {ActiveDevice}");
                Logging.Info($"GTSL_Pro_leds: SetupLedEffectsControl - LedDevice: {ActiveDevice?.LedDevice}");
                
                // Without an LED device neither child control is wired, and the error is only
                // logged.
                if (ActiveDevice?.LedDevice != null)
                {
                    LedEffectsControl.LedDevice = ActiveDevice.LedDevice;
                    LedEffectsControl.LedController = this;
                    
                    LedProfileBar.LedDevice = ActiveDevice.LedDevice;
                    LedProfileBar.LedController = this;
                    
                    // Profiles are reloaded before either control refreshes its list, so both show
                    // the reloaded set.
                    await ReloadProfiles();
                    LedEffectsControl.RefreshProfilesExternal();
                    LedProfileBar.RefreshProfiles();
                    
                    Logging.Info("GTSL_Pro_leds: Controls setup completed successfully");
                }
                else
                {
                    Logging.Error("GTSL_Pro_leds: ActiveDevice or LedDevice is null - cannot setup controls");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"GTSL_Pro_leds: Error in SetupLedEffectsControl: {ex.Message}");
            }
        }
    }
}
