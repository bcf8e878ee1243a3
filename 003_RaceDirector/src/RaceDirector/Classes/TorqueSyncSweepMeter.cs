using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Live friction-sweep <b>meter</b> (not a controller).
    ///
    /// Measures the vibration band of the measured steering angle (0xA0 wheel angle)
    /// over a 2 s window, sliding by 1 s, using a detrended, Hann-windowed DFT.
    ///
    /// Gate — <c>|steer| ≤ 0.25 rad AND speed ≥ 100 km/h</c>, with at most 20 % of the
    /// window's samples allowed outside it; otherwise the window is rejected and the
    /// buffer is cleared instead of emitting a contaminated number.
    ///
    /// Report (logged per accepted window):
    ///   RING  = RMS on 8–16 Hz.
    ///   LOW   = RMS on 3–6  Hz.
    ///   PEAK  = the dominant 5–22 Hz component (Hz).
    ///   RATIO = RING ÷ the per-segment idle baseline; “1.00*” while an idle window
    ///           seeds the baseline, “~x” against the median of all segments when this
    ///           segment has no baseline yet, “NA” when nothing has been learned.
    ///
    /// 50 lap-distance segments; the baseline is <b>per segment</b>, the median of up to
    /// 12 idle windows, and it is reset when the sim/car/track combo changes.
    ///
    /// <b>RECENT RATIO</b> is the median of the ratios of the last 30 s.
    /// </summary>
    public static class TorqueSyncSweepMeter
    {
        /// <summary>
        /// The RMS values are in the units of the 0xA0 angle samples; PeakHz is a bin frequency, so
        /// it moves in steps of fs/N.
        /// </summary>
        public struct WindowMeasure { public double RingRms, LowRms, PeakHz; }

        // --- fixed configuration -------------------------------------------
        const double WindowS        = 2.0;     // seconds of samples per measurement
        const double HopS           = 1.0;     // window slides by this many seconds
        const double MinSpeedKmh    = 100.0;   // gate: minimum speed
        const double MaxSteerRad    = 0.25;    // gate: maximum |steering angle|
        const double GateSlack      = 0.2;     // fraction of the window allowed outside the gate;
                                               // also the smoothing factor of the sample-rate estimate
        const double RingLoHz = 8.0,  RingHiHz = 16.0;   // ring band
        const double LowLoHz  = 3.0,  LowHiHz  = 6.0;    // low band
        const double PeakLoHz = 5.0,  PeakHiHz = 22.0;   // peak search band

        const int    SegmentCount        = 50;   // lap-distance segments
        const int    BaselineCapPerSegment = 12; // up to 12 idle windows accumulate per segment;
                                               //   the baseline is their median (even n → mean
                                               //   of the two middle values).
        const double BaselineTsMax      = 0.005; // a window counts as idle baseline when its combo
                                               // time ts is at most 5 ms.

        static readonly object _lock = new object();
        /// <summary>
        /// Guards against adding OnBatch to the streaming event twice.
        /// </summary>
        static bool _subscribed;
        static readonly List<double> _buf = new List<double>(512);
        static int     _badGateSamples;
        static double  _minSpeed = double.MaxValue, _maxAbsSteer;
        static double  _speedSum;              // running sum of per-batch speeds (km/h)
        static int     _speedBatches;          // number of batches summed this window
        static double  _lapAtWindowStart = -1;
        static double  _tsAtWindowStart = double.NaN;   // ts at the start of the current window
        static long    _lastBatchTicks;
        /// <summary>
        /// Seed rate until batches are measured: 2 s × 85 Hz gives a 170-sample window.
        /// </summary>
        static double  _fsHz = 85;
        static int     _accepted, _rejected;
        static long    _lastHeartbeatTicks;    // Stopwatch ticks of last 30-s alive log

        // the learned idle baseline (per segment): ring RMS values of idle windows
        static readonly Dictionary<int, List<double>> _baseline = new Dictionary<int, List<double>>();

        // ---------------------------------------------------------------------
        /// <summary>
        /// RECENT RATIO — the median ratio over the last <see cref="RatioWindowS"/> seconds of
        /// measurements that had a segment baseline (NaN when fewer than two have landed).
        /// Read under the meter lock.
        /// </summary>
        public static double RecentRingRatio
        {
            get { lock (_lock) {
                double now = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
                var rs = new List<double>();
                foreach (var (t, r) in _recentRatios)
                    if (now - t <= RatioWindowS) rs.Add(r);
                // A single ratio is too few for a median, so the reading stays NaN until two have
                // landed.
                if (rs.Count < 2) return double.NaN;
                rs.Sort();
                return (rs.Count % 2 == 1) ? rs[rs.Count / 2] : 0.5 * (rs[rs.Count / 2 - 1] + rs[rs.Count / 2]);
            } }
        }
        const double RatioKeepS  = 60.0;  // ratios older than this are dropped
        const double RatioWindowS= 30.0;  // median window for the live read
        static readonly List<(double t, double r)> _recentRatios = new List<(double, double)>();

        // last sim|car|track key; a change resets the baseline
        static string _comboKey = null;

        /// <summary>
        /// Clears the per-segment ring baseline IN FULL, together with the recent ratios,
        /// the accepted/rejected counters and the sample buffer.
        /// </summary>
        public static void ResetBaseline(string why)
        {
            lock (_lock)
            {
                _baseline.Clear();
                _recentRatios.Clear();
                _accepted = _rejected = 0;
                _buf.Clear();
                Log("TSMET: baseline reset (" + why + ")");
            }
        }
        static void CheckComboChanged()
        {
            // With no connector the sim part is "", so "no sim" is still a distinct combo.
            string key = (SimConnectorManager.ActiveSimConnector?.Name ?? "")
                       + "|" + SimConnectorManager.SimDataStruct.carId
                       + "|" + SimConnectorManager.SimDataStruct.trackName;
            if (key == _comboKey) return;
            bool had;
            // A baseline is cleared only if it holds data. The first key replaces the initial null
            // without logging a reset.
            lock (_lock) { had = _baseline.Count > 0; }
            _comboKey = key;
            if (had) ResetBaseline("combo changed: " + key);
        }

        /// <summary>Subscribes the meter to the streaming data once.</summary>
        public static void EnsureStarted()
        {
            lock (_lock)
            {
                if (_subscribed) return;
                SoloManager.OnStreamingDataReceived += OnBatch;
                _subscribed = true;
                Log("TSMET: meter started (0xA0 wheel angle, ring band " + F(RingLoHz) + "-" + F(RingHiHz) + " Hz, " + SegmentCount + " lap segments, " +
                    "baseline = windows at ts<=" + F(BaselineTsMax) + ")");
            }
        }

        static void OnBatch(Dictionary<string, double[]> data)
        {
            // Batches without position samples are ignored entirely, including for the rate
            // estimate.
            if (!data.TryGetValue("Position", out var pos) || pos == null || pos.Length == 0) return;
            CheckComboChanged();

            // A single timestamp serves both the rate estimate and the batch bookkeeping.
            long   now       = Stopwatch.GetTimestamp();      // TICKS for this batch (single source)
            double speedKmh  = SoloCommsLog.LastSpeedKmh;
            double lapNow    = SimConnectorManager.SimDataStruct.lapDistPerc;
            double absSteer  = Math.Abs(FFBManager.SteeringAngleRad);
            double ts        = DdsTorqueSync.Current;        // combo time

            // --- update the measured sample rate ---
            lock (_lock)
            {
                if (_lastBatchTicks != 0)
                {
                    double dt = (double)(now - _lastBatchTicks) / Stopwatch.Frequency;
                    // Gaps under 20 ms or over 2 s, such as pauses or bursts, are left out of the
                    // rate estimate.
                    if (dt > 0.02 && dt < 2.0)
                    {
                        double b= pos.Length / dt;
                        // Example: at fs 85 Hz, 20 samples over 0.2 s give b = 100, so fs becomes
                        // 85 + 0.2 × 15 = 88 Hz. Rates outside 40–150 Hz are ignored.
                        if (b >= 40 && b <= 150) _fsHz += GateSlack * (b - _fsHz);   // EMA with α = GateSlack
                    }
                }
                _lastBatchTicks = now;

                // empty buffer: start a new window with this batch's state.
                if (_buf.Count == 0)
                {
                    _lapAtWindowStart = lapNow;
                    _tsAtWindowStart  = ts;
                    _badGateSamples   = 0;
                    _minSpeed         = double.MaxValue;
                    _maxAbsSteer      = 0;
                    _speedSum         = 0;
                    _speedBatches     = 0;
                }

                // a change in ts against the window start discards the window.
                if (Math.Abs(ts - _tsAtWindowStart) > 1e-6)
                {
                    _buf.Clear();
                    return;
                }

                bool gateOk = (speedKmh >= MinSpeedKmh) && (absSteer <= MaxSteerRad);
                // The gate is read once per batch, so a failing batch counts all of its samples as
                // bad.
                if (!gateOk) _badGateSamples += pos.Length;

                if (speedKmh < _minSpeed) _minSpeed = speedKmh;
                if (absSteer > _maxAbsSteer) _maxAbsSteer = absSteer;
                _speedSum += speedKmh;
                _speedBatches++;

                _buf.AddRange(pos);

                // The window length follows the live rate estimate, so n can change between
                // windows.
                int n = (int)(WindowS * _fsHz);
                if (_buf.Count < n) return;

                bool evalOk = EvaluateWindow(n, ts, lapNow);
                if (!evalOk) { _buf.Clear(); return; }

                // slide by HopS so consecutive measurements overlap,
                // then restart the per-window gate state with this batch's values.
                int hopSamples = Math.Max(0, n - (int)(HopS * _fsHz));
                if (_buf.Count > hopSamples) _buf.RemoveRange(0, _buf.Count - hopSamples);
                _lapAtWindowStart = lapNow;
                _tsAtWindowStart  = ts;
                _badGateSamples   = 0;
                _minSpeed         = speedKmh;
                _maxAbsSteer      = absSteer;
                _speedSum         = speedKmh;
                _speedBatches     = 1;
            }
        }

        /// <summary>
        /// Window-level measure + baseline/ratio.  REQUIRES _lock held.
        /// Returns false when the gate failed (the caller clears the buffer) and true when
        /// the window was accepted (the caller slides the buffer).
        /// </summary>
        static bool EvaluateWindow(int n, double ts, double lapNow)
        {
            // Mean of the per-batch speeds; it is only logged, as spd.
            double behind = _speedBatches > 0 ? _speedSum / _speedBatches : 0;

            // At n = 170, up to 34 out-of-gate samples are still accepted.
            if (_badGateSamples > n * GateSlack)
            {
                _rejected++;
                Heartbeat();
                return false;
            }

            // The oldest n samples are measured, although the buffer can hold more than n.
            double[] x = _buf.Take(n).ToArray();
            var m = Measure(x, _fsHz);

            // Takes the lap position at the middle of the window, accounting for a wrap past the
            // line. Example: start 0.98, now 0.02 gives (0.98 + 0.02 + 1) / 2 = 1.0 → 0.0, not
            // 0.5. A negative start falls back to lapNow.
            double lapTs = (_lapAtWindowStart >= 0 && lapNow >= 0)
                            ? ((_lapAtWindowStart + lapNow + (lapNow < _lapAtWindowStart - 0.5 ? 1.0 : 0.0)) / 2) % 1.0
                            : lapNow;
            // A negative or NaN position gives segment −1, which is stored and looked up like any
            // other segment.
            int seg = SegmentOf(lapTs);
            string ratioTxt = "NA";

            // a window at combo time ts <= BaselineTsMax counts as idle baseline.
            bool idle = ts <= BaselineTsMax;
            if (idle)
            {
                if (!_baseline.TryGetValue(seg, out var entries)) _baseline[seg] = entries = new List<double>();
                // Once 12 idle windows are stored, the baseline for that segment is frozen until
                // the next reset.
                if (entries.Count < BaselineCapPerSegment)
                    entries.Add(m.RingRms);   // idle baseline: median of up to BaselineCapPerSegment entries
                ratioTxt = "1.00*";
            }
            else if (_baseline.TryGetValue(seg, out var activeEntries) && activeEntries.Count > 0)
            {
                // Active windows only read the baseline; the ratio also feeds RECENT RATIO.
                double ratio = m.RingRms / Math.Max(1e-9, Median(activeEntries));
                ratioTxt = F(ratio);
                double tNow = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
                _recentRatios.Add((tNow, ratio));
                // Ratios are kept for 60 s, but the live read uses only the last 30 s.
                while (_recentRatios.Count > 0 && tNow - _recentRatios[0].t > RatioKeepS)
                    _recentRatios.RemoveAt(0);
            }
            else if (_baseline.Count > 0)
            {
                // no baseline for this segment yet: compare against the median of all segments.
                double overallBaseline = Median(_baseline.Values.SelectMany(v => v).ToList());
                ratioTxt = "~" + F(m.RingRms / Math.Max(1e-9, overallBaseline));
            }

            _accepted++;
            Log(string.Format(CultureInfo.InvariantCulture,
                "TSMET: ts={0:0.000} seg={1} lap={2:0.000} spd={3:0.0} ring={4:0.0} low={5:0.0} fpk={6:0.0} ratio={7} fs={8:0.0} n={9}",
                ts, seg, lapTs, behind, m.RingRms, m.LowRms, m.PeakHz, ratioTxt, _fsHz, n));
            return true;
        }

        static void Heartbeat()
        {
            long now = Stopwatch.GetTimestamp();
            // Logs at most once every 30 s, and only from the rejection path.
            if (_lastHeartbeatTicks != 0 && now - _lastHeartbeatTicks < Stopwatch.Frequency * 30) return;
            _lastHeartbeatTicks = now;
            Log(string.Format(CultureInfo.InvariantCulture,
                "TSMET: alive - {0} accepted, {1} rejected (gate: >= {2:0} km/h, |steer| <= {3:0.00} rad). Baselines held for {4}/{5} segments.",
                _accepted, _rejected, MinSpeedKmh, MaxSteerRad, _baseline.Count, SegmentCount));
        }

        static int SegmentOf(double lapDistPerc)
        {
            if (lapDistPerc < 0 || double.IsNaN(lapDistPerc)) return -1;
            // Example: 0.37 × 50 = 18.5 → segment 18. Exactly 1.0 would give 50, so it is clamped
            // to 49.
            int s = (int)(lapDistPerc * SegmentCount);
            return s >= SegmentCount ? SegmentCount - 1 : s;
        }

        // --- measurement: detrend, Hann window, DFT band powers ---
        public static WindowMeasure Measure(double[] x, double fsHz)
        {
            int N = x.Length;
            var d = new double[N];
            double mean = 0;
            for (int i = 0; i < N; i++) mean += x[i];
            mean /= N;
            double num = 0, den = 0, mi = (N - 1) / 2.0;
            for (int i = 0; i < N; i++) { num += (i - mi) * (x[i] - mean); den += (i - mi) * (i - mi); }
            double slope = den > 0 ? num / den : 0;
            // Least-squares line removal around the centre index, so drift and offset do not leak
            // into the low bins.
            for (int i = 0; i < N; i++) d[i] = x[i] - mean - slope * (i - mi);

            double hannPow = 0;
            // The Hann weights are zero at both ends. hannPow, their sum of squares, undoes the
            // power loss in the final scale.
            for (int i = 0; i < N; i++) { double h = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (N - 1)); d[i] *= h; hannPow += h * h; }

            // Example: fs 85, N 170 → df 0.5 Hz. kLo = 6 (3 Hz) and kHi = min(85, 44) = 44 (22
            // Hz), so nothing below 3 Hz is computed.
            double df = fsHz / N;
            int kLo = Math.Max(1, (int)Math.Ceiling(3.0 / df));           // skip DC/step drift
            int kHi = Math.Min(N / 2, (int)Math.Floor(PeakHiHz / df));
            double ring = 0, low = 0, bestP = -1, peakHz = 0;
            for (int k = kLo; k <= kHi; k++)
            {
                double f = k * df, re = 0, im = 0, w = 2 * Math.PI * k / N;
                // A direct DFT per bin costs N operations, about 170 × 39 at default settings,
                // done under the meter lock.
                for (int t = 0; t < N; t++) { re += d[t] * Math.Cos(w * t); im -= d[t] * Math.Sin(w * t); }
                double P = re * re + im * im;
                if (f >= RingLoHz && f <= RingHiHz) ring += P;            // the ring band
                if (f >= LowLoHz && f <= LowHiHz) low += P;               // the low band
                if (f >= PeakLoHz && f <= PeakHiHz && P > bestP) { bestP = P; peakHz = f; }
            }
            // The factor 2 folds the negative frequencies into the one-sided band sums.
            double scale = 2.0 / (N * hannPow);                           // one-sided, Hann-corrected
            return new WindowMeasure { RingRms = Math.Sqrt(ring * scale), LowRms = Math.Sqrt(low * scale), PeakHz = peakHz };
        }

        static double Median(List<double> v)
        {
            var s = v.OrderBy(x => x).ToList();
            int n = s.Count;
            if (n == 0) return 0;
            // Empty input returns 0; callers floor the divisor at 1e-9.
            return n % 2 == 1 ? s[n / 2] : 0.5 * (s[n / 2 - 1] + s[n / 2]);
        }

        static string F(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        static void   Log(string msg)     { RaceDirector.Classes.SoloCommsLog.Log(msg); }
    }
}
