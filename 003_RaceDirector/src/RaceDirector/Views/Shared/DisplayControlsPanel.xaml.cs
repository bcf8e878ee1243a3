/*
 * Builds a WPF panel of dash and display controls whose data lives on an untyped controller
 * object, reached only through reflection. The panel is its own DataContext. Each pass-through
 * property looks up the controller member by name on every read and writes back the same way.
 * Bindings therefore see new controller state only after PropertyChanged fires for that name,
 * which RefreshDisplayProperties raises in bulk. Click and selection handlers forward to
 * controller methods found by name. Brightness is mirrored between a slider and a percent text
 * box, and a shared flag keeps each side's handler from re-triggering the other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using RaceDirector;
using RaceDirector.Classes;

namespace RaceDirector.Views.Shared
{
    public partial class DisplayControlsPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Compared by reference in the DisplayDevice setter, so only a different object instance
        /// triggers the refresh.
        /// </summary>
        private object _displayDevice;
        /// <summary>
        /// Untyped, so every pass-through property below finds its controller member by name at run
        /// time.
        /// </summary>
        private object _displayController;
        private ICommand _controllerBindingCommand;

        // Configuration flags with default values
        private bool _showDashButton = true;
        private bool _showDashBinding = false;
        private bool _showDashPreferences = false;
        private bool _showDisplayDeviceSelection = false;
        private bool _showAdditionalBindings = false;
        private bool _showHelperText = false;
        private bool _showBrightness = true;
        private string _dashSectionTitle = "Current Dash";
        private string _helperText = "";

        /// <summary>
        /// Defaults to true, and the callback runs only when the value actually changes. Cards keep
        /// their normal styling until the property is set false, and setting it back to true clears
        /// the banner overrides.
        /// </summary>
        public static readonly DependencyProperty ShowCardBackgroundsProperty =
            DependencyProperty.Register(
                "ShowCardBackgrounds",
                typeof(bool),
                typeof(DisplayControlsPanel),
                new PropertyMetadata(true, (d, e) => ((DisplayControlsPanel)d).ApplyCardBackgrounds()));

        // The display device shown by this panel
        public object DisplayDevice
        {
            get => _displayDevice;
            set
            {
                // For object operands != compares references: a distinct but equal object still
                // refreshes, while reassigning the same instance does nothing.
                if (_displayDevice != value)
                {
                    _displayDevice = value;
                    OnPropertyChanged(nameof(DisplayDevice));
                    // Raises change notices for every controller-backed property so bindings
                    // re-read them; those getters read DisplayController, not the device assigned
                    // here.
                    RefreshDisplayProperties();
                }
            }
        }

        // Banner mode: when false, cards are transparent
        public bool ShowCardBackgrounds
        {
            get => (bool)GetValue(ShowCardBackgroundsProperty);
            set => SetValue(ShowCardBackgroundsProperty, value);
        }

        /// <summary>
        /// Toggles the card backgrounds, borders, padding and margins.
        /// </summary>
        private void ApplyCardBackgrounds()
        {
            // A card that is still null is skipped instead of throwing.
            Border[] cards = { DashCard, ControlsCard };
            foreach (Border card in cards)
            {
                if (card == null) continue;
                if (ShowCardBackgrounds)
                {
                    // Restore the default card styling
                    card.ClearValue(Border.BackgroundProperty);
                    // ClearValue removes the local values that banner mode wrote, so whatever the
                    // card's style or the property defaults provide applies again.
                    card.ClearValue(Border.BorderBrushProperty);
                    card.ClearValue(Border.PaddingProperty);
                    card.ClearValue(FrameworkElement.MarginProperty);
                }
                else
                {
                    // Banner mode: no backgrounds, tighter spacing
                    card.Background = Brushes.Transparent;
                    card.BorderBrush = Brushes.Transparent;
                    card.Padding = new Thickness(0);
                    // Keeps a 30-unit gap below each card even though padding is removed.
                    card.Margin = new Thickness(0, 0, 0, 30);
                }
            }
        }

        // The controller whose members this panel reads and invokes
        public object DisplayController
        {
            get => _displayController;
            // Assigning the controller raises no notification, so bindings see its values only
            // after RefreshPropertiesExternal or a DisplayDevice change raises the notices.
            set => _displayController = value;
        }

        // Configurable visibility options
        public bool ShowDashButton
        {
            get => _showDashButton;
            // CallerMemberName supplies the property name, so each of these setters notifies under
            // its own name and stays silent when the value is unchanged.
            set => SetField(ref _showDashButton, value);
        }

        public bool ShowDashBinding
        {
            get => _showDashBinding;
            set => SetField(ref _showDashBinding, value);
        }

        public bool ShowDashPreferences
        {
            get => _showDashPreferences;
            set => SetField(ref _showDashPreferences, value);
        }

        public bool ShowDisplayDeviceSelection
        {
            get => _showDisplayDeviceSelection;
            set => SetField(ref _showDisplayDeviceSelection, value);
        }

        public bool ShowAdditionalBindings
        {
            get => _showAdditionalBindings;
            set => SetField(ref _showAdditionalBindings, value);
        }

        public bool ShowHelperText
        {
            get => _showHelperText;
            set => SetField(ref _showHelperText, value);
        }

        public bool ShowBrightness
        {
            get => _showBrightness;
            set => SetField(ref _showBrightness, value);
        }

        // Configurable text options
        public string DashSectionTitle
        {
            get => _dashSectionTitle;
            set => SetField(ref _dashSectionTitle, value);
        }

        public string HelperText
        {
            get => _helperText;
            set => SetField(ref _helperText, value);
        }

        // ActiveDash from DisplayController
        public DashMetadata ActiveDash => GetPropertyValue<DashMetadata>(nameof(ActiveDash));

        // Brightness from DisplayController
        public byte Brightness
        {
            get
            {
                // Returns 0 when no controller is set or its Brightness property is not declared
                // exactly as byte.
                return GetPropertyValue<byte>(nameof(Brightness));
            }
            set
            {
                // T is inferred as byte here, which decides both the type check on the controller
                // property and whether the ActiveDevice fallback in SetPropertyValue is tried.
                SetPropertyValue(nameof(Brightness), value);
                // Notified even when neither the controller nor the fallback device accepted the
                // value, so bindings re-read whatever the getter now returns.
                OnPropertyChanged(nameof(Brightness));
            }
        }

        // NextPageBinding from DisplayController
        public DirectInputManager.ControllerBinding NextPageBinding => GetPropertyValue<DirectInputManager.ControllerBinding>(nameof(NextPageBinding));

        // PreviousPageBinding from DisplayController
        public DirectInputManager.ControllerBinding PreviousPageBinding => GetPropertyValue<DirectInputManager.ControllerBinding>(nameof(PreviousPageBinding));

        // LaunchPracticeBinding from DisplayController
        public DirectInputManager.ControllerBinding LaunchPracticeBinding => GetPropertyValue<DirectInputManager.ControllerBinding>(nameof(LaunchPracticeBinding));

        public ICommand ControllerBindingCommand
        {
            get => _controllerBindingCommand;
            set
            {
                // Unlike the SetField setters, this raises the notice even when the same command
                // is assigned again.
                _controllerBindingCommand = value;
                OnPropertyChanged(nameof(ControllerBindingCommand));
            }
        }


        // SelectedDisplayDevice from DisplayController
        public object SelectedDisplayDevice
        {
            // Needs the controller property declared as object; any other declared type makes this
            // return null.
            get => GetPropertyValue<object>(nameof(SelectedDisplayDevice));
            set
            {
                // The value is typed object, so T is object and the write happens only for a
                // writable property declared as object; there is no fallback for this name.
                SetPropertyValue(nameof(SelectedDisplayDevice), value);
                OnPropertyChanged(nameof(SelectedDisplayDevice));
            }
        }

        // AvailableDisplayDevices from DisplayController
        public IEnumerable<object> AvailableDisplayDevices => GetPropertyValue<IEnumerable<object>>(nameof(AvailableDisplayDevices));

        // Flag to prevent infinite update loops between slider and text box
        private bool _updatingBrightness = false;

        public DisplayControlsPanel()
        {
            // Creates the named elements the handlers use; the DataContext assignment that follows
            // points the markup's bindings at this panel's forwarding properties.
            InitializeComponent();

            // Set the DataContext to this instance
            this.DataContext = this;
        }


        // Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        // This method is called by the Set accessor of each property
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // Individual property setters to better track changes
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses the type's default equality, so strings compare by value; an equal assignment
            // returns false without raising PropertyChanged.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        // Refresh all properties to ensure they reflect the latest state
        private void RefreshDisplayProperties()
        {
            // Force refresh of all computed properties
            OnPropertyChanged(nameof(ActiveDash));
            // Each notice makes bound targets call the getter again, which re-reads the controller
            // by reflection; the panel caches none of these values.
            OnPropertyChanged(nameof(Brightness));
            OnPropertyChanged(nameof(NextPageBinding));
            OnPropertyChanged(nameof(PreviousPageBinding));
            OnPropertyChanged(nameof(LaunchPracticeBinding));
            // ControllerBindingCommand is stored on the panel, not the controller, yet is
            // renotified with the rest.
            OnPropertyChanged(nameof(ControllerBindingCommand));
            OnPropertyChanged(nameof(SelectedDisplayDevice));
            OnPropertyChanged(nameof(AvailableDisplayDevices));

        }

        /// <summary>
        /// Reissues all notices, then updates the missing-font warning from the current controller.
        /// </summary>
        public void RefreshPropertiesExternal()
        {
            // Force refresh of all computed properties
            RefreshDisplayProperties();

            if (DisplayController != null)
            {
                // Find missingFonts property in controller
                var missingFontsProperty = DisplayController.GetType().GetProperty("missingFonts",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // Update warning visibility if property exists
                if (missingFontsProperty != null)
                {
                    // Non-public members are searched too. Visibility changes only when the value
                    // is a List<string>: two names give Visible and an empty list gives Collapsed.
                    // Any other type or null leaves warningBorder as it was.
                    var missingFonts = missingFontsProperty.GetValue(DisplayController) as List<string>;
                    if (missingFonts != null)
                    {
                        warningBorder.Visibility = missingFonts.Count > 0 ?
                            Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }



        // Helper method to get property values from DisplayController using reflection
        private T GetPropertyValue<T>(string propertyName)
        {
            // Looked up by exact name among public instance properties on every call; no member
            // info is cached.
            if (DisplayController != null)
            {
                var property = DisplayController.GetType().GetProperty(propertyName);
                // The declared type must equal T exactly, so a List<object> property does not
                // match IEnumerable<object> and an int Brightness does not match byte; both fall
                // through to default.
                if (property != null && property.PropertyType == typeof(T))
                {
                    return (T)property.GetValue(DisplayController);
                }
            }
            // default is null for reference types and 0 for byte, which is what bindings see when
            // no controller is attached.
            return default;
        }

        // Helper method to set property values in DisplayController using reflection
        private void SetPropertyValue<T>(string propertyName, T value)
        {
            if (DisplayController != null)
            {
                var property = DisplayController.GetType().GetProperty(propertyName);
                // Writes only to a writable property whose declared type equals the inferred T.
                if (property != null && property.CanWrite && property.PropertyType == typeof(T))
                {
                    property.SetValue(DisplayController, value);
                }
                else if (propertyName == "Brightness")
                {
                    // Try to set Brightness through ActiveDevice
                    var activeDeviceProperty = DisplayController.GetType().GetProperty("ActiveDevice");
                    // Fallback chain: ActiveDevice, then its DisplayDevice, then that object's
                    // Brightness. The null-conditional steps stop quietly at any missing link.
                    var activeDevice = activeDeviceProperty?.GetValue(DisplayController);

                    var displayDeviceProperty = activeDevice?.GetType().GetProperty("DisplayDevice");
                    var displayDevice = displayDeviceProperty?.GetValue(activeDevice);

                    var brightnessProperty = displayDevice?.GetType().GetProperty("Brightness");
                    if (brightnessProperty != null && brightnessProperty.CanWrite)
                    {
                        // The value arrives boxed as a byte, so PropertyInfo.SetValue needs this
                        // property to accept a byte.
                        brightnessProperty.SetValue(displayDevice, value);
                    }
                }
            }
        }

        // ===== Command Handlers =====

        // Event handler for opening dash selection
        public void OpenDashSelection(object sender, RoutedEventArgs e)
        {
            // Each handler forwards its own sender and event args, so the target controller method
            // must take two parameters compatible with them.
            InvokeControllerMethod("OpenDashSelection", sender, e);
        }

        public void OpenMissingFonts(object sender, RoutedEventArgs e)
        {
            // Invoke the method with parameters so it can be triggered from a Click handler
            InvokeControllerMethod("openMissingFonts", sender, e);
        }

        public void OpenFontsFolder(object sender, MouseButtonEventArgs e)
        {
            // Mouse events are forwarded as a fresh RoutedEventArgs, so the target can share the
            // (object, RoutedEventArgs) shape of the click handlers.
            InvokeControllerMethod("OpenMissingFonts", sender, new RoutedEventArgs());
        }

        // Event handler for opening dash preferences
        public void OpenDashPreferences(object sender, RoutedEventArgs e)
        {
            InvokeControllerMethod("OpenDashPreferences", sender, e);
        }

        // Event handler for identifying screen
        public void IdentifyScreen(object sender, RoutedEventArgs e)
        {
            InvokeControllerMethod("IdentifyScreen", sender, e);
        }

        // Event handler for screen selection change
        public void DisplayDeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The controller method is looked up as ScreenSelectionChanged, not by this handler's
            // name.
            InvokeControllerMethod("ScreenSelectionChanged", sender, e);
        }

        // Helper method to find and invoke methods with parameters
        private void InvokeControllerMethod(string methodName, params object[] parameters)
        {
            if (DisplayController != null)
            {
                // Non-public methods are included, so controller handlers need not be public.
                MethodInfo method = DisplayController.GetType().GetMethod(methodName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                // Without a controller, or when no instance method of that name exists, nothing is
                // invoked.
                method?.Invoke(DisplayController, parameters);
            }
        }

        // ===== Brightness Control Event Handlers =====

        private void DecrementButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the x:Name of the slider it steps, and FindName resolves it
            // in this control's namescope.
            Button button = (Button)sender;
            // Steps down by one TickFrequency and clamps: 50 with a tick of 5 gives 45, and 3 with
            // a minimum of 0 gives 0 rather than -2.
            if (FindName(button.Tag.ToString()) is Slider slider)
                slider.Value = Math.Max(slider.Minimum, slider.Value - slider.TickFrequency);
        }

        private void IncrementButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // Mirrors the decrement: 98 with a tick of 5 and a maximum of 100 gives 100.
            if (FindName(button.Tag.ToString()) is Slider slider)
                slider.Value = Math.Min(slider.Maximum, slider.Value + slider.TickFrequency);
        }

        /// <summary>
        /// The pattern matches exactly one digit, so any text composition that is not a single
        /// digit, such as a percent sign or a letter, is blocked.
        /// </summary>
        private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Allow only numeric input
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]$");
        }


        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Set while one handler writes to the other control; returning here stops the slider
            // and the text box from updating each other in a loop.
            if (_updatingBrightness) return;

            _updatingBrightness = true;
            // Truncates toward zero and appends a percent sign, so 42.7 shows as 42%.
            BrightnessInput.Text = ((int)e.NewValue).ToString() + "%";
            _updatingBrightness = false;

            // Trigger binding update to ensure the source property is updated
            var bindingExpression = BrightnessSlider.GetBindingExpression(Slider.ValueProperty);
            // Pushes the slider value through its binding at once, which reaches the Brightness
            // setter and from there the controller.
            bindingExpression?.UpdateSource();

            // Trigger PropertyChanged explicitly for Brightness
            OnPropertyChanged(nameof(Brightness));
        }

        private void BrightnessInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingBrightness) return;

            var textBox = sender as TextBox;
            if (textBox != null)
            {
                // Strips everything except digits so the percent suffix does not block parsing:
                // "75%" becomes 75. An empty result, or a number too large for int, fails TryParse
                // and leaves the slider unchanged.
                string cleanedText = Regex.Replace(textBox.Text, "[^0-9]", "");
                if (int.TryParse(cleanedText, out int value))
                {
                    _updatingBrightness = true;
                    // Clamped to the slider range, so 150 with a maximum of 100 sets 100. The box
                    // text itself is normalised only when focus leaves.
                    BrightnessSlider.Value = Math.Max(BrightnessSlider.Minimum,
                                            Math.Min(BrightnessSlider.Maximum, value));
                    _updatingBrightness = false;
                }
            }
        }

        private void BrightnessInput_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                // Remove any non-numeric characters
                string cleanedText = Regex.Replace(textBox.Text, "[^0-9]", "");

                // Parse and clamp the value to slider's range
                if (!int.TryParse(cleanedText, out int value))
                {
                    // Empty or unparseable text falls back to the current slider value, so leaving
                    // the box always restores a valid figure.
                    value = (int)BrightnessSlider.Value;
                }

                // Clamp the value to slider's minimum and maximum
                value = (int)Math.Max(BrightnessSlider.Minimum,
                         Math.Min(BrightnessSlider.Maximum, value));

                // Update slider and textbox
                _updatingBrightness = true;
                BrightnessSlider.Value = value;
                // Rewrites the box in the same "42%" form the slider handler uses, inside the
                // guard so TextChanged ignores it.
                textBox.Text = value.ToString() + "%";
                _updatingBrightness = false;
            }
        }

        private void BrightnessSlider_Loaded(object sender, RoutedEventArgs e)
        {
            var slider = sender as Slider;
            if (slider != null)
            {
                // Try to find the Track iteratively
                var track = FindVisualChild<Track>(slider);

                // When the slider's template has no Track, track clicks keep their default
                // behaviour.
                if (track != null)
                {
                    // Attach handlers directly without manual template assembly
                    if (track.DecreaseRepeatButton != null)
                    {
                        // Marking the press handled keeps the repeat button from taking its normal
                        // step, so a track click moves the thumb straight to the pointer instead.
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
                }
            }
        }
        private void BrightnessSlider_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var slider = sender as Slider;
            if (slider != null)
            {
                // Scroll up increases, scroll down decreases
                double increment = e.Delta > 0 ? 1 : -1;

                // Moves by exactly 1 per wheel event, whatever the Delta size or TickFrequency: 40
                // scrolled down becomes 39.
                double newValue = slider.Value + increment;

                // Clamp within range
                if (newValue < slider.Minimum) newValue = slider.Minimum;
                if (newValue > slider.Maximum) newValue = slider.Maximum;

                // Clamped before assignment so the slider never receives an out-of-range value;
                // setting Value also raises ValueChanged, which refreshes the text box.
                slider.Value = newValue;

                // Explicitly update binding source
                var bindingExpression = slider.GetBindingExpression(Slider.ValueProperty);
                bindingExpression?.UpdateSource();

                // Notify property explicitly
                OnPropertyChanged(nameof(Brightness));

                // Prevent page from scrolling if needed
                e.Handled = true;
            }
        }
        private void JumpToMousePosition(Slider slider, Track track, MouseButtonEventArgs e)
        {
            var position = e.GetPosition(track);
            // ValueFromPoint maps the pointer's position along the track to a slider value.
            double value = track.ValueFromPoint(position);

            if (slider.IsSnapToTickEnabled && slider.TickFrequency > 0)
            {
                // Snaps to the nearest tick: 47.3 with a tick of 5 gives round(9.46) × 5 = 45.
                // Math.Round sends halves to the even neighbour, so 42.5 gives 40 and 47.5 gives
                // 50.
                value = Math.Round(value / slider.TickFrequency) * slider.TickFrequency;
            }

            // Clamp value within range
            if (value < slider.Minimum) value = slider.Minimum;
            // Clamping comes after snapping because a snapped value can land past either end: 97.6
            // with a tick of 5 snaps to 100, above a maximum of 98.
            if (value > slider.Maximum) value = slider.Maximum;

            slider.Value = value;

            // Force update the binding source explicitly
            var bindingExpression = slider.GetBindingExpression(Slider.ValueProperty);
            // Updates the source explicitly, as the wheel and value-changed paths do, so the
            // controller sees the jump immediately.
            bindingExpression?.UpdateSource();

            // Trigger property changed explicitly
            OnPropertyChanged(nameof(Brightness));
        }

        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            // Searches depth-first with children in index order: a match anywhere in an earlier
            // branch wins over later siblings, and null comes back when there is none.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                {
                    return typedChild;
                }

                var result = FindVisualChild<T>(child);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }
    }
}
