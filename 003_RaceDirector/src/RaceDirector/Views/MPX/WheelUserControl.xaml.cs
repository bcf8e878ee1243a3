/*
 * Draws an MPX steering wheel as a WPF control whose LEDs can be clicked to add them to the
 * wheel's LED device. While an LED effect editor is open for a device whose type name contains
 * "MPX", it also shows encoder and funky-switch label overlays. It learns about those editors
 * through static LedEffectView events, which it subscribes to on Loaded and removes on Unloaded
 * unless the style is Thumbnail. Label clicks are forwarded by index to the effect views. An LED's
 * index is taken from the indexer in its Fill binding path and passed to the Grid_MPX data
 * context's LedDevice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Text.RegularExpressions;
using System.Linq;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Views.LedEffects;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.MPX
{
    /// <summary>Interaction logic for WheelUserControl.xaml</summary>
    public partial class WheelUserControl : UserControl
    {
        /// <summary>
        /// Defaults to Led. Thumbnail makes both Loaded and Unloaded return early, so thumbnails
        /// never react to effect events or unblock LEDs.
        /// </summary>
        public static readonly DependencyProperty ControlStyleProperty =
            DependencyProperty.Register(
                nameof(ControlStyle),
                typeof(ControlStyle),
                typeof(WheelUserControl),
                new PropertyMetadata(ControlStyle.Led));

        /// <summary>
        /// Defaults to false and is set only by the effect handlers below and by unloading, so
        /// labels stay hidden until an MPX effect editor opens.
        /// </summary>
        public static readonly DependencyProperty ShowEncoderLabelsProperty =
            DependencyProperty.Register(nameof(ShowEncoderLabels), typeof(bool), typeof(WheelUserControl), new PropertyMetadata(false));

        public static readonly DependencyProperty ShowFunkyLabelsProperty =
            DependencyProperty.Register(nameof(ShowFunkyLabels), typeof(bool), typeof(WheelUserControl), new PropertyMetadata(false));

        internal ControlStyle ControlStyle
        {
            get => (ControlStyle)GetValue(ControlStyleProperty);
            set => SetValue(ControlStyleProperty, value);
        }

        public bool ShowEncoderLabels
        {
            get => (bool)GetValue(ShowEncoderLabelsProperty);
            set => SetValue(ShowEncoderLabelsProperty, value);
        }

        public bool ShowFunkyLabels
        {
            get => (bool)GetValue(ShowFunkyLabelsProperty);
            set => SetValue(ShowFunkyLabelsProperty, value);
        }

        public WheelUserControl()
        {
            InitializeComponent();
            LedNumberToolTips.Attach(this);
            // Static events keep a reference to each handler's target, so subscribing per load
            // rather than in the constructor lets a control that has left the tree drop its
            // subscriptions.
            Loaded += WheelUserControl_Loaded;
            Unloaded += WheelUserControl_Unloaded;
        }

        private void WheelUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The same Thumbnail check in Unloaded keeps each subscription paired with its
            // removal.
            if (ControlStyle == ControlStyle.Thumbnail) return;
                LedEffectView.EncoderEffectOpened       += OnEncoderEffectOpened;
                LedEffectView.EncoderEffectClosed       += OnEncoderEffectClosed;
                LedEffectView.FunkySwitchEffectOpened   += OnFunkySwitchEffectOpened;
                LedEffectView.FunkySwitchEffectClosed   += OnFunkySwitchEffectClosed;
        }

        private void WheelUserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (ControlStyle == ControlStyle.Thumbnail) return;

                LedEffectView.EncoderEffectOpened       -= OnEncoderEffectOpened;
                LedEffectView.EncoderEffectClosed       -= OnEncoderEffectClosed;
                LedEffectView.FunkySwitchEffectOpened   -= OnFunkySwitchEffectOpened;
                LedEffectView.FunkySwitchEffectClosed   -= OnFunkySwitchEffectClosed;

                // Ensure labels are hidden when this control is unloaded / closed
                ShowEncoderLabels = false;
                // Labels are forced off here because the control no longer hears the Closed events
                // once it has unsubscribed.
                ShowFunkyLabels = false;

            // Check if DataContext is Grid_MPX and if any LEDs are blocked, then unblock them
            if (DataContext is Grid_MPX gridMPX && gridMPX.LedDevice != null)
            {
                // UnBlockLeds and ResetShowLeds run only when the device reports that its LEDs are
                // blocked, and not when the data context is another type or has no device.
                if (gridMPX.LedDevice.BlockLedsStatus)
                {
                    gridMPX.LedDevice.UnBlockLeds();
                    gridMPX.LedDevice.ResetShowLeds();
                }
            }
        }

        private void OnEncoderEffectOpened(System.Type deviceType)
        {
            // The filter is a case-sensitive substring test on the type's simple name, shared by
            // all four handlers, so events from other wheels leave this control's labels
            // unchanged. A null type is ignored.
            if (deviceType != null && deviceType.Name.Contains("MPX"))
                ShowEncoderLabels = true;
        }

        private void OnEncoderEffectClosed(System.Type deviceType)
        {
            if (deviceType != null && deviceType.Name.Contains("MPX"))
                ShowEncoderLabels = false;
        }

        private void OnFunkySwitchEffectOpened(System.Type deviceType)
        {
            if (deviceType != null && deviceType.Name.Contains("MPX"))
                ShowFunkyLabels = true;
        }

        private void OnFunkySwitchEffectClosed(System.Type deviceType)
        {
            if (deviceType != null && deviceType.Name.Contains("MPX"))
                ShowFunkyLabels = false;
        }

        private void EncoderLabel_Click(object sender, MouseButtonEventArgs e)
        {
            // The Tag is read through ToString, so both an int Tag and a numeric string Tag work.
            // For example, Tag "3" raises index 3, while a missing or non-numeric Tag does
            // nothing.
            if (sender is FrameworkElement element && element.Tag != null && int.TryParse(element.Tag.ToString(), out int index))
                RaceDirector.Views.LedEffects.EncoderEffectView.RaiseEncoderLabelClicked(index);
        }

        private void FunkyLabel_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag != null && int.TryParse(element.Tag.ToString(), out int index))
                RaceDirector.Views.LedEffects.FunkySwitchEffectView.RaiseFunkyLabelClicked(index);
        }

        private void LedClick(object sender, RoutedEventArgs e)
        {
            if (sender is Ellipse ellipse)
            {
                // Get binding info to extract LED index
                var bindingExpression = ellipse.GetBindingExpression(Ellipse.FillProperty);
                if (bindingExpression != null)
                {
                    // Only the path text is used, and the regex takes its first bracketed number.
                    // For example, "LEDs[32].Color" gives 32, and a path with no indexer is
                    // ignored.
                    var path = bindingExpression.ParentBinding.Path.Path;
                    // Extract index from binding path like "LEDs[32].Color"
                    var match = Regex.Match(path, @"\[(\d+)\]");
                    if (match.Success)
                    {
                        int ledIndex = int.Parse(match.Groups[1].Value);
                        var grid = this.DataContext as RaceDirector.Hardware.Steering_Wheels.Grid_MPX;
                        grid.LedDevice.AddLed(ledIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a click on either the Canvas, in which case its first Path child is used, or on
        /// the Path itself. The index always comes from the Path's Fill binding.
        /// </summary>
        private void SpecialLedClick(object sender, RoutedEventArgs e)
        {
            Canvas canvas = null;
            Path path = null;

            if (sender is Canvas c)
            {
                canvas = c;
                path = c.Children.OfType<Path>().FirstOrDefault();
            }
            else if (sender is Path p)
            {
                path = p;
                canvas = p.Parent as Canvas;
            }

            if (path != null)
            {
                var grid = this.DataContext as RaceDirector.Hardware.Steering_Wheels.Grid_MPX;
                // GetBinding returns the Binding object itself, not a binding expression. Its path
                // is parsed the same way as in LedClick.
                var binding = System.Windows.Data.BindingOperations.GetBinding(path, Path.FillProperty);
                if (binding != null)
                {
                    var pathStr = binding.Path.Path;
                    var match = Regex.Match(pathStr, @"\[(\d+)\]");
                    if (match.Success)
                    {
                        int ledIndex = int.Parse(match.Groups[1].Value);
                        grid.LedDevice.AddLed(ledIndex);
                    }
                }
            }
        }
    }
}
