/*
 * Shows live input from the steering wheel and lets the user change its modes and slider values.
 * When the view loads, it reads the encoder settings once and then polls the button device on a
 * background task about every 10 ms. Each poll copies buttons, hat, both clutch axes and encoder
 * positions onto ActiveDevice, and this continues until unloading clears the loop flag. Commands
 * bound from XAML pass dual-clutch and wheel mode changes to the device. The slider handlers step
 * the value by Tag-named buttons, jump to a clicked track position or step by the mouse wheel,
 * always clamping to the slider range.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using RaceDirector.Classes;
using static RaceDirector.Classes.DirectInputManager;
using RaceDirector.Hardware;
using static RaceDirector.Hardware.DeviceProperties;
using RaceDirector.Hardware.Steering_Wheels;
using Usb.Events;
using Wpf.Ui.Input;

namespace RaceDirector.Views.P963;

internal partial class P963_controller : UserControl
{
    private const string ManualUrl = "https://www.wheelmaker.example/GRID-P963-manual";
    /// <summary>
    /// The device this view reads from and writes to; the polling loop replaces its input
    /// properties from a thread-pool thread, not the UI thread.
    /// </summary>
    public Porsche_963 ActiveDevice { get; }
    /// <summary>
    /// Bound from XAML through DataContext = this; each command only forwards the chosen mode to
    /// the device.
    /// </summary>
    public RelayCommand<DualClutchMode> SetDualClutchModeCommand { get; set; }
    public RelayCommand<WheelMode> SetWheelModeCommand { get; set; }

    /// <summary>
    /// Loop flag for the polling task: Page_Unloaded clears it, and the loop stops after its
    /// current pass and delay.
    /// </summary>
    private bool _pageloaded = true;

    internal P963_controller(Porsche_963 p963)
    {
        ActiveDevice = p963;
        SetDualClutchModeCommand = new RelayCommand<DualClutchMode>(SetDualClutchMode);
        SetWheelModeCommand = new RelayCommand<WheelMode>(SetWheelMode);
        // XAML bindings resolve against this control's own properties, so ActiveDevice and the two
        // commands are reachable by plain paths.
        DataContext = this;
        InitializeComponent();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        _pageloaded = false;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // CheckConnection is not awaited, so Loaded returns at once while polling continues off
        // the UI thread.
        Task.Run(CheckConnection);
        _pageloaded = true;
    }

    private async Task CheckConnection()
    {
        // Encoder settings are read and GetEncoderPosition(true) is called once before the loop;
        // the loop itself calls GetEncoderPosition with no argument.
        ActiveDevice.EncoderSettings = ActiveDevice.ButtonDevice.GetEncoderSettings();
        ActiveDevice.ButtonDevice.GetEncoderPosition(true);

        await Task.Run(async () =>
        {
            // Each pass takes one full input read and then waits 10 ms, so the refresh interval is
            // the read time plus 10 ms.
            while (_pageloaded)
            {
                await Task.Run(() => UpdateControllerStatus(ActiveDevice.ButtonDevice));
                await Task.Delay(10);
            }
        });
    }

    private void SetDualClutchMode(DualClutchMode mode)
    {
        ActiveDevice.SetDualClutchMode(mode);
    }

    private void SetWheelMode(WheelMode mode)
    {
        ActiveDevice.SetWheelMode(mode);
        // Only Expert mode reloads encoder settings; every other mode returns right after the
        // device call.
        if(mode != WheelMode.Expert)
            return;
            
        ActiveDevice.EncoderSettings = ActiveDevice.ButtonDevice.GetEncoderSettings();
        ActiveDevice.ButtonDevice.GetEncoderPosition(true);
    }

    /// <summary>
    /// Every property is replaced with a fresh read: the Rx axis feeds the left clutch and Ry the
    /// right clutch.
    /// </summary>
    private void UpdateControllerStatus(ButtonDevice controller)
    {
        ActiveDevice.Buttons = controller.GetButtonsState();
        ActiveDevice.Hat = controller.GetHatState();
        ActiveDevice.ClutchLeft = controller.GetAxisState(ControllerDevice.Axis.Rx);
        ActiveDevice.ClutchRight = controller.GetAxisState(ControllerDevice.Axis.Ry);
        ActiveDevice.EncoderPositions = controller.GetEncoderPosition();
    }
    
    /// <summary>
    /// Marks the start of a slider drag on the device; Slider_PreviewMouseUp clears it, so the two
    /// handlers work as a pair.
    /// </summary>
    private void Slider_PreviewMouseDown(object sender, RoutedEventArgs e)
    {
        ActiveDevice.SetSliderDragging(true);
    }

    private void Slider_PreviewMouseUp(object sender, RoutedEventArgs e)
    {
        ActiveDevice.SetSliderDragging(false);
    }

    /// <summary>
    /// The button's Tag holds the name of its slider, and FindName resolves that name; if the name
    /// matches no Slider, nothing happens. For example, Value 3 with TickFrequency 1 and Minimum 0
    /// becomes 2, and a value of 0 stays at 0.
    /// </summary>
    private void DecrementButton_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        var slider = FindName(button.Tag.ToString()) as Slider;
        if (slider is not null)
        {
            slider.Value = Math.Max(slider.Minimum, slider.Value - slider.TickFrequency);
        }
    }

    /// <summary>
    /// Mirrors DecrementButton_Click, clamping at Maximum instead; for example, Value 9 with
    /// TickFrequency 1 and Maximum 10 becomes 10.
    /// </summary>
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
        // The pattern checks one typed character at a time, so it limits which keys are accepted
        // but does not check the whole text; "1.2.3" still gets through.
        e.Handled = !Regex.IsMatch(e.Text, "^[0-9.]$"); // Allow only numbers and dot
    }

    private void OpenManual(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the operating system open the address with its default handler;
            // any failure is logged instead of being thrown.
            Process.Start(new ProcessStartInfo(ManualUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logging.Error($"Could not display user manual: {ex.Message}");
        }
    }

    private void BitepointSlider_Loaded(object sender, RoutedEventArgs e)
    {
        HookupSliderEvents(sender);
    }

    private void BitepointSlider_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The Track inside the template may not exist until layout runs, so hookup waits until
        // Loaded priority; the _sliderEventsHooked guard turns repeat calls into no-ops.
        if (e.NewValue is bool isVisible && isVisible)
        {
            // Re-hookup events when slider becomes visible
            Dispatcher.BeginInvoke(() =>
            {
                HookupSliderEvents(sender);
            }, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// One flag for the whole control: it is set only after a Track is found, so earlier calls can
    /// retry. Once any slider is hooked, later calls for any slider are ignored.
    /// </summary>
    private bool _sliderEventsHooked = false;

    private void HookupSliderEvents(object sender)
    {
        if (_sliderEventsHooked) return;

        var slider = sender as Slider;
        if (slider != null)
        {
            // Find the Track element to hook into its repeat buttons
            var track = FindVisualChild<Track>(slider);
            if (track != null)
            {
                // A press on either side of the thumb would normally page the value; this handler
                // jumps to the click point instead and marks the press handled, so the repeat
                // button never acts.
                if (track.DecreaseRepeatButton is not null)
                    track.DecreaseRepeatButton.PreviewMouseLeftButtonDown += (s, args) =>
                    {
                        JumpToMousePosition(slider, track, args);
                        args.Handled = true;
                    };

                if (track.IncreaseRepeatButton is not null)
                    track.IncreaseRepeatButton.PreviewMouseLeftButtonDown += (s, args) =>
                    {
                        JumpToMousePosition(slider, track, args);
                        args.Handled = true;
                    };

                _sliderEventsHooked = true;
            }
        }
    }

    private void BitepointSlider_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        var slider = sender as Slider;
        if (slider is not null)
        {
            // The step is fixed at 1 whatever the Delta size or TickFrequency; for example, Value
            // 50 with Delta +120 (scroll up) gives 49, and scroll down gives 51.
            var delta = e.Delta > 0 ? -1 : 1; // Invert direction (scroll up decreases, scroll down increases)
            var newValue = slider.Value + delta;
            
            // Ensure value stays within bounds
            if (newValue < slider.Minimum)
                newValue = slider.Minimum;
            if (newValue > slider.Maximum)
                newValue = slider.Maximum;
                
            slider.Value = newValue;
            
            // Force the binding to update by getting the binding expression and calling UpdateSource
            var binding = slider.GetBindingExpression(Slider.ValueProperty);
            // Pushes the new value into the bound source right away; the expression is null when
            // Value has no binding, and then nothing is pushed.
            binding?.UpdateSource();
            
            e.Handled = true;
        }
    }

    private void JumpToMousePosition(Slider slider, Track track, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Get the position relative to the track
        var point = e.GetPosition(track);
        // ValueFromPoint converts the position along the track into a slider value.
        var result = track.ValueFromPoint(point);
        
        // Apply tick frequency rounding if enabled
        if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
        {
            // Snap to the nearest tick; for example, 37.4 with TickFrequency 5 gives Round(7.48) =
            // 7, so 35. Math.Round sends midpoints to the even number, so 7.5 gives 8 and 6.5
            // gives 6.
            result = Math.Round(result / slider.TickFrequency) * slider.TickFrequency;
        }
        
        // Ensure value stays within bounds
        if (result < slider.Minimum)
            result = slider.Minimum;
        if (result > slider.Maximum)
            result = slider.Maximum;
            
        slider.Value = result;
        
        // Force the binding to update
        var binding = slider.GetBindingExpression(Slider.ValueProperty);
        binding?.UpdateSource();
    }

    /// <summary>
    /// Depth-first search in child order: each child is tested before its own children are
    /// searched, and the first match wins. The parent itself is never tested, and the result is
    /// null when nothing matches.
    /// </summary>
    private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent == null) return null;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typedChild)
            {
                return typedChild;
            }

            var foundChild = FindVisualChild<T>(child);
            if (foundChild is not null)
            {
                return foundChild;
            }
        }

        return null;
    }
}
