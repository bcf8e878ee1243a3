/*
 * Shows a wheel's LEDs from its data context, rotates the main viewbox by a bindable angle, and
 * adds an LED to the device when its rectangle is clicked. The constructor attaches tooltip and
 * drag-select helpers. A click recovers the LED index from the rectangle's Fill binding path.
 */
using System.Runtime;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Hardware;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.MLD {
	public partial class WheelUserControl : UserControl {
		public static readonly DependencyProperty ControlStyleProperty = DependencyProperty.Register("ControlStyle", typeof(ControlStyle), typeof(WheelUserControl), new PropertyMetadata(ControlStyle.Led));
		/// <summary>
		/// Each change replaces the viewbox's LayoutTransform, so rotation also changes the space
		/// the control takes in layout, not just how it is drawn.
		/// </summary>
		public static readonly DependencyProperty OrientationAngleProperty = DependencyProperty.Register("OrientationAngle", typeof(double), typeof(WheelUserControl), new PropertyMetadata(0d, OnOrientationAngleChanged));

		internal ControlStyle ControlStyle {
			get => (ControlStyle)GetValue(ControlStyleProperty);
			set => SetValue(ControlStyleProperty, value);
		}

		public double OrientationAngle {
			get => (double)GetValue(OrientationAngleProperty);
			set => SetValue(OrientationAngleProperty, value);
		}

		private static void OnOrientationAngleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
			var control = d as WheelUserControl;
			if (control != null) {
				control.MainViewbox.LayoutTransform = new RotateTransform((double)e.NewValue);
			}
		}

		public WheelUserControl() {
			InitializeComponent();

			LedNumberToolTips.Attach(this);
			// The device is read through a lambda, so a DataContext set after construction is
			// still seen.
			LedDragSelect.Attach(this, () => (DataContext as RaceDirector.Hardware.Miscellaneous.MLD)?.LedDevice);
		}
		private void LedClick(object sender, RoutedEventArgs e) {
			var led = sender as Rectangle;
			var wheel = DataContext as RaceDirector.Hardware.Miscellaneous.MLD;
			// LED number is bound as part of Fill binding path e.g. "LedDevice.Leds[123]"
			var fillBindingExpression = led?.GetBindingExpression(Rectangle.FillProperty);
			if (fillBindingExpression != null && wheel?.LedDevice != null) {
				var path = fillBindingExpression.ParentBinding.Path.Path;
				// Only the first bracketed number counts, so "LedDevice.Leds[123]" yields 123. A
				// path without one leaves the click ignored.
				var m = Regex.Match(path, @"\[(\d+)\]");
				if (m.Success) {
					var ledNum = int.Parse(m.Groups[1].Value);
					wheel.LedDevice.AddLed(ledNum);
				}
			}
		}

	}
}
