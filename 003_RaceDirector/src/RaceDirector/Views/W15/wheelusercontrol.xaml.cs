/*
 * Backs the W15 wheel view, whose DataContext is expected to be a Mercedes_W15. A ControlStyle
 * dependency property defaults to Led. The ToggleEncoderMode command flips one encoder between
 * absolute and incremental and then pushes all encoder settings to the device. Clicking an LED
 * ellipse adds that LED, by index, to the device's LED device.
 */
using RaceDirector.Classes;
using RaceDirector.Views.Shared;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RaceDirector.Views.W15
{
    public partial class WheelUserControl : UserControl
    {
        public static readonly DependencyProperty ControlStyleProperty = DependencyProperty.Register(
            "ControlStyle",
            typeof(ControlStyle),
            typeof(WheelUserControl), 
            new PropertyMetadata(ControlStyle.Led));
        internal ControlStyle ControlStyle
        {
            get => (ControlStyle)GetValue(ControlStyleProperty);
            set => SetValue(ControlStyleProperty, value);
        }
        /// <summary>
        /// A new command wrapping ToggleEncoder is built on every read of this property.
        /// </summary>
        public Wpf.Ui.Input.RelayCommand<string> ToggleEncoderMode =>
        new Wpf.Ui.Input.RelayCommand<string>(
            new Action<string>(ToggleEncoder)
        );

        public WheelUserControl()
        {
            InitializeComponent();
            LedNumberToolTips.Attach(this);
        }
        /// <summary>
        /// encoderIndex is the command parameter text, so "2" toggles EncoderSettings[2]; any
        /// setting other than Absolute becomes Absolute.
        /// </summary>
        private void ToggleEncoder(string encoderIndex)
        {
            var Device = DataContext as Hardware.Steering_Wheels.Mercedes_W15;
            
            // Toggle the encoder setting
            Hardware.DeviceProperties.EncoderSetting  newSetting = Device.EncoderSettings[int.Parse(encoderIndex)] == Hardware.DeviceProperties.EncoderSetting .Absolute
                ? Hardware.DeviceProperties.EncoderSetting .Incremental
                : Hardware.DeviceProperties.EncoderSetting .Absolute;
            
            // After the setting is stored, Rotaries is reread for the view. The device write then
            // runs on the thread pool unawaited, so the click returns at once.
            Device.EncoderSettings[int.Parse(encoderIndex)] = newSetting;
            
            // Force update the encoder position to trigger UI update
            Device.Rotaries = Device.ButtonDevice.GetEncoderPosition(true);
            
            // Apply the encoder settings to the device
            _ = Task.Run(async () => await Device.ButtonDevice.SetEncoderMode(Device.EncoderSettings));
        }
        private void LedClick(object sender, RoutedEventArgs e)
        {
            Ellipse ellipse = sender as Ellipse;
            var Device = DataContext as Hardware.Steering_Wheels.Mercedes_W15;
            
            // Get the bound LED number from the existing binding
            System.Windows.Data.BindingExpression bindingExpression = ellipse.GetBindingExpression(Shape.FillProperty);
            // Ellipses whose Fill is not bound, or whose path has no bracketed number, are
            // ignored.
            if (bindingExpression != null)
            {
                string bindingPath = bindingExpression.ParentBinding.Path.Path;
                // This matches the LedState[number] indexer path using regex
                var match = Regex.Match(bindingPath, @"\[(\d+)\]");
                if (match.Success)
                {
                    // The first bracketed number in the path is the LED index: "LedState[12]"
                    // yields 12 and calls AddLed(12).
                    int ledNumber = int.Parse(match.Groups[1].Value);
                    Device.LedDevice.AddLed(ledNumber);
                }
            }
        }
    }
}
