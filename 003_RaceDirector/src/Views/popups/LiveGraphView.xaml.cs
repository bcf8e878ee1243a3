/*
 * Plots the last few seconds of force-feedback, position and optional pedal data as scrolling
 * lines on a set of canvases. A DispatcherTimer ticks every 30 ms and appends the latest
 * telemetry, in-game and combined forces, plus throttle and brake when pedals are shown, to lists
 * capped at MaxSamples. Position packets arrive through a streaming event instead and are stored
 * with timestamps, so that line is placed by age rather than by tick. Marker events record the
 * absolute tick index, which is mapped back onto the sample window when drawn. Start must be
 * called to reset the buffers and subscribe. Stop unsubscribes and halts the timer, and every
 * buffer is touched only on the dispatcher thread.
 */
using RaceDirector.Classes;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace RaceDirector.Views.popups
{
    public partial class LiveGraphView : UserControl
    {
        /// <summary>
        /// The 30 ms tick and MaxSamples together set the span of the tick-based lines: 331 samples
        /// give 330 gaps of 30 ms, nominally 9.9 s, which is close to the 10 s window used to age
        /// position samples.
        /// </summary>
        private const int SampleIntervalMs = 30;
        private const int WindowSeconds = 10;
        /// <summary>
        /// Each tick-based list is trimmed back to this count after every append, and x positions
        /// divide by MaxSamples - 1 so that the newest sample lands at the right edge.
        /// </summary>
        private const int MaxSamples = 331;

        // Brushes are frozen at creation so they can be shared freely.
        private static Brush MakeFrozenBrush(Color color)
        {
            SolidColorBrush b = new SolidColorBrush(color);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// This is the default dark-theme colour for the y-axis labels; LightTheme swaps in its own
        /// brush and returns to this shared one.
        /// </summary>
        private static readonly Brush YLabelBrush =
            MakeFrozenBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF));
        /// <summary>
        /// This counts every tick since Reset and never shrinks, so marker indices stay valid while
        /// the buffers drop old samples from the front.
        /// </summary>
        private int _totalSamples;

        // Line paths
        private readonly Path _ffbLine;
        private readonly Path _gameFfbLine;
        private readonly Path _resultFfbLine;
        private readonly Path _positionLine;
        private readonly Path _throttleLine;
        private readonly Path _brakeLine;
        private readonly Line _zeroLine;

        // Y-axis labels
        private readonly TextBlock _yLabelTop;
        private readonly TextBlock _yLabelZero;
        private readonly TextBlock _yLabelBottom;

        // Ring buffers keyed to 30ms ticks
        private readonly List<double> _ffbBuffer = new List<double>();         // telemetry FFB
        /// <summary>
        /// This list and the other FFB lists grow together once per tick, so at equal counts the
        /// same index refers to the same tick in each of them.
        /// </summary>
        private readonly List<double> _gameFfbBuffer = new List<double>();     // in-game FFB
        private readonly List<double> _resultFfbBuffer = new List<double>();   // actual output reaching the wheel
        /// <summary>
        /// Unlike the tick buffers, these are trimmed by timestamp against a 10 s cutoff, so their
        /// count depends on the packet rate.
        /// </summary>
        private readonly List<PositionSample> _positionSamples = new List<PositionSample>(); // raw position packets, timestamped
        /// <summary>
        /// DateTime.MinValue means no packet has been seen yet, and the next packet is then spread
        /// over an assumed 200 ms.
        /// </summary>
        private DateTime _lastPositionPacketUtc = DateTime.MinValue;
        private readonly List<double> _throttleBuffer = new List<double>();    // 0-100
        private readonly List<double> _brakeBuffer = new List<double>();       // 0-100

        /// <summary>
        /// This flag lets the LightTheme setter return early when the value does not change, so
        /// brushes are not rebuilt on every set.
        /// </summary>
        private bool _lightTheme;

        // Mark FFB positions
        private readonly List<int> _markers = new List<int>();

        // Auto-pause tracking
        private int _staticTicks;
        /// <summary>
        /// This is set by the position handler when any incoming value differs from the previous
        /// one, and is cleared each tick after it has been folded into hasChanged.
        /// </summary>
        private bool _positionChanged;

        // Mute / pedal mode state
        private bool _shownMuted;
        /// <summary>
        /// These flags mirror the current mute and pedal settings, so a tick only updates the UI
        /// when a setting actually changes.
        /// </summary>
        private bool _shownPedals;

        // Subscription state
        private bool _isSubscribed;
        /// <summary>
        /// A null timer means it is stopped, and StartSampleTimer and StopSampleTimer rely on this
        /// to guard against starting twice.
        /// </summary>
        private DispatcherTimer _sampleTimer;
        private double _latestFFB;
        private double _latestGameFFB;
        /// <summary>
        /// This holds the scale from the last redraw, and DrawYAxisLabels compares it against
        /// _lastLabelScale to skip relabelling.
        /// </summary>
        private double _lastFFBScale;
        /// <summary>
        /// One point list is reused by every draw call to avoid allocating on each 30 ms redraw;
        /// each call consumes it before the next one clears it.
        /// </summary>
        private readonly List<Point> _pointScratch = new List<Point>(MaxSamples);
        /// <summary>
        /// NaN never compares equal, so the first DrawYAxisLabels call always passes the cache
        /// check.
        /// </summary>
        private double _lastLabelScale = double.NaN;
        private double _lastLabelHeight = double.NaN;
        private Brush _markerBrush = MakeFrozenBrush(Color.FromRgb(0xFF, 0xFF, 0x00));
        /// <summary>
        /// These hold the previous tick's values for change detection; starting at NaN makes the
        /// first tick after Reset count as changed.
        /// </summary>
        private double _prevTickFFB = double.NaN;
        private double _prevTickGameFFB = double.NaN;
        private double _prevTickResultFFB = double.NaN;
        private double _prevTickThrottle = double.NaN;
        private double _prevTickBrake = double.NaN;

        public LiveGraphView()
        {
            // The canvases from the XAML must exist before NewYLabel adds to YAxisCanvas and the
            // paths are attached below.
            InitializeComponent();

            _ffbLine = NewLinePath(Color.FromRgb(0xFF, 0x88, 0x00));
            _gameFfbLine = NewLinePath(Colors.White);
            _resultFfbLine = NewLinePath(Color.FromRgb(0xB4, 0x5C, 0xFF));
            _positionLine = NewLinePath(Color.FromRgb(0x33, 0x99, 0xFF));
            _throttleLine = NewLinePath(Color.FromRgb(0x33, 0xCC, 0x33));
            _brakeLine = NewLinePath(Color.FromRgb(0xFF, 0x33, 0x33));

            // The dashed centre line marks zero, and RedrawGraph repositions it to half the canvas
            // height on every redraw.
            _zeroLine = new Line
            {
                Stroke = MakeFrozenBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 },
                IsHitTestVisible = false
            };

            _yLabelTop = NewYLabel();
            _yLabelZero = NewYLabel();
            _yLabelBottom = NewYLabel();

            // The zero line sits on a separate grid canvas while the data lines share GraphCanvas,
            // and they are added in this order so later lines are drawn over earlier ones.
            GridCanvas.Children.Add(_zeroLine);
            GraphCanvas.Children.Add(_ffbLine);
            GraphCanvas.Children.Add(_gameFfbLine);
            GraphCanvas.Children.Add(_resultFfbLine);
            GraphCanvas.Children.Add(_positionLine);
            GraphCanvas.Children.Add(_throttleLine);
            GraphCanvas.Children.Add(_brakeLine);

            // Resizing changes every x and y coordinate, so the whole graph is rebuilt from the
            // buffers.
            SizeChanged += (s, e) => RedrawGraph();
        }

        public bool ShowTitle
        {
            get { return TitleText.Visibility == Visibility.Visible; }
            set { TitleText.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool LightTheme
        {
            get { return _lightTheme; }
            set
            {
                // Every branch below allocates new frozen brushes, so an unchanged value skips all
                // of them.
                if (_lightTheme == value) return;
                _lightTheme = value;

                // One brush is shared by the in-game line, its legend dot and its label so that
                // they always match.
                Brush gameBrush = MakeFrozenBrush(value ? Color.FromRgb(0x25, 0x25, 0x25) : Colors.White);
                _gameFfbLine.Stroke = gameBrush;
                GameDot.Fill = gameBrush;
                GameLabel.Foreground = gameBrush;
                _zeroLine.Stroke = MakeFrozenBrush(value
                    ? Color.FromArgb(0x55, 0x00, 0x00, 0x00)
                    : Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));

                Brush labelBrush = value
                    ? MakeFrozenBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00))
                    : YLabelBrush;
                _yLabelTop.Foreground = labelBrush;
                _yLabelZero.Foreground = labelBrush;
                _yLabelBottom.Foreground = labelBrush;

                GraphArea.Background = MakeFrozenBrush(value
                    ? Color.FromArgb(0x14, 0x00, 0x00, 0x00)
                    : Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF));
                TitleText.Foreground = MakeFrozenBrush(value
                    ? Color.FromRgb(0x6A, 0x6A, 0x6A)
                    : Color.FromRgb(0xAA, 0xAA, 0xAA));
                // Markers read this brush when they are recreated in DrawMarkers, so the
                // RedrawGraph call below is what recolours the existing ones.
                _markerBrush = MakeFrozenBrush(value
                    ? Color.FromRgb(0x9A, 0x6A, 0x00)
                    : Color.FromRgb(0xFF, 0xFF, 0x00));

                RedrawGraph();
            }
        }

        /// <summary>
        /// This creates an empty path with a 1.5-pixel stroke; its Data stays null until a buffer
        /// has at least two points.
        /// </summary>
        private static Path NewLinePath(Color color)
        {
            return new Path
            {
                Stroke = MakeFrozenBrush(color),
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
        }

        private TextBlock NewYLabel()
        {
            TextBlock tb = new TextBlock
            {
                Foreground = YLabelBrush,
                FontSize = 9,
                IsHitTestVisible = false
            };
            // Each label is pinned 3 pixels from the left, and only its Top is moved later by
            // DrawYAxisLabels.
            Canvas.SetLeft(tb, 3);
            YAxisCanvas.Children.Add(tb);
            return tb;
        }

        /// <summary>
        /// The order matters here: Reset clears stale data before the timer can tick, and
        /// UpdatePedalVisibility syncs the pedal flag before the first sample decides whether to
        /// buffer pedals.
        /// </summary>
        public void Start()
        {
            Reset();
            UpdatePedalVisibility();
            Subscribe();
        }

        public void Stop()
        {
            Unsubscribe();
        }

        /// <summary>
        /// This clears all buffers, marker indices, paths and change-detection state, but leaves
        /// the subscriptions and the timer untouched.
        /// </summary>
        private void Reset()
        {
            _ffbBuffer.Clear();
            _gameFfbBuffer.Clear();
            _resultFfbBuffer.Clear();
            _positionSamples.Clear();
            _lastPositionPacketUtc = DateTime.MinValue;
            _throttleBuffer.Clear();
            _brakeBuffer.Clear();
            _markers.Clear();
            _totalSamples = 0;
            _ffbLine.Data = null;
            _gameFfbLine.Data = null;
            _resultFfbLine.Data = null;
            _positionLine.Data = null;
            _throttleLine.Data = null;
            _brakeLine.Data = null;
            _staticTicks = 0;
            _positionChanged = false;
            _prevTickFFB = double.NaN;
            _prevTickGameFFB = double.NaN;
            _prevTickResultFFB = double.NaN;
            _prevTickThrottle = double.NaN;
            _prevTickBrake = double.NaN;
        }

        public void UpdatePedalVisibility()
        {
            _shownPedals = OverlayLiveGraph.ShowPedals;
            Visibility v = _shownPedals ? Visibility.Visible : Visibility.Collapsed;
            ThrottleLegend.Visibility = v;
            BrakeLegend.Visibility = v;
            _throttleLine.Visibility = v;
            _brakeLine.Visibility = v;
            // With pedals hidden, the buffers are emptied so that re-enabling them starts a fresh
            // trace instead of joining old samples directly to new ones.
            if (!_shownPedals)
            {
                _throttleBuffer.Clear();
                _brakeBuffer.Clear();
                _throttleLine.Data = null;
                _brakeLine.Data = null;
            }
        }

        private void Subscribe()
        {
            // The flag prevents double subscription, which would make each event fire this view's
            // handler twice.
            if (_isSubscribed)
                return;

            SoloManager.OnStreamingDataReceived += OnStreamingDataReceived;
            SoloManager.StaticPropertyChanged += OnSoloManagerPropertyChanged;
            Hardware.Miscellaneous.DDS.OnMarkDataTriggered += OnMarkDataTriggered;
            _isSubscribed = true;

            StartSampleTimer();
        }

        private void Unsubscribe()
        {
            // This runs without a guard, because removing a handler that was never added is a
            // no-op for C# events.
            SoloManager.OnStreamingDataReceived -= OnStreamingDataReceived;
            SoloManager.StaticPropertyChanged -= OnSoloManagerPropertyChanged;
            Hardware.Miscellaneous.DDS.OnMarkDataTriggered -= OnMarkDataTriggered;
            _isSubscribed = false;

            StopSampleTimer();
        }

        /// <summary>
        /// This only logs reconnection, and it hops to the dispatcher to check the current
        /// connection flag.
        /// </summary>
        private void OnSoloManagerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SoloManager.IsWebSocketConnected))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (SoloManager.IsWebSocketConnected)
                        Logging.Info("LiveGraphView: WebSocket reconnected");
                }));
            }
        }

        /// <summary>
        /// The timer is created here rather than in the constructor, so a stopped view holds no
        /// ticking timer.
        /// </summary>
        private void StartSampleTimer()
        {
            if (_sampleTimer != null)
                return;

            _sampleTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(SampleIntervalMs)
            };
            _sampleTimer.Tick += OnSampleTimerTick;
            _sampleTimer.Start();
        }

        /// <summary>
        /// Detaching Tick before dropping the reference keeps the stopped timer from calling back
        /// into this view.
        /// </summary>
        private void StopSampleTimer()
        {
            if (_sampleTimer == null)
                return;

            _sampleTimer.Stop();
            _sampleTimer.Tick -= OnSampleTimerTick;
            _sampleTimer = null;
        }

        private void OnSampleTimerTick(object sender, EventArgs e)
        {
            // While hidden, the timer keeps running but nothing is sampled, so the buffers freeze
            // rather than filling with unseen data.
            if (!IsVisible)
                return;

            // Detect mute toggle
            bool shouldBeMuted = FFBManager.TelemetryFfbMuted;
            // A change in mute state updates the badge and resets _staticTicks, so the next ticks
            // redraw and hide or restore the telemetry line.
            if (shouldBeMuted != _shownMuted)
            {
                _shownMuted = shouldBeMuted;
                ApplyMutedState();
                _staticTicks = 0;
            }

            // Detect pedal mode toggle
            bool shouldShowPedals = OverlayLiveGraph.ShowPedals;
            if (shouldShowPedals != _shownPedals)
            {
                UpdatePedalVisibility();
                _staticTicks = 0;
            }

            // The in-game force and pedals are read from the sim snapshot on every tick, while the
            // telemetry value updates only while FFBManager is connected, so otherwise the last
            // value is repeated.
            var simData = SimConnectorManager.SimDataStruct;
            _latestGameFFB = simData.ingameFFB;

            if (FFBManager.IsConnected)
            {
                _latestFFB = FFBManager.LastWrittenValue;
            }

            // This blends the two forces by the master gain. For example, with game 10, telemetry
            // 4 and gain 0.25, the result is 10 × 0.75 − 4 × 0.25 = 6.5.
            double resultForce = _latestGameFFB * (1.0 - FFBManager.TelemetryMasterGain)
                               - _latestFFB * FFBManager.TelemetryMasterGain;

            _ffbBuffer.Add(_latestFFB);
            _gameFfbBuffer.Add(_latestGameFFB);
            _resultFfbBuffer.Add(resultForce);

            // Each list gains one item per tick, so overflow is at most 1 here and RemoveRange
            // drops the oldest sample from the front.
            int overflow = _ffbBuffer.Count - MaxSamples;
            if (overflow > 0)
                _ffbBuffer.RemoveRange(0, overflow);
            overflow = _gameFfbBuffer.Count - MaxSamples;
            if (overflow > 0)
                _gameFfbBuffer.RemoveRange(0, overflow);
            overflow = _resultFfbBuffer.Count - MaxSamples;
            if (overflow > 0)
                _resultFfbBuffer.RemoveRange(0, overflow);

            // Pedal buffers only grow while pedals are shown, so their counts can be lower than
            // the FFB buffers' and they are right-aligned independently by DrawLine.
            if (shouldShowPedals)
            {
                _throttleBuffer.Add(simData.throttle);
                _brakeBuffer.Add(simData.brake);
                overflow = _throttleBuffer.Count - MaxSamples;
                if (overflow > 0)
                    _throttleBuffer.RemoveRange(0, overflow);
                overflow = _brakeBuffer.Count - MaxSamples;
                if (overflow > 0)
                    _brakeBuffer.RemoveRange(0, overflow);
            }

            // Markers whose absolute index has fallen before the oldest possible visible tick are
            // removed. For example, at total 400 the cutoff is 69.
            _totalSamples++;
            int minVisible = _totalSamples - MaxSamples;
            _markers.RemoveAll(m => m < minVisible);

            // A tick counts as changed if any force differs from the last tick, a position packet
            // changed value, or, with pedals shown, throttle or brake moved.
            bool hasChanged = !(_latestFFB == _prevTickFFB
                             && _latestGameFFB == _prevTickGameFFB
                             && resultForce == _prevTickResultFFB
                             && !_positionChanged)
                              || (shouldShowPedals && (simData.throttle != _prevTickThrottle || simData.brake != _prevTickBrake));

            _prevTickFFB = _latestFFB;
            _prevTickGameFFB = _latestGameFFB;
            _prevTickResultFFB = resultForce;
            _prevTickThrottle = simData.throttle;
            _prevTickBrake = simData.brake;
            _positionChanged = false;

            // The cap at MaxSamples + 1 stops the counter from growing without bound while still
            // being enough to cross the skip threshold below.
            _staticTicks = hasChanged ? 0 : Math.Min(_staticTicks + 1, MaxSamples + 1);

            // Past one full window of unchanged samples the graph no longer
            // changes - skip the redraw unless markers are shown.
            if (_staticTicks <= MaxSamples || _markers.Count > 0)
                RedrawGraph();
        }

        /// <summary>
        /// Muting dims the telemetry legend and shows a badge; the line itself is cleared in
        /// RedrawGraph.
        /// </summary>
        private void ApplyMutedState()
        {
            MutedBadge.Visibility = _shownMuted ? Visibility.Visible : Visibility.Collapsed;
            TelemetryDot.Opacity = _shownMuted ? 0.35 : 1.0;
            TelemetryLabel.Opacity = _shownMuted ? 0.5 : 1.0;
        }

        /// <summary>
        /// The handler posts to the dispatcher, so the marker list and _totalSamples are read and
        /// changed only on the UI thread.
        /// </summary>
        private void OnMarkDataTriggered()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsVisible)
                    return;
                // This marks the most recent sample, which is index _totalSamples - 1, or 0 before
                // any tick has run.
                _markers.Add(_totalSamples > 0 ? _totalSamples - 1 : 0);
                RedrawGraph();
            }));
        }

        /// <summary>
        /// Value is a raw position reading, and Time is an estimated UTC timestamp assigned when
        /// the packet is spread out.
        /// </summary>
        private struct PositionSample
        {
            public double Value;
            public DateTime Time;
        }

        /// <summary>
        /// Packets without a non-empty "Position" array are ignored entirely, and nothing is posted
        /// to the dispatcher for them.
        /// </summary>
        private void OnStreamingDataReceived(Dictionary<string, double[]> data)
        {
            // Position packets feed a time-based line: X is the age of each
            // sample, 0..10s behind the right edge, aged in RedrawGraph.
            if (data.TryGetValue("Position", out double[] posSamples) && posSamples.Length > 0)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    DateTime now = DateTime.UtcNow;
                    // The first packet after Reset has no predecessor, so it pretends the previous
                    // packet came 200 ms ago.
                    DateTime prevPacket = _lastPositionPacketUtc == DateTime.MinValue
                        ? now.AddMilliseconds(-200) : _lastPositionPacketUtc;
                    // Spread the packet's samples evenly over the time since the
                    // previous packet, so the last sample lands at now.
                    double telescopeSpan = (now - prevPacket).TotalMilliseconds;
                    // A zero or negative span, which can happen if the clock does not advance,
                    // falls back to 200 ms so timestamps still spread out. For example, 4 samples
                    // over 100 ms get prev+25, +50, +75 and +100 ms.
                    if (telescopeSpan <= 0) telescopeSpan = 200;
                    // Change detection starts from the last stored value, so the first sample of a
                    // packet is compared across the packet boundary; NaN makes the first sample of
                    // all count as changed.
                    double prevPosition = _positionSamples.Count > 0
                        ? _positionSamples[_positionSamples.Count - 1].Value : double.NaN;
                    for (int i = 0; i < posSamples.Length; i++)
                    {
                        DateTime ts = prevPacket.AddMilliseconds(telescopeSpan * (i + 1) / posSamples.Length);
                        _positionSamples.Add(new PositionSample { Value = posSamples[i], Time = ts });
                        if (posSamples[i] != prevPosition)
                            _positionChanged = true;
                        prevPosition = posSamples[i];
                    }
                    _lastPositionPacketUtc = now;

                    // Samples are appended in time order, so trimming from the front until the
                    // first in-window sample removes every sample older than 10 s.
                    DateTime cutoff = now.AddSeconds(-WindowSeconds);
                    int trim = 0;
                    while (trim < _positionSamples.Count && _positionSamples[trim].Time < cutoff)
                        trim++;
                    if (trim > 0)
                        _positionSamples.RemoveRange(0, trim);
                }));
            }
        }

        /// <summary>
        /// This redraws everything from the current buffers; it is called on ticks, resizes, theme
        /// changes and markers.
        /// </summary>
        private void RedrawGraph()
        {
            double width = GraphCanvas.ActualWidth;
            double height = GraphCanvas.ActualHeight;
            // Before layout, or while the view is collapsed, the size is zero, and drawing is
            // skipped to avoid dividing into a zero height.
            if (width <= 0 || height <= 0) return;

            // The symmetric lines map 0 to mid-height, so the zero line is placed there.
            double zeroY = height / 2.0;

            _zeroLine.X1 = 0;
            _zeroLine.X2 = width;
            _zeroLine.Y1 = zeroY;
            _zeroLine.Y2 = zeroY;

            // The three FFB lines share one symmetric scale of at least 12, taken as the largest
            // absolute value among them. A muted telemetry buffer is left out of this, so hidden
            // data cannot squash the visible lines.
            double ffbScale = 12;
            if (!_shownMuted)
            {
                foreach (double v in _ffbBuffer)
                    if (Math.Abs(v) > ffbScale) ffbScale = Math.Abs(v);
            }
            foreach (double v in _gameFfbBuffer)
                if (Math.Abs(v) > ffbScale) ffbScale = Math.Abs(v);
            foreach (double v in _resultFfbBuffer)
                if (Math.Abs(v) > ffbScale) ffbScale = Math.Abs(v);
            _lastFFBScale = ffbScale;

            // The muted telemetry line is cleared rather than drawn, but its buffer keeps filling
            // so it reappears complete when unmuted.
            if (_shownMuted)
                _ffbLine.Data = null;
            else
                DrawLine(_ffbLine, _ffbBuffer, width, height, true, ffbScale);
            DrawLine(_gameFfbLine, _gameFfbBuffer, width, height, true, ffbScale);
            DrawLine(_resultFfbLine, _resultFfbBuffer, width, height, true, ffbScale);
            DrawPositionLine(_positionLine, _positionSamples, width, height);

            if (_shownPedals)
            {
                DrawLine(_throttleLine, _throttleBuffer, width, height, false);
                DrawLine(_brakeLine, _brakeBuffer, width, height, false);
            }
            else
            {
                _throttleLine.Data = null;
                _brakeLine.Data = null;
            }

            DrawYAxisLabels(height);
            DrawMarkers(width, height);
        }

        /// <summary>
        /// This returns null for fewer than two points, which makes a Path draw nothing, so callers
        /// can assign the result directly.
        /// </summary>
        private static Geometry BuildLineGeometry(List<Point> points)
        {
            if (points.Count < 2)
                return null;
            StreamGeometry geo = new StreamGeometry();
            using (StreamGeometryContext ctx = geo.Open())
            {
                // The figure is open and unfilled, so the geometry is a plain polyline.
                ctx.BeginFigure(points[0], false, false);
                for (int i = 1; i < points.Count; i++)
                    ctx.LineTo(points[i], true, false);
            }
            // Freezing makes the geometry immutable, so WPF can render it without tracking
            // changes.
            geo.Freeze();
            return geo;
        }

        /// <summary>
        /// A symmetric line maps −scale to +scale, using fixedScale when it is positive and
        /// otherwise the buffer's own peak. A non-symmetric line maps a fixed 0 to 100. The
        /// returned upper bound is not read by RedrawGraph.
        /// </summary>
        private double DrawLine(Path path, List<double> buffer, double width, double height, bool symmetric, double fixedScale = 0)
        {
            // At least two points are needed to form a segment.
            if (buffer.Count < 2)
            {
                path.Data = null;
                return fixedScale > 0 ? fixedScale : 1;
            }

            double rangeMin;
            double rangeMax;

            if (symmetric)
            {
                double scale;
                if (fixedScale > 0)
                {
                    scale = fixedScale;
                }
                else
                {
                    scale = 0;
                    foreach (double v in buffer)
                    {
                        double abs = Math.Abs(v);
                        if (abs > scale) scale = abs;
                    }
                    // A near-flat buffer would give a tiny or zero range, so the scale falls back
                    // to 1 to avoid dividing by zero.
                    if (scale < 0.01) scale = 1.0;
                }
                rangeMin = -scale;
                rangeMax = scale;
            }
            else
            {
                rangeMin = 0;
                rangeMax = 100;
            }

            double range = rangeMax - rangeMin;
            double padding = height * 0.05;
            double usableHeight = height - 2 * padding;
            // The offset right-aligns short buffers. For example, 100 samples give offset 231, so
            // the first x is 231/330 of the width and the last is the full width.
            int divisor = MaxSamples - 1;
            int offset = MaxSamples - buffer.Count;

            _pointScratch.Clear();
            for (int i = 0; i < buffer.Count; i++)
            {
                double x = ((offset + i) / (double)divisor) * width;
                double normalized = (buffer[i] - rangeMin) / range;
                // This inverts y so larger values sit higher, with a 5% margin top and bottom. At
                // height 200, +scale maps to y=10, 0 to y=100 and −scale to y=190.
                double y = padding + (1.0 - normalized) * usableHeight;
                _pointScratch.Add(new Point(x, y));
            }

            path.Data = BuildLineGeometry(_pointScratch);
            return rangeMax;
        }

        /// <summary>
        /// This is x by sample age instead of index, so the line keeps scrolling by wall-clock time
        /// even when no packets arrive between ticks.
        /// </summary>
        private void DrawPositionLine(Path path, List<PositionSample> samples, double width, double height)
        {
            if (samples.Count < 2)
            {
                path.Data = null;
                return;
            }

            double scale = 0;
            foreach (PositionSample s in samples)
                if (Math.Abs(s.Value) > scale) scale = Math.Abs(s.Value);
            // A scale floor of 1 avoids dividing by zero when all positions are near zero; the
            // range is symmetric around 0 like the FFB lines.
            if (scale < 0.01) scale = 1.0;

            double range = scale * 2;
            double padding = height * 0.05;
            double usableHeight = height - 2 * padding;
            DateTime now = DateTime.UtcNow;
            const double windowMs = WindowSeconds * 1000.0;

            _pointScratch.Clear();
            foreach (PositionSample s in samples)
            {
                double ageMs = (now - s.Time).TotalMilliseconds;
                if (ageMs < 0) ageMs = 0;
                // Samples not yet trimmed but older than 10 s are skipped, and a timestamp
                // slightly in the future is clamped to the right edge.
                if (ageMs > windowMs) continue;
                // Age 0 lands at the right edge and 10 s at the left. For example, a 2.5 s old
                // sample sits at 75% of the width.
                double x = width * (1.0 - ageMs / windowMs);
                double normalized = (s.Value + scale) / range;
                double y = padding + (1.0 - normalized) * usableHeight;
                _pointScratch.Add(new Point(x, y));
            }

            path.Data = BuildLineGeometry(_pointScratch);
        }

        /// <summary>
        /// The labels match only the shared FFB scale, not the position or pedal lines.
        /// </summary>
        private void DrawYAxisLabels(double height)
        {
            // Redraws happen every 30 ms, so text and layout are only touched when the scale or
            // height actually changes.
            if (_lastFFBScale == _lastLabelScale && height == _lastLabelHeight)
                return;
            _lastLabelScale = _lastFFBScale;
            _lastLabelHeight = height;

            double padding = height * 0.05;
            // Whole numbers are shown for scales of at least 1, and two decimals below that; the
            // bottom label reuses the same text with a minus sign.
            string topText = _lastFFBScale >= 1.0
                ? $"{_lastFFBScale:F0}"
                : $"{_lastFFBScale:F2}";

            _yLabelTop.Text = topText;
            Canvas.SetTop(_yLabelTop, padding - 2);

            _yLabelZero.Text = "0";
            // The offsets of −6 and −10 roughly centre the 9-point text on its gridline, and the
            // top label sits just above the padding line.
            Canvas.SetTop(_yLabelZero, height / 2.0 - 6);

            _yLabelBottom.Text = $"-{topText}";
            Canvas.SetTop(_yLabelBottom, height - padding - 10);
        }

        /// <summary>
        /// Markers are rebuilt from scratch on every redraw because their x shifts left by one slot
        /// each tick.
        /// </summary>
        private void DrawMarkers(double width, double height)
        {
            if (_markers.Count == 0)
            {
                // Clearing only when children exist avoids a needless visual-tree change on the
                // common case of no markers.
                if (MarkerCanvas.Children.Count > 0)
                    MarkerCanvas.Children.Clear();
                return;
            }

            MarkerCanvas.Children.Clear();

            Brush markerBrush = _markerBrush;
            int bufferCount = _ffbBuffer.Count;
            // Markers are positioned against the telemetry FFB buffer, so nothing is drawn until
            // it has two samples.
            if (bufferCount < 2) return;

            // This is the absolute index of the oldest buffered sample. For example, at total 400
            // with 331 buffered it is 69, so marker 399 maps to relative index 330.
            int minVisibleIndex = _totalSamples - bufferCount;

            int divisor = MaxSamples - 1;
            int offset = MaxSamples - bufferCount;
            foreach (int absoluteIndex in _markers)
            {
                int relativeIndex = absoluteIndex - minVisibleIndex;
                if (relativeIndex < 0 || relativeIndex >= bufferCount)
                    continue;

                // This uses the same x mapping as DrawLine, so a marker lines up with its sample;
                // relative index 330 with a full buffer lands at the full width.
                double x = ((offset + relativeIndex) / (double)divisor) * width;

                Line line = new Line
                {
                    X1 = x,
                    X2 = x,
                    Y1 = 0,
                    Y2 = height,
                    Stroke = markerBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 3, 3 },
                    IsHitTestVisible = false
                };
                MarkerCanvas.Children.Add(line);

                TextBlock label = new TextBlock
                {
                    Text = "M",
                    Foreground = markerBrush,
                    FontSize = 8,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(label, x + 2);
                Canvas.SetTop(label, 1);
                MarkerCanvas.Children.Add(label);
            }
        }
    }
}
