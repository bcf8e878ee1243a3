/*
 * Shows the DDS device settings page and keeps it in step with a shared DDS controller and the
 * static DdsLedRing settings. The constructor builds the LED colour swatches, then binds this
 * page's buttons, toggle rows and model text to the controller's own controls; with no controller
 * only the LED ring parts are wired. Every LED edit made here writes to DdsLedRing and then calls
 * LedSettingChanged, which redraws all LED rows and tells the controller. RefreshLedRows is the
 * one place that copies DdsLedRing onto the rows, using silent setters and the _refreshingLed flag
 * so that this copying does not fire the edit handlers again. The host's Shown and Hidden events
 * start and stop the live graph and subscribe or unsubscribe this page from DdsLedRing.Changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RaceDirector.Classes;
using RaceDirector.Views.popups;

namespace RaceDirector.Views.DDS {
    /**
     * <summary>
     * The DDS device page.
     * </summary>
     */
    internal partial class DDS_device : System.Windows.Controls.UserControl {
        /// <summary>
        /// May be null when the parameterless constructor is used; every use goes through ?. so the
        /// page still opens, just without controller-backed parts.
        /// </summary>
        private readonly DDS_controller? _controller;

        // The little colour dots next to the LED ring options.
        private Border? _forceSwatch, _forceRainbowSwatch;
        /// <summary>
        /// These stay null until the constructor and BuildLedModeRows assign them, which is why
        /// SetSwatchColor and MarkSelected check for null.
        /// </summary>
        private Border? _fixedSwatch, _fixedRainbowSwatch;
        private Border? _heartbeatSwatch, _heartbeatRainbowSwatch;
        /// <summary>
        /// True only while RefreshLedRows runs, so LedFixedWhen_SelectionChanged ignores the combo
        /// selection it sets and does not write the value back and refresh again.
        /// </summary>
        private bool _refreshingLed;

        // A swatch with a blue border is the one in use.
        private static readonly System.Windows.Media.Brush SelectedSwatchBorder = Frozen(
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 170, 255)));
        /// <summary>
        /// The same grey as the border built inline for the force swatch, so unselected swatches
        /// match.
        /// </summary>
        private static readonly System.Windows.Media.Brush SwatchBorder = Frozen(
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 37, 37)));

        // Runs through the hues from red back to red, left to right.
        private static readonly System.Windows.Media.Brush RainbowFill = Frozen(
            new System.Windows.Media.LinearGradientBrush(new System.Windows.Media.GradientStopCollection {
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 0, 0), 0.0),
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 255, 0), 1.0 / 6),
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(0, 255, 0), 2.0 / 6),
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(0, 255, 255), 3.0 / 6),
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(0, 0, 255), 4.0 / 6),
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 0, 255), 5.0 / 6),
                new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(255, 0, 0), 1.0),
            }, 0));

        /// <summary>
        /// A frozen brush is read-only in WPF, so one static instance can be shared by every swatch
        /// on every page.
        /// </summary>
        private static System.Windows.Media.Brush Frozen(System.Windows.Media.Brush brush) {
            brush.Freeze();
            return brush;
        }

        /**
         * <summary>
         * Creates the DDS device page bound to the provided controller.
         * </summary>
         */
        public DDS_device() : this(null) { }

        /// <summary>
        /// InitializeComponent has to run first, because everything below uses the named elements
        /// it creates.
        /// </summary>
        public DDS_device(DDS_controller? controller) {
            _controller = controller;
            InitializeComponent();
            // Put the condensed font in this page's resources, so the page's
            // DynamicResource lookups resolve it.
            Resources["DdsPageFont"] = DdsPageHost.Font;

            // The host's Shown and Hidden events are what the page uses to start and stop work
            // that only matters while it is visible.
            DdsPageHost host = new DdsPageHost(this, controller, ProfileBarHost, "device page", false);
            LiveGraph.ShowTitle = false;
            LiveGraph.LightTheme = true;
            host.Shown += LiveGraph.Start;
            host.Hidden += LiveGraph.Stop;

            // The force swatch takes its colour from the controller and lets it pick a new one.
            Border forceSwatch = new Border {
                Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 37, 37)),
                BorderThickness = new Thickness(1),
                Background = System.Windows.Media.Brushes.Blue,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Click to change force color"
            };
            // Unlike the fixed and heartbeat swatches, the force colour is picked by the
            // controller, and the swatch shows the controller's brush (assigned further down).
            forceSwatch.MouseLeftButtonDown += (s, e) => _controller?.PickLedForceColor();
            _forceSwatch = forceSwatch;
            _forceRainbowSwatch = MakeRainbowSwatch(() => DdsLedRing.ForceRainbow = true);
            LedShowForceRow.Accessory = SwatchPair(_forceSwatch, _forceRainbowSwatch);
            // Runs before the null-controller return, so the fixed and heartbeat LED rows work
            // even with no controller.
            BuildLedModeRows(host);

            // Without a controller there is nothing to mirror, so the bind buttons, toggle rows
            // and model text are left as the XAML made them.
            if (controller == null) { return; }

            // The five bind buttons mirror the shared controller's bind buttons.
            DdsPageHost.Mirror(
                BindResetErrorsButton, ContentProperty,
                controller.BtnBindResetErrors, nameof(controller.BtnBindResetErrors.Content));
            // nameof yields just the member name, here "Content", so each Mirror call pairs this
            // page's property with the property of that name on the controller's element.
            DdsPageHost.Mirror(
                BindCurrentUpButton, ContentProperty,
                controller.BtnBindCurrentUp, nameof(controller.BtnBindCurrentUp.Content));
            DdsPageHost.Mirror(
                BindCurrentDownButton, ContentProperty,
                controller.BtnBindCurrentDown, nameof(controller.BtnBindCurrentDown.Content));
            DdsPageHost.Mirror(
                BindTuningOverlayButton, ContentProperty,
                controller.BtnBindTuningOverlay, nameof(controller.BtnBindTuningOverlay.Content));
            DdsPageHost.Mirror(
                BindMarkButton, ContentProperty,
                controller.BtnBindMark, nameof(controller.BtnBindMark.Content));

            // The toggle rows mirror the shared controller's toggles.
            host.BindToggle(ClippingWarningRow, controller.TfbClippingWarningToggle);
            host.BindToggle(SoundEffectsRow, controller.TfbSoundEffectsToggle);
            host.BindToggle(LedRingRow, controller.TfbLedRingToggle);
            host.BindToggle(LedShowFlagsRow, controller.TfbLedShowFlagsToggle);
            host.BindToggle(LedShowForceRow, controller.TfbLedShowForceToggle);
            // The LED sub-options are usable only while the shared LED ring toggle is checked;
            // FallbackValue false keeps them disabled if the binding cannot resolve.
            LedRingSubOptions.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("IsChecked") {
                Source = controller.TfbLedRingToggle,
                Mode = System.Windows.Data.BindingMode.OneWay,
                FallbackValue = false
            });
            forceSwatch.Background = controller.TfbLedForceColorBrush;
            DdsPageHost.Mirror(
                ModelText, TextBlock.TextProperty,
                controller.DeviceTypeText, nameof(controller.DeviceTypeText.Text));
        }

        /**
         * <summary>Wires the LED mode rows: the fixed and heartbeat colour
         * swatches with the rainbow box beside each, and the value rows.</summary>
         */
        private void BuildLedModeRows(DdsPageHost host) {
            // Each swatch gets getter and setter callbacks onto DdsLedRing, so MakeColorSwatch
            // stays generic across the fixed and heartbeat rows.
            _fixedSwatch = MakeColorSwatch(
                "Click to change the fixed color",
                () => DdsLedRing.FixedColorRgb, rgb => DdsLedRing.FixedColorRgb = rgb,
                () => DdsLedRing.FixedRainbow, () => DdsLedRing.FixedRainbow = false);
            _fixedRainbowSwatch = MakeRainbowSwatch(() => DdsLedRing.FixedRainbow = true);
            LedFixedRow.Accessory = SwatchPair(_fixedSwatch, _fixedRainbowSwatch);

            _heartbeatSwatch = MakeColorSwatch(
                "Click to change the heartbeat color",
                () => DdsLedRing.HeartbeatColorRgb, rgb => DdsLedRing.HeartbeatColorRgb = rgb,
                () => DdsLedRing.HeartbeatRainbow, () => DdsLedRing.HeartbeatRainbow = false);
            _heartbeatRainbowSwatch = MakeRainbowSwatch(() => DdsLedRing.HeartbeatRainbow = true);
            LedHeartbeatRow.Accessory = SwatchPair(_heartbeatSwatch, _heartbeatRainbowSwatch);

            LedHeartbeatSpeedRow.Formatter = DdsFormat.Plain;
            LedBrightnessRow.Formatter = DdsFormat.Plain;
            LedRainbowTimeRow.Formatter = DdsFormat.Plain;

            // Each toggle writes its flag to DdsLedRing and then goes through LedSettingChanged,
            // so the dependent rows are enabled or disabled at once.
            LedFixedRow.Toggled += row => {
                DdsLedRing.FixedEnabled = row.IsChecked;
                LedSettingChanged();
            };
            LedHeartbeatRow.Toggled += row => {
                DdsLedRing.HeartbeatEnabled = row.IsChecked;
                LedSettingChanged();
            };
            LedHeartbeatSpeedRow.Committed += row => {
                // Math.Round defaults to rounding halves to even: 72.5 stores 72 and 73.5 stores
                // 74.
                DdsLedRing.HeartbeatBpm = (int)Math.Round(row.Value);
                LedSettingChanged();
            };
            LedBrightnessRow.Committed += row => {
                DdsLedRing.Brightness = (int)Math.Round(row.Value);
                LedSettingChanged();
            };
            LedRainbowTimeRow.Committed += row => {
                DdsLedRing.RainbowSeconds = (int)Math.Round(row.Value);
                LedSettingChanged();
            };
            host.Shown += () => {
                // A change made elsewhere while the page was hidden has to show here too.
                DdsLedRing.Changed -= OnLedRingChanged;
                DdsLedRing.Changed += OnLedRingChanged;
                // Catches changes made while the page was hidden and unsubscribed.
                RefreshLedRows();
            };
            // While hidden the page stops listening; the refresh on Shown makes up for what it
            // missed.
            host.Hidden += () => DdsLedRing.Changed -= OnLedRingChanged;
            RefreshLedRows();
        }

        /// <summary>
        /// BeginInvoke queues the refresh on this page's dispatcher, so it runs on the UI thread
        /// whatever thread raised Changed.
        /// </summary>
        private void OnLedRingChanged() => Dispatcher.BeginInvoke(new Action(RefreshLedRows));

        private void LedFixedWhen_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (_refreshingLed) { return; }
            // Ignores a selection that is not a ComboBoxItem; the item's Tag string is what
            // ParseWhen turns into the stored value.
            if (LedFixedWhenCombo.SelectedItem is not ComboBoxItem item) { return; }
            DdsLedRing.FixedWhen = DdsLedRing.ParseWhen(item.Tag as string);
            LedSettingChanged();
        }

        /// <summary>
        /// Redraws first so the page shows the new state, then tells the controller, which is a
        /// no-op when there is none.
        /// </summary>
        private void LedSettingChanged() {
            RefreshLedRows();
            _controller?.LedRingSettingChanged();
        }

        /**
         * <summary>Updates every LED row value and swatch from DdsLedRing, without echoing.</summary>
         */
        private void RefreshLedRows() {
            // The finally clears the flag even if a setter throws, otherwise the combo handler
            // would stay muted.
            _refreshingLed = true;
            try {
                LedFixedRow.SetSilently(DdsLedRing.FixedEnabled);
                LedHeartbeatRow.SetSilently(DdsLedRing.HeartbeatEnabled);
                LedHeartbeatSpeedRow.SetValueSilently(DdsLedRing.HeartbeatBpm);
                LedBrightnessRow.SetValueSilently(DdsLedRing.Brightness);
                LedRainbowTimeRow.SetValueSilently(DdsLedRing.RainbowSeconds);
                // The rainbow duration row only shows while at least one of the rows is in rainbow
                // mode.
                LedRainbowTimeRow.Visibility = DdsLedRing.AnyRainbow ? Visibility.Visible : Visibility.Collapsed;

                // Items are matched by Tag against the enum's name; if no Tag matches, the
                // previous selection stays.
                string whenTag = DdsLedRing.FixedWhen.ToString();
                foreach (object entry in LedFixedWhenCombo.Items) {
                    if (entry is ComboBoxItem item && item.Tag as string == whenTag) {
                        LedFixedWhenCombo.SelectedItem = item;
                    }
                }
                LedFixedWhenRow.IsEnabled = DdsLedRing.FixedEnabled;
                // A disabled "when" row is dimmed to 0.45 opacity, on top of being disabled.
                LedFixedWhenRow.Opacity = LedFixedWhenRow.IsEnabled ? 1.0 : 0.45;
                LedHeartbeatSpeedRow.IsEnabled = DdsLedRing.HeartbeatEnabled;

                // Only the fixed and heartbeat swatches are recoloured here; the force swatch
                // takes its brush from the controller.
                SetSwatchColor(_fixedSwatch, DdsLedRing.FixedColorRgb);
                SetSwatchColor(_heartbeatSwatch, DdsLedRing.HeartbeatColorRgb);
                MarkSelected(_forceSwatch, _forceRainbowSwatch, DdsLedRing.ForceRainbow);
                MarkSelected(_fixedSwatch, _fixedRainbowSwatch, DdsLedRing.FixedRainbow);
                MarkSelected(_heartbeatSwatch, _heartbeatRainbowSwatch, DdsLedRing.HeartbeatRainbow);
            } finally {
                _refreshingLed = false;
            }
        }

        private static Border NewSwatch(string toolTip) => new Border {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
            BorderBrush = SwatchBorder,
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = toolTip
        };

        /**
         * <summary>A colour swatch. Picking a colour turns the row's rainbow
         * off.</summary>
         */
        private Border MakeColorSwatch(
            string toolTip, Func<uint> getRgb, Action<uint> setRgb,
            Func<bool> isRainbow, Action rainbowOff) {
            Border swatch = NewSwatch(toolTip);
            swatch.MouseLeftButtonDown += (s, e) => {
                // A cancelled picker changes nothing.
                if (!PickColor(getRgb(), out uint picked)) { return; }
                // Choosing the same colour while the row is not in rainbow mode is a no-op; the
                // same colour while in rainbow mode still turns rainbow off.
                if (picked == getRgb() && !isRainbow()) { return; }
                setRgb(picked);
                rainbowOff();
                LedSettingChanged();
            };
            return swatch;
        }

        /**
         * <summary>The box that turns rainbow mode on for the row beside it; the
         * swatches alone say what the mode is.</summary>
         */
        private Border MakeRainbowSwatch(Action rainbowOn) {
            Border swatch = NewSwatch("Rainbow: fade slowly through all colors");
            // All rainbow boxes share the one frozen gradient brush.
            swatch.Background = RainbowFill;
            swatch.MouseLeftButtonDown += (s, e) => {
                rainbowOn();
                LedSettingChanged();
            };
            return swatch;
        }

        private static StackPanel SwatchPair(Border colour, Border rainbow) {
            // The rainbow box gets a 6-pixel gap from the colour swatch on its left.
            rainbow.Margin = new Thickness(6, 0, 0, 0);
            StackPanel pair = new StackPanel { Orientation = Orientation.Horizontal };
            pair.Children.Add(colour);
            pair.Children.Add(rainbow);
            return pair;
        }

        private static void SetSwatchColor(Border? swatch, uint rgb) {
            if (swatch == null) { return; }
            // rgb is packed as 0xRRGGBB and each byte cast keeps the low 8 bits: 0x12AB34 gives R
            // 0x12, G 0xAB (from 0x12AB), B 0x34; anything above bit 23 is ignored.
            swatch.Background = Frozen(new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)));
        }

        /// <summary>
        /// Exactly one swatch of the pair gets the 2-pixel blue border: the rainbow box in rainbow
        /// mode, the colour swatch otherwise.
        /// </summary>
        private static void MarkSelected(Border? colour, Border? rainbow, bool isRainbow) {
            if (colour == null || rainbow == null) { return; }
            colour.BorderBrush = isRainbow ? SwatchBorder : SelectedSwatchBorder;
            colour.BorderThickness = new Thickness(isRainbow ? 1 : 2);
            rainbow.BorderBrush = isRainbow ? SelectedSwatchBorder : SwatchBorder;
            rainbow.BorderThickness = new Thickness(isRainbow ? 2 : 1);
        }

        private static bool PickColor(uint current, out uint picked) {
            // Owned by the main window, so ShowDialog blocks it until the picker closes.
            Modals_ColorPicker picker = new Modals_ColorPicker {
                Owner = Application.Current.MainWindow,
                SelectedColor = System.Windows.Media.Color.FromRgb(
                    (byte)(current >> 16), (byte)(current >> 8), (byte)current)
            };
            picker.ShowDialog();
            // Only an explicit true counts; closing or cancelling leaves picked equal to current
            // and returns false.
            if (picker.DialogResult == true) {
                System.Windows.Media.Color chosen = picker.SelectedColor;
                // Packs the colour back into 0xRRGGBB, the inverse of the unpacking above.
                picked = ((uint)chosen.R << 16) | ((uint)chosen.G << 8) | chosen.B;
                return true;
            }
            picked = current;
            return false;
        }

        /**
         * <summary>
         * Places the model render on the centre column of the content area.
         * </summary>
         */
        private void ContentArea_SizeChanged(object sender, SizeChangedEventArgs e) {
            // The centre x is the column's offset plus half its width: offset 200 and width 400
            // place the render at 400.
            BaseRender.Place(ContentArea.ActualHeight,
                             CenterColumn.Offset + CenterColumn.ActualWidth / 2,
                             CenterColumn.ActualWidth);
        }

        /// <summary>
        /// Each bind button forwards to the controller's matching button; with no controller a null
        /// button is passed on to DdsPageHost.Click.
        /// </summary>
        private void BindResetErrors_Click(object sender, RoutedEventArgs e) =>
            Press(_controller?.BtnBindResetErrors);
        private void BindCurrentUp_Click(object sender, RoutedEventArgs e) =>
            Press(_controller?.BtnBindCurrentUp);
        private void BindCurrentDown_Click(object sender, RoutedEventArgs e) =>
            Press(_controller?.BtnBindCurrentDown);
        private void BindTuningOverlay_Click(object sender, RoutedEventArgs e) =>
            Press(_controller?.BtnBindTuningOverlay);
        private void BindMark_Click(object sender, RoutedEventArgs e) =>
            Press(_controller?.BtnBindMark);

        /**
         * <summary>Passes the click on to the shared controller's bind button.</summary>
         */
        private static void Press(Button? button) => DdsPageHost.Click(button);
    }
}
