/*
 * Code-behind for a W15 wheel page that is its own data context and shows live controller state.
 * Loading the page starts a background loop that polls the wheel's button device about every 10 ms
 * for buttons, rotary positions and the clutch axis, and writes them onto the active wheel object.
 * After each poll it queues a UI-thread check that raises change notifications only when the
 * connection state flips. Unloading clears the flag that ends the loop. The remaining handlers
 * cover wheel-mode commands, slider stepping, click-to-position and mouse-wheel on the bitepoint
 * slider, numeric text filtering and opening the manual.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Input;
using RelayCommand = Wpf.Ui.Input.RelayCommand<RaceDirector.Hardware.DeviceProperties.WheelMode>;

namespace RaceDirector.Views.W15
{
    internal partial class W15_controller : INotifyPropertyChanged
    {
        /// <summary>
        /// Both brushes are frozen in the static constructor, so every page instance shares them
        /// and they can be used from any thread.
        /// </summary>
        private static readonly Brush ConnectedBrush = new SolidColorBrush(Color.FromRgb(0, 255, 0));
        private static readonly Brush DisconnectedBrush = new SolidColorBrush(Color.FromRgb(255, 0, 0));

        static W15_controller()
        {
            ConnectedBrush.Freeze();
            DisconnectedBrush.Freeze();
        }

        public event PropertyChangedEventHandler PropertyChanged;

       
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Uses object.Equals, so an unchanged value (including null to null) returns false and
        /// raises no notification.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Both properties are computed on read, and the view only refreshes them when
        /// UpdateConnectionStatus or Page_Loaded raises PropertyChanged for them; a null device
        /// counts as disconnected.
        /// </summary>
        public string ConnectionStatusText => ActiveDevice?.IsConnected == true ? "Connected" : "Disconnected";
        public Brush ConnectionStatusColor => ActiveDevice?.IsConnected == true ? ConnectedBrush : DisconnectedBrush;

        /// <summary>
        /// This is the last connection state announced to the view; comparing against it keeps the
        /// 10 ms poll from raising notifications on every tick.
        /// </summary>
        private bool _lastConnectionState = false;

        private void UpdateConnectionStatus()
        {
            var currentState = ActiveDevice?.IsConnected ?? false;
            if (currentState != _lastConnectionState)
            {
                _lastConnectionState = currentState;
                OnPropertyChanged(nameof(ConnectionStatusText));
                OnPropertyChanged(nameof(ConnectionStatusColor));
            }
        }

        public Hardware.Steering_Wheels.Mercedes_W15 ActiveDevice { get; }

        public RelayCommand SetWheelModeCommand { get; set; }

        /// <summary>
        /// DataContext is set before InitializeComponent, so the XAML bindings resolve against this
        /// instance as soon as they are created.
        /// </summary>
        internal W15_controller(Hardware.Steering_Wheels.Mercedes_W15 w15)
        {
            ActiveDevice = w15;
            SetWheelModeCommand = new RelayCommand(SetWheelMode);
            DataContext = this; // Set the DataContext to the instance of W15_controller
            InitializeComponent();
        }

        /// <summary>
        /// The polling loop reads this flag from a worker thread and exits once Page_Unloaded
        /// clears it; Page_Loaded sets it again.
        /// </summary>
        private bool _pageloaded = true;

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _pageloaded = false;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _pageloaded = true;
            // Resynchronises the cached state and raises both notifications unconditionally, so a
            // reloaded page shows the current state even if it changed while the page was away.
            _lastConnectionState = ActiveDevice?.IsConnected ?? false;
            OnPropertyChanged(nameof(ConnectionStatusText));
            OnPropertyChanged(nameof(ConnectionStatusColor));

            // Fire-and-forget: the returned task is discarded, so the UI thread is not blocked and
            // any exception inside CheckConnection is not observed here.
            _ = Task.Run(() => CheckConnection());
        }

        private async Task CheckConnection()
        {
            // Encoder settings are read once before polling starts, and this runs on the thread
            // pool rather than the UI thread.
            ActiveDevice.EncoderSettings = ActiveDevice.ButtonDevice.GetEncoderSettings();
            await Task.Run(async () =>
            {
                // Each pass waits for a full poll to finish before its 10 ms delay, so polls never
                // overlap and the real period is the poll time plus about 10 ms.
                while (_pageloaded)
                {
                    await Task.Run(() => UpdateControllerStatus(ActiveDevice.ButtonDevice));
                    await Task.Delay(10);
                }
            });
        }

        private void SetWheelMode(Hardware.DeviceProperties.WheelMode mode)
        {
            ActiveDevice.SetWheelMode(mode);
            // Only Expert mode re-reads the encoder settings and forces an encoder position read;
            // other modes are just forwarded to the wheel.
            if (mode == Hardware.DeviceProperties.WheelMode.Expert)
            {
                ActiveDevice.ButtonDevice.GetEncoderSettings();
                ActiveDevice.ButtonDevice.GetEncoderPosition(true);
            }
        }


        /// <summary>
        /// Makes sure the track's repeat-button handlers are attached once, even though both Loaded
        /// and visibility changes try to attach them.
        /// </summary>
        private bool _sliderEventsHooked = false;

        private void UpdateControllerStatus(Hardware.ButtonDevice controller)
        {
            // Runs on a worker thread: the device values are written directly here, while the
            // connection check is sent to the UI thread below.
            ActiveDevice.Buttons = controller.GetButtonsState();
            ActiveDevice.Rotaries = controller.GetEncoderPosition(false);
            ActiveDevice.Clutch = controller.GetAxisState(Classes.DirectInputManager.ControllerDevice.Axis.Rx);

            // BeginInvoke does not wait for the work to run, and the flag is checked again on the
            // UI thread because the page may unload after the call is queued.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_pageloaded)
                {
                    UpdateConnectionStatus();
                }
            }));
        }

        private void DecrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // Each step button names its slider in its Tag, and the click does nothing if that
            // name is not a Slider. The value moves by TickFrequency and is clamped, e.g. value 2,
            // tick 1, minimum 0 gives 1, while 0 stays 0.
            var relatedSlider = FindName(button.Tag.ToString()) as Slider;
            if (relatedSlider != null)
                relatedSlider.Value = Math.Max(relatedSlider.Minimum, relatedSlider.Value - relatedSlider.TickFrequency);
        }

        private void IncrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var relatedSlider = FindName(button.Tag.ToString()) as Slider;
            if (relatedSlider != null)
                relatedSlider.Value = Math.Min(relatedSlider.Maximum, relatedSlider.Value + relatedSlider.TickFrequency);
        }

        private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Accepts an input event only when its text is exactly one digit or one dot; anything
            // else is marked handled and never reaches the control.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^[0-9.]$");
        }

        private const string ManualUrl =
            "https://wheel-vendor.example/W15%20Steering%20Wheel%20-%20manual#page=13";

        private void OpenManual(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the link to the default shell handler, and any failure is
                // logged rather than shown to the user.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ManualUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Classes.Logging.Error($"Could not display user manual: {ex.Message}");
            }
        }

        private void BitepointSlider_Loaded(object sender, RoutedEventArgs e)
        {
            HookupSliderEvents(sender);
        }

        /// <summary>
        /// When the slider becomes visible, the hookup is queued at Loaded priority so it runs
        /// after layout, when the template's Track can be found.
        /// </summary>
        private void BitepointSlider_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    HookupSliderEvents(sender);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private void HookupSliderEvents(object sender)
        {
            // The flag covers the whole page, so once one slider has been hooked, no other slider
            // routed here gets hooked.
            if (_sliderEventsHooked) return;

            var slider = sender as System.Windows.Controls.Slider;
            if (slider != null)
            {
                // Searches the slider's visual tree depth-first for its Track; if none is found
                // the flag stays false and a later call tries again.
                var track = FindVisualChild<System.Windows.Controls.Primitives.Track>(slider);
                if (track != null)
                {
                    if (track.DecreaseRepeatButton != null)
                    {
                        // Handling PreviewMouseLeftButtonDown stops the repeat button's page step
                        // from running, so the thumb jumps to the clicked point instead.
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
            var slider = sender as System.Windows.Controls.Slider;
            if (slider != null)
            {
                // Wheeling up lowers the value by one and wheeling down raises it, regardless of
                // TickFrequency, and the result is clamped, e.g. 0 at minimum 0 wheeled up stays
                // 0.
                double delta = e.Delta > 0 ? -1 : 1;
                double newValue = slider.Value + delta;
                if (newValue < slider.Minimum) newValue = slider.Minimum;
                if (newValue > slider.Maximum) newValue = slider.Maximum;
                slider.Value = newValue;
                // Pushes the new value to the bound source right away instead of waiting for the
                // binding's own update trigger.
                var be = slider.GetBindingExpression(System.Windows.Controls.Slider.ValueProperty);
                if (be != null) be.UpdateSource();
                e.Handled = true;
            }
        }

        private void JumpToMousePosition(System.Windows.Controls.Slider slider, System.Windows.Controls.Primitives.Track track, MouseButtonEventArgs e)
        {
            var position = e.GetPosition(track);
            double value = track.ValueFromPoint(position);
            
            // Apply tick snapping if enabled
            if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
            {
                // Snaps to the nearest multiple of TickFrequency counted from zero, not from
                // Minimum; e.g. 7.4 with tick 5 gives round(1.48) times 5, which is 5.
                value = Math.Round(value / slider.TickFrequency) * slider.TickFrequency;
            }
            
            // Clamp to valid range
            if (value < slider.Minimum) value = slider.Minimum;
            if (value > slider.Maximum) value = slider.Maximum;
            
            slider.Value = value;
            
            // Update the binding to ensure the device property is updated
            var be = slider.GetBindingExpression(System.Windows.Controls.Slider.ValueProperty);
            if (be == null) return;
            be.UpdateSource();
        }

        /// <summary>
        /// Returns the first match in depth-first pre-order, or null if there is none; the parent
        /// itself is never tested.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                {
                    return t;
                }
                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                {
                    return descendant;
                }
            }
            return null;
        }
    }
}
