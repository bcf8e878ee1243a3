using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// One parameter: label (plus an optional caption), a slider with its value, a black
    /// decrement/increment key at each end, and the component's own [min label] — [max label]
    /// range. Clicking the value opens a keyboard editor. Pure view — the host handles Committed.
    /// </summary>
    internal partial class DdsParamRow : UserControl
    {
        private bool _silent;
        private Func<double, string> _formatter;
        private bool _editing;
        private Func<double, double> _sentValue;
        private Window _editWindow;

        public DdsParamRow()
        {
            InitializeComponent();
            SetBinding(ObservedMaximumProperty,
                new Binding(nameof(Maximum)) { Source = ValueSlider, Mode = BindingMode.OneWay });
        }

        public event Action<DdsParamRow> Committed;
        // ObservedMaximum changed — fires for every write, whoever bound it.
        public event Action<DdsParamRow> RangeChanged;

        // Mirrors the Slider's own Maximum via a binding; a change no longer has to be relayed by
        // whoever owned the slider.
        private static readonly DependencyProperty ObservedMaximumProperty =
            DependencyProperty.Register("ObservedMaximum", typeof(double), typeof(DdsParamRow),
                new PropertyMetadata(0.0, (d, e) => ((DdsParamRow)d).RangeChanged?.Invoke((DdsParamRow)d)));

        //! True while dragging, editing or focused — never rebind under it.
        public bool IsInteracting { get; private set; }

        public string Label
        {
            get => LabelText.Text;
            set => LabelText.Text = value;
        }

        /// <summary>Tooltip for the "?" mark next to the label. Null/empty hides the mark.</summary>
        public string HelpText
        {
            get => HelpIcon.ToolTip as string;
            set
            {
                HelpIcon.ToolTip = value;
                HelpIcon.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public string MinLabel { get => MinText.Text; set { MinText.Text = value; UpdateRangeLabels(); } }
        public string MaxLabel { get => MaxText.Text; set { MaxText.Text = value; UpdateRangeLabels(); } }

        // A small caption printed next to the label; empty hides it.
        public string Caption
        {
            get => CaptionText.Text;
            set
            {
                CaptionText.Text = value;
                CaptionText.ToolTip = string.IsNullOrEmpty(value) ? null : value;
                CaptionText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public double Minimum { get => ValueSlider.Minimum; set => ValueSlider.Minimum = value; }
        public double Maximum { get => ValueSlider.Maximum; set => ValueSlider.Maximum = value; }
        public double TickFrequency { get => ValueSlider.TickFrequency; set => ValueSlider.TickFrequency = value; }
        public double Value => ValueSlider.Value;

        // ---- Range visual (Lock-to-Lock mode) -------------------------------------
        // When enabled, the slider is hidden and a straight track is shown in its place:
        // two draggable knobs are the range edges, the live read-out is the fill between them.
        // Whatever the track maps onto is the host's business — it sets TrackHalfRange.

        public bool LockToLock
        {
            get => _lockToLock;
            set
            {
                _lockToLock = value;
                ValueSlider.Visibility = value ? Visibility.Hidden : Visibility.Visible;
                RangeCanvas.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                UpdateRangeVisual();
            }
        }

        // Angle (° of steer) corresponding to the canvas's half width. Set by the host.
        public double TrackHalfRange { get; set; } = 640;

        // Live angle (° of steer) — the fill's far edge, independent of where the (draggable)
        // knobs sit. Only meaningful in Lock-to-Lock mode.
        public static readonly DependencyProperty LiveAngleProperty =
            DependencyProperty.Register(nameof(LiveAngle), typeof(double), typeof(DdsParamRow),
                new PropertyMetadata(0.0, (d, e) => ((DdsParamRow)d).UpdateRangeFill()));
        public double LiveAngle { get => (double)GetValue(LiveAngleProperty); set => SetValue(LiveAngleProperty, value); }

        private double AngleToX(double angle)
        {
            double half = RangeCanvas.ActualWidth / 2;
            return half + angle / TrackHalfRange * half;
        }

        private void UpdateRangeVisual()
        {
            if (!_lockToLock || RangeCanvas.ActualWidth < 1 || TrackHalfRange <= 0) return;
            RangeTrack.Width = RangeCanvas.ActualWidth;
            var edge = ValueSlider.Value / 2;
            // Knobs are 15 wide; centre them on ∓edge.
            Canvas.SetLeft(RangeLeftKnob, AngleToX(-edge) - RangeKnobSize / 2);
            Canvas.SetLeft(RangeRightKnob, AngleToX(+edge) - RangeKnobSize / 2);
            UpdateRangeFill();
        }

        // Fill reflects the live angle clamped to the range arc.
        private void UpdateRangeFill()
        {
            if (!_lockToLock || RangeCanvas.ActualWidth < 1 || TrackHalfRange <= 0) return;
            var edge = ValueSlider.Value / 2;
            var signed = Math.Max(-edge, Math.Min(edge, LiveAngle));
            var centre = AngleToX(0);
            var tip = AngleToX(signed);
            Canvas.SetLeft(RangeFill, Math.Min(centre, tip));
            RangeFill.Width = Math.Abs(tip - centre);
        }

        private void RangeCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateRangeVisual();

        /// <summary>
        /// Starts a drag when the press lands near either knob; while dragging, the pointer's
        /// distance from the centre sets the Value symmetrically.
        /// </summary>
        private void RangeCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsEnabled) return;
            var centre = RangeCanvas.ActualWidth / 2;
            if (centre < 1) return;
            var x = e.GetPosition(RangeCanvas).X;
            var knobOffset = Math.Abs(AngleToX(ValueSlider.Value / 2) - centre);
            // Not a knob hit — leave the event alone.
            if (!IsNearRangeKnob(x, centre, knobOffset, RangeGrabRadius)) return;
            // Grab-and-hold keeps the cursor where it is — remember the gap so the knob doesn't
            // jump onto it.
            _rangeGrabOffset = Math.Abs(x - centre) - knobOffset;
            _rangeDragging = true;
            IsInteracting = true;
            RangeCanvas.CaptureMouse();
            e.Handled = true;
        }

        internal static bool IsNearRangeKnob(double x, double centre, double knobOffset, double radius) =>
            Math.Abs(x - (centre - knobOffset)) <= radius || Math.Abs(x - (centre + knobOffset)) <= radius;

        private void RangeCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_rangeDragging) return;
            SetRangeFromPointer(e.GetPosition(RangeCanvas));
        }

        private void RangeCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_rangeDragging) return;
            EndRangeDrag();
            RangeCanvas.ReleaseMouseCapture();
            e.Handled = true;
        }

        // A released mouse (or a stolen capture) must never leave the row stuck mid-drag.
        private void RangeCanvas_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_rangeDragging) EndRangeDrag();
        }

        private void EndRangeDrag()
        {
            _rangeDragging = false;
            IsInteracting = false;
            RaiseCommitted();   // write on release, not during the drag
        }

        private void SetRangeFromPointer(Point p)
        {
            var centre = RangeCanvas.ActualWidth / 2;
            if (centre < 1) return;
            var angle = Math.Max(0, Math.Abs(p.X - centre) - _rangeGrabOffset) / centre * TrackHalfRange;
            ValueSlider.Value = CoerceTyped(angle * 2, ValueSlider.Minimum, ValueSlider.Maximum, ValueSlider.TickFrequency);
        }
        private const double RangeKnobSize = 15;
        private const double RangeGrabRadius = 11;
        private bool _lockToLock;
        private bool _rangeDragging;
        private double _rangeGrabOffset;   // cursor → edge distance at grab time

        // Slider drag fires ValueChanged continuously; the commit happens on release.
        private void ValueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateValueText();
            if (_lockToLock) UpdateRangeVisual();
        }

        // True from mouse-down until mouse-up — the host must never rebind a row mid-drag.
        private void ValueSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e) => IsInteracting = true;
        private void ValueSlider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking a blank Track area moves the thumb straight to the click point, then the
            // click becomes a thumb drag, so holding the button keeps tracking the cursor and
            // mouse-up is the commit.
            var track = ValueSlider.Template?.FindName("PART_Track", ValueSlider) as Track;
            if (track?.Thumb == null) return;
            if (track.Thumb.IsMouseOver) return;   // a thumb drag is already doing the right thing

            var v = track.ValueFromPoint(e.GetPosition(track));
            if (double.IsNaN(v)) return;
            ValueSlider.Value = CoerceTyped(v, ValueSlider.Minimum, ValueSlider.Maximum, ValueSlider.TickFrequency);

            // Re-run the track layout so the freshly-positioned thumb has up-to-date coordinates,
            // then hand this mouse-down to the thumb so its drag loop takes over.
            track.UpdateLayout();
            track.Thumb.RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left)
            {
                RoutedEvent = MouseLeftButtonDownEvent,
                Source = track.Thumb
            });
            e.Handled = true;
        }
        private void ValueSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsInteracting = false;
            RaiseCommitted();
        }
        private void ValueSlider_KeyUp(object sender, KeyEventArgs e)
        {
            // Keyboard nudges never pass through PreviewMouseUp, so commit on key release.
            switch (e.Key)
            {
                case Key.Left: case Key.Right: case Key.Up: case Key.Down:
                case Key.Home: case Key.End: case Key.PageUp: case Key.PageDown:
                    RaiseCommitted();
                    break;
            }
        }

        // ---- Keyboard edit of the value ------------------------------------------
        private void ValueText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsEnabled || _editing) return;
            _editing = true;
            IsInteracting = true;
            ValueEditor.Text = EditText(ValueToTyped != null ? ValueToTyped(ValueSlider.Value) : ValueSlider.Value);
            ValueText.Visibility = Visibility.Collapsed;
            ValueEditor.Visibility = Visibility.Visible;
            ValueEditor.Focus();
            Keyboard.Focus(ValueEditor);
            ValueEditor.SelectAll();
            // Click-away other than into the editor must commit too.
            _editWindow = Window.GetWindow(this);
            if (_editWindow != null)
                _editWindow.PreviewMouseDown += EditWindow_PreviewMouseDown;
            e.Handled = true;
        }

        private void EditWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject src && IsInsideEditor(src)) return;
            EndEdit(apply: true);
        }

        // VisualTreeHelper.GetParent throws for non-visual elements (e.g. a Run inside a
        // TextBlock), so those walk the logical tree instead.
        private bool IsInsideEditor(DependencyObject element)
        {
            for (var cur = element; cur != null; cur = ParentOf(cur))
                if (cur == ValueEditor) return true;
            return false;
        }

        private static DependencyObject ParentOf(DependencyObject d)
        {
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d);
            return LogicalTreeHelper.GetParent(d);
        }

        private void ValueEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { EndEdit(apply: false); e.Handled = true; }
            else if (e.Key == Key.Enter) { EndEdit(apply: true); e.Handled = true; }
        }

        private void ValueEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) =>
            EndEdit(apply: true);

        private void EndEdit(bool apply)
        {
            if (!_editing) return;
            _editing = false;
            IsInteracting = false;
            if (_editWindow != null)
            {
                _editWindow.PreviewMouseDown -= EditWindow_PreviewMouseDown;
                _editWindow = null;
            }
            ValueEditor.Visibility = Visibility.Collapsed;
            ValueText.Visibility = Visibility.Visible;
            if (apply && TryParseTyped(ValueEditor.Text, out var typed))
            {
                if (TypedToValue != null) typed = TypedToValue(typed);
                // Coerce onto the tick grid exactly as a slider drag would.
                var v = CoerceTyped(typed, ValueSlider.Minimum, ValueSlider.Maximum, ValueSlider.TickFrequency);
                if (v != ValueSlider.Value)
                {
                    // ValueChanged refreshes the value text; RaiseCommitted notifies the host.
                    ValueSlider.Value = v;
                    RaiseCommitted();
                }
            }
            UpdateValueText();
        }

        internal static string EditText(double value) => Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Digits, '.', a leading '-' and ',' (as '.') are accepted; "off" reads as 0.
        /// Anything unparseable keeps the old value.</summary>
        internal static bool TryParseTyped(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var t = text.Trim();
            if (t.Equals("off", StringComparison.OrdinalIgnoreCase)) return true;   // value already 0
            var sb = new StringBuilder();
            foreach (char ch in t)
                if (char.IsDigit(ch) || ch == '.' || (ch == '-' && sb.Length == 0)) sb.Append(ch);
                else if (ch == ',') sb.Append('.');
            return double.TryParse(sb.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Snap to the tick grid and clamp to the range.</summary>
        internal static double CoerceTyped(double value, double minimum, double maximum, double tick)
        {
            if (tick > 0) value = minimum + Math.Round((value - minimum) / tick, MidpointRounding.AwayFromZero) * tick;
            value = Math.Max(minimum, Math.Min(maximum, value));
            return Math.Round(value, 6);   // floating-point grid artefacts (e.g. 5.999999999999999)
        }

        private void Decrement_Click(object sender, RoutedEventArgs e) => Nudge(-1);
        private void Increment_Click(object sender, RoutedEventArgs e) => Nudge(+1);

        // One tick in the given direction (1 when no tick frequency is set), clamped to the range.
        // Nothing is committed when the value is already at the stop.
        private void Nudge(int direction)
        {
            var step = ValueSlider.TickFrequency > 0 ? ValueSlider.TickFrequency : 1;
            var v = Math.Max(ValueSlider.Minimum, Math.Min(ValueSlider.Maximum, ValueSlider.Value + direction * step));
            if (v == ValueSlider.Value) return;
            ValueSlider.Value = v;
            RaiseCommitted();
        }

        // Tooltips otherwise appear only on hover dwell and vanish on a stray mouse twitch —
        // open on click instead.
        private void Help_Click(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement fe) || fe.ToolTip == null) return;
            if (fe.ToolTip is ToolTip tt) { tt.IsOpen = true; }
            else fe.ToolTip = new ToolTip { Content = fe.ToolTip, IsOpen = true, StaysOpen = false, MaxWidth = 300 };
        }
        private void UpdateRangeLabels() => RangeLabels.Visibility =
            string.IsNullOrEmpty(MinText.Text) && string.IsNullOrEmpty(MaxText.Text)
                ? Visibility.Collapsed : Visibility.Visible;

        // Display formatter for the value; null shows the value with up to two decimals.
        public Func<double, string> Formatter
        {
            get => _formatter;
            set { _formatter = value; UpdateValueText(); }
        }

        // Conversions between the slider value and the readable value used by the keyboard editor.
        public Func<double, double> TypedToValue { get; set; }
        public Func<double, double> ValueToTyped { get; set; }

        // Maps the slider value to the value actually sent; shown greyed while ShowSentValue is on.
        public Func<double, double> SentValue { get => _sentValue; set { _sentValue = value; UpdateValueText(); } }

        public void ShowSentValue(bool show) =>
            SentText.Visibility = show && _sentValue != null ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The sent value in parentheses, with fewer decimals as it grows.</summary>
        internal static string FormatSent(double real) =>
            "(" + real.ToString(Math.Abs(real) < 10 ? "0.###"
                                : Math.Abs(real) < 100 ? "0.##"
                                : "0", CultureInfo.InvariantCulture) + ")";

        // ---- slider binding --------------------------------------------------

        /// <summary>True once the row mirrors a host slider: its range one-way, its value both ways.</summary>
        public bool IsBound { get; private set; }

        public void BindTo(Slider source, bool followEnabled = false)
        {
            if (source == null) return;
            ValueSlider.SetBinding(RangeBase.MinimumProperty,
                new Binding(nameof(Minimum)) { Source = source, Mode = BindingMode.OneWay });
            ValueSlider.SetBinding(RangeBase.MaximumProperty,
                new Binding(nameof(Maximum)) { Source = source, Mode = BindingMode.OneWay });
            ValueSlider.SetBinding(RangeBase.ValueProperty,
                new Binding(nameof(Value)) { Source = source, Mode = BindingMode.TwoWay });
            // Opt-in: the row also follows the source slider's enabled state.
            if (followEnabled)
                SetBinding(IsEnabledProperty,
                    new Binding(nameof(IsEnabled)) { Source = source, Mode = BindingMode.OneWay });
            IsBound = true;
            UpdateValueText();
        }

        // ---- value display / edit ------------------------------------------------

        public void SetValueSilently(double sliderValue)
        {
            _silent = true;
            try
            {
                ValueSlider.Value = Math.Max(ValueSlider.Minimum, Math.Min(ValueSlider.Maximum, sliderValue));
            }
            finally
            {
                _silent = false;
            }
            UpdateValueText();
        }

        private void UpdateValueText()
        {
            double v = ValueSlider.Value;
            ValueText.Text = _formatter != null ? _formatter(v) : v.ToString("0.##", CultureInfo.InvariantCulture);
            if (_sentValue != null) SentText.Text = FormatSent(_sentValue(v));
        }

        // ---- events ----------------------------------------------------------

        private void RaiseCommitted()
        {
            if (_silent) return;
            Committed?.Invoke(this);
        }
    }
}
