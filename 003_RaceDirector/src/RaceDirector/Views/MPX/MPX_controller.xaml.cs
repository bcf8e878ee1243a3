/*
 * Code-behind for the wheel's controller view. It binds to the given Grid_MPX and, while loaded,
 * polls its button device in a background loop, copying the buttons, hat and the two clutch axes
 * onto the device object about every 10 ms. Page_Loaded starts that loop, and Page_Unloaded clears
 * the shared _pageloaded flag that ends it. The other handlers drive sliders: arrow buttons step
 * by TickFrequency, the mouse wheel steps by one, and a click on a bitepoint slider's track jumps
 * straight to the clicked value and pushes it to the binding.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RaceDirector.Classes;
using static RaceDirector.Classes.DirectInputManager;
using RaceDirector.Hardware;
using static RaceDirector.Hardware.DeviceProperties;
using RaceDirector.Hardware.Steering_Wheels;
using Wpf.Ui.Input;

namespace RaceDirector.Views.MPX;

/// <summary>
/// Interaction logic for MPX_controller.xaml
/// </summary>
internal partial class MPX_controller : UserControl
{
    /// <summary>
    /// Device shown and driven by this view. It is set once at construction and is the target of
    /// every status update and command.
    /// </summary>
    public Grid_MPX ActiveDevice { get; }
    /// <summary>
    /// Bound from XAML. Each execution passes its DualClutchMode parameter on to SetDualClutchMode.
    /// </summary>
    public RelayCommand<DualClutchMode> SetDualClutchModeCommand { get; set; }
    const string ManualUrl = "https://cdn.vendor.example/files/MPX_manual.pdf";
    /// <summary>
    /// Loop condition for CheckConnection. It starts true and only Page_Unloaded clears it, so
    /// polling stops once the pass in progress finishes.
    /// </summary>
    private bool _pageloaded = true;
    /// <summary>
    /// One flag covers the whole control. After the first slider's track buttons are hooked, every
    /// later call to HookupSliderEvents returns at once.
    /// </summary>
    private bool _sliderEventsHooked = false;

    internal MPX_controller(Grid_MPX mpx)
    {
        ActiveDevice = mpx;
        SetDualClutchModeCommand = new RelayCommand<DualClutchMode>(SetDualClutchMode);
        // DataContext is set before InitializeComponent so that XAML bindings to ActiveDevice and
        // SetDualClutchModeCommand resolve against this control while the tree is being built.
        DataContext = this;
        InitializeComponent();
    }

    /// <summary>
    /// Triggers when the page is unloaded
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        _pageloaded = false;
    }

    /// <summary>
    /// Triggers when the page is loaded
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // The poll loop runs on the thread pool and is not awaited. The discard keeps Loaded from
        // blocking on a loop that lasts until unload.
        _ = Task.Run(CheckConnection);
        _pageloaded = true;
    }

    /// <summary>
    /// always active while the page is loaded
    /// </summary>
    private async Task CheckConnection()
    {
        await Task.Run(async () =>
        {
            // Checked at the start of each pass, so clearing the flag lets the current read and
            // delay finish before the loop exits.
            while (_pageloaded)
            {
                await Task.Run(() =>
                    UpdateControllerStatus(ActiveDevice.ButtonDevice)
                );
                // The 10 ms pause between reads caps polling at roughly 100 passes per second,
                // plus the time each read takes.
                await Task.Delay(10);
            }
        });
    }

    private void SetDualClutchMode(DualClutchMode mode)
    {
        ActiveDevice.SetDualClutchMode(mode);
    }

    /// <summary>
    /// Function to update the GUI with the latest values from the button device
    /// </summary>
    /// <param name="controller"></param>
    private void UpdateControllerStatus(ButtonDevice controller)
    {
        // import new data and update the buttons in the PushButtons DeviceProperty.
        // the Notify trigger will make sure the GUI updates
        ActiveDevice.Buttons = controller.GetButtonsState();
        ActiveDevice.Hat = controller.GetHatState();
        // Rx feeds ClutchLeft and Ry feeds ClutchRight.
        ActiveDevice.ClutchLeft = controller.GetAxisState(ControllerDevice.Axis.Rx);
        ActiveDevice.ClutchRight = controller.GetAxisState(ControllerDevice.Axis.Ry);

        // Rotaries is assigned its own current value, so its setter runs once per poll without the
        // value changing.
        ActiveDevice.Rotaries = ActiveDevice.Rotaries;
    }

    /// <summary>
    /// Prevents updates while dragging
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Slider_PreviewMouseDown(object sender, RoutedEventArgs e)
    {
        ActiveDevice.SetSliderDragging(true);
    }

    /// <summary>
    /// Prevents updates while dragging
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Slider_PreviewMouseUp(object sender, RoutedEventArgs e)
    {
        ActiveDevice.SetSliderDragging(false);
    }

    /// <summary>
    /// Decrement the slider value
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void DecrementButton_Click(object sender, RoutedEventArgs e)
    {
        Button button = (Button)sender;
        // Button.Tag holds the x:Name of the slider it steps. If the name finds nothing, or finds
        // something that is not a Slider, the result is null and the click does nothing.
        Slider correspondingSlider = this.FindName(button.Tag.ToString()) as Slider;
        // Steps down one TickFrequency, clamped at Minimum. For example, value 3 with tick 5 and
        // minimum 0 gives 0.
        if (correspondingSlider != null)
            correspondingSlider.Value = Math.Max(correspondingSlider.Minimum, correspondingSlider.Value - correspondingSlider.TickFrequency);
    }

    /// <summary>
    /// Increment the slider value
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void IncrementButton_Click(object sender, RoutedEventArgs e)
    {
        Button button = (Button)sender;
        Slider correspondingSlider = this.FindName(button.Tag.ToString()) as Slider;
        // Steps up one TickFrequency, clamped at Maximum. For example, value 8 with tick 5 and
        // maximum 10 gives 10.
        if (correspondingSlider != null)
            correspondingSlider.Value = Math.Min(correspondingSlider.Maximum, correspondingSlider.Value + correspondingSlider.TickFrequency);
    }

    /// <summary>
    /// Only accept numeric input
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // An input event is accepted only if its whole text is a single digit or a dot.
        // Multi-character compositions are rejected too, and setting Handled stops the TextBox
        // from inserting the rejected text.
        e.Handled = !(new Regex("^[0-9.]$").IsMatch(e.Text));
    }

    /// <summary>
    /// Link to the webpage
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OpenManual(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute has the OS open the address with its default handler. Without it,
            // .NET Core and later would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo(ManualUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // The failure is logged, not rethrown, so the view stays usable.
            Logging.Error("Could not display user manual: " + ex.Message);
        }
    }

    private void BitepointSlider_Loaded(object sender, RoutedEventArgs e)
    {
        // The template may not have produced a Track yet at Loaded. In that case
        // HookupSliderEvents leaves the flag unset, and IsVisibleChanged can retry later.
        HookupSliderEvents(sender);
    }

    private void BitepointSlider_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool && (bool)e.NewValue)
        {
            // Deferred to Loaded priority so the slider's template has been applied and its Track
            // exists before the search runs.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                HookupSliderEvents(sender);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void HookupSliderEvents(object sender)
    {
        // This guard stops the handlers from being added twice when both Loaded and a visibility
        // change call this method.
        if (_sliderEventsHooked) return;
        
        Slider slider = sender as Slider;
        if (slider != null)
        {
            // If no Track is found yet, _sliderEventsHooked stays false so a later call can try
            // again.
            var track = FindVisualChild<Track>(slider);
            if (track != null)
            {
                if (track.DecreaseRepeatButton != null)
                {
                    // The repeat buttons fill the track on either side of the thumb. Handling
                    // their press here replaces the usual page step with a jump to the click
                    // point, and Handled keeps the page step from also running.
                    track.DecreaseRepeatButton.PreviewMouseLeftButtonDown += (s, args) =>
                    {
                        JumpToMousePosition(slider, track, args);
                        args.Handled = true;
                    };
                }
                
                if (track.IncreaseRepeatButton != null)
                {
                    track.IncreaseRepeatButton.PreviewMouseLeftButtonDown += (s, args) =>
                    {
                        JumpToMousePosition(slider, track, args);
                        args.Handled = true;
                    };
                }
                
                _sliderEventsHooked = true;
            }
        }
    }

    private void BitepointSlider_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        Slider slider = sender as Slider;
        // Wheel up (positive Delta) lowers the value by one, and wheel down raises it by one,
        // whatever the notch size. For example, value 10 becomes 9 on one upward notch, kept
        // within Minimum and Maximum.
        if (slider != null)
        {
            // Calculate wheel direction (typically ±120 per notch)
            double increment = e.Delta > 0 ? -1 : 1;
            
            // Update slider value directly
            double newValue = slider.Value + increment;
            if (newValue < slider.Minimum) newValue = slider.Minimum;
            if (newValue > slider.Maximum) newValue = slider.Maximum;
            slider.Value = newValue;
            
            // Force binding update
            var bindingExpression = slider.GetBindingExpression(Slider.ValueProperty);
            if (bindingExpression != null)
            {
                // UpdateSource pushes the new value to the bound source property right away rather
                // than waiting for the binding's own update trigger.
                bindingExpression.UpdateSource();
            }
            
            // Handled stops the wheel event from also scrolling an enclosing view.
            e.Handled = true;
        }
    }

    private void JumpToMousePosition(Slider slider, Track track, MouseButtonEventArgs e)
    {
        // The position is taken relative to the Track so that ValueFromPoint maps it along the
        // track's own length.
        Point position = e.GetPosition(track);
        double value = track.ValueFromPoint(position);
        
        if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
        {
            // Snaps to the nearest multiple of TickFrequency counted from zero. For example, with
            // tick 5 a raw 23.4 becomes 25.
            value = Math.Round(value / slider.TickFrequency) * slider.TickFrequency;
        }
        
        // Clamping runs after snapping because rounding can leave the range. For example, a raw
        // 103 with tick 5 rounds to 105 and is clamped to a Maximum of 100.
        if (value < slider.Minimum) value = slider.Minimum;
        if (value > slider.Maximum) value = slider.Maximum;
        
        slider.Value = value;
        
        var bindingExpression = slider.GetBindingExpression(Slider.ValueProperty);
        if (bindingExpression == null) return;
        bindingExpression.UpdateSource();
    }

    /// <summary>
    /// Depth-first search of the visual tree: each child's whole subtree is searched before its
    /// next sibling, and the first match is returned. Returns null if parent is null or nothing
    /// matches.
    /// </summary>
    private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent == null) return null;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            
            if (child is T result)
            {
                return result;
            }
            
            T childOfChild = FindVisualChild<T>(child);
            if (childOfChild != null)
            {
                return childOfChild;
            }
        }
        
        return null;
    }
}
