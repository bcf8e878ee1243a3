/*
 * Code-behind for a wheel view that shows or hides parts of its layout depending on which wheel
 * object is its DataContext, and turns clicks on LED shapes into LED indices for that wheel's
 * LedDevice. The LED index is not stored on the shape. Each click handler reads the shape's Fill
 * binding path and parses the first bracketed number in it, so the XAML bindings must index into a
 * collection for a click to register. ApplyWheelVariant runs on every DataContext change.
 */
using System.Windows;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Interop;
using RaceDirector.Hardware.Steering_Wheels;

namespace RaceDirector.Views.GTSL_Pro
{
    /// <summary>
    /// Interaction logic for WheelUserControl.xaml
    /// </summary>
    public partial class WheelUserControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Registered as a dependency property so XAML can set or bind it. An instance that sets
        /// nothing reads ControlStyle.Led.
        /// </summary>
        public static readonly DependencyProperty ControlStyleProperty =
            DependencyProperty.Register(nameof(ControlStyle), typeof(ControlStyle), typeof(WheelUserControl),
                new PropertyMetadata(ControlStyle.Led));

        internal ControlStyle ControlStyle
        {
            get => (ControlStyle)GetValue(ControlStyleProperty);
            set => SetValue(ControlStyleProperty, value);
        }

        public WheelUserControl()
        {
            InitializeComponent();
            Views.Shared.LedNumberToolTips.Attach(this);
            // Variant visibility is re-evaluated whenever the DataContext changes, including when
            // it is inherited from a parent, rather than once at construction.
            DataContextChanged += (_, _) => ApplyWheelVariant();
        }

        private void ApplyWheelVariant()
        {
            // Any other DataContext, including null, gets the Pro layout: the Pro-only parts stay
            // visible and the Ultimate rev LEDs are collapsed.
            bool ultimate = DataContext is RaceDirector.Hardware.Steering_Wheels.Alnonor_GTSL_Ultimate;
            var proOnly = ultimate ? Visibility.Collapsed : Visibility.Visible;
            FrontEncoderTopRight.Visibility = proOnly;
            RotaryLedTopRight.Visibility = proOnly;
            RevLedsPro.Visibility = proOnly;
            RevLedsUltimate.Visibility = ultimate ? Visibility.Visible : Visibility.Collapsed;
        }

        // Individual LED click - add this LED only
        private void LedClick(object sender, RoutedEventArgs e)
        {
            var ellipse = sender as Ellipse;
            var wheel = DataContext as Hardware.Steering_Wheels.Alnonor_GTSL_Pro;
            
            var bindingExpression = ellipse.GetBindingExpression(Shape.FillProperty);
            if (bindingExpression != null)
            {
                string path = bindingExpression.ParentBinding.Path.Path;
                // Takes the first bracketed integer in the path. For example, a binding path
                // Leds[7].Brush yields 7, which is passed to AddLed. A path without brackets adds
                // nothing.
                var match = Regex.Match(path, @"\[(\d+)\]");
                if (match.Success)
                {
                    int ledIndex = int.Parse(match.Groups[1].Value);
                    wheel.LedDevice.AddLed(ledIndex);
                }
            }
        }

        // Special LED click - find the first path in the control and add its LED
        private void SpecialLedClick(object sender, MouseButtonEventArgs e)
        {
            // The handler is attached to a Canvas that groups a special LED's shapes. Any other
            // sender type is ignored.
            var container = sender as Canvas;
            if (container != null)
            {
                foreach (var child in container.Children)
                {
                    if (child is Path path)
                    {
                        var wheel = DataContext as Hardware.Steering_Wheels.Alnonor_GTSL_Pro;
                        var bindingExpression = path.GetBindingExpression(Shape.FillProperty);
                        if (bindingExpression != null)
                        {
                            string pathStr = bindingExpression.ParentBinding.Path.Path;
                            var match = Regex.Match(pathStr, @"\[(\d+)\]");
                            if (match.Success)
                            {
                                int ledIndex = int.Parse(match.Groups[1].Value);
                                wheel.LedDevice.AddLed(ledIndex);
                            }
                        }
                        // The loop stops at the first Path child even when that child's binding
                        // has no index, so later Path children are never tried.
                        break;
                    }
                }
            }
        }
    }
}
