/*
 * Code-behind for the Porsche 911 RSR controller page. While the page is loaded, a background loop
 * polls the wheel's button device about every 10 ms and copies the buttons, hat and both clutch
 * axes into ActiveDevice, which the XAML binds to because DataContext is the control itself. The
 * loaded flag is the only link between the Loaded and Unloaded handlers and that loop. The
 * remaining handlers deal with UI input. Step buttons and the mouse wheel move sliders within
 * their bounds, and pressing or releasing a slider tells the device whether a drag is in progress.
 * Clicks on the bitepoint slider's track jump straight to the clicked value.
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

namespace RaceDirector.Views.P911
{
    /// <summary>
    /// Interaction logic for P911_controller.xaml
    /// </summary>
    internal partial class P911_controller : UserControl
    {
        /// <summary>
        /// Read by the polling loop on a pool thread on every pass. Unloaded clears it so the loop
        /// stops after its current pass, and Loaded sets it again.
        /// </summary>
        private bool _pageloaded = true;
        /// <summary>
        /// Set once the first slider's track handlers are attached. After that HookupSliderEvents
        /// returns at once, so repeated Loaded or visibility events add no duplicate handlers, and
        /// only one slider ever gets them.
        /// </summary>
        private bool _sliderEventsHooked = false;
        private const string ManualUrl = "https://downloads.example/manuals/p911_manual.pdf#page=9";

        #region Properties

        public Porsche_911_RSR ActiveDevice { get; }

        public RelayCommand<DualClutchMode> SetDualClutchModeCommand { get; set; }

        #endregion

        #region c'tor
        /// <summary>
        /// DataContext is set before InitializeComponent, so the XAML bindings resolve against
        /// ActiveDevice and SetDualClutchModeCommand from the start. The command just forwards the
        /// chosen mode to the device.
        /// </summary>
        internal P911_controller(Porsche_911_RSR p911)
        {
            ActiveDevice = p911;
            SetDualClutchModeCommand = new RelayCommand<DualClutchMode>(SetDualClutchMode);

            DataContext = this;
            InitializeComponent();
        }

        #endregion

        #region Methods

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _pageloaded = false;
        }

        /// <summary>
        /// Starts the polling loop without awaiting it, so the handler returns at once. The loop
        /// keeps running until Unloaded clears the flag.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Task.Run(CheckConnection);
            _pageloaded = true;
        }
        /// <summary>
        /// Each pass reads the device state on a pool thread and then waits 10 ms. Updates
        /// therefore arrive at most about 100 times a second, less the time each read takes.
        /// </summary>
        private async Task CheckConnection() 
        {
            await Task.Run(async () =>
            {
                while (_pageloaded)
                {
                    await Task.Run(() => UpdateControllerStatus(ActiveDevice.ButtonDevice));
                    await Task.Delay(TimeSpan.FromMilliseconds(10));
                }   
            }); 
        }

        private void SetDualClutchMode(DualClutchMode mode)
        {
            ActiveDevice.SetDualClutchMode(mode);
        }

        /// <summary>
        /// Reads the whole input state of the given device in one pass and writes it into the
        /// device model. The Rx axis feeds the left clutch and Ry feeds the right. It runs off the
        /// UI thread, called from the polling loop.
        /// </summary>
        private void UpdateControllerStatus(ButtonDevice controller)
        {
            ActiveDevice.Buttons = controller.GetButtonsState();
            ActiveDevice.Hat = controller.GetHatState();
            ActiveDevice.ClutchLeft = controller.GetAxisState(ControllerDevice.Axis.Rx);
            ActiveDevice.ClutchRight = controller.GetAxisState(ControllerDevice.Axis.Ry);
            ActiveDevice.Rotaries = ActiveDevice.Rotaries; // force update if only one changed
        }

        /// <summary>
        /// Decrement button click handler
        /// Retrieves slider instance by searching name from Tag and decreasing the value by its tick frequency
        /// </summary>
        private void DecrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;

            // Example: with Value 5, TickFrequency 1 and Minimum 0 the result is 4, and at 0 it
            // stays 0. If the named element is not a Slider, nothing happens.
            if (FindName(button.Tag.ToString()) is Slider slider) slider.Value = Math.Max(slider.Minimum, slider.Value - slider.TickFrequency);
        }

        /// <summary>
        /// Increment button click handler
        /// Retrieves slider instance by searching name from Tag and increasing the value by its tick frequency
        /// </summary>
        private void IncrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;

            // Example: with Value 99, TickFrequency 5 and Maximum 100 the result is 100 rather
            // than 104.
            if (FindName(button.Tag.ToString()) is Slider slider) slider.Value = Math.Min(slider.Maximum, slider.Value + slider.TickFrequency);
        }

        private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The pattern must match the whole composed text, so only a single digit or a period
            // passes. Anything else is rejected by marking the event handled.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9.]$");
        }

        /// <summary>
        /// Each press sets the device's dragging flag and each release clears it, so the two
        /// handlers bracket a user drag.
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
        /// Opens the manual through the shell, so the system's default handler for the document is
        /// used. A failure is logged instead of being thrown to the UI.
        /// </summary>
        private void OpenManual(object sender, RoutedEventArgs e)
        {
            try
            {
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

        /// <summary>
        /// Acts only when the slider becomes visible. The hookup is queued at Loaded priority so
        /// that the template's Track has a chance to exist in the visual tree first.
        /// </summary>
        private void BitepointSlider_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool isVisible && isVisible)
            {
                Dispatcher.BeginInvoke(new System.Action(() => 
                {
                    HookupSliderEvents(sender);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Finds the first Track in the slider's visual tree and makes presses on its repeat-button
        /// areas jump to the click point. Marking the press handled stops the repeat button's own
        /// paging. If no Track is found yet, the flag stays false, so a later Loaded or visibility
        /// change tries again.
        /// </summary>
        private void HookupSliderEvents(object sender)
        {
            if (_sliderEventsHooked) return;
            
            var slider = sender as Slider;
            if (slider != null)
            {
                var track = FindVisualChild<Track>(slider);
                if (track != null)
                {
                    // Handle clicks on decrease repeat button (left/bottom area)
                    if (track.DecreaseRepeatButton != null)
                    {
                        track.DecreaseRepeatButton.PreviewMouseLeftButtonDown += (s, args) =>
                        {
                            JumpToMousePosition(slider, track, args);
                            args.Handled = true;
                        };
                    }
                    
                    // Handle clicks on increase repeat button (right/top area)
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

        /// <summary>
        /// One wheel notch up (positive Delta) lowers the value by 1 and a notch down raises it,
        /// whatever the TickFrequency. Example: Value 30 in 0 to 100, scrolling up gives 29, and at
        /// 0 it stays 0.
        /// </summary>
        private void BitepointSlider_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is Slider slider)
            {
                // Standard slider increment/decrement
                double increment = e.Delta > 0 ? -1 : 1;
                double newValue = slider.Value + increment;
                
                // Clamp to min/max
                if (newValue < slider.Minimum) newValue = slider.Minimum;
                if (newValue > slider.Maximum) newValue = slider.Maximum;
                
                // Update both the Slider and the DataContext
                slider.Value = newValue;
                
                // Force binding update
                var bindingExpression = slider.GetBindingExpression(Slider.ValueProperty);
                // Pushes the new value to the bound source property at once, rather than waiting
                // for the binding's own update timing.
                bindingExpression?.UpdateSource();
                
                // Mark as handled to prevent event bubbling
                e.Handled = true;
            }
        }

        // Jump to mouse position
        private void JumpToMousePosition(Slider slider, Track track, MouseButtonEventArgs e)
        {
            // Get the point where the mouse was clicked
            var mousePosition = e.GetPosition(track);
            // ValueFromPoint turns the click position, taken relative to the track, into a slider
            // value.
            double clickValue = track.ValueFromPoint(mousePosition);
            
            // Snap to tick frequency if enabled
            if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
            {
                // Example: a click value of 37.4 with TickFrequency 5 gives 7.48 ticks, which
                // rounds to 7, giving 35. Math.Round rounds exact halves to even, so 2.5 ticks
                // becomes 2.
                clickValue = Math.Round(clickValue / slider.TickFrequency) * slider.TickFrequency;
            }
            
            // Ensure value is within bounds
            if (clickValue < slider.Minimum) clickValue = slider.Minimum;
            if (clickValue > slider.Maximum) clickValue = slider.Maximum;
            
            // Update both the Slider and the DataContext
            slider.Value = clickValue;
            
            // Force binding update
            var bindingExpression = slider.GetBindingExpression(Slider.ValueProperty);
            bindingExpression?.UpdateSource();
        }

        /// <summary>
        /// Depth-first search: each child is checked and then its whole subtree before the next
        /// sibling, so the first match in that order wins. Returns null for a null parent or when
        /// nothing matches.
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
                
                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                {
                    return childOfChild;
                }
            }
            
            return null;
        }
        #endregion
    }
}
