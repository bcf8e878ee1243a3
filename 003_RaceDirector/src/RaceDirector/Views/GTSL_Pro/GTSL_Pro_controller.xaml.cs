/*
 * Backs the settings view of a steering wheel device. It sets itself as data context so XAML binds
 * to the device and to a command that changes its dual clutch mode. While the view is loaded, a
 * background loop reads the device's buttons, rotaries and two clutch axes about every 10 ms;
 * Loaded starts the loop and Unloaded clears the flag that ends it. Step buttons and the mouse
 * wheel move sliders within their range. A click on a slider's track jumps to the clicked value
 * instead of paging, and a button opens the user manual in the system's default handler.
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
using RaceDirector.Hardware;
using RaceDirector.Hardware.Steering_Wheels;
using static RaceDirector.Hardware.DeviceProperties;
using RaceDirector.Classes;
using Wpf.Ui.Input;

namespace RaceDirector.Views.GTSL_Pro
{
    /// <summary>
    /// Interaction logic for GTSL_Pro_controller.xaml
    /// </summary>
    internal partial class GTSL_Pro_controller : UserControl
    {
        /// <summary>
        /// OpenManual opens this through the shell and logs any failure instead of throwing it.
        /// </summary>
        private const string ManualUrl = "https://downloads.example/pages/downloads";
        
        /// <summary>
        /// Set once in the constructor; every handler reads from or writes to this device, and XAML
        /// reaches it through DataContext.
        /// </summary>
        public Alnonor_GTSL_Pro ActiveDevice { get; }
        
        /// <summary>
        /// Bound from XAML; each execution passes the chosen mode straight to the device.
        /// </summary>
        public RelayCommand<DualClutchMode> SetDualClutchModeCommand { get; set; }
        
        /// <summary>
        /// Loop condition for CheckConnection; starts true and is cleared on Unloaded, so the
        /// polling loop ends after its current pass.
        /// </summary>
        private bool _pageloaded = true;
        
        /// <summary>
        /// One flag for the whole control: once any slider's track is hooked, later calls add no
        /// more handlers, so Loaded and repeated visibility changes don't stack duplicates.
        /// </summary>
        private bool _sliderEventsHooked = false;
        
        internal GTSL_Pro_controller(Alnonor_GTSL_Pro gtsl_pro)
        {
            ActiveDevice = gtsl_pro;
            SetDualClutchModeCommand = new RelayCommand<DualClutchMode>(SetDualClutchMode);
            // DataContext is set before InitializeComponent so bindings created while the XAML
            // loads resolve against this control and its command.
            DataContext = this;
            InitializeComponent();
        }
        
        private void SetDualClutchMode(DualClutchMode mode)
        {
            ActiveDevice.SetDualClutchMode(mode);
        }
        
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _pageloaded = false;
        }
        
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Polling runs on a thread-pool thread; setting the flag here also restores it when
            // the view is loaded again after an unload.
            Task.Run(CheckConnection);
            _pageloaded = true;
        }
        
        private async Task CheckConnection()
        {
            await Task.Run(async () =>
            {
                // Each pass reads the controller state once and then waits 10 ms; the flag is only
                // checked between passes.
                while (_pageloaded)
                {
                    await Task.Run(() => UpdateControllerStatus(ActiveDevice.ButtonDevice));
                    await Task.Delay(10);
                }
            });
        }
        
        private void UpdateControllerStatus(ButtonDevice controller)
        {
            // Runs off the UI thread and writes straight into the device's properties; the Rx and
            // Ry axes are read as the left and right clutch.
            ActiveDevice.Buttons = controller.GetButtonsState();
            ActiveDevice.Rotaries = controller.GetEncoderPosition(false);
            ActiveDevice.ClutchLeft = controller.GetAxisState(Classes.DirectInputManager.ControllerDevice.Axis.Rx);
            ActiveDevice.ClutchRight = controller.GetAxisState(Classes.DirectInputManager.ControllerDevice.Axis.Ry);
        }
        
        private void Slider_PreviewMouseDown(object sender, RoutedEventArgs e)
        {
            // Marks a drag as in progress on the device; the matching mouse-up handler clears it.
            ActiveDevice.SetSliderDragging(true);
        }
        
        private void Slider_PreviewMouseUp(object sender, RoutedEventArgs e)
        {
            ActiveDevice.SetSliderDragging(false);
        }
        
        private void DecrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // The button's Tag holds the name of its slider; if that name finds no Slider, the
            // click does nothing. Example: value 5, tick 1, minimum 0 gives 4, and at 0 it stays
            // 0.
            if (FindName(button.Tag.ToString()) is Slider slider)
                slider.Value = Math.Max(slider.Minimum, slider.Value - slider.TickFrequency);
        }
        
        private void IncrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // Same Tag lookup as the decrement handler, with the step clamped at Maximum.
            if (FindName(button.Tag.ToString()) is Slider slider)
                slider.Value = Math.Min(slider.Maximum, slider.Value + slider.TickFrequency);
        }
        
        private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each piece of typed text is checked alone and must be one digit or a dot; anything
            // longer or different is swallowed.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9.]$");
        }
        
        private void OpenManual(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute makes the system open the address with its default handler.
                Process.Start(new ProcessStartInfo(ManualUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logging.Error("Could not display user manual: " + ex.Message);
            }
        }
        
        private void BitepointSlider_Loaded(object sender, RoutedEventArgs e)
        {
            HookupSliderEvents(sender);
        }
        
        private void BitepointSlider_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Template parts may not exist yet when the slider turns visible, so hooking waits
            // until the dispatcher reaches Loaded priority.
            if (e.NewValue is bool isVisible && isVisible)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    HookupSliderEvents(sender);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }
        
        private void HookupSliderEvents(object sender)
        {
            if (_sliderEventsHooked) return;

            if (sender is Slider slider)
            {
                // The Track comes from the slider's template; if it isn't built yet, nothing is
                // hooked and the flag stays false so a later call can retry.
                var track = FindVisualChild<Track>(slider);
                if (track != null)
                {
                    if (track.DecreaseRepeatButton != null)
                    {
                        // Marking the event handled stops the repeat button's default page step,
                        // so a track click sets the value at the pointer instead of moving by
                        // LargeChange.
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
            if (sender is Slider slider)
            {
                // Wheel up (positive Delta) lowers the value by 1 and wheel down raises it,
                // whatever TickFrequency is. Example: value 3, minimum 0, two notches up give 2,
                // then 1.
                double increment = e.Delta > 0 ? -1 : 1;
                double newValue = slider.Value + increment;
                
                if (newValue < slider.Minimum) newValue = slider.Minimum;
                if (newValue > slider.Maximum) newValue = slider.Maximum;
                
                slider.Value = newValue;
                // Pushes the new value to the bound source at once instead of waiting for the
                // binding's own update trigger.
                var bindingExpression = slider.GetBindingExpression(Slider.ValueProperty);
                bindingExpression?.UpdateSource();
                
                // Handled, so the wheel event does not bubble on to parent elements.
                e.Handled = true;
            }
        }
        
        private void JumpToMousePosition(Slider slider, Track track, MouseButtonEventArgs e)
        {
            var mousePosition = e.GetPosition(track);
            // Maps the pointer position to a slider value using the track's geometry.
            double value = track.ValueFromPoint(mousePosition);
            
            if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
            {
                // Snaps to the nearest multiple of the tick frequency, counted from zero and not
                // from Minimum. Example: 7.4 with frequency 5 gives round(1.48) = 1, so 5.
                value = Math.Round(value / slider.TickFrequency) * slider.TickFrequency;
            }
            
            // Clamping comes after snapping, since rounding can land past either end.
            if (value < slider.Minimum) value = slider.Minimum;
            if (value > slider.Maximum) value = slider.Maximum;
            
            slider.Value = value;
            var bindingExpression = slider.GetBindingExpression(Slider.ValueProperty);
            bindingExpression?.UpdateSource();
        }
        
        /// <summary>
        /// Depth-first, pre-order search: each child is tested before its subtree, the first match
        /// in that order is returned, and null comes back when there is none.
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
                
                var grandChild = FindVisualChild<T>(child);
                if (grandChild != null)
                {
                    return grandChild;
                }
            }
            
            return null;
        }
    }
}
