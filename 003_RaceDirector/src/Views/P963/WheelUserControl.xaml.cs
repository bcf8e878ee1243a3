using RaceDirector.Hardware;
using static RaceDirector.Hardware.DeviceProperties;
using RaceDirector.Views.LedEffects;
using RaceDirector.Views.Shared;
using RaceDirector.Views.P963;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Shapes;
using RaceDirector.Hardware.Steering_Wheels;
using Button = System.Windows.Controls.Button;
using GroupBox = System.Windows.Controls.GroupBox;
using Path = System.Windows.Shapes.Path;
using UserControl = System.Windows.Controls.UserControl;
using Wpf.Ui.Input;

namespace RaceDirector.Views.P963
{
    /// <summary>
    /// Interaction logic for WheelUserControl.xaml
    /// </summary>
    public partial class WheelUserControl : UserControl
    {
        /// <summary>
        /// DependencyProperty for ControlStyle. This allows DependencyObjects
        /// to correctly update when it changes.
        /// </summary>
        public static readonly DependencyProperty ControlStyleProperty =
            DependencyProperty.Register("ControlStyle", typeof(ControlStyle), typeof(WheelUserControl),
                new PropertyMetadata(ControlStyle.Led));

        /// <summary>
        /// DependencyProperty for ShowEncoderLabels. Controls visibility of encoder LED labels.
        /// </summary>
        public static readonly DependencyProperty ShowEncoderLabelsProperty =
            DependencyProperty.Register("ShowEncoderLabels", typeof(bool), typeof(WheelUserControl),
                new PropertyMetadata(false));

        // Dependency Property to control the display style of the wheel
        internal ControlStyle ControlStyle
        {
            get { return (ControlStyle)GetValue(ControlStyleProperty); }
            set { SetValue(ControlStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether to show the "ABS"/"REL" labels on encoder LEDs
        /// </summary>
        public bool ShowEncoderLabels
        {
            get { return (bool)GetValue(ShowEncoderLabelsProperty); }
            set { SetValue(ShowEncoderLabelsProperty, value); }
        }

        /// <summary>
        /// Command to toggle encoder mode when clicking the label
        /// </summary>
        public RelayCommand<string> ToggleEncoderMode
        {
            get => new RelayCommand<string>(ToggleEncoder);
        }

        private void ToggleEncoder(string encoderIndex)
        {
            int index;
            var device = DataContext as Porsche_963;
            if (device == null || device.EncoderSettings == null) return;
            if (!int.TryParse(encoderIndex, out index) || index < 0 || index >= device.EncoderSettings.Length) return;

            // Toggle Absolute <-> Relative
            device.EncoderSettings[index] = device.EncoderSettings[index] == EncoderSetting.Absolute
                ? EncoderSetting.Incremental
                : EncoderSetting.Absolute;

            // Refresh encoder positions
            device.EncoderPositions = device.ButtonDevice.GetEncoderPosition(true);

            // Apply to hardware
            Task.Run(async () => await device.ButtonDevice.SetEncoderMode(device.EncoderSettings));
        }

        /// <summary>
        /// View UserControl that display the P963 SteeringWheel for selecting and controlling Leds
        /// </summary>
        public WheelUserControl()
        {
            InitializeComponent();
            LedNumberToolTips.Attach(this);

            Loaded += WheelUserControl_Loaded;
            Unloaded += WheelUserControl_Unloaded;
        }

        private void WheelUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Don't subscribe to events if this is a thumbnail (device selector screen)
            if (ControlStyle == ControlStyle.Thumbnail)
                return;

            // Subscribe to encoder effect view events
            LedEffectView.EncoderEffectOpened += OnEncoderEffectOpened;
            LedEffectView.EncoderEffectClosed += OnEncoderEffectClosed;
        }

        private void WheelUserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Don't unsubscribe if this was never subscribed (thumbnail)
            if (ControlStyle == ControlStyle.Thumbnail)
                return;

            // CRITICAL: Unsubscribe from global events to prevent memory leaks and cross-device pollution
            // When this WheelUserControl is destroyed (e.g., user switches to a different wheel),
            // we must stop listening for effect open/close events from the previous device.
            LedEffectView.EncoderEffectOpened -= OnEncoderEffectOpened;
            LedEffectView.EncoderEffectClosed -= OnEncoderEffectClosed;

            // Reset visibility state to avoid stale labels on cross-device navigation
            ShowEncoderLabels = false;

            // Release blocked LEDs of the device
            if (DataContext is Porsche_963 device)
            {
                if (device.LedDevice != null)
                {
                    // Unblock and reset the LEDs when control is unloaded
                    if (device.LedDevice.BlockLedsStatus)
                    {
                        device.LedDevice.UnBlockLeds();
                        device.LedDevice.ResetShowLeds();
                    }
                }
            }
        }

        /// <summary>
        /// Called when an effect opens in the global panel view
        /// </summary>
        private void OnEncoderEffectOpened(Type deviceType)
        {
            // Only show labels if the opened effect is for a P963 wheel
            if (deviceType != null && typeof(Porsche_963).IsAssignableFrom(deviceType))
            {
                ShowEncoderLabels = true;
            }
        }

        /// <summary>
        /// Called when an effect closes in the global panel view
        /// </summary>
        private void OnEncoderEffectClosed(Type deviceType)
        {
            // Only hide labels if the closed effect is for a P963 wheel
            if (deviceType != null && typeof(Porsche_963).IsAssignableFrom(deviceType))
            {
                ShowEncoderLabels = false;
            }
        }

        /// <summary>
        /// Handler for ABS/REL label clicks to toggle encoder LED effect selection
        /// </summary>
        private void EncoderLabel_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag != null)
            {
                if (int.TryParse(element.Tag.ToString(), out int encoderIndex))
                {
                    // Raise the event to notify the effect view
                    EncoderEffectView.RaiseEncoderLabelClicked(encoderIndex);
                }
            }
        }

        private void LedClick(object sender, RoutedEventArgs e)
        {
            Ellipse btn = sender as Ellipse;
            Porsche_963 device = DataContext as Porsche_963;

            var bindingExpression = btn.GetBindingExpression(Ellipse.FillProperty);
            if (bindingExpression != null)
            {
                string bindingPath = bindingExpression.ParentBinding.Path.Path;
                var match = Regex.Match(bindingPath, @"\[(\d+)\]");

                if (match.Success)
                {
                    int index = int.Parse(match.Groups[1].Value);
                    device.LedDevice.AddLed(index);
                }
            }
        }

        /// <summary>
        /// Handle clicks on special LED Canvas elements (encoders)
        /// Finds the Path child and extracts the LED index from its binding
        /// </summary>
        private void SpecialLedClick(object sender, RoutedEventArgs e)
        {
            Canvas canvas = sender as Canvas;
            Path path = canvas.Children.OfType<Path>().FirstOrDefault();

            if (path != null)
            {
                Porsche_963 device = DataContext as Porsche_963;

                // Get the binding from the Path, not the Canvas
                System.Windows.Data.Binding bindingObj = BindingOperations.GetBinding(path, Path.FillProperty);
                if (bindingObj is System.Windows.Data.Binding binding)
                {
                    string bindingPath = binding.Path.Path;
                    var match = Regex.Match(bindingPath, @"\[(\d+)\]");

                    if (match.Success)
                    {
                        int index = int.Parse(match.Groups[1].Value);
                        device.LedDevice.AddLed(index);
                    }
                }
            }
        }
    }
}
