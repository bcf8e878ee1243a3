/*
 * Code-behind for a buttonbox view whose DataContext is an AlnonorButtonbox. Clicks on LED
 * rectangles and funky LED paths read an index from the element's Fill binding path and pass it to
 * the device's LedDevice.AddLed. Controller-button rectangles instead raise left- or right-click
 * events carrying the index stored in their Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Text.RegularExpressions;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.Buttonbox
{
    public partial class WheelUserControl : UserControl
    {
        /// <summary>
        /// Registered with ControlStyle.Led as the default, so the control has a style value even
        /// before one is assigned.
        /// </summary>
        public static readonly DependencyProperty ControlStyleProperty =
                DependencyProperty.Register(nameof(ControlStyle), typeof(ControlStyle),
                    typeof(WheelUserControl), new PropertyMetadata(ControlStyle.Led));

        internal ControlStyle ControlStyle
        {
            get { return (ControlStyle)GetValue(ControlStyleProperty); }
            set { SetValue(ControlStyleProperty, value); }
        }


        public WheelUserControl()
        {
            InitializeComponent();

            // Called after InitializeComponent, so the control's XAML content is already loaded
            // when the tooltips are attached.
            LedNumberToolTips.Attach(this);
        }

        /// <summary>
        /// Handle LED rectangle click - toggle LED on/off
        /// </summary>
        private void LedClick(object sender, MouseButtonEventArgs e)
        {
            var rect = sender as Rectangle;
            var device = DataContext as AlnonorButtonbox;
            // Clicks are ignored unless the sender is a Rectangle and the DataContext is the
            // buttonbox.
            if (rect == null || device == null) return;

            // Get the binding expression to extract the LED index
            var bindingExpression = rect.GetBindingExpression(Shape.FillProperty);
            if (bindingExpression == null) return;

            var path = bindingExpression.ParentBinding.Path.Path;
            // The LED index is the first bracketed number in the binding path, so a path like
            // "Leds[7]" gives 7; a path without brackets does nothing.
            var match = Regex.Match(path, @"\[(\d+)\]");
            if (match.Success)
            {
                int ledIndex = int.Parse(match.Groups[1].Value);
                device.LedDevice.AddLed(ledIndex);
            }
        }

        // Events for click-to-remap functionality
        public event Action<int> ControllerButtonClicked;
        public event Action<int> ControllerButtonRightClicked;

        private void ControllerButtonClick(object sender, MouseButtonEventArgs e)
        {
            var rect = sender as Rectangle;
            var tag = rect?.Tag as string;
            // The Tag must hold an integer string, otherwise the click is dropped; mouse buttons
            // other than left and right raise no event.
            if (tag != null && int.TryParse(tag, out int buttonIndex))
            {
                if (e.ChangedButton == MouseButton.Left)
                    ControllerButtonClicked?.Invoke(buttonIndex);
                else if (e.ChangedButton == MouseButton.Right)
                    ControllerButtonRightClicked?.Invoke(buttonIndex);
            }
        }

        /// <summary>
        /// Handle funky LED click - toggle LED on/off
        /// LED index = 25 + funkyLedRN
        /// </summary>
        private void FunkyLedClick(object sender, MouseButtonEventArgs e)
        {
            var path = sender as System.Windows.Shapes.Path;
            var device = DataContext as AlnonorButtonbox;
            if (path == null || device == null) return;

            // Get the binding expression to extract the RevLightRN (funkyLedRN)
            var bindingExpression = path.GetBindingExpression(Shape.FillProperty);
            if (bindingExpression == null) return;

            var bindingPath = bindingExpression.ParentBinding.Path.Path;
            var match = Regex.Match(bindingPath, @"\[(\d+)\]");
            if (match.Success)
            {
                int funkyLedRN = int.Parse(match.Groups[1].Value);
                // LED on/off action index: 25 = first funky LED
                int ledIndex = 25 + funkyLedRN;
                device.LedDevice.AddLed(ledIndex);
            }
        }
    }
}
