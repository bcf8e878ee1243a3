/*
 * Measures latencies between force-feedback channels by fitting timestamped signals against each
 * other and logging the results periodically. Sent wheel positions and simulator torque are
 * recorded directly. Streamed packets of Position, WheelPositionRead and RawFFBGame are spread
 * back over time using a smoothed packet period. All samples go into queues that keep about the
 * last 10.5 s and share one lock. Every 5 s the timer snapshots the queues, and FitLag searches
 * whole-millisecond lags for the shift that best predicts one signal from another; this gives
 * input, echo and torque lags plus the difference between the last two. EnsureStarted must run
 * first, and until then the record methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace RaceDirector.Classes {
    internal static class TorqueSyncLatencyProbe {
        /// <summary>
        /// Fits use the last 10 s of samples, and the queues keep an extra 500 ms beyond that.
        /// </summary>
        private const int WindowMs = 10000;
        private const int ReportEveryMs = 5000;
        /// <summary>
        /// Lag search ranges are in ms; only the input fit can return a negative lag, where y
        /// changes before x.
        /// </summary>
        private const int InputMinLagMs = -40;
        private const int InputMaxLagMs = 60;
        private const int RdMinLagMs = 0;
        private const int RdMaxLagMs = 300;
        private const double RetainMs = WindowMs + 500;
        internal const double MaxInterpGapMs = 60;
        internal const int MinSamples = 200;
        internal const double MinAbsCorr = 0.8;
        /// <summary>
        /// Rates are per second, matching the ×1000 scaling in RateP90, and are compared with its
        /// 90th-percentile value.
        /// </summary>
        internal const double MinWheelRate = 20000;
        internal const double MinTorqueRate = 1;
        private const double RateSpanMs = 25;
        private const double LossBurstSpanMs = 160;

        /// <summary>
        /// LagMs includes the sub-millisecond refinement, K is the fitted gain, Corr is the
        /// correlation at the chosen lag, and N is the sample count of the lag-0 regression. Reason
        /// is set whenever Ok is false.
        /// </summary>
        internal struct LagFit {
            public bool Ok;
            public double LagMs;
            public double Improvement;
            public double Corr;
            public double K;
            public int N;
            public string Reason;
        }

        private static readonly object _lock = new object();
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; every stored time is in ms since _startTicks.
        /// </summary>
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;
        private static long _startTicks;
        private static long _lastPacketTicks;
        /// <summary>
        /// Exponential moving average of the gap between streamed packets; it stays at 200 ms until
        /// two packets have arrived.
        /// </summary>
        private static double _avgPacketMs = 200;
        private static Timer _timer;
        private static int _started;

        // (ms since start, value).
        private static readonly Queue<(double t, double a)> _sent42   = new Queue<(double t, double a)>();
        private static readonly Queue<(double t, double a)> _simTorque = new Queue<(double t, double a)>();
        private static readonly Queue<(double t, double a)> _a0       = new Queue<(double t, double a)>();
        private static readonly Queue<(double t, double a)> _d8       = new Queue<(double t, double a)>();
        private static readonly Queue<(double t, double a)> _d5       = new Queue<(double t, double a)>();
        private static readonly Queue<(double t, double a)> _a0Period = new Queue<(double t, double a)>();
        private static double _lastSimTorqueT = -1;

        private static double NowMs() => (Stopwatch.GetTimestamp() - _startTicks) * MsPerTick;

        public static void EnsureStarted() {
            // Only the first call subscribes to the stream and starts the 5 s report timer; later
            // calls return at once.
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            _startTicks = Stopwatch.GetTimestamp();
            SoloManager.OnStreamingDataReceived += OnStream;
            _timer = new Timer(_ => Report(), null, ReportEveryMs, ReportEveryMs);
        }

        public static void RecordSentWheelPosition(int raw) {
            if (_started == 0 || !DdsTelemetryLog.Enabled) return;
            lock (_lock) Push(_sent42, (NowMs(), raw));
        }

        // Rate-limited to 1 kHz.
        public static void RecordSimTorque(double nm) {
            if (_started == 0) return;
            double t = NowMs();
            if (t - _lastSimTorqueT < 1) return;
            _lastSimTorqueT = t;
            lock (_lock) Push(_simTorque, (t, nm));
        }

        private static void OnStream(Dictionary<string, double[]> data) {
            if (!DdsTelemetryLog.Enabled || data == null) return;
            long now = Stopwatch.GetTimestamp();
            double nowMs = (now - _startTicks) * MsPerTick;
            if (_lastPacketTicks != 0) {
                // Example: with the average at 200 ms and a 100 ms gap, the new average is 0.8·200
                // + 0.2·100 = 180 ms. A gap of 20 ms or less, or 2000 ms or more, leaves the
                // average unchanged.
                double period = (now - _lastPacketTicks) * MsPerTick;
                if (period > 20 && period < 2000) _avgPacketMs = _avgPacketMs * 0.8 + period * 0.2;
            }
            _lastPacketTicks = now;

            data.TryGetValue("Position",          out double[] pos);
            data.TryGetValue("WheelPositionRead", out double[] d8);
            data.TryGetValue("RawFFBGame",        out double[] d5);

            // All three channels are reconstructed onto the same sample timeline.
            lock (_lock) {
                Reconstruct(_a0, pos, nowMs);
                Reconstruct(_d8, d8,  nowMs);
                Reconstruct(_d5, d5,  nowMs);
                // Stores this packet's per-sample period (smoothed packet period divided by sample
                // count); the report logs the median of these values as ms/sample.
                if (pos != null && pos.Length > 0) Push(_a0Period, (nowMs, _avgPacketMs / pos.Length));
            }
        }

        /// <summary>
        /// Trimming stops at the first entry inside the retention window, so it depends on older
        /// samples sitting at the front of the queue.
        /// </summary>
        private static void Push(Queue<(double, double)> q, (double, double) s) {
            q.Enqueue(s);
            double cutoff = s.Item1 - RetainMs;
            while (q.Count > 0 && q.Peek().Item1 < cutoff) q.Dequeue();
        }

        private static void Split((double t, double a)[] s, out double[] t, out double[] v) {
            t = new double[s.Length]; v = new double[s.Length];
            for (int k = 0; k < s.Length; k++) { t[k] = s[k].t; v[k] = s[k].a; }
        }

        private static void Report() {
            try {
                if (!DdsTelemetryLog.Enabled) return;
                (double, double)[] a42, asim, ad8, ad5, aa0, aper;
                // Copies are taken under the lock so the fits can run without blocking the
                // recorders.
                lock (_lock) {
                    a42 = _sent42.ToArray(); asim = _simTorque.ToArray();
                    ad8 = _d8.ToArray(); ad5 = _d5.ToArray(); aa0 = _a0.ToArray(); aper = _a0Period.ToArray();
                }
                double now = NowMs();
                double t0 = now - WindowMs;

                Split(aa0, out double[] ix, out double[] iy);
                Split(ad8, out double[] ex, out double[] ey);
                Split(ad5, out double[] yx, out double[] yy);
                Split(a42, out double[] sx, out double[] sy);
                Split(asim, out double[] tx, out double[] ty);

                // The input fit relates Position to WheelPositionRead over a window shifted 100 ms
                // earlier. This leaves later Position samples to interpolate when a negative lag
                // reaches up to 40 ms past a D8 sample.
                var input  = FitLag(ix, iy, ex, ey, t0 - 100, now - 100, InputMinLagMs, InputMaxLagMs, zeroOrderHoldX: false, minRateY: MinWheelRate);
                // The echo fit holds each sent position until the next one (zero-order hold) and
                // requires the sent signal to move. The torque fit accepts an inverted gain.
                var echo   = FitLag(sx, sy, ex, ey, t0, now, 0, RdMaxLagMs, zeroOrderHoldX: true, minRateX: MinWheelRate);
                var torque = FitLag(tx, ty, yx, yy, t0, now, 0, RdMaxLagMs, zeroOrderHoldX: false, minRateX: MinTorqueRate, allowNegativeK: true);

                // Both fits must be Ok. Example: a torque lag of 45.0 ms and an echo lag of 30.0
                // ms give "+15.0 ms".
                string output = echo.Ok && torque.Ok
                    ? (torque.LagMs - echo.LagMs).ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " ms (torque-echo, excl. RD->drive transport)"
                    : "n/a";

                var per = new List<double>();
                double tHist = now - WindowMs;
                // Only per-sample periods from the last 10 s count toward the reported median.
                foreach (var s in aper) if (s.Item1 >= tHist) per.Add(s.Item2);
                double period = Median(per);

                DdsTelemetryLog.Event(string.Format(CultureInfo.InvariantCulture,
                    "TS PROBE: input(A0->D8) {0} | echo(0x42->D8) {1} | torque(sim->D5) {2} | output~{3} | TS {4:0.000} (slider {5:0}) | autotune {6} | stream {7:0.0} ms/sample",
                    Format(input), Format(echo), Format(torque), output,
                    DdsTorqueSync.Current, DdsTorqueSync.CurrentSlider,
                    SettingsManager.ActiveSettings?.DdsTorqueSyncAutotune ?? false ? "on" : "off",
                    period));
            } catch (Exception ex) {
                Logging.Warn("TorqueSyncLatencyProbe: report failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Example: LagMs 12.34, Improvement 0.75 and Corr 0.951 give "+12.3 ms (impr 75.0%, corr
        /// 0.95)". A failed fit shows its Reason instead.
        /// </summary>
        internal static string Format(LagFit f) => f.Ok
            ? f.LagMs.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + " ms (impr " +
              (f.Improvement * 100).ToString("0.0", CultureInfo.InvariantCulture) + "%, corr " + f.Corr.ToString("0.00", CultureInfo.InvariantCulture) + ")"
            : "n/a (" + f.Reason + ")";

        private static double Median(List<double> l) {
            if (l.Count == 0) return 0;
            l.Sort();
            // An even count averages the two middle values: {4, 1, 3, 2} sorts to 1, 2, 3, 4 and
            // gives 2.5. An empty list gives 0, and the list passed in is left sorted.
            return l.Count % 2 == 1 ? l[l.Count / 2] : 0.5 * (l[l.Count / 2 - 1] + l[l.Count / 2]);
        }

        // For each candidate lag d, fits gain+offset and computes the residual
        // variance of y(tY) = offset + gain·x(tY−d).
        internal static LagFit FitLag(double[] xt, double[] xv, double[] yt, double[] yv,
                                      double t0, double t1, int minLagMs, int maxLagMs,
                                      bool zeroOrderHoldX, double minRateX = 0, double minRateY = 0,
                                      bool allowNegativeK = false, int minSamples = MinSamples, double minAbsCorr = MinAbsCorr)
        {
            var f = new LagFit();
            if (xt == null || yt == null || xt.Length < 2 || yt.Length < 2) { f.Reason = "no data"; return f; }

            // Out-of-order samples would break the binary searches below.
            SortByTime(ref xt, ref xv);
            SortByTime(ref yt, ref yv);

            // ys..ye covers the y samples with times in [t0, t1]; the tiny epsilon lets a sample
            // exactly at t1 count.
            int ys = LowerBound(yt, t0), ye = LowerBound(yt, t1 + 1e-9);
            if (ye - ys < minSamples) { f.Reason = "n " + (ye - ys); f.N = ye - ys; return f; }

            if (minRateX > 0) {
                // The x rate is checked over [t0 − maxLag, t1 − minLag], which is every x time any
                // lag in range can reach.
                double r = RateP90(xt, xv, t0 - maxLagMs, t1 - minLagMs);
                if (r < minRateX) { f.Reason = "flat"; return f; }
            }
            if (minRateY > 0) {
                double r = RateP90(yt, yv, t0, t1);
                if (r < minRateY) { f.Reason = "flat"; return f; }
            }

            // The first regression is taken at lag 0.
            int range = maxLagMs - minLagMs + 1;
            var mse0 = new double[range];

            // Gain and means come from lag 0 and stay fixed while Scan sweeps every lag, so each
            // lag is scored only by its residual.
            if (!Regress(xt, xv, yt, yv, ys, ye, 0, zeroOrderHoldX, out double mx, out double my, out double k, out double _, out int n0)) { f.Reason = n0 < minSamples ? "n " + n0 : "flat"; f.N = n0; return f; }
            f.N = n0;
            if (n0 < minSamples) { f.Reason = "n " + n0; return f; }

            // mse0[i] holds the mean squared residual for lag minLagMs + i, or infinity when too
            // few samples overlap.
            int best = Scan(xt, xv, yt, yv, ys, ye, minLagMs, mse0, mx, my, k, zeroOrderHoldX, n0);
            if (best < 0) { f.Reason = "no overlap"; return f; }

            // The first sweep locates the minimum; a refit at that lag and a
            // second sweep refine it.
            int lagBest = minLagMs + best;
            // The refit runs only when the first minimum is away from zero and the refit still has
            // enough samples. The second sweep overwrites mse0 with residuals under the new gain.
            if (lagBest != 0 && Regress(xt, xv, yt, yv, ys, ye, lagBest, zeroOrderHoldX, out double rmx, out double rmy, out double rk, out double _, out int nBest) && nBest >= minSamples) {
                mx = rmx; my = rmy; k = rk;
                int b = Scan(xt, xv, yt, yv, ys, ye, minLagMs, mse0, mx, my, k, zeroOrderHoldX, n0);
                if (b >= 0) best = b;
            }

            // Correlation at the final lag.
            int leader = minLagMs + best;
            Regress(xt, xv, yt, yv, ys, ye, leader, zeroOrderHoldX, out double _, out double _, out double _, out double corrBest, out int _);

            // Parabolic refinement around the grid minimum.
            double sub = 0;
            // Both neighbours must exist and be finite, so a minimum at either end of the range
            // gets no refinement.
            if (best > 0 && best < range - 1 && !double.IsInfinity(mse0[best - 1]) &&
                !double.IsInfinity(mse0[best + 1])) {
                double e0 = mse0[best - 1], e1 = mse0[best], e2 = mse0[best + 1];
                double den = e0 - 2 * e1 + e2;
                // This is the vertex of the parabola through the three points. Example: e0=4,
                // e1=1, e2=2 give den=4 and sub=0.5·2/4=0.25, which moves the lag 0.25 ms toward
                // the smaller neighbour. Offsets beyond half a step are dropped.
                if (den > 1e-300) sub = 0.5 * (e0 - e2) / den;
                if (sub > 0.5 || sub < -0.5) sub = 0;
            }

            // Baseline: residual at lag 0.
            int yBest = -minLagMs;
            double chance = yBest >= 0 && yBest < range ? Math.Sqrt(mse0[yBest]) : double.NaN;

            f.LagMs = leader + sub;
            f.K = k; f.Corr = corrBest;
            // Example: an RMS residual of 0.5 at the best lag and 2 at lag 0 gives 1 − 0.5/2 =
            // 0.75.
            f.Improvement = chance > 0 && !double.IsInfinity(chance) ? 1 - Math.Sqrt(mse0[best]) / chance : 0;
            double absCorr = allowNegativeK ? Math.Abs(corrBest) : corrBest;
            // A minimum on the first or last lag fails even with good correlation, because the
            // true minimum may lie beyond the searched range.
            if (absCorr < minAbsCorr) f.Reason = "corr " + corrBest.ToString("0.00", CultureInfo.InvariantCulture);
            else if (best == 0 || best == range - 1) f.Reason = "at limit " + leader.ToString("+0;-0;0", CultureInfo.InvariantCulture) + " ms";
            else f.Ok = true;
            return f;
        }

        /// <summary>
        /// Returns the index with the lowest mean squared residual under the fixed k and means, or
        /// −1 if no lag had enough overlap. A lag counts only with at least max(2, n0/2)
        /// interpolated samples.
        /// </summary>
        private static int Scan(double[] xt, double[] xv, double[] yt, double[] yv, int ys, int ye, int minLagMs,
                                double[] mse, double mx, double my, double k, bool zoh, int n0)
        {
            int best = -1; double bestMse = double.PositiveInfinity;
            for (int i = 0; i < mse.Length; i++) {
                int lag = minLagMs + i;
                double sum = 0; int n = 0;
                for (int j = ys; j < ye; j++) {
                    if (!Interp(xt, xv, yt[j] - lag, zoh, out double xa)) continue;
                    double r = yv[j] - (my + k * (xa - mx));
                    sum += r * r; n++;
                }
                mse[i] = n >= Math.Max(2, n0 / 2) ? sum / n : double.PositiveInfinity;
                if (mse[i] < bestMse) { bestMse = mse[i]; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Runs two passes: the first averages the paired samples, and the second sums centred
        /// products to give slope k = sxy/sxx and the Pearson correlation. It returns false with
        /// fewer than two pairs or when either side is constant.
        /// </summary>
        private static bool Regress(double[] xt, double[] xv, double[] yt, double[] yv, int ys, int ye,
                                    int lag, bool zoh, out double mx, out double my, out double k, out double corr, out int n)
        {
            double sx = 0, sy = 0; n = 0;
            for (int j = ys; j < ye; j++) {
                if (!Interp(xt, xv, yt[j] - lag, zoh, out double xa)) continue;
                double y = yv[j];
                sx += xa; sy += y; n++;
            }
            mx = my = k = corr = 0;
            if (n < 2) return false;
            mx = sx / n; my = sy / n;
            double sxx = 0, syy = 0, sxy = 0;
            for (int j = ys; j < ye; j++) {
                if (!Interp(xt, xv, yt[j] - lag, zoh, out double xa)) continue;
                double dx = xa - mx, dy = yv[j] - my;
                sxx += dx * dx; syy += dy * dy; sxy += dx * dy;
            }
            if (sxx <= 0 || syy <= 0) return false;
            k = sxy / sxx;
            corr = sxy / Math.Sqrt(sxx * syy);
            return true;
        }

        // Linear interpolation (or zero-order hold). Gaps over MaxInterpGapMs
        // are invalid rather than interpolated.
        internal static bool Interp(double[] t, double[] v, double at, bool zeroOrderHold, out double value) {
            value = 0;
            // UpperBound − 1 is the last sample at or before the requested time. Example: with t =
            // {0, 10} and v = {0, 100}, time 4 gives 40, time 10 gives 100 by exact match, and
            // time 11 or −1 fails unless holding.
            int i = UpperBound(t, at) - 1;
            if (i < 0) return false;
            // Zero-order hold keeps the last value indefinitely, even past the final sample.
            if (zeroOrderHold) { value = v[i]; return true; }
            if (i >= t.Length - 1) {
                if (at == t[t.Length - 1]) { value = v[t.Length - 1]; return true; }
                return false;
            }
            double span = t[i + 1] - t[i];
            if (span > MaxInterpGapMs) return false;
            value = span > 0 ? v[i] + (v[i + 1] - v[i]) * (at - t[i]) / span : v[i];
            return true;
        }

        // 90th percentile of the absolute rate over spans of at least
        // RateSpanMs, skipping loss bursts.
        internal static double RateP90(double[] t, double[] v, double t0, double t1) {
            // For each start sample, j moves to the first sample at least 25 ms later, and spans
            // over 160 ms are skipped. With 20 spans the result is the sorted value at index
            // (int)(0.9·19) = 17. Fewer than 10 spans return 0, which the callers read as flat.
            var spans = new List<double>();
            int j = 0; int start = LowerBound(t, t0);
            for (int i = start; i < t.Length && t[i] <= t1; i++) {
                // j only moves forward, so the scan stays linear in the number of samples.
                if (j <= i) j = i + 1;
                while (j < t.Length && t[j] - t[i] < RateSpanMs) j++;
                if (j >= t.Length) break;
                var s = t[j] - t[i];
                if (s > LossBurstSpanMs) continue; // loss burst
                spans.Add(Math.Abs(v[j] - v[i]) / s * 1000);
            }
            if (spans.Count < 10) return 0;
            spans.Sort();
            return spans[(int)(0.9 * (spans.Count - 1))];
        }

        // Sorts by time only when the samples are out of order.
        private static void SortByTime(ref double[] t, ref double[] v) {
            bool sorted = true;
            for (int i = 1; i < t.Length; i++) if (t[i] < t[i - 1]) { sorted = false; break; }
            if (sorted) return;
            // Both arrays are cloned first so the caller's arrays keep their order. Array.Sort
            // with keys and items keeps each time paired with its value.
            t = (double[]) t.Clone();
            v = (double[]) v.Clone();
            Array.Sort(t, v);
        }

        // First index with a[i] >= x ('a' sorted ascending).
        private static int LowerBound(double[] a, double x) {
            // Example for both bounds: in {1, 2, 2, 3}, LowerBound(2) is 1 and UpperBound(2) is 3.
            int lo = 0, hi = a.Length;
            while (lo < hi) { int m = (lo + hi) >> 1; if (a[m] < x) lo = m + 1; else hi = m; }
            return lo;
        }

        // First index with a[i] > x.
        private static int UpperBound(double[] a, double x) {
            int lo = 0, hi = a.Length;
            while (lo < hi) { int m = (lo + hi) >> 1; if (a[m] <= x) lo = m + 1; else hi = m; }
            return lo;
        }

        // Spreads a packet's samples back to even spacing by anchoring its
        // newest sample at `now` and walking back at the running-averaged
        // packet period.
        private static void Reconstruct(Queue<(double t, double a)> q, double[] arr, double now) {
            if (arr == null || arr.Length == 0) return;
            // Example: four samples with a 200 ms average period get 50 ms spacing, at times
            // now−150, now−100, now−50 and now.
            double samplePeriod = _avgPacketMs / arr.Length;
            for (int i = 0; i < arr.Length; i++)
                Push(q, (now - (arr.Length - 1 - i) * samplePeriod, arr[i]));
        }
    }
}
