/*
 * Manages the LED settings of the Porsche 963, built on BaseP963LedControl. The constructor sets
 * up the base with the device and makes the control its own DataContext. It then gives the
 * device's LED device to the effects control and the profile bar, and wires drag-and-drop to the
 * trash bin grid inside the effects control. Brightness can be edited with the slider or the text
 * box, and a shared guard keeps the two in step without each handler setting off the other.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Views.Shared;
using Point = System.Windows.Point;

namespace RaceDirector.Views.P963;

internal partial class P963_leds : BaseP963LedControl
{

    /// <summary>
    /// Reentrancy guard, set around each write made by code, so the slider and text box change
    /// handlers don't echo back into each other.
    /// </summary>
    private bool _updatingBrightness = false;

    public P963_leds(Porsche_963 activeDevice)
    {
        InitializeComponent();
        Initialize(activeDevice);
        DataContext = this;
        // An async void call that isn't awaited: the constructor goes on before profiles load, and
        // errors are caught and logged inside.
        SetupLedEffectsControl();

        // Initialize P963 drag and drop
        InitializeDragDrop(LedEffectsControl.FindName("TrashBinTarget") as Grid);
    }

    private void DecrementButton_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        var slider = FindName(button.Tag.ToString()) as Slider;
        if (slider is not null)
        {
            slider.Value = Math.Max(slider.Minimum, slider.Value - slider.TickFrequency);
        }
    }

    private void IncrementButton_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        var slider = FindName(button.Tag.ToString()) as Slider;
        if (slider is not null)
        {
            slider.Value = Math.Min(slider.Maximum, slider.Value + slider.TickFrequency);
        }
    }

    private void NumericInput_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Accepts digits only, unlike the controller view which also allows a dot, because
        // brightness is parsed as an int.
        e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]$"); // Allow only numbers
    }

    private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The null checks cover handlers that run before the other element exists, or while the
        // guard is set by the other handler.
        if (_updatingBrightness || BrightnessInput == null) return;

        _updatingBrightness = true;
        // The cast drops the fraction; for example, 42.9 is shown as "42".
        BrightnessInput.Text = ((int)e.NewValue).ToString();
        _updatingBrightness = false;
    }

    private void BrightnessInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingBrightness || BrightnessSlider == null) return;

        // Empty or unparsable text leaves the slider as it is. A parsed value is clamped, so 150
        // with Maximum 100 sets the slider to 100 while the box still shows 150 until focus
        // leaves.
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
            if (!int.TryParse(textBox.Text, out int value))
            {
                // Invalid text falls back to the slider's value; for example, "abc" with the
                // slider at 60 becomes "60".
                value = (int)BrightnessSlider.Value; // Reset to current value if invalid
            }

            // Clamp value to valid range
            value = (int)Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, value));

            // Both controls are rewritten under the guard, so the text box and the slider end up
            // showing the same clamped value.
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
            Logging.Info($"P963_leds: SetupLedEffectsControl - ActiveDevice: {ActiveDevice}");
            Logging.Info($"P963_leds: SetupLedEffectsControl - LedDevice: {ActiveDevice?.LedDevice}");

            if (ActiveDevice?.LedDevice != null)
            {
                LedEffectsControl.LedDevice = ActiveDevice.LedDevice;
                LedEffectsControl.LedController = this;

                LedProfileBar.LedDevice = ActiveDevice.LedDevice;
                LedProfileBar.LedController = this;
                
                // Profiles are loaded before the two refresh calls, so both controls show the
                // loaded list.
                await ReloadProfiles();


                LedEffectsControl.RefreshProfilesExternal();
                LedProfileBar.RefreshProfiles();

                Logging.Info("P963_leds: Controls setup completed successfully");
            }
            else
            {
                Logging.Error("P963_leds: ActiveDevice or LedDevice is null - cannot setup controls");
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged; the view stays without its LED setup.
            Logging.Error($"P963_leds: Error in SetupLedEffectsControl: {ex.Message}");
        }
    }
}
