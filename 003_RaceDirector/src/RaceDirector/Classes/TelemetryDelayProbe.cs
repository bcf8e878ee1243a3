/*
 * Measures the delay between a physical controller input and the matching change in sim telemetry,
 * using one background polling thread. Each pass records rising button edges and fast analog-axis
 * crossings with timestamps in short-lived edge lists, then reads the telemetry gear, throttle and
 * brake. When the gear changes or a pedal value crosses 50, SelectCandidateEdge pairs that change
 * with one recent edge. A key must pair ConfirmHits times before its delays are kept as samples.
 * The sample pools are cleared on a sim switch and reported as cluster medians, periodic log
 * summaries and status text sent through OnUpdate, once EnsureStarted has launched the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Mechanical transport-delay measurer. It watches every controller button edge,
    /// every analog axis edge and every telemetry gear and pedal change by itself,
    /// learns which button or axis produces them and, once that input is confirmed,
    /// records the delay between the physical edge and the telemetry change.
    /// </summary>
    public static class TelemetryDelayProbe
    {
        /// <summary>
        /// Sets only the loop sleep: 1000 / 333 is 3 ms in integer division, so the real rate drops
        /// below 333 Hz once the work of each pass is added.
        /// </summary>
        private const int PollHz = 333;
        /// <summary>
        /// An edge is a pairing candidate only if it happened 5 ms to 400 ms before the telemetry
        /// change, bounds inclusive; PedalChannel then narrows pedal samples further to 8–120 ms.
        /// </summary>
        private const double MinDelayS = 0.005;
        private const double MaxDelayS = 0.4;
        /// <summary>
        /// Pairings needed before a key counts as the identified shifter or pedal; the pairing that
        /// reaches this count already records a sample.
        /// </summary>
        private const int ConfirmHits = 3;
        /// <summary>
        /// A button with more than 8 rising edges in its trailing 2 s window adds no further edges,
        /// so rapid repeated presses cannot flood the pairing window.
        /// </summary>
        private const int SpamEdgesPer2S = 8;
        private const double HeartbeatS = 60;
        private const double AxisCrossFrac = 0.35;
        /// <summary>
        /// Minimum axis speed in full scales per second; at a 3 ms step the value must move at
        /// least about 65535 × 1.2 × 0.003 ≈ 236 units.
        /// </summary>
        private const double AxisFastSlopeFracPerS = 1.2;
        private const double AxisMinSwingFrac = 0.3;
        /// <summary>
        /// Time constant over which the swing envelope of an axis decays back toward its current
        /// value.
        /// </summary>
        private const double SwingTauS = 0.3;

        /// <summary>
        /// Sample pools are added to under this lock so the median properties can read them from
        /// other threads.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Last button array per device, the baseline that each new snapshot is compared with to
        /// find rising edges.
        /// </summary>
        private static readonly Dictionary<DirectInputManager.ControllerDevice, bool[]> _lastButtons
            = new Dictionary<DirectInputManager.ControllerDevice, bool[]>();
        /// <summary>
        /// Button edges from the last 0.5 s, pruned in PollDevice and consumed one at a time by
        /// successful gear pairings.
        /// </summary>
        private static readonly List<Edge> _edges = new List<Edge>();
        /// <summary>
        /// Successful gear pairings per button key; a key at ConfirmHits or above is treated as
        /// confirmed.
        /// </summary>
        private static readonly Dictionary<int, int> _hits = new Dictionary<int, int>();
        private static readonly Dictionary<int, string> _keyNames = new Dictionary<int, string>();
        /// <summary>
        /// Timestamps of each button key's rising edges within its trailing 2 s, used by the spam
        /// guard.
        /// </summary>
        private static readonly Dictionary<int, List<double>> _spamWindow = new Dictionary<int, List<double>>();
        /// <summary>
        /// Confirmed shift delays in seconds.
        /// </summary>
        private static readonly List<double> _samples = new List<double>();
        /// <summary>
        /// int.MinValue means no gear is known yet, so the next valid gear only sets a baseline and
        /// is never paired.
        /// </summary>
        private static int _lastGear = int.MinValue;

        private static bool _started;
        private static System.Threading.Thread _thread;
        private static double _lastHeartbeatT;
        private static string _lastSampleTxt = "";
        private static string _simName = "";

        /// <summary>
        /// T is a Stopwatch time in seconds and Key comes from MakeKey.
        /// </summary>
        private struct Edge { public double T; public int Key; }

        /// <summary>
        /// Previous raw value and time of each axis key, needed to detect crossings and to compute
        /// speed.
        /// </summary>
        private static readonly Dictionary<int, int> _lastAxes = new Dictionary<int, int>();
        private static readonly Dictionary<int, double> _lastAxisT = new Dictionary<int, double>();
        /// <summary>
        /// A decaying minimum/maximum envelope per axis key, used to require a wide recent swing
        /// before a crossing counts.
        /// </summary>
        private static readonly Dictionary<int, (double seedLo, double seedHi)> _axisSwing
            = new Dictionary<int, (double seedLo, double seedHi)>();
        /// <summary>
        /// Axis edges from the last 0.5 s, consumed one at a time by pedal pairings.
        /// </summary>
        private static readonly List<Edge> _axisEdges = new List<Edge>();
        private static readonly Dictionary<int, int> _axisHits = new Dictionary<int, int>();
        private static readonly List<double> _pedalSamples = new List<double>();
        /// <summary>
        /// -1 marks no previous reading, so the first telemetry frame can never count as a
        /// crossing.
        /// </summary>
        private static float _lastThrottle = -1f;
        private static float _lastBrake = -1f;
        /// <summary>
        /// Limits the unmatched-pedal log message to one every 10 s.
        /// </summary>
        private static double _lastUnmatchedPedalLogT;

        /// <summary>Transport-delay medians (ms) of the tight low cluster of samples;
        /// NaN until enough samples form that cluster.</summary>
        public static double PedalTransportMedianMs { get { lock (_lock) { return ClusterMedianMs(_pedalSamples, 20, 10); } } }
        /// <summary>
        /// The shift median needs at least 10 samples, with at least 5 of them in the low cluster.
        /// </summary>
        public static double ShiftTransportMedianMs { get { lock (_lock) { return ClusterMedianMs(_samples, 10, 5); } } }
        /// <summary>
        /// Takes the 20th-percentile sample, keeps only samples from it to 30 ms above it, and
        /// returns their median in ms. With 10 samples p20 is sorted[2]; if sorted[2..6] are 0.040,
        /// 0.045, 0.050, 0.060 and 0.065 and the rest exceed 0.070, the cluster holds 5 values and
        /// the result is 50 ms. Samples below p20 and slow outliers are left out.
        /// </summary>
        public static double ClusterMedianMs(IReadOnlyList<double> samplesSeconds, int minSamples, int minCluster)
        {
            if (samplesSeconds == null || samplesSeconds.Count < minSamples) return double.NaN;
            var sorted = samplesSeconds.OrderBy(x => x).ToList();
            double p20 = sorted[(int)(sorted.Count * 0.2)];
            var cluster = sorted.Where(x => x >= p20 && x <= p20 + 0.03).ToList();
            if (cluster.Count < minCluster) return double.NaN;
            return (cluster.Count % 2 == 1 ? cluster[cluster.Count / 2] : 0.5 * (cluster[cluster.Count / 2 - 1] + cluster[cluster.Count / 2])) * 1000.0;
        }

        /// <summary>Raised with the current status text whenever the probe state changes.</summary>
        public static event Action<string> OnUpdate;
        /// <summary>
        /// Monotonic time in seconds, shared by edges and telemetry checks so their differences are
        /// delays.
        /// </summary>
        private static double Now() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

        public static void EnsureStarted()
        {
            lock (_lock)
            {
                // A second call returns here, so only one polling thread is ever created.
                if (_started) return;
                _started = true;
                // A background thread does not keep the process alive on exit.
                _thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "TelemetryDelayProbe" };
                _thread.Start();
                SoloCommsLog.Log("TSDELAY: probe started (watching all controller buttons vs telemetry gear)");
            }
        }

        private static void Loop()
        {
            // Starting at 0 makes the first pass scan devices as soon as the clock reads more than
            // 2 s.
            double nextScan = 0;
            var devices = new List<DirectInputManager.ControllerDevice>();
            int sleepMs = Math.Max(1, 1000 / PollHz);
            while (true)
            {
                try
                {
                    double t = Now();
                    string sim = SimConnectorManager.ActiveSimConnector?.Name ?? "";
                    if (sim != _simName)
                    {
                        _simName = sim;
                        // Pools are cleared so delays measured in one sim never mix into another
                        // sim's medians.
                        lock (_lock) { _samples.Clear(); _pedalSamples.Clear(); }
                        _lastGear = int.MinValue; // sim switch: don't pair a new game's first gear
                                                  // frame with the OLD game's last one
                        if (sim.Length > 0) SoloCommsLog.Log($"TSDELAY: sim changed to '{sim}' - sample pools reset");
                    }
                    // Controllers are re-enumerated, and reconnected if needed, every 2 s rather
                    // than on every pass.
                    if (t - nextScan > 2.0) { nextScan = t; devices = SnapshotDevices(); }
                    foreach (var d in devices) PollDevice(d, t);
                    CheckGear(t);
                    CheckPedals(t);
                    // The periodic summary is logged only once some sample exists, and at most
                    // once per HeartbeatS.
                    if ((_samples.Count > 0 || _pedalSamples.Count > 0) && t - _lastHeartbeatT > HeartbeatS)
                    {
                        _lastHeartbeatT = t;
                        SoloCommsLog.Log($"TSDELAY: session summary - {Summ("shift", _samples)}  {Summ("pedal", _pedalSamples)}");
                        RaiseUpdate();
                    }
                }
                catch (Exception ex) { Logging.Warn($"TelemetryDelayProbe: loop error: {ex.Message}"); }
                // The sleep also runs after an exception, so a repeating error cannot spin the
                // thread.
                System.Threading.Thread.Sleep(sleepMs);
            }
        }

        private static List<DirectInputManager.ControllerDevice> SnapshotDevices()
        {
            var snap = new List<DirectInputManager.ControllerDevice>();
            try
            {
                // ToArray gives the scan its own array to iterate over.
                var all = DirectInputManager.Controllers?.ToArray();
                if (all == null) return snap;
                foreach (var d in all)
                {
                    if (!d.IsConnected)
                    {
                        // A device that fails to connect is left out until the next scan 2 s
                        // later.
                        try { d.Connect(); } catch { continue; }
                    }
                    snap.Add(d);
                }
            }
            catch (Exception ex) { Logging.Warn($"TelemetryDelayProbe: device scan failed: {ex.Message}"); }
            return snap;
        }

        private static void PollDevice(DirectInputManager.ControllerDevice dev, double t)
        {
            bool[] now;
            int[] axes;
            if (!dev.TryGetSnapshot(out now, out axes)) return;
            if (now == null || now.Length == 0) return;
            // The first snapshot of a device, or one whose button count changed, only becomes the
            // baseline, so a startup state is never read as presses.
            if (!_lastButtons.TryGetValue(dev, out var prev) || prev.Length != now.Length)
            {
                _lastButtons[dev] = now; // first read: baseline, no edges
                return;
            }
            for (int i = 0; i < now.Length; i++)
            {
                // Only false-to-true transitions count; releases and held buttons are ignored.
                if (!now[i] || prev[i]) continue; // count rising edges only
                int key = MakeKey(dev, i);
                if (!_keyNames.ContainsKey(key)) _keyNames[key] = $"{dev.Name}#{i}";
                // spam guard
                if (!_spamWindow.TryGetValue(key, out var win)) _spamWindow[key] = win = new List<double>();
                win.Add(t);
                // Old timestamps are pruned after adding the current one, so the 9th edge within 2
                // s makes the count 9 and is dropped.
                win.RemoveAll(x => t - x > 2.0);
                if (win.Count > SpamEdgesPer2S) continue;
                _edges.Add(new Edge { T = t, Key = key });
            }
            // Edges older than 0.5 s are already past MaxDelayS and can never pair.
            _edges.RemoveAll(e => t - e.T > 0.5);
            _lastButtons[dev] = now;

            // Analog axes: a fast, wide crossing of the midpoint band is an axis edge.
            // The steering axis of a wheel base (axis 0) is excluded.
            bool isWheel = dev.Name.Contains("Direct-Drive") || dev.Name.Contains("AlnoNor");
            for (int ai = 0; ai < axes.Length; ai++)
            {
                if (isWheel && ai == 0) continue;
                // Axis indices are offset by 1000 so an axis does not share a key with the button
                // of the same index.
                int axKey = MakeKey(dev, 1000 + ai);
                int av = axes[ai];
                // Requires a previous value and a strictly later time, so dt below is never zero.
                if (_lastAxes.TryGetValue(axKey, out int prevV)
                    && _lastAxisT.TryGetValue(axKey, out double prevT) && t > prevT)
                {
                    double dt = t - prevT;
                    // Swing = recent excursion (min-max, exponentially healed over SwingTauS).
                    var prevSw = _axisSwing.TryGetValue(axKey, out var s) ? s : (seedLo: (double)av, seedHi: (double)av);
                    // At a 3 ms step alpha is 0.01, so lo and hi move 1% toward the value each
                    // pass, while Min/Max still take any new extreme at once.
                    double alpha = Math.Min(1.0, dt / SwingTauS);
                    prevSw.seedLo = Math.Min(av, prevSw.seedLo + (av - prevSw.seedLo) * alpha);
                    prevSw.seedHi = Math.Max(av, prevSw.seedHi + (av - prevSw.seedHi) * alpha);
                    _axisSwing[axKey] = prevSw;

                    // 0.35 × 65535 = 22937.25; a move across this level in either direction counts
                    // as crossing.
                    bool crosses = prevV < 22937.25 != av < 22937.25; // 35 % of full scale
                    // For example, a jump of 10000 units in 0.003 s gives about 50.9 full scales
                    // per second, well above 1.2.
                    double speed = Math.Abs(av - prevV) / 65535.0 / dt;
                    // 0.3 × 65535 = 19660.5, so the recent envelope must span at least 30% of the
                    // range.
                    bool wideSwing = prevSw.seedHi - prevSw.seedLo >= 19660.5; // 30 % of full scale
                    if (crosses && speed >= AxisFastSlopeFracPerS && wideSwing)
                    {
                        if (!_keyNames.ContainsKey(axKey)) _keyNames[axKey] = $"{dev.Name}@axis{ai}";
                        _axisEdges.Add(new Edge { T = t, Key = axKey });
                    }
                }
                // Value and time are stored on every pass, edge or not, so speed always uses the
                // last sample.
                _lastAxes[axKey] = av;
                _lastAxisT[axKey] = t;
            }
            _axisEdges.RemoveAll(e => t - e.T > 0.5);
        }

        private static int ParseGear(string g)
        {
            // N maps to 0, R to -1 and digits to their number; anything else is int.MinValue,
            // which CheckGear skips.
            if (string.IsNullOrEmpty(g)) return int.MinValue;
            if (g == "N" || g == "n") return 0;
            if (g == "R" || g == "r") return -1;
            return int.TryParse(g, out int n) ? n : int.MinValue;
        }

        private static void CheckGear(double t)
        {
            int gear = ParseGear(SimConnectorManager.SimDataStruct.gear);
            if (gear == int.MinValue) return;
            if (gear == _lastGear) return;
            int prev = _lastGear;
            _lastGear = gear;
            // The first valid gear after a reset only sets the baseline.
            if (prev == int.MinValue) return;
            // >2 steps is not a single transmission shift
            if (Math.Abs(gear - prev) > 2) return;

            // The confirmation test decides only when several keys have edges in the window.
            var (tEdge, key) = SelectCandidateEdge(_edges, t, MinDelayS, MaxDelayS,
                k => _hits.TryGetValue(k, out int x) && x >= ConfirmHits);
            // Key 0 means no edge was in the window or no single key could be chosen.
            if (key == 0)
            {
                int n = _edges.Count(e => t - e.T >= MinDelayS && t - e.T <= MaxDelayS);
                SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture, "TSDELAY: gear {0}->{1} unmatched ({2} candidate edge(s) in window)", prev, gear, n));
                RaiseUpdate();
                return;
            }
            // Consume just this pairing's edge, never the whole shared window.
            _edges.RemoveAll(e => e.Key == key && e.T == tEdge);
            // Every pairing raises the count, including those made while the key is still being
            // learned.
            int hits = _hits.TryGetValue(key, out int c) ? c + 1 : 1;
            _hits[key] = hits;
            if (hits < ConfirmHits)
                SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture, "TSDELAY: learning shifter - '{0}' {1}/{2} (gear {3}->{4}, {5:0.0} ms)", Name(key), hits, ConfirmHits, prev, gear, (t - tEdge) * 1000));
            else if (hits == ConfirmHits)
                SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture, "TSDELAY: shifter identified - '{0}' ({1} confirmations)", Name(key), hits));
            // From the confirming pairing on, each pairing stores its delay.
            if (hits >= ConfirmHits)
            {
                double delay = t - tEdge;
                lock (_lock) { _samples.Add(delay); }
                _lastSampleTxt = string.Format(CultureInfo.InvariantCulture, "shift {0:0.0} ms ({1}→{2})", delay * 1000, prev, gear);
                SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture, "TSDELAY: d={0:0.0} ms gear {1}->{2} via '{3}' (n={4})", delay * 1000, prev, gear, Name(key), _samples.Count));
            }
            RaiseUpdate();
        }

        private static void RaiseUpdate()
        {
            // Handler exceptions are swallowed so a failing subscriber cannot stop the polling
            // loop.
            try { OnUpdate?.Invoke(BuildStatus()); } catch { }
        }

        public static string BuildStatus()
        {
            // Builds three lines: identified inputs or learning progress, the last sample, and
            // both pool summaries.
            string link = "shifter: " + DescribeHits(_hits) + "   pedal: " + DescribeHits(_axisHits);
            var last = $"last: {(_lastSampleTxt.Length > 0 ? _lastSampleTxt : "-")}";
            return link + "\n" + last + "\n" + Summ("shift", _samples) + "   " + Summ("pedal", _pedalSamples);
        }

        private static void CheckPedals(double t)
        {
            float th = SimConnectorManager.SimDataStruct.throttle;
            float br = SimConnectorManager.SimDataStruct.brake;
            PedalChannel(t, th, ref _lastThrottle, "throttle");
            PedalChannel(t, br, ref _lastBrake, "brake");
        }

        private static void PedalChannel(double t, float now, ref float last, string label)
        {
            float prev = last;
            last = now;
            // Continues only when a previous value exists and the value crossed 50 in either
            // direction since the last pass.
            if (prev < 0 || prev < 50 == now < 50) return; // no crossing this frame
            var (tEdge, key) = SelectCandidateEdge(_axisEdges, t, MinDelayS, MaxDelayS,
                k => _axisHits.TryGetValue(k, out int x) && x >= ConfirmHits);
            if (key == 0)
            {
                if (t - _lastUnmatchedPedalLogT > 10)
                {
                    _lastUnmatchedPedalLogT = t;
                    int n = _axisEdges.Count(e => t - e.T >= MinDelayS && t - e.T <= MaxDelayS);
                    SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture, "TSDELAY: {0} crossing unmatched ({1} axis edge(s) in window)", label, n));
                }
                return;
            }
            _axisEdges.RemoveAll(e => e.Key == key && e.T == tEdge);
            double delay = t - tEdge;
            // The edge is already consumed, but a delay outside 8–120 ms adds neither a hit nor a
            // sample; the rejection is logged only for confirmed keys.
            if (delay < 0.008 || delay > 0.120)
            {
                if (_axisHits.TryGetValue(key, out int priorHits) && priorHits >= ConfirmHits)
                    SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture, "TSDELAY: pedal sample {0:0.0} ms rejected (outside 8-120 ms window)", delay * 1000));
                return;
            }
            int hits = _axisHits.TryGetValue(key, out int c) ? c + 1 : 1;
            _axisHits[key] = hits;
            if (hits < ConfirmHits)
                SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture, "TSDELAY: learning pedal - '{0}' {1}/{2} ({3}, {4:0.0} ms)", Name(key), hits, ConfirmHits, label, delay * 1000));
            else if (hits == ConfirmHits)
                SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture, "TSDELAY: pedal identified - '{0}' -> {1}", Name(key), label));
            if (hits >= ConfirmHits)
            {
                lock (_lock) { _pedalSamples.Add(delay); }
                _lastSampleTxt = string.Format(CultureInfo.InvariantCulture, "pedal {0:0.0} ms ({1})", delay * 1000, label);
                SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture, "TSDELAY: d={0:0.0} ms {1} via '{2}' (pedal, n={3})", delay * 1000, label, Name(key), _pedalSamples.Count));
            }
            RaiseUpdate();
        }

        private static string Summ(string tag, List<double> pool)
        {
            // Uses the upper median s[Count/2] and p90 at s[(int)(Count*0.9)]; with 10 samples
            // these are s[5] and s[9].
            if (pool.Count == 0) return $"{tag}: n=0";
            var s = pool.OrderBy(x => x).ToList();
            return string.Format(CultureInfo.InvariantCulture, "{0}: n={1} median={2:0.0} min={3:0.0} p90={4:0.0} ms",
                tag, s.Count, s[s.Count / 2] * 1000, s[0] * 1000, s[(int)(s.Count * 0.9)] * 1000);
        }

        /// <summary>
        /// Keys without a stored name are shown as 8 hex digits.
        /// </summary>
        private static string Name(int key) => _keyNames.TryGetValue(key, out var n) ? n : key.ToString("X8");

        /// <summary>
        /// Combines the device Guid hash with the button or axis index, so the same input yields
        /// the same key across scans.
        /// </summary>
        private static int MakeKey(DirectInputManager.ControllerDevice dev, int button) => dev.Guid.GetHashCode() * 397 ^ button;

        /// <summary>Names of the identified inputs, or the learning progress of the best candidate.</summary>
        internal static string DescribeHits(Dictionary<int, int> hits)
        {
            // Lists every confirmed input; otherwise the key with the most hits is reported, and
            // an empty dictionary gives a default pair with Value 0, shown as "learning…".
            string[] idents = hits.Where(kv => kv.Value >= ConfirmHits).Select(kv => Name(kv.Key)).ToArray();
            if (idents.Length > 0) return string.Join(", ", idents);
            var top = hits.OrderByDescending(kv => kv.Value).FirstOrDefault();
            return top.Value > 0 ? string.Format(CultureInfo.InvariantCulture, "learning {0} {1}/{2}", Name(top.Key), top.Value, ConfirmHits) : "learning…";
        }

        // ---------- pure helpers ----------

        public static int SelectCandidate(IReadOnlyList<(double T, int Key)> edges, double tChange,
            double minDelayS, double maxDelayS, Func<int, bool> isConfirmed)
            => SelectCandidateEdge(edges, tChange, minDelayS, maxDelayS, isConfirmed).Key;

        /// <summary>Picks the edge that pairs with a telemetry change: the single key in the
        /// delay window, or else the single confirmed key; returns its latest edge time.</summary>
        public static (double EdgeTime, int Key) SelectCandidateEdge(IReadOnlyList<(double T, int Key)> edges, double tChange,
            double minDelayS, double maxDelayS, Func<int, bool> isConfirmed)
        {
            // Only edges whose delay to the change falls within [minDelayS, maxDelayS] are
            // considered.
            var inWin = new List<(double T, int Key)>();
            foreach (var e in edges)
            {
                double d = tChange - e.T;
                if (d >= minDelayS && d <= maxDelayS) inWin.Add(e);
            }
            if (inWin.Count == 0) return (0, 0);
            var distinct = inWin.Select(e => e.Key).Distinct().ToList();
            // If one key alone has edges in the window it is chosen even when unconfirmed; this is
            // how keys are learned.
            int chosen = distinct.Count == 1 ? distinct[0] : 0;
            if (distinct.Count != 1)
            {
                var confirmed = distinct.Where(isConfirmed).ToList();
                // With several keys, the choice holds only if exactly one of them is confirmed;
                // none or several give no pairing.
                if (confirmed.Count != 1) return (0, 0);
                chosen = confirmed[0];
            }
            double bestT = double.NegativeInfinity;
            // The chosen key's latest edge wins: with edges at 0.90 and 0.95 and a change at 1.00,
            // the edge at 0.95 is returned, a 50 ms delay.
            foreach (var e in inWin) if (e.Key == chosen && e.T > bestT) bestT = e.T;
            return (bestT, chosen);
        }

        // Adapter for the internal edge lists.
        private static (double EdgeTime, int Key) SelectCandidateEdge(List<Edge> edges, double tChange,
            double minDelayS, double maxDelayS, Func<int, bool> isConfirmed)
        {
            // Converts the internal Edge structs into tuples so the public overload does the
            // selection.
            var pairs = edges.Select(e => (e.T, e.Key)).ToList();
            return SelectCandidateEdge(pairs, tChange, minDelayS, maxDelayS, isConfirmed);
        }
    }
}
