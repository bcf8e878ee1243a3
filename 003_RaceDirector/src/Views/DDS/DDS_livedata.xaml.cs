/*
 * Shows live telemetry from the DDS device (force-feedback values, motor and heat-sink data, wheel
 * position and pedals) as a scrolling multi-line graph. Streaming packets arrive through
 * SoloManager.OnStreamingDataReceived and only cache each signal's newest sample batch and the
 * packet timing. A 30 ms DispatcherTimer then appends one value per parameter to bounded history
 * lists, choosing the sample within the latest packet by how much time has passed since it
 * arrived. RedrawGraph rebuilds the canvas from those lists on one shared Y scale or per-parameter
 * normalized scales, and overlays user markers, A/B measurement cursors and a mouse crosshair. The
 * history can be scrolled, cleared, exported to CSV and imported back, while DDSLiveDataRecorder
 * handles disk logging separately.
 */
using RaceDirector.Classes;
using RaceDirector.Views.popups;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ControllerBinding = RaceDirector.Classes.DirectInputManager.ControllerBinding;
using Action = RaceDirector.Classes.DirectInputManager.Action;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// Live data graph page for DDS streaming telemetry
    /// Keeps a bounded history buffer with scrolling and history navigation
    /// </summary>
    internal partial class DDS_livedata : UserControl, INotifyPropertyChanged
    {
        #region Fields

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Number of sample slots across the graph width, set from the window-size slider. Every x
        /// position divides by _maxDataPoints - 1, so with 500 slots slot 0 sits at x = 0 and slot
        /// 499 at the right edge.
        /// </summary>
        private int _maxDataPoints = 500;
        /// <summary>
        /// At one sample per 30 ms timer tick, 480000 samples cover 14400 s, about four hours of
        /// history per parameter before TrimBuffer drops the oldest values.
        /// </summary>
        private const int MaxHistoryPoints = 480000; // caps runaway growth
        /// <summary>
        /// Index into the history lists of the first sample shown. While _autoScroll is true it is
        /// recomputed on every tick so the window ends at the newest sample.
        /// </summary>
        private int _viewOffset = 0;
        /// <summary>
        /// True while the window follows the newest data. Scrolling back or importing a CSV sets it
        /// false, and scrolling to the last position sets it true again.
        /// </summary>
        private bool _autoScroll = true;
        private Line _crosshairLine;
        /// <summary>
        /// Canvas x of the pointer, or -1 when the pointer is off the graph. RedrawGraph uses it to
        /// rebuild the tooltip after the canvas is cleared.
        /// </summary>
        private double _lastMouseX = -1;
        private bool _mouseOverGraph = false;

        // Measurement cursor: two markers (A, B) placed by clicking the graph
        private int _measureMarkerA = -1;
        /// <summary>
        /// Measurement cursors hold sample indexes into the history lists; -1 means not placed. B
        /// is only drawn and set once A exists.
        /// </summary>
        private int _measureMarkerB = -1;
        private Line _measureLineA;
        private Line _measureLineB;

        // Data buffers for each parameter
        private readonly Dictionary<string, List<double>> _dataBuffers = new();
        private readonly Dictionary<string, Polyline> _polylines = new();
        /// <summary>
        /// Guards EnsureBufferCapacity so the large reservation happens at most once per page
        /// instance.
        /// </summary>
        private bool _buffersReserved = false;

        // Parameter definitions with colors and ranges

        private readonly Dictionary<string, ParameterInfo> _parameters = new()
        {
            { "MmapFFB", new ParameterInfo("Telemetry", "", Color.FromRgb(255, 136, 0), -20, 20) },
            { "GameFFB", new ParameterInfo("Game FFB", "", Color.FromRgb(255, 255, 255), -20, 20) },
            { "RawFFB", new ParameterInfo("Raw FFB", "", Color.FromRgb(255, 51, 51), -20, 20) },
            { "FinalFFB", new ParameterInfo("Final FFB", "", Color.FromRgb(255, 215, 0), -20, 20) },
            { "BusCurrent", new ParameterInfo("Bus Current", "A", Color.FromRgb(0, 229, 204), -20, 20) },
            { "MotorTemperature", new ParameterInfo("Motor Temp", "°C", Color.FromRgb(224, 102, 255), 0, 120) },
            { "HeatSinkTemperature", new ParameterInfo("Heat-sink Temp", "°C", Color.FromRgb(255, 128, 192), 0, 120) },
            { "Speed", new ParameterInfo("Speed", "RPM", Color.FromRgb(51, 255, 102), -5000, 5000) },
            { "Position", new ParameterInfo("Wheel position", "pulses", Color.FromRgb(51, 153, 255), -1000000, 1000000) },
            { "Angle", new ParameterInfo("Angle", "P.U.", Color.FromRgb(255, 170, 0), -1, 1) },
            { "Throttle", new ParameterInfo("Throttle", "%", Color.FromRgb(51, 204, 51), 0, 100) },
            { "Brake", new ParameterInfo("Brake", "%", Color.FromRgb(255, 51, 51), 0, 100) }
        };

        /// <summary>
        /// Signals whose packet batch is kept in _latestPacketSamples and replayed by
        /// SampleFromPacket. Throttle, Brake, GameFFB and MmapFFB are absent because the tick reads
        /// them from the sim connector and FFBManager instead.
        /// </summary>
        private static readonly HashSet<string> SmoothableSignals = new()
        {
            "Position",
            "Speed",
            "BusCurrent",
            "Angle",
            "RawFFB",
            "FinalFFB",
            "MotorTemperature",
            "HeatSinkTemperature"
        };

        /// <summary>
        /// Force-feedback parameters that share one symmetric scale in normalized auto-scale mode,
        /// so their curves stay comparable when several are shown together.
        /// </summary>
        private static readonly HashSet<string> SharedFfbParams = new()
        {
            "MmapFFB",
            "RawFFB",
            "FinalFFB",
            "GameFFB"
        };

        // Markers placed by user
        private readonly List<int> _markers = new();

        // Latest value per parameter from the most recent packet.
        private readonly Dictionary<string, double> _latestValues = new();

        // Per-signal packet samples (the full batch the DDS last sent for that signal).
        // Used to fill the gap until the next packet arrives.
        private readonly Dictionary<string, double[]> _latestPacketSamples = new();

        // Wall-clock arrival time of the most recent packet, plus an EWMA of the
        // observed gap between packets. Together they place each poll within the
        // latest packet.
        private DateTime _lastPacketUtc = DateTime.MinValue;
        /// <summary>
        /// Starting estimate of the gap between packets until real gaps have been measured and
        /// folded into the average.
        /// </summary>
        private double _avgPacketIntervalMs = 200;
        private readonly Stopwatch _updateStopwatch = new();

        // Sample counter
        private int _sampleCount = 0;

        // Timing
        private DateTime _lastUpdateTime = DateTime.Now;

        // Live polling timer: renders the newest packet samples on a steady cadence
        // instead of drawing only when a packet happens to arrive. Polls every 30 ms.
        private DispatcherTimer? _sampleTimer;

        // Track whether the user asked for streaming. Auto-reconnect can re-enable
        // the WebSocket even while the graph is paused, so "WS connected" is not a
        // reliable proxy for the Start/Stop button state.
        private bool _streamingRequested;

        // Y-axis scaling
        private double _currentMinY = -1;
        /// <summary>
        /// Reset to -1..1 on clear, import and auto-scale toggling; the auto-scaled unified graph
        /// overwrites them with the range it draws.
        /// </summary>
        private double _currentMaxY = 1;
        /// <summary>
        /// Per-parameter range last used by normalized auto-scaling; cleared together with the Y
        /// range whenever the scale must be rebuilt from scratch.
        /// </summary>
        private readonly Dictionary<string, (double min, double max)> _parameterRanges = new();

        #endregion

        #region Constructor

        /// <summary>
        /// InitializeComponent must run before InitializeCheckboxMap, because the map holds
        /// references to the named checkboxes that only exist after the XAML is loaded.
        /// </summary>
        public DDS_livedata()
        {
            InitializeComponent();
            // Creates one empty history list per key of _parameters, so every name used by the
            // tick, export and redraw code has a buffer.
            InitializeDataBuffers();
            InitializeCheckboxMap();
        }

        private void InitializeDataBuffers()
        {
            foreach (var key in _parameters.Keys)
            {
                _dataBuffers[key] = new List<double>();
            }
        }

        /// <summary>
        /// One-second poll that refreshes the logging indicator and the shared-memory FFB status
        /// panel while the page is loaded.
        /// </summary>
        private DispatcherTimer? _mmapStatusTimer;

        // Pre-reserve each buffer to MaxHistoryPoints the first time the graph runs,
        // so the backing arrays are not grown again and again during a session.
        private void EnsureBufferCapacity()
        {
            // Each reserved list holds 480000 doubles, 3,840,000 bytes, so the twelve buffers take
            // about 46 MB once reserved; the flag keeps this from repeating on later Start presses
            // or imports.
            if (_buffersReserved) return;
            _buffersReserved = true;
            foreach (var buffer in _dataBuffers.Values)
            {
                if (buffer.Capacity < MaxHistoryPoints)
                    buffer.Capacity = MaxHistoryPoints;
            }
        }

        // Minimum symmetric scale for the FFB family in normalized auto-scale mode.
        private const double MinFfbScaleNm = 12.0;

        /// <summary>
        /// Each map value must also be a key of _parameters and _dataBuffers, because RedrawGraph
        /// and the tooltip index both dictionaries directly with these strings.
        /// </summary>
        private void InitializeCheckboxMap()
        {
            // Map checkboxes to parameter keys
            _checkboxMap = new Dictionary<CheckBox, string>
            {
                { ChkMmapFFB, "MmapFFB" },
                { ChkGameFFB, "GameFFB" },
                { ChkRawFFB, "RawFFB" },
                { ChkFinalFFB, "FinalFFB" },
                { ChkBusCurrent, "BusCurrent" },
                { ChkMotorTemp, "MotorTemperature" },
                { ChkHeatSinkTemp, "HeatSinkTemperature" },
                { ChkSpeed, "Speed" },
                { ChkPosition, "Position" },
                { ChkAngle, "Angle" },
                { ChkThrottle, "Throttle" },
                { ChkBrake, "Brake" }
            };
        }

        private Dictionary<CheckBox, string> _checkboxMap;

        #endregion

        #region Lifecycle

        /// <summary>
        /// Hooks the static SoloManager and DDS events, refreshes every status area and resumes the
        /// sample timer if streaming had been requested before the page was recreated.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing each handler before adding it keeps a repeated Loaded event from attaching
            // the same handler twice, which would process every packet twice.
            SoloManager.StaticPropertyChanged -= SoloManager_StaticPropertyChanged;
            SoloManager.OnStreamingDataReceived -= OnStreamingDataReceived;
            SoloManager.StaticPropertyChanged += SoloManager_StaticPropertyChanged;
            SoloManager.OnStreamingDataReceived += OnStreamingDataReceived;
            RaceDirector.Hardware.Miscellaneous.DDS.OnMarkDataTriggered -= OnMarkDataTriggered;
            RaceDirector.Hardware.Miscellaneous.DDS.OnMarkDataTriggered += OnMarkDataTriggered;

            // These refreshes run before any timer tick so the page shows the current connection,
            // binding, pedal and logging state at once.
            UpdateConnectionStatus();
            UpdateMarkBindingUI();
            UpdatePedalLegendVisibility();
            UpdateLoggingUI();

            // Only the user's Start/Stop choice restarts the graph; a WebSocket that reconnected
            // by itself does not.
            if (_streamingRequested)
            {
                // Host navigation can recreate the page while the persistent WebSocket is still streaming.
                StartSampleTimer();
            }
            else
            {
                UpdateStatus("Idle - press Start Stream to graph live data");
            }

            // The status timer starts regardless of streaming, so the shared-memory status panel
            // and the logging indicator stay current while the graph is idle.
            StartMmapStatusTimer();
            // Grid lines depend on the canvas size, which may still be zero here; OnSizeChanged
            // draws them again once the layout has a real size.
            DrawGridLines();

            // Handle window resize
            SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Detaches from the static events and stops both timers so a page that is no longer shown
        /// does not keep receiving packets or ticking.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            SoloManager.StaticPropertyChanged -= SoloManager_StaticPropertyChanged;
            SoloManager.OnStreamingDataReceived -= OnStreamingDataReceived;
            RaceDirector.Hardware.Miscellaneous.DDS.OnMarkDataTriggered -= OnMarkDataTriggered;
            SizeChanged -= OnSizeChanged;
            StopSampleTimer();
            StopMmapStatusTimer();
        }

        /// <summary>
        /// Shows the throttle and brake legend entries only when OverlayLiveGraph reports pedals
        /// connected; it is evaluated only when the page loads.
        /// </summary>
        private void UpdatePedalLegendVisibility()
        {
            PedalLegendPanel.Visibility = OverlayLiveGraph.ArePedalsConnected
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Does nothing when the timer already exists, so Start can be pressed repeatedly without
        /// creating parallel timers. Capacity is reserved first so the first appends do not trigger
        /// repeated list growth.
        /// </summary>
        private void StartSampleTimer()
        {
            if (_sampleTimer != null) return;
            EnsureBufferCapacity();
            _sampleTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            _sampleTimer.Tick += OnSampleTimerTick;
            _sampleTimer.Start();
        }

        /// <summary>
        /// Setting the field to null is what the rest of the page reads as paused:
        /// UpdateConnectionStatus and the measurement click handler both test _sampleTimer for
        /// null.
        /// </summary>
        private void StopSampleTimer()
        {
            if (_sampleTimer == null) return;
            _sampleTimer.Stop();
            _sampleTimer.Tick -= OnSampleTimerTick;
            _sampleTimer = null;
        }

        // Runs on the UI dispatcher. Appends one sample per parameter (sim inputs,
        // telemetry FFB and device signals), then refreshes the legend and graph.
        private void OnSampleTimerTick(object? sender, EventArgs e)
        {
            // With no WebSocket the tick appends nothing, so the history does not fill with
            // repeated stale values while the socket is down.
            if (!SoloManager.IsWebSocketConnected) return;
            // Without an active sim connector the pedal and game FFB values are recorded as 0,
            // keeping all buffers the same length.
            bool hasSim = SimConnectorManager.ActiveSimConnector != null;
            var dataStruct = hasSim ? SimConnectorManager.SimDataStruct : default;
            double throttle = hasSim ? dataStruct.throttle : 0;
            double brake = hasSim ? dataStruct.brake : 0;
            double gameFfb = hasSim ? dataStruct.ingameFFB : 0;
            // Telemetry FFB is the last value FFBManager wrote, or 0 when it is not connected.
            float mmapFfb = FFBManager.IsConnected ? FFBManager.LastWrittenValue : 0f;
            // Each device signal uses the replayed packet sample when one is cached and falls back
            // to SoloManager's current property value otherwise.
            double rawFfb = SampleFromPacket("RawFFB", SoloManager.RawFFB);
            double finalFfb = SampleFromPacket("FinalFFB", SoloManager.FinalFFB);
            double position = SampleFromPacket("Position", SoloManager.Position);
            double speed = SampleFromPacket("Speed", SoloManager.SpeedFeedback);
            double busCurrent = SampleFromPacket("BusCurrent", SoloManager.BusCurrent);
            double angle = SampleFromPacket("Angle", SoloManager.Angle);
            double motorTemp = SampleFromPacket("MotorTemperature", SoloManager.MotorTemperature);
            double heatSinkTemp = SampleFromPacket("HeatSinkTemperature", SoloManager.HeatSinkTemperature);

            // Exactly one value is appended to each of the twelve buffers per tick, which keeps
            // sample index i aligned across parameters for the tooltip, markers and CSV rows.
            _dataBuffers["Throttle"].Add(throttle);
            _dataBuffers["Brake"].Add(brake);
            _dataBuffers["GameFFB"].Add(gameFfb);
            _dataBuffers["MmapFFB"].Add(mmapFfb);
            _dataBuffers["RawFFB"].Add(rawFfb);
            _dataBuffers["FinalFFB"].Add(finalFfb);
            _dataBuffers["Position"].Add(position);
            _dataBuffers["Speed"].Add(speed);
            _dataBuffers["BusCurrent"].Add(busCurrent);
            _dataBuffers["Angle"].Add(angle);
            _dataBuffers["MotorTemperature"].Add(motorTemp);
            _dataBuffers["HeatSinkTemperature"].Add(heatSinkTemp);

            // Trimming after the appends keeps every buffer at or below MaxHistoryPoints; once
            // full, each tick removes the single oldest value.
            TrimBuffer("Throttle");
            TrimBuffer("Brake");
            TrimBuffer("GameFFB");
            TrimBuffer("MmapFFB");
            TrimBuffer("RawFFB");
            TrimBuffer("FinalFFB");
            TrimBuffer("Position");
            TrimBuffer("Speed");
            TrimBuffer("BusCurrent");
            TrimBuffer("Angle");
            TrimBuffer("MotorTemperature");
            TrimBuffer("HeatSinkTemperature");

            // The tick writes the legend from the values it just sampled; packets may overwrite
            // these texts between ticks through UpdateLegendValues.
            TxtThrottle.Text = $"{throttle:F0} %";
            TxtBrake.Text = $"{brake:F0} %";
            TxtGameFFB.Text = $"{gameFfb:F2}";
            TxtMmapFFB.Text = $"{mmapFfb:F2}";
            TxtRawFFB.Text = $"{rawFfb:F2}";
            TxtFinalFFB.Text = $"{finalFfb:F2}";
            TxtSpeed.Text = $"{speed:F0} RPM";
            TxtPosition.Text = $"{position:F0} pulses";
            TxtBusCurrent.Text = $"{busCurrent:F2} A";
            TxtAngle.Text = $"{angle:F3} P.U.";
            TxtMotorTemp.Text = $"{motorTemp:F1} °C";
            TxtHeatSinkTemp.Text = $"{heatSinkTemp:F1} °C";

            // The longest buffer defines the history length; all buffers normally match, and the
            // empty-dictionary case yields 0.
            int bufferCount = _dataBuffers.Values.Any()
                ? _dataBuffers.Values.Max(b => b.Count)
                : 0;

            // Example: with 2000 samples and a 500-sample window the offset becomes 1500, so
            // samples 1500 to 1999 are shown.
            if (_autoScroll)
            {
                _viewOffset = Math.Max(0, bufferCount - _maxDataPoints);
            }

            // The scrollbar must be updated before redrawing so its range and thumb match the
            // offset the graph uses.
            UpdateScrollBar(bufferCount);
            RedrawGraph();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawGridLines();
            RedrawGraph();
        }

        // Keep the ring buffer bounded so very long sessions don't blow past GC heap.
        private void TrimBuffer(string key)
        {
            // Drops the oldest values from the front so the buffer never exceeds MaxHistoryPoints;
            // a buffer at or under the cap is left untouched.
            var buffer = _dataBuffers[key];
            int overflow = buffer.Count - MaxHistoryPoints;
            if (overflow > 0)
                buffer.RemoveRange(0, overflow);
        }

        // Resolve the value to graph at the current poll. If the packet only
        // carried a single sample, use it directly. Otherwise compute a linear
        // position within the packet based on how long it's been since the packet
        // arrived versus the packet's observed inter-arrival interval.
        private double SampleFromPacket(string key, double fallback)
        {
            // With no cached batch for the key, for example before the first packet or for a
            // signal outside SmoothableSignals, the live SoloManager value is used instead.
            if (!_latestPacketSamples.TryGetValue(key, out var samples) || samples.Length == 0)
                return fallback;
            if (samples.Length == 1)
                return samples[0];

            // Example: a 10-sample packet, a 200 ms average interval and 50 ms since arrival give
            // phase 0.25 and index round(0.25 × 9) = 2; after 200 ms or more the phase clamps to 1
            // and the last sample repeats until the next packet.
            double msSince = (DateTime.UtcNow - _lastPacketUtc).TotalMilliseconds;
            // The selected sample index is clamped to [0, Length - 1].
            double windowMs = Math.Max(15.0, _avgPacketIntervalMs);
            double phase = msSince / windowMs;
            if (phase < 0) phase = 0;
            if (phase > 1) phase = 1;
            int idx = (int)Math.Round(phase * (samples.Length - 1));
            return samples[idx];
        }

        /// <summary>
        /// Reacts only to the two connection properties; every other static property change on
        /// SoloManager is ignored.
        /// </summary>
        private void SoloManager_StaticPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SoloManager.IsConnected) &&
                e.PropertyName != nameof(SoloManager.IsWebSocketConnected))
            {
                return;
            }

            // The UI update is queued on the dispatcher so the status elements are only touched on
            // the UI thread, whatever thread raised the event.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                UpdateConnectionStatus();
            }));
        }

        #endregion

        #region Data Handling

        /// <summary>
        /// Packet handler: stores each signal's newest value and, for smoothable signals, the whole
        /// batch, then updates packet timing, drains the FFB history and refreshes the rate and
        /// count texts. It appends nothing to the history; only the sample timer does.
        /// </summary>
        private void OnStreamingDataReceived(Dictionary<string, double[]> data)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                foreach (var kvp in data)
                {
                    // Empty arrays are skipped so an empty signal in a packet keeps the previous
                    // batch and latest value.
                    if (kvp.Value.Length > 0)
                    {
                        // Parameter-panel quick-value display reads the latest scalar.
                        _latestValues[kvp.Key] = kvp.Value[kvp.Value.Length - 1];
                        // The cached array is the one the event supplied, not a copy;
                        // SampleFromPacket reads it on later ticks.
                        if (SmoothableSignals.Contains(kvp.Key))
                        {
                            _latestPacketSamples[kvp.Key] = kvp.Value;
                        }
                    }
                }

                // Update the wall-clock context the sample poll uses. The EWMA
                // tolerates jittery WebSocket delivery.
                var now = DateTime.UtcNow;
                // The first packet only records its arrival time, because there is no earlier
                // packet to measure a gap from.
                if (_lastPacketUtc != DateTime.MinValue)
                {
                    double gap = (now - _lastPacketUtc).TotalMilliseconds;
                    // Gaps outside 0.5 ms to 5 s are ignored so bursts and long pauses do not skew
                    // the average. Example: an average of 200 ms and a 100 ms gap give 200 × 0.8 +
                    // 100 × 0.2 = 180 ms.
                    if (gap > 0.5 && gap < 5000)
                        _avgPacketIntervalMs = _avgPacketIntervalMs * 0.8 + gap * 0.2;
                }
                _lastPacketUtc = now;

                // Drain the FFB history queue so it does not keep growing.
                if (FFBManager.IsConnected)
                {
                    // Up to 256 entries are read into a scratch array and discarded; only the
                    // emptying of the queue matters here.
                    var drain = new float[256];
                    FFBManager.DrainHistory(drain, drain.Length);
                }

                // Update timing
                var nowDt = DateTime.Now;
                // The rate text shows the local-time gap since the previous packet, not the 30 ms
                // graph tick.
                double elapsed = (nowDt - _lastUpdateTime).TotalMilliseconds;
                _lastUpdateTime = nowDt;
                UpdateRateText.Text = $"{elapsed:F0} ms";
                // The count text shows the longest history buffer, which grows with timer ticks
                // rather than with packets.
                SampleCountText.Text = (_dataBuffers.Values.Any()
                    ? _dataBuffers.Values.Max(b => b.Count)
                    : 0).ToString();

                // Legend texts track each packet's last values, so they can change between graph
                // ticks.
                UpdateLegendValues(data);
                NoDataText.Visibility = Visibility.Collapsed;
            }));
        }

        #endregion

        #region Button Handlers

        /// <summary>
        /// Starts graphing: requires a device connection and no firmware update in progress,
        /// re-enables auto-reconnect, opens the WebSocket if needed and starts the sample timer.
        /// Any failure leaves _streamingRequested unchanged.
        /// </summary>
        private async void BtnStartStream_Click(object sender, RoutedEventArgs e)
        {
            if (!SoloManager.IsConnected)
            {
                UpdateStatus("Cannot start stream - not connected to device. Go to Controller tab to connect.");
                return;
            }

            _updateStopwatch.Restart();

            // When a DDS device is registered and its firmware is being updated, streaming is
            // refused before any WebSocket connection is attempted.
            if (Hardware.HardwareManager.Devices?.OfType<Hardware.Miscellaneous.DDS>().FirstOrDefault() is { } dds &&
                FirmwareUpdateManager.IsDeviceUpdatingFirmware(dds))
            {
                UpdateStatus("Firmware update running");
                return;
            }

            // Starting a stream clears any earlier suppression so SoloManager may reconnect the
            // socket by itself again.
            SoloManager.AutoReconnectSuppressed = false;

            // An already open socket, for example one restored by auto-reconnect while the graph
            // was paused, is reused without reconnecting.
            if (!SoloManager.IsWebSocketConnected)
            {
                UpdateStatus("Starting stream...");
                bool success = await SoloManager.ConnectWebSocketAsync();
                if (!success)
                {
                    UpdateStatus("Failed to start stream");
                    return;
                }
            }

            // The flag is set only after the socket is open, so Page_Loaded only restarts the
            // timer for a stream that actually started.
            _streamingRequested = true;
            StartSampleTimer();
            UpdateConnectionStatus();
            UpdateStatus("Streaming");
        }

        /// <summary>
        /// Pausing only stops the sample timer; the WebSocket and packet handler keep running, so
        /// legend values and packet timing stay current while the graph is frozen.
        /// </summary>
        private void BtnStopStream_Click(object sender, RoutedEventArgs e)
        {
            _streamingRequested = false;
            StopSampleTimer();
            UpdateConnectionStatus();
            UpdateStatus("Stream paused: graph frozen, WS still running");
        }

        /// <summary>
        /// Empties all history and markers and returns to follow-newest mode; the scrollbar hides
        /// because 0 samples never exceeds the window.
        /// </summary>
        private void BtnClearGraph_Click(object sender, RoutedEventArgs e)
        {
            foreach (var buffer in _dataBuffers.Values)
            {
                buffer.Clear();
            }
            _sampleCount = 0;
            SampleCountText.Text = "0";
            _markers.Clear();
            _viewOffset = 0;
            _autoScroll = true;
            UpdateScrollBar(0);

            // The grid lives on a separate canvas and is not affected; the crosshair line is
            // re-added to its canvas on the next mouse enter.
            GraphCanvas.Children.Clear();
            _polylines.Clear();

            // Reset range caches
            _parameterRanges.Clear();
            _currentMinY = -1;
            _currentMaxY = 1;

            // Clear crosshair
            CrosshairCanvas.Children.Clear();
            CrosshairTooltip.Visibility = Visibility.Collapsed;

            NoDataText.Visibility = Visibility.Visible;
            UpdateStatus("Graph cleared");
        }

        /// <summary>
        /// Toggles the disk recorder; it keeps running after leaving the page, and starting needs a
        /// device connection while stopping does not.
        /// </summary>
        private void BtnLogging_Click(object sender, RoutedEventArgs e)
        {
            if (DDSLiveDataRecorder.IsRecording)
            {
                DDSLiveDataRecorder.Stop();
                UpdateStatus($"Logging stopped. {DDSLiveDataRecorder.SampleCount:N0} samples recorded. Use Export to save a single CSV.");
            }
            else
            {
                if (!SoloManager.IsConnected)
                {
                    UpdateStatus("Cannot start logging - not connected to device. Go to Controller tab to connect.");
                    return;
                }

                DDSLiveDataRecorder.Start();
                UpdateStatus("Logging to disk. Recording continues even when you leave this page.");
            }

            UpdateLoggingUI();
        }

        /// <summary>
        /// Called after each toggle and once per second by the status timer, so the REC elapsed
        /// time and sample count keep counting.
        /// </summary>
        private void UpdateLoggingUI()
        {
            if (DDSLiveDataRecorder.IsRecording)
            {
                BtnLogging.Content = "Stop Logging";
                BtnLogging.Style = (Style)FindResource("SecondaryPillButton");
                LoggingIndicatorPanel.Visibility = Visibility.Visible;
                var elapsed = DateTime.UtcNow - DDSLiveDataRecorder.SessionStartUtc;
                // Elapsed time is formatted as hours, minutes and seconds from the recorder's UTC
                // session start, with the sample count shown in thousands-separated form.
                LoggingStatusText.Text = $"REC {elapsed:hh\\:mm\\:ss} • {DDSLiveDataRecorder.SampleCount:N0}";
            }
            else
            {
                BtnLogging.Content = "Start Logging";
                BtnLogging.Style = (Style)FindResource("PrimaryPillButton");
                LoggingIndicatorPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Changes the window width in samples and keeps the view offset valid for the new size.
        /// </summary>
        private void WindowSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // WindowSizeText is null when the slider raises this during InitializeComponent before
            // that element has been created, so early calls are ignored.
            if (WindowSizeText == null) return;

            int newSize = (int)e.NewValue;
            _maxDataPoints = newSize;
            WindowSizeText.Text = newSize.ToString();

            // Update scroll bounds
            int bufferCount = _dataBuffers.Values.Any()
                ? _dataBuffers.Values.Max(b => b.Count)
                : 0;

            if (_autoScroll)
            {
                _viewOffset = Math.Max(0, bufferCount - _maxDataPoints);
            }
            else
            {
                // When scrolled back, the offset is only pulled in so the window does not pass the
                // newest sample. Example: 2000 samples, offset 1600 and a new size of 500 give
                // min(1600, 1500) = 1500.
                _viewOffset = Math.Min(_viewOffset, Math.Max(0, bufferCount - _maxDataPoints));
            }

            UpdateScrollBar(bufferCount);
            RedrawGraph();
        }

        /// <summary>
        /// A recorder session takes priority: when one exists, its merged CSV is exported and the
        /// in-memory graph history is not used at all.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            if (DDSLiveDataRecorder.HasSessionData)
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                    DefaultExt = "csv",
                    FileName = $"DDS_LiveData_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    Title = "Export Logging Session"
                };

                if (dialog.ShowDialog() == true)
                {
                    try
                    {
                        DDSLiveDataRecorder.ExportMerged(dialog.FileName);
                        UpdateStatus($"Logging session exported to {System.IO.Path.GetFileName(dialog.FileName)} ({DDSLiveDataRecorder.SampleCount:N0} samples)");
                    }
                    catch (Exception ex)
                    {
                        UpdateStatus($"Export failed: {ex.Message}");
                    }
                }
                return;
            }

            // Without a recorder session the on-screen history is exported, and only if at least
            // one buffer holds data.
            bool hasData = _dataBuffers.Values.Any(b => b.Count > 0);
            if (!hasData)
            {
                UpdateStatus("No data to export");
                return;
            }

            var fallbackDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = "csv",
                FileName = $"DDS_LiveData_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                Title = "Export Live Data"
            };

            if (fallbackDialog.ShowDialog() == true)
            {
                try
                {
                    ExportToCsv(fallbackDialog.FileName);
                    UpdateStatus($"Data exported to {System.IO.Path.GetFileName(fallbackDialog.FileName)}");
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Export failed: {ex.Message}");
                }
            }
        }

        private void BtnImport_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = "csv",
                Title = "Import Live Data"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    ImportFromCsv(dialog.FileName);
                    UpdateStatus($"Data imported from {System.IO.Path.GetFileName(dialog.FileName)}");
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Import failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Writes one column per non-empty buffer plus Sample and Marker columns, in the format
        /// ImportFromCsv reads back.
        /// </summary>
        private void ExportToCsv(string filePath)
        {
            var sb = new StringBuilder();
            var paramNames = _dataBuffers
                .Where(kvp => kvp.Value.Count > 0)
                .Select(kvp => kvp.Key)
                .ToList();

            // No file is written when every buffer is empty.
            if (paramNames.Count == 0) return;

            // Header
            sb.AppendLine("Sample," + string.Join(",", paramNames) + ",Marker");

            // Find max sample count
            int maxSamples = _dataBuffers.Values.Max(b => b.Count);

            // Rows run to the longest buffer; a shorter buffer gets empty cells for the indexes it
            // lacks.
            for (int i = 0; i < maxSamples; i++)
            {
                var row = new List<string> { i.ToString() };
                foreach (var name in paramNames)
                {
                    var values = _dataBuffers[name];
                    if (i < values.Count)
                    {
                        // Invariant culture keeps '.' as the decimal mark, so the commas
                        // separating columns are never confused with decimal commas.
                        row.Add(values[i].ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        row.Add("");
                    }
                }
                // A row gets "1" when its sample index is in _markers, so marker positions survive
                // an export and import round trip.
                row.Add(_markers.Contains(i) ? "1" : "");
                sb.AppendLine(string.Join(",", row));
            }

            File.WriteAllText(filePath, sb.ToString());
        }

        /// <summary>
        /// Replaces the history with CSV data: the first header must be Sample, known parameter
        /// names become columns, an optional Marker column restores markers, and unknown columns
        /// are ignored.
        /// </summary>
        private void ImportFromCsv(string filePath)
        {
            var lines = File.ReadAllLines(filePath);
            if (lines.Length < 2)
            {
                throw new Exception("CSV file is empty or has no data rows");
            }

            // Parse header
            var headers = lines[0].Split(',');
            // A header line needs at least two columns with "Sample" first; anything else is
            // rejected before the buffers are touched.
            if (headers.Length < 2 || headers[0] != "Sample")
            {
                throw new Exception("Invalid CSV format - expected 'Sample' as first column");
            }

            // Clear existing data
            foreach (var buffer in _dataBuffers.Values)
            {
                buffer.Clear();
            }

            // Reserves capacity here too, because an import may happen before streaming was ever
            // started.
            EnsureBufferCapacity();

            // Map columns to parameters
            var columnMap = new Dictionary<int, string>();
            int markerCol = -1;

            // Column 0 is the Sample index and is not read back; rows are numbered by their
            // position in the file instead.
            for (int i = 1; i < headers.Length; i++)
            {
                var header = headers[i].Trim();
                if (header == "Marker")
                {
                    markerCol = i;
                }
                else if (_dataBuffers.ContainsKey(header))
                {
                    columnMap[i] = header;
                }
            }

            if (columnMap.Count == 0)
            {
                throw new Exception("No matching parameters found in CSV");
            }

            _markers.Clear();

            // Parse data rows
            for (int row = 1; row < lines.Length; row++)
            {
                var values = lines[row].Split(',');
                // Data row 1 is sample 0, so marker indexes follow file row order regardless of
                // the Sample column's content.
                int sampleIndex = row - 1;

                foreach (var kvp in columnMap)
                {
                    int col = kvp.Key;
                    string paramName = kvp.Value;

                    // A missing, blank or unparsable cell adds nothing to that parameter's buffer,
                    // so a buffer only grows by the values actually present.
                    if (col < values.Length && !string.IsNullOrWhiteSpace(values[col]))
                    {
                        if (double.TryParse(values[col], NumberStyles.Any, CultureInfo.InvariantCulture, out double value))
                        {
                            _dataBuffers[paramName].Add(value);
                        }
                    }
                }

                // Check marker
                if (markerCol >= 0 && markerCol < values.Length && values[markerCol].Trim() == "1")
                {
                    _markers.Add(sampleIndex);
                }
            }

            // The longest imported buffer sets the sample count and scroll range.
            _sampleCount = _dataBuffers.Values.Max(b => b.Count);
            SampleCountText.Text = _sampleCount.ToString();
            _viewOffset = 0;
            // Imported data opens at its oldest samples with auto-scroll off, so a later tick will
            // not jump the view to the end.
            _autoScroll = false;
            UpdateScrollBar(_sampleCount);

            // Update legend with last values
            var latestData = new Dictionary<string, double[]>();
            // Each buffer's last value is wrapped in a one-element array so the legend can reuse
            // the same update path as live packets.
            foreach (var kvp in _dataBuffers)
            {
                if (kvp.Value.Count > 0)
                {
                    latestData[kvp.Key] = new[] { kvp.Value.Last() };
                }
            }
            UpdateLegendValues(latestData);

            // Reset caches and redraw
            _parameterRanges.Clear();
            // Scale caches are reset so the imported data is scaled from its own values rather
            // than from the previous session's.
            _currentMinY = -1;
            _currentMaxY = 1;
            NoDataText.Visibility = Visibility.Collapsed;
            RedrawGraph();
        }

        /// <summary>
        /// Any parameter checkbox change triggers a full redraw; the visible set is read from the
        /// checkboxes inside RedrawGraph.
        /// </summary>
        private void Parameter_CheckChanged(object sender, RoutedEventArgs e)
        {
            RedrawGraph();
        }

        /// <summary>
        /// Setting IsChecked on each checkbox raises its change handler, so the graph redraws once
        /// per checkbox changed.
        /// </summary>
        private void BtnSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _checkboxMap.Keys)
            {
                cb.IsChecked = true;
            }
        }

        private void BtnSelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _checkboxMap.Keys)
            {
                cb.IsChecked = false;
            }
        }

        #endregion

        #region Graphing

        /// <summary>
        /// Writes each parameter's last value in a packet into its legend text with that
        /// parameter's unit and precision; parameters absent from the dictionary or with empty
        /// arrays keep their previous text.
        /// </summary>
        private void UpdateLegendValues(Dictionary<string, double[]> data)
        {
            // Update live legend values
            if (data.TryGetValue("MmapFFB", out var mmapValues) && mmapValues.Length > 0)
                TxtMmapFFB.Text = $"{mmapValues[mmapValues.Length - 1]:F2}";

            if (data.TryGetValue("GameFFB", out var gameValues) && gameValues.Length > 0)
                TxtGameFFB.Text = $"{gameValues[gameValues.Length - 1]:F2}";

            if (data.TryGetValue("RawFFB", out var rawValues) && rawValues.Length > 0)
                TxtRawFFB.Text = $"{rawValues[rawValues.Length - 1]:F2}";

            if (data.TryGetValue("FinalFFB", out var finalValues) && finalValues.Length > 0)
                TxtFinalFFB.Text = $"{finalValues[finalValues.Length - 1]:F2}";

            if (data.TryGetValue("BusCurrent", out var currentValues) && currentValues.Length > 0)
                TxtBusCurrent.Text = $"{currentValues[currentValues.Length - 1]:F2} A";

            if (data.TryGetValue("MotorTemperature", out var motorTempValues) && motorTempValues.Length > 0)
                TxtMotorTemp.Text = $"{motorTempValues[motorTempValues.Length - 1]:F1} °C";

            if (data.TryGetValue("HeatSinkTemperature", out var heatSinkTempValues) && heatSinkTempValues.Length > 0)
                TxtHeatSinkTemp.Text = $"{heatSinkTempValues[heatSinkTempValues.Length - 1]:F1} °C";

            if (data.TryGetValue("Speed", out var speedValues) && speedValues.Length > 0)
                TxtSpeed.Text = $"{speedValues[speedValues.Length - 1]:F0} RPM";

            if (data.TryGetValue("Position", out var positionValues) && positionValues.Length > 0)
                TxtPosition.Text = $"{positionValues[positionValues.Length - 1]:F0} pulses";

            if (data.TryGetValue("Angle", out var angleValues) && angleValues.Length > 0)
                TxtAngle.Text = $"{angleValues[angleValues.Length - 1]:F3} P.U.";

            if (data.TryGetValue("Throttle", out var throttleValues) && throttleValues.Length > 0)
                TxtThrottle.Text = $"{throttleValues[throttleValues.Length - 1]:F0} %";

            if (data.TryGetValue("Brake", out var brakeValues) && brakeValues.Length > 0)
                TxtBrake.Text = $"{brakeValues[brakeValues.Length - 1]:F0} %";
        }

        /// <summary>
        /// Normalized mode is chosen inside RedrawGraph, so switching it only needs a redraw.
        /// </summary>
        private void ChkNormalize_Changed(object sender, RoutedEventArgs e)
        {
            // Just redraw with current data - no reset needed
            RedrawGraph();
        }

        /// <summary>
        /// Clears the cached ranges so the next draw starts from the default -1..1 range whichever
        /// way the option was switched.
        /// </summary>
        private void ChkAutoScale_Changed(object sender, RoutedEventArgs e)
        {
            _parameterRanges.Clear();
            _currentMinY = -1;
            _currentMaxY = 1;
            RedrawGraph();
        }

        /// <summary>
        /// Draws a 10 × 10 grid plus a brighter horizontal line at mid-height on the grid canvas;
        /// with no layout size yet it draws nothing.
        /// </summary>
        private void DrawGridLines()
        {
            GridCanvas.Children.Clear();

            double width = GraphCanvas.ActualWidth;
            double height = GraphCanvas.ActualHeight;

            if (width <= 0 || height <= 0) return;

            var gridBrush = new SolidColorBrush(Color.FromRgb(58, 58, 58));

            // Horizontal lines
            for (int i = 0; i <= 10; i++)
            {
                double y = (height / 10) * i;
                var line = new Line
                {
                    X1 = 0,
                    Y1 = y,
                    X2 = width,
                    Y2 = y,
                    Stroke = gridBrush,
                    StrokeThickness = 0.5
                };
                GridCanvas.Children.Add(line);
            }

            // Vertical lines
            for (int i = 0; i <= 10; i++)
            {
                double x = (width / 10) * i;
                var line = new Line
                {
                    X1 = x,
                    Y1 = 0,
                    X2 = x,
                    Y2 = height,
                    Stroke = gridBrush,
                    StrokeThickness = 0.5
                };
                GridCanvas.Children.Add(line);
            }

            // Center line (value = 0)
            var centerLine = new Line
            {
                X1 = 0,
                Y1 = height / 2,
                X2 = width,
                Y2 = height / 2,
                Stroke = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                StrokeThickness = 1
            };
            GridCanvas.Children.Add(centerLine);
        }

        /// <summary>
        /// Create a single polyline path from data points
        /// </summary>
        private System.Windows.Shapes.Path CreateLinePath(List<Point> dataPoints, Color color)
        {
            var geometry = new StreamGeometry();
            // With fewer than two points the geometry stays empty and the returned path draws
            // nothing.
            if (dataPoints.Count >= 2)
            {
                using (var ctx = geometry.Open())
                {
                    ctx.BeginFigure(dataPoints[0], isFilled: false, isClosed: false);
                    for (int i = 1; i < dataPoints.Count; i++)
                    {
                        ctx.LineTo(dataPoints[i], isStroked: true, isSmoothJoin: false);
                    }
                }
            }
            // Freezing makes the geometry read-only, letting WPF render it without change
            // tracking.
            geometry.Freeze();

            return new System.Windows.Shapes.Path
            {
                Data = geometry,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 1.5
            };
        }

        /// <summary>
        /// Rebuilds the graph canvas from scratch: clears previous shapes, draws the checked
        /// parameters on a normalized or unified scale, adds markers and measurement cursors, then
        /// restores the crosshair tooltip.
        /// </summary>
        private void RedrawGraph()
        {
            // A null map means InitializeCheckboxMap has not run yet, so handlers fired during
            // construction return without drawing.
            if (_checkboxMap == null) return; // Not initialized yet

            // Everything on the graph canvas is removed before the size check, so a zero-size
            // canvas ends up blank rather than showing stale lines.
            GraphCanvas.Children.Clear();
            _polylines.Clear();

            double width = GraphCanvas.ActualWidth;
            double height = GraphCanvas.ActualHeight;

            if (width <= 0 || height <= 0) return;

            // Get enabled parameters
            var enabledParams = _checkboxMap
                .Where(kvp => kvp.Key.IsChecked == true)
                .Select(kvp => kvp.Value)
                .ToList();

            if (enabledParams.Count == 0) return;

            // Both options are read fresh on every redraw, so toggling either only needs
            // RedrawGraph.
            bool normalize = ChkNormalize.IsChecked == true;
            bool autoScale = ChkAutoScale.IsChecked == true;

            if (normalize)
            {
                DrawNormalizedGraph(enabledParams, width, height, autoScale);
            }
            else
            {
                DrawUnifiedGraph(enabledParams, width, height, autoScale);
            }

            // Draw measurement cursors on top of everything
            DrawMeasurementMarkers(width, height);

            // Restore crosshair if mouse is over graph
            if (_mouseOverGraph && _lastMouseX >= 0)
                UpdateCrosshairTooltip(_lastMouseX);
        }

        /// <summary>
        /// Draws cursor A in cyan and cursor B in magenta as dashed vertical lines with letter
        /// labels, using the same sample-to-x mapping as the curves.
        /// </summary>
        private void DrawMeasurementMarkers(double width, double height)
        {
            if (_measureMarkerA < 0) return;

            var colA = new SolidColorBrush(Color.FromRgb(0, 255, 255));
            colA.Freeze();
            var colB = new SolidColorBrush(Color.FromRgb(255, 0, 255));
            colB.Freeze();

            // The shift matches the empty left slots left when the history is shorter than the
            // window, so cursors line up with the right-anchored curves.
            int shift = RightAnchorShift();
            int visA = _measureMarkerA - _viewOffset + shift;
            if (visA >= 0 && visA < _maxDataPoints)
            {
                // Example: 300 samples, a 500-slot window and offset 0 give shift 200, so sample
                // 150 lands in slot 350, at x = 350/499 of the width.
                double x = ((double)visA / (_maxDataPoints - 1)) * width;
                var line = new Line { X1 = x, X2 = x, Y1 = 0, Y2 = height, Stroke = colA, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 2 } };
                GraphCanvas.Children.Add(line);
                var label = new TextBlock { Text = "A", Foreground = colA, FontSize = 11, FontWeight = FontWeights.Bold };
                Canvas.SetLeft(label, x + 3);
                Canvas.SetTop(label, 2);
                GraphCanvas.Children.Add(label);
            }

            // B is checked only after A is drawn; B without A never occurs because clicks always
            // set A first.
            if (_measureMarkerB < 0) return;

            int visB = _measureMarkerB - _viewOffset + shift;
            if (visB >= 0 && visB < _maxDataPoints)
            {
                double x = ((double)visB / (_maxDataPoints - 1)) * width;
                var line = new Line { X1 = x, X2 = x, Y1 = 0, Y2 = height, Stroke = colB, StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 4, 2 } };
                GraphCanvas.Children.Add(line);
                var label = new TextBlock { Text = "B", Foreground = colB, FontSize = 11, FontWeight = FontWeights.Bold };
                Canvas.SetLeft(label, x + 3);
                Canvas.SetTop(label, 2);
                GraphCanvas.Children.Add(label);
            }
        }

        /// <summary>
        /// Draws each checked parameter on its own 0..1 vertical scale, so signals with very
        /// different units share the full height. The Y axis then shows percentages instead of
        /// values.
        /// </summary>
        private void DrawNormalizedGraph(List<string> enabledParams, double width, double height, bool autoScale)
        {
            // FFB family always fits inside MinFfbScaleNm, expanding only when a sample
            // exceeds it, so small-but-real FFB stays visible.
            double ffbEnvelope = MinFfbScaleNm;
            bool hasFfb = false;
            if (autoScale)
            {
                foreach (var key in enabledParams)
                {
                    if (!SharedFfbParams.Contains(key)) continue;

                    var buffer = _dataBuffers[key];
                    if (buffer.Count < 2) continue;

                    // Same visible-window rule as the drawing loop below, so the envelope covers
                    // exactly the FFB samples that will be drawn.
                    int visibleStart = _autoScroll ? Math.Max(0, buffer.Count - _maxDataPoints) : Math.Min(_viewOffset, Math.Max(0, buffer.Count - 1));
                    int visibleCount = Math.Min(_maxDataPoints, buffer.Count - visibleStart);
                    if (visibleCount < 2) continue;

                    for (int i = visibleStart; i < visibleStart + visibleCount; i++)
                    {
                        double abs = Math.Abs(buffer[i]);
                        if (abs > ffbEnvelope) ffbEnvelope = abs;
                    }
                    // hasFfb is only set when an FFB parameter has at least two visible samples;
                    // without it each FFB curve falls back to its own min/max scaling.
                    hasFfb = true;
                }
            }

            foreach (var key in enabledParams)
            {
                var buffer = _dataBuffers[key];
                if (buffer.Count < 2) continue;

                var paramInfo = _parameters[key];

                // Calculate visible range based on auto-scroll or view offset
                // At start: buffer has fewer than _maxDataPoints, so we anchor to the right
                int visibleStart = _autoScroll ? Math.Max(0, buffer.Count - _maxDataPoints) : Math.Min(_viewOffset, Math.Max(0, buffer.Count - 1));
                // Example: 300 samples in a 500 window with auto-scroll give start 0 and count
                // 300; when scrolled back, the start is clamped to the buffer so a shorter buffer
                // still shows its tail.
                int visibleCount = Math.Min(_maxDataPoints, buffer.Count - visibleStart);

                // Skip if not enough data yet
                if (visibleCount < 2) continue;

                double minVal, maxVal;
                if (autoScale)
                {
                    // Example: the largest visible absolute FFB value is 15, so every FFB curve is
                    // drawn on -15..15; if nothing exceeds 12 the range stays -12..12.
                    if (hasFfb && SharedFfbParams.Contains(key))
                    {
                        // Symmetric around zero - holding force reads as a deviation from center.
                        minVal = -ffbEnvelope;
                        maxVal = ffbEnvelope;
                        _parameterRanges[key] = (minVal, maxVal);
                    }
                    else
                    {
                        // Find actual min/max in visible range only
                        double minFound = double.MaxValue;
                        double maxFound = double.MinValue;
                        for (int i = visibleStart; i < visibleStart + visibleCount; i++)
                        {
                            double val = buffer[i];
                            if (val < minFound) minFound = val;
                            if (val > maxFound) maxFound = val;
                        }

                        // Add 10% padding
                        double range = maxFound - minFound;
                        // A nearly flat signal gets a range of 10% of its magnitude, at least 0.1.
                        // Example: a constant 5 gives range 0.5 and padding 0.05, so 4.95..5.05
                        // and the line sits mid-height.
                        if (range < 0.001) range = Math.Max(Math.Abs(minFound), 1) * 0.1;
                        double padding = range * 0.1;
                        minVal = minFound - padding;
                        maxVal = maxFound + padding;

                        _parameterRanges[key] = (minVal, maxVal);
                    }
                }
                else
                {
                    minVal = paramInfo.MinValue;
                    maxVal = paramInfo.MaxValue;
                }

                // The 0.001 floor keeps a degenerate range from dividing by zero; values outside
                // the range are clamped to the top or bottom edge below.
                double rangeVal = maxVal - minVal;
                if (rangeVal < 0.001) rangeVal = 1;

                // X offset so data appears to grow from left to right
                // When not scrolled, the last data point should be at x = width
                int xOffset = _maxDataPoints - visibleCount;

                // Build data points
                var dataPoints = new List<Point>(visibleCount);
                for (int i = 0; i < visibleCount; i++)
                {
                    // Points occupy slots xOffset to _maxDataPoints - 1, so the newest visible
                    // sample always lands on the right edge.
                    double x = ((double)(xOffset + i) / (_maxDataPoints - 1)) * width;
                    // Values map to 0 at the bottom and 1 at the top; WPF's y grows downward,
                    // hence height minus the scaled value.
                    double normalized = (buffer[visibleStart + i] - minVal) / rangeVal;
                    normalized = Math.Max(0, Math.Min(1, normalized)); // Clamp to 0-1
                    double y = height - (normalized * height);
                    dataPoints.Add(new Point(x, y));
                }

                // Create single polyline path (much more efficient than line segments)
                var path = CreateLinePath(dataPoints, paramInfo.Color);
                GraphCanvas.Children.Add(path);
            }

            // Draw markers
            DrawMarkers(width, height);

            // Update Y-axis labels for normalized view
            UpdateYAxisLabelsNormalized();
        }

        /// <summary>
        /// Draws all checked parameters on one shared Y scale, either fitted to the visible data or
        /// taken from the parameters' fixed ranges, and labels the axis with real values.
        /// </summary>
        private void DrawUnifiedGraph(List<string> enabledParams, double width, double height, bool autoScale)
        {
            double minY, maxY;

            if (autoScale)
            {
                // Find actual min/max across all enabled parameters in visible range
                double dataMin = double.MaxValue;
                double dataMax = double.MinValue;

                foreach (var key in enabledParams)
                {
                    var buffer = _dataBuffers[key];
                    // Buffers with only one sample still take part in the range search here,
                    // although the drawing loop below skips them.
                    if (buffer.Count == 0) continue;

                    int visibleStart = _autoScroll ? Math.Max(0, buffer.Count - _maxDataPoints) : Math.Min(_viewOffset, Math.Max(0, buffer.Count - 1));
                    int visibleCount = Math.Min(_maxDataPoints, buffer.Count - visibleStart);
                    for (int i = visibleStart; i < visibleStart + visibleCount; i++)
                    {
                        double val = buffer[i];
                        if (val < dataMin) dataMin = val;
                        if (val > dataMax) dataMax = val;
                    }
                }

                // MaxValue surviving means no visible sample was found, so the default -1..1 range
                // is used.
                if (dataMin == double.MaxValue)
                {
                    dataMin = -1;
                    dataMax = 1;
                }
                else
                {
                    double range = dataMax - dataMin;
                    if (range < 0.001) range = Math.Max(Math.Abs(dataMin), 1) * 0.1;
                    double padding = range * 0.1;
                    dataMin -= padding;
                    dataMax += padding;
                }

                minY = dataMin;
                maxY = dataMax;

                // Update current display values
                _currentMinY = minY;
                _currentMaxY = maxY;
            }
            else
            {
                // Use min/max from selected parameters
                minY = double.MaxValue;
                maxY = double.MinValue;

                // Without auto-scale the shared range is the union of the checked parameters'
                // fixed ranges. Example: Speed with Throttle gives -5000..5000, so throttle's
                // 0..100 uses about 1% of the height.
                foreach (var key in enabledParams)
                {
                    var paramInfo = _parameters[key];
                    minY = Math.Min(minY, paramInfo.MinValue);
                    maxY = Math.Max(maxY, paramInfo.MaxValue);
                }

                // Only reached when no parameter is enabled, which RedrawGraph already prevents;
                // kept as a default range.
                if (minY == double.MaxValue) { minY = -1; maxY = 1; }
            }

            double rangeY = maxY - minY;
            // A range below 0.001 becomes 1 to avoid dividing by zero when mapping values to
            // pixels.
            if (rangeY < 0.001) rangeY = 1;

            // Draw each parameter with a single polyline
            foreach (var key in enabledParams)
            {
                var buffer = _dataBuffers[key];
                if (buffer.Count < 2) continue;

                var paramInfo = _parameters[key];

                // Calculate visible range based on auto-scroll or view offset
                // At start: buffer has fewer than _maxDataPoints, so we anchor to the right
                int visibleStart = _autoScroll ? Math.Max(0, buffer.Count - _maxDataPoints) : Math.Min(_viewOffset, Math.Max(0, buffer.Count - 1));
                int visibleCount = Math.Min(_maxDataPoints, buffer.Count - visibleStart);

                // Skip if not enough data yet
                if (visibleCount < 2) continue;

                // X offset so data appears to grow from left to right
                int xOffset = _maxDataPoints - visibleCount;

                // Build data points
                var dataPoints = new List<Point>(visibleCount);
                for (int i = 0; i < visibleCount; i++)
                {
                    // Same right-anchored slot mapping as the normalized view, so markers and
                    // crosshair line up in both modes.
                    double x = ((double)(xOffset + i) / (_maxDataPoints - 1)) * width;
                    double normalized = (buffer[visibleStart + i] - minY) / rangeY;
                    normalized = Math.Max(0, Math.Min(1, normalized)); // Clamp to 0-1
                    double y = height - (normalized * height);
                    dataPoints.Add(new Point(x, y));
                }

                // Create single polyline path (much more efficient)
                var path = CreateLinePath(dataPoints, paramInfo.Color);
                GraphCanvas.Children.Add(path);
            }

            // Draw markers
            DrawMarkers(width, height);

            // Update Y-axis labels
            UpdateYAxisLabels(minY, maxY);
        }

        /// <summary>
        /// Places five value labels from bottom to top at equal steps. Example: -20..20 gives -20,
        /// -10, 0, 10 and 20.
        /// </summary>
        private void UpdateYAxisLabels(double minY, double maxY)
        {
            YAxisCanvas.Children.Clear();

            double height = GraphCanvas.ActualHeight;
            if (height <= 0) return;

            var brush = new SolidColorBrush(Color.FromRgb(170, 170, 170));

            for (int i = 0; i <= 4; i++)
            {
                double y = height - (height / 4) * i;
                // Label i sits i quarters up from the bottom and shows the value at that fraction
                // of the range.
                double val = minY + (maxY - minY) * i / 4;

                var text = new TextBlock
                {
                    Text = FormatAxisValue(val),
                    Foreground = brush,
                    FontSize = 10
                };
                Canvas.SetLeft(text, 5);
                Canvas.SetTop(text, y - 7);
                YAxisCanvas.Children.Add(text);
            }
        }

        /// <summary>
        /// Normalized mode has no shared unit, so the axis only shows the fraction of each curve's
        /// own range.
        /// </summary>
        private void UpdateYAxisLabelsNormalized()
        {
            YAxisCanvas.Children.Clear();

            double height = GraphCanvas.ActualHeight;
            if (height <= 0) return;

            var brush = new SolidColorBrush(Color.FromRgb(170, 170, 170));

            // For normalized view, show 0-100%
            string[] labels = { "100%", "75%", "50%", "25%", "0%" };

            for (int i = 0; i <= 4; i++)
            {
                double y = (height / 4) * i;

                var text = new TextBlock
                {
                    Text = labels[i],
                    Foreground = brush,
                    FontSize = 10
                };
                Canvas.SetLeft(text, 5);
                Canvas.SetTop(text, y - 7);
                YAxisCanvas.Children.Add(text);
            }
        }

        /// <summary>
        /// Shortens axis values by magnitude: 1500000 shows as 1.5M, 2500 as 2.5K, 12.34 as 12.3
        /// and 0.1234 as 0.123.
        /// </summary>
        private string FormatAxisValue(double value)
        {
            double absVal = Math.Abs(value);
            if (absVal >= 1000000) return $"{value / 1000000:F1}M";
            if (absVal >= 1000) return $"{value / 1000:F1}K";
            if (absVal >= 1) return $"{value:F1}";
            return $"{value:F3}";
        }

        /// <summary>
        /// The scrollbar is hidden while the history fits in one window; otherwise its value range
        /// is the set of valid view offsets.
        /// </summary>
        private void UpdateScrollBar(int bufferCount)
        {
            if (bufferCount <= _maxDataPoints)
            {
                HistoryScrollBar.Visibility = Visibility.Collapsed;
                return;
            }

            HistoryScrollBar.Visibility = Visibility.Visible;
            HistoryScrollBar.Minimum = 0;
            HistoryScrollBar.Maximum = bufferCount - _maxDataPoints;
            HistoryScrollBar.ViewportSize = _maxDataPoints;
            HistoryScrollBar.SmallChange = 1;
            // Example: a 500-sample window with 2000 samples gives Maximum 1500 and a page step of
            // 125 samples.
            HistoryScrollBar.LargeChange = _maxDataPoints / 4.0;
            HistoryScrollBar.Value = _viewOffset;
        }

        /// <summary>
        /// Takes the offset from the scrollbar and resumes follow-newest mode only when the thumb
        /// reaches the last position.
        /// </summary>
        private void HistoryScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            _viewOffset = (int)HistoryScrollBar.Value;

            // Check if at the end (live data)
            int bufferCount = _dataBuffers.Values.Any()
                ? _dataBuffers.Values.Max(b => b.Count)
                : 0;
            int maxOffset = Math.Max(0, bufferCount - _maxDataPoints);
            // Any offset short of the maximum freezes the window, so new ticks keep extending the
            // history without moving the view.
            _autoScroll = _viewOffset >= maxOffset;

            RedrawGraph();
        }

        /// <summary>
        /// Scrolls the history by a tenth of the window per wheel step; does nothing while the
        /// history fits in one window.
        /// </summary>
        private void GraphBorder_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scroll through history
            int bufferCount = _dataBuffers.Values.Any()
                ? _dataBuffers.Values.Max(b => b.Count)
                : 0;

            if (bufferCount <= _maxDataPoints) return;

            int maxOffset = bufferCount - _maxDataPoints;
            // Example: a 500-sample window moves 50 samples per step; a window under 10 samples
            // still moves 1.
            int zoomStep = _maxDataPoints / 10;
            if (zoomStep < 1) zoomStep = 1;

            // Wheel up moves toward older samples; wheel down moves toward newer ones and stops at
            // the newest window.
            if (e.Delta > 0)
            {
                _viewOffset = Math.Max(0, _viewOffset - zoomStep);
            }
            else
            {
                _viewOffset = Math.Min(maxOffset, _viewOffset + zoomStep);
            }

            // Reaching the newest window turns follow mode back on, matching the scrollbar's
            // behavior.
            _autoScroll = _viewOffset >= maxOffset;
            UpdateScrollBar(bufferCount);
            RedrawGraph();

            e.Handled = true;
        }

        #endregion

        #region Crosshair

        // Ensure the crosshair line object exists and is added to the canvas
        private void GraphBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            // The crosshair line is created lazily once and reused on every later hover.
            if (_crosshairLine == null)
            {
                _crosshairLine = new Line
                {
                    Stroke = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)),
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 4, 2 }
                };
            }

            // Re-add to canvas if it was cleared
            if (!CrosshairCanvas.Children.Contains(_crosshairLine))
                CrosshairCanvas.Children.Add(_crosshairLine);

            // Marks the pointer as over the graph so RedrawGraph rebuilds the tooltip after each
            // redraw.
            _crosshairLine.Visibility = Visibility.Visible;
            _mouseOverGraph = true;
        }

        private void GraphBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            // Hide crosshair on leave but keep tracking that mouse is gone
            _mouseOverGraph = false;
            // -1 together with _mouseOverGraph false stops RedrawGraph from restoring the tooltip
            // after the pointer leaves.
            _lastMouseX = -1;
            if (_crosshairLine != null)
                _crosshairLine.Visibility = Visibility.Collapsed;
            CrosshairTooltip.Visibility = Visibility.Collapsed;
        }

        private void GraphBorder_MouseMove(object sender, MouseEventArgs e)
        {
            // Position is relative to GraphCanvas, not the Border (border has padding)
            var pos = e.GetPosition(GraphCanvas);
            _mouseOverGraph = true;
            // The position is stored so redraws on later ticks refresh the tooltip for a
            // stationary pointer.
            _lastMouseX = pos.X;
            UpdateCrosshairTooltip(pos.X);
        }

        /// <summary>
        /// Moves the crosshair to the pointer and lists each checked parameter's value at the
        /// sample under it, with its color, name and unit.
        /// </summary>
        private void UpdateCrosshairTooltip(double mouseX)
        {
            double width = GraphCanvas.ActualWidth;
            double height = GraphCanvas.ActualHeight;

            if (width <= 0 || height <= 0) return;

            // A pointer outside the canvas width hides both the line and the tooltip.
            if (mouseX < 0 || mouseX > width)
            {
                if (_crosshairLine != null) _crosshairLine.Visibility = Visibility.Collapsed;
                CrosshairTooltip.Visibility = Visibility.Collapsed;
                return;
            }

            // Position vertical line in crosshair canvas
            if (_crosshairLine != null)
            {
                _crosshairLine.X1 = mouseX;
                _crosshairLine.X2 = mouseX;
                _crosshairLine.Y1 = 0;
                _crosshairLine.Y2 = height;
                _crosshairLine.Visibility = Visibility.Visible;
            }

            // Calculate data index
            int bufferCount = _dataBuffers.Values.Any()
                ? _dataBuffers.Values.Max(b => b.Count)
                : 0;

            if (bufferCount == 0)
            {
                CrosshairTooltip.Visibility = Visibility.Collapsed;
                return;
            }

            // Calculate the sample index at mouse position accounting for view offset
            int sampleIndex = _viewOffset + (int)((mouseX / width) * _maxDataPoints) - RightAnchorShift();
            // Example: width 1000, a 500 window, 300 samples and offset 0 give a shift of 200; a
            // pointer at x = 700 gives 0 + 350 - 200 = 150. The result is clamped to the stored
            // samples.
            sampleIndex = Math.Max(0, Math.Min(sampleIndex, bufferCount - 1));

            // Get enabled parameters
            var enabledParams = _checkboxMap
                .Where(kvp => kvp.Key.IsChecked == true)
                .Select(kvp => kvp.Value)
                .ToList();

            if (enabledParams.Count == 0)
            {
                CrosshairTooltip.Visibility = Visibility.Collapsed;
                return;
            }

            // Build tooltip content
            CrosshairTooltipContent.Children.Clear();

            // Sample number header
            var sampleHeader = new TextBlock
            {
                Text = $"Sample #{sampleIndex}",
                Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170)),
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 4)
            };
            CrosshairTooltipContent.Children.Add(sampleHeader);

            // Add each enabled parameter value
            foreach (var key in enabledParams)
            {
                var buffer = _dataBuffers[key];
                // A parameter whose buffer does not reach the index is left out of the tooltip
                // rather than showing a placeholder.
                if (sampleIndex >= buffer.Count) continue;

                var paramInfo = _parameters[key];
                double value = buffer[sampleIndex];

                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };

                // Color indicator
                var dot = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = new SolidColorBrush(paramInfo.Color),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                row.Children.Add(dot);

                // Value text
                string valueText = string.IsNullOrEmpty(paramInfo.Unit)
                    ? $"{paramInfo.Name}: {value:F3}"
                    : $"{paramInfo.Name}: {value:F3} {paramInfo.Unit}";

                // Values always show three decimals here, whatever precision the legend uses for
                // that parameter.
                var label = new TextBlock
                {
                    Text = valueText,
                    Foreground = Brushes.White,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                row.Children.Add(label);

                CrosshairTooltipContent.Children.Add(row);
            }

            CrosshairTooltip.Visibility = Visibility.Visible;
        }

        // Measurement cursors: first click plants A, second click plants B,
        // third click starts over. Works when not streaming and when data exists.
        private void GraphBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks are ignored while the graph is live (timer running and socket connected);
            // measuring works on paused or imported data.
            if (_sampleTimer != null && SoloManager.IsWebSocketConnected) return; // don't interfere while live

            double width = GraphCanvas.ActualWidth;
            if (width <= 0) return;

            int bufferCount = _dataBuffers.Values.Any()
                ? _dataBuffers.Values.Max(b => b.Count)
                : 0;
            if (bufferCount == 0) return;

            var pos = e.GetPosition(GraphCanvas);
            // Uses the same pixel-to-sample mapping and clamping as the crosshair tooltip, so the
            // cursor lands on the sample the tooltip shows.
            int sampleIndex = _viewOffset + (int)((pos.X / width) * _maxDataPoints) - RightAnchorShift();
            sampleIndex = Math.Max(0, Math.Min(sampleIndex, bufferCount - 1));

            // A new measurement starts when no A exists or a complete A/B pair is already shown;
            // otherwise the click completes the pair.
            if (_measureMarkerA < 0 || _measureMarkerB >= 0)
            {
                // Start a fresh measurement
                _measureMarkerA = sampleIndex;
                _measureMarkerB = -1;
                RedrawGraph();
                UpdateStatus($"Marker A at sample #{sampleIndex}. Click a second point to measure");
            }
            else
            {
                // Complete the measurement
                _measureMarkerB = sampleIndex;
                int deltaSamples = Math.Abs(_measureMarkerB - _measureMarkerA);
                // Converts the sample gap with the sample timer's 30 ms interval. Example: 100
                // samples apart gives about 3000 ms.
                const double msPerSample = 30.0; // sample timer interval
                double deltaMs = deltaSamples * msPerSample;
                RedrawGraph();
                UpdateStatus($"A=#{_measureMarkerA}  B=#{_measureMarkerB}  |  {deltaSamples} samples  |  ~{deltaMs:F1} ms  |  click to reset");
            }
        }

        #endregion

        #region Status Updates

        /// <summary>
        /// Starts the one-second status poll if it is not already running.
        /// </summary>
        private void StartMmapStatusTimer()
        {
            if (_mmapStatusTimer != null) return;
            _mmapStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _mmapStatusTimer.Tick += OnMmapStatusTimerTick;
            _mmapStatusTimer.Start();
            // An immediate first call fills the status panel without waiting a full second.
            OnMmapStatusTimerTick(null, null);
        }

        private void StopMmapStatusTimer()
        {
            if (_mmapStatusTimer == null) return;
            _mmapStatusTimer.Stop();
            _mmapStatusTimer.Tick -= OnMmapStatusTimerTick;
            _mmapStatusTimer = null;
        }

        /// <summary>
        /// Refreshes the logging indicator, then asks SoloManager for the shared-memory FFB status
        /// and shows its state, packet rate and latency.
        /// </summary>
        private async void OnMmapStatusTimerTick(object? sender, EventArgs? e)
        {
            UpdateLoggingUI();

            // Both the device and FFBManager must be connected; otherwise the panel shows "off"
            // without querying the device.
            if (!SoloManager.IsConnected || !FFBManager.IsConnected)
            {
                MmapIndicator.Fill = new SolidColorBrush(Color.FromRgb(153, 153, 153));
                MmapStateText.Text = "off";
                MmapPpsText.Text = "-";
                MmapLatencyText.Text = "- µs";
                return;
            }

            try
            {
                // Each tick awaits on the UI thread, so the UI updates after the await also run
                // there; a non-null status is also passed to the telemetry log.
                var status = await SoloManager.GetMmapStatusAsync();
                if (status != null)
                    DdsTelemetryLog.MmapStatusSample(status.State, status.PacketsPerSecond, status.AverageLatencyUs);
                // "running" shows green with the rate and latency, "stopped" grey, and any other
                // state string red with that string as its text.
                if (status == null)
                {
                    MmapIndicator.Fill = new SolidColorBrush(Color.FromRgb(153, 153, 153));
                    MmapStateText.Text = "no data";
                    MmapPpsText.Text = "-";
                    MmapLatencyText.Text = "- µs";
                }
                else if (status.State == "running")
                {
                    MmapIndicator.Fill = new SolidColorBrush(Color.FromRgb(0, 170, 0));
                    MmapStateText.Text = "running";
                    MmapPpsText.Text = $"{status.PacketsPerSecond:F0}";
                    MmapLatencyText.Text = $"{status.AverageLatencyUs:F0} µs";
                }
                else if (status.State == "stopped")
                {
                    MmapIndicator.Fill = new SolidColorBrush(Color.FromRgb(153, 153, 153));
                    MmapStateText.Text = "stopped";
                    MmapPpsText.Text = "-";
                    MmapLatencyText.Text = "- µs";
                }
                else
                {
                    MmapIndicator.Fill = new SolidColorBrush(Color.FromRgb(255, 51, 51));
                    MmapStateText.Text = status.State;
                    MmapPpsText.Text = "-";
                    MmapLatencyText.Text = "- µs";
                }
            }
            catch
            {
                // On any failure only the indicator and state text change; the rate and latency
                // texts keep their previous values.
                MmapIndicator.Fill = new SolidColorBrush(Color.FromRgb(153, 153, 153));
                MmapStateText.Text = "error";
            }
        }

        /// <summary>
        /// Shows device connection and a three-state stream indicator: no socket, socket open but
        /// graph paused, or graph live.
        /// </summary>
        private void UpdateConnectionStatus()
        {
            if (SoloManager.IsConnected)
            {
                ConnectionIndicator.Fill = new SolidColorBrush(Color.FromRgb(0, 170, 0));
                ConnectionStatusText.Text = "Connected";
            }
            else
            {
                ConnectionIndicator.Fill = new SolidColorBrush(Color.FromRgb(153, 153, 153));
                ConnectionStatusText.Text = "Disconnected";
            }

            // The Stop button does not disconnect the WebSocket; it freezes the graph.
            // If reconnect brought the socket back, sync the page state without revealing data.
            if (!SoloManager.IsWebSocketConnected)
            {
                // The socket state is checked before the timer, so a closed socket reads as not
                // streaming even if the timer still exists.
                StreamIndicator.Fill = new SolidColorBrush(Color.FromRgb(153, 153, 153));
                StreamStatusText.Text = "Not streaming";
            }
            else if (_sampleTimer == null)
            {
                // Socket open with no timer means paused, for example after Stop or after
                // auto-reconnect restored the socket while the graph was frozen.
                StreamIndicator.Fill = new SolidColorBrush(Color.FromRgb(255, 170, 0));
                StreamStatusText.Text = "Paused";
            }
            else
            {
                StreamIndicator.Fill = new SolidColorBrush(Color.FromRgb(0, 170, 0));
                StreamStatusText.Text = "Streaming";
            }
        }

        /// <summary>
        /// Every status message gets a local time stamp prefix.
        /// </summary>
        private void UpdateStatus(string message)
        {
            StatusText.Text = $"[{DateTime.Now:HH:mm:ss}] {message}";
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Runs when the bound mark button is pressed; the event is marshalled to the dispatcher
        /// because it touches buffers and UI.
        /// </summary>
        private void OnMarkDataTriggered()
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Use the most recent sample index as the mark location
                int bufferCount = _dataBuffers.Values.Any()
                    ? _dataBuffers.Values.Max(b => b.Count)
                    : 0;
                if (bufferCount == 0) return;

                // The marker goes on the newest stored sample; an empty history places nothing.
                _markers.Add(bufferCount - 1);
                UpdateStatus($"Marker placed at sample #{bufferCount - 1}");

                RedrawGraph();
                OverlayNotification.Show("Marker Placed", false);
            }));
        }

        // Slots left empty on the left while the buffer holds fewer samples than the window.
        private int RightAnchorShift()
        {
            // Example: a 500-slot window with 300 stored samples leaves 200 empty slots on the
            // left; once the history fills the window the shift is 0.
            int bufferCount = _dataBuffers.Values.Any() ? _dataBuffers.Values.Max(b => b.Count) : 0;
            return Math.Max(0, _maxDataPoints - bufferCount);
        }

        /// <summary>
        /// Draw marker lines for all placed markers
        /// </summary>
        private void DrawMarkers(double width, double height)
        {
            // Draws each user marker as a dashed yellow line with an "M" label, skipping markers
            // outside the current window.
            if (_markers.Count == 0) return;

            // Markers are dashed yellow lines with an "M" label.
            var lineBrush = new SolidColorBrush(Color.FromRgb(255, 255, 0));
            lineBrush.Freeze();
            var labelBrush = new SolidColorBrush(Color.FromRgb(255, 255, 0));
            labelBrush.Freeze();

            int shift = RightAnchorShift();
            foreach (int markerSampleIndex in _markers)
            {
                // Calculate visible X position for the marker
                int visibleIndex = markerSampleIndex - _viewOffset + shift;
                // Markers hold history indexes, so the view offset and anchor shift convert them
                // to window slots; out-of-window markers are skipped.
                if (visibleIndex < 0 || visibleIndex >= _maxDataPoints) continue;

                double x = ((double)visibleIndex / (_maxDataPoints - 1)) * width;

                // Vertical cursor line
                var markerLine = new Line
                {
                    X1 = x,
                    X2 = x,
                    Y1 = 0,
                    Y2 = height,
                    Stroke = lineBrush,
                    StrokeThickness = 1.5,
                    StrokeDashArray = new DoubleCollection { 6, 3 }
                };
                markerLine.Opacity = 0.8;
                GraphCanvas.Children.Add(markerLine);

                var label = new TextBlock
                {
                    Text = "M",
                    Foreground = labelBrush,
                    FontSize = 9,
                    FontWeight = FontWeights.Bold
                };
                Canvas.SetLeft(label, x + 2);
                Canvas.SetTop(label, 2);
                GraphCanvas.Children.Add(label);
            }
        }

        /// <summary>
        /// Opens the controller-binding dialog for the DDS mark action and saves the result into
        /// the DDS device settings. Without a DDS entry in EnabledDevices nothing happens.
        /// </summary>
        private void BtnBindMark_Click(object sender, RoutedEventArgs e)
        {
            // Find DDS device settings
            if (!SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(typeof(Hardware.Miscellaneous.DDS), out var properties))
            {
                // Device not configured - we can't bind without device properties
                return;
            }

            // A missing or empty list is replaced with a fresh list so the mark binding can be
            // added to it.
            if (properties.ButtonActions == null || !properties.ButtonActions.Any())
            {
                properties.ButtonActions = new List<ControllerBinding>();
            }

            // Find or create binding
            var binding = properties.ButtonActions.FirstOrDefault(x => x.Action == Action.DDS_MARK_DATA);

            // The first bind creates a placeholder binding and adds it to the settings list before
            // the dialog opens, so the dialog edits the stored object.
            if (binding == null)
            {
                binding = new ControllerBinding
                {
                    Action = Action.DDS_MARK_DATA,
                    Guid = Guid.NewGuid(),
                    Name = "Not configured",
                    Button = null
                };
                properties.ButtonActions.Add(binding);
            }

            // Open modal
            var modal = new RaceDirector.Views.popups.Modals_Controller(Action.DDS_MARK_DATA, binding, properties.ButtonActions);
            modal.Owner = System.Windows.Application.Current.MainWindow;
            // ShowDialog blocks until the dialog closes; when no result is set, the binding is
            // left as the dialog left it and nothing is saved.
            modal.ShowDialog();

            // Handle modal result
            if (modal.DialogResult.HasValue)
            {
                // Cancelling clears the mark binding entirely and saves, rather than keeping the
                // earlier assignment.
                if (!modal.DialogResult.Value)
                {
                    // Canceled - reset binding
                    binding.Button = null;
                    binding.Name = "Not configured";
                    SettingsManager.Save();
                    UpdateMarkBindingUI();
                }
                else
                {
                    // Check if button is already bound to another action and clear it
                    var existingBinding = properties.ButtonActions.FirstOrDefault(b =>
                        b.Action != modal.PressedButton.Action &&
                        b.Button == modal.PressedButton.Button &&
                        b.Guid == modal.PressedButton.Guid);

                    // Another action bound to the same button on the same device loses its
                    // binding, so one button never triggers two actions.
                    if (existingBinding != null)
                    {
                        existingBinding.Button = null;
                        existingBinding.Name = "Not configured";
                    }

                    // Update binding with new values
                    binding.Button = modal.PressedButton.Button;
                    // The pressed button's number, device Guid and name are copied into the mark
                    // binding, then saved.
                    binding.Guid = modal.PressedButton.Guid;
                    binding.Name = modal.PressedButton.Name;
                    SettingsManager.Save();
                    UpdateMarkBindingUI();
                }
            }
        }

        /// <summary>
        /// Shows the bound button and its name, or "Not configured" when there is no DDS settings
        /// entry, no mark binding or no button assigned.
        /// </summary>
        private void UpdateMarkBindingUI()
        {
            if (BtnBindMark == null) return;

            if (SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(typeof(Hardware.Miscellaneous.DDS), out var properties))
            {
                var binding = properties.ButtonActions?.FirstOrDefault(x => x.Action == Action.DDS_MARK_DATA);
                // Button is nullable; a binding with no button counts as not configured.
                if (binding?.Button.HasValue == true)
                {
                    BtnBindMark.Content = $"Button {binding.Button} ({binding.Name})";
                }
                else
                {
                    BtnBindMark.Content = "Not configured";
                }
            }
            else
            {
                BtnBindMark.Content = "Not configured";
            }
        }

        #endregion

        #region ParameterInfo Class

        /// <summary>
        /// Immutable description of a graphed parameter: display name, unit for tooltips, line
        /// color, and the fixed range used when auto-scale is off.
        /// </summary>
        private class ParameterInfo
        {
            public string Name { get; }
            public string Unit { get; }
            public Color Color { get; }
            public double MinValue { get; }
            public double MaxValue { get; }

            public ParameterInfo(string name, string unit, Color color, double minValue, double maxValue)
            {
                Name = name;
                Unit = unit;
                Color = color;
                MinValue = minValue;
                MaxValue = maxValue;
            }
        }

        #endregion
    }
}
