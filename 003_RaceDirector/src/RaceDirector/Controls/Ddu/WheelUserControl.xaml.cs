/*
 * Code-behind for a wheel control whose LED shapes turn a click into an LED selection on the bound
 * DDU5. Each click handler reads the shape's Fill binding path, takes the first bracketed number
 * in it as the LED index, and passes that index to the device's LED device.
 */
using RaceDirector.Hardware.DDUs;
using RaceDirector.Views.Shared;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using System.Text.RegularExpressions;

namespace RaceDirector.Views.DDU
{
    /// <summary>
    /// Interaction logic for WheelUserControl.xaml
    /// </summary>
    public partial class WheelUserControl : UserControl
    {
        //This is set by the user
        internal ControlStyle ControlStyle
        {
            // Defaults to Led through the registered metadata when never set.
            get { return (ControlStyle)GetValue(ControlStyleProperty); }
            set { SetValue(ControlStyleProperty, value); }
        }

        // Register the DependencyProperty
        public static readonly DependencyProperty ControlStyleProperty =
            DependencyProperty.Register("ControlStyle", typeof(ControlStyle), typeof(WheelUserControl), new PropertyMetadata(ControlStyle.Led));

        public WheelUserControl()
        {
            InitializeComponent();
            // Tooltips are attached after InitializeComponent, since they need the loaded XAML
            // tree.
            LedNumberToolTips.Attach(this);
        }

        private void LedClick(object sender, RoutedEventArgs e)
        {
            var node = sender as Rectangle;
            var dev = DataContext as DDU5;

            // Shapes with no binding on Fill ignore the click.
            var master = node.GetBindingExpression(Rectangle.FillProperty);
            if (master != null)
            {
                string input = master.ParentBinding.Path.Path;
                // For a path such as Leds[12].Color this captures 12; a path without a bracketed
                // number selects nothing.
                Match match = Regex.Match(input, @"\[(\d+)\]");
                if (match.Success)
                {
                    int ledId = int.Parse(match.Groups[1].Value);
                    dev.LedDevice.AddLed(ledId);
                }
            }            
        }

        private void BrowsLedClick(object sender, RoutedEventArgs e)
        {
            var node = sender as Ellipse;
            var dev = DataContext as DDU5;

            // Same lookup as LedClick, but for ellipse shapes.
            var master = node.GetBindingExpression(Rectangle.FillProperty);
            if (master != null)
            {
                string input = master.ParentBinding.Path.Path;
                Match match = Regex.Match(input, @"\[(\d+)\]");
                if (match.Success)
                {
                    int ledId = int.Parse(match.Groups[1].Value);
                    dev.LedDevice.AddLed(ledId);
                }
            }
        }
    }
}
