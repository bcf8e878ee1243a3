/*
 * Estimates steering-loop lag from three timestamped streams: sim steering angles pushed in by
 * FeedSimSteer, position batches from the device telemetry event, and the wheel's X axis polled on
 * a background thread. EnsureStarted must run first; it subscribes to the events and starts Loop.
 * Loop samples the axis and speed, and every two seconds or so runs Analyze. Analyze copies the
 * lists under _lock, resamples them onto a 4000-point grid, cross-correlates them, smooths the
 * results and subtracts a calibrated bias. It then publishes a LagResult through Latest and OnLag.
 * All sample lists, histories and the target are shared between threads and guarded by _lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Measures the lag of the closed steering loop by cross-correlating the sim steering
    /// command with the wheel's HID X axis (LINK) and with the device's 0xA0 position
    /// stream (DELTA), both band-passed to 0.3-6 Hz on a common 400 Hz grid.
    /// </summary>
    public static class TorqueSyncLagMeter
    {
        /// <summary>
        /// Loop sleeps 1000 / 333 = 3 ms between polls, because the division is integer.
        /// </summary>
        private const int HidPollHz = 333;
        /// <summary>
        /// Samples are kept 2 s longer than WindowS, so Analyze's check that each stream starts
        /// before the window can pass.
        /// </summary>
        private const double KeepS = 12.0;
        private const double JoystickRescanS = 2.0;
        private const double AnalyzeEveryS = 2.0;
        private const double WindowS = 10.0;
        private const double GridHz = 400.0;
        private const double BandLoHz = 0.3;
        private const double BandHiHz = 6.0;
        // Cross-correlation search and validity
        private const double MaxLagS = 0.15;               // 150 ms search
        /// <summary>
        /// Compared against the RMS of the band-passed sim steering, which is in radians.
        /// </summary>
        private const double MinActivityRad = 0.02;
        /// <summary>
        /// Both correlation peaks must reach this absolute value or the window is rejected as "low
        /// coherence".
        /// </summary>
        private const double MinCorr = 0.9;
        /// <summary>
        /// Number of settled lag values kept, whose median is reported.
        /// </summary>
        private const int SmoothN = 5;

        /// <summary>
        /// Value FeelTargetHFitMs starts from, and what AnchoredTarget returns when the pedal
        /// median is unusable.
        /// </summary>
        public const double FallbackTargetHFitMs = 13.0;
        /// <summary>
        /// AnchoredTarget returns FallbackTargetHFitMs when the pedal median equals this value.
        /// </summary>
        private const double RefPedalTransportMs = 31.3;

        private static bool _started;
        private static Thread _thread;
        /// <summary>
        /// Stopwatch ticks of the previous position batch; zero means no batch yet, so OnRawBatch
        /// uses its 200 ms default.
        /// </summary>
        private static long _lastRawBatchTicks;
        private static bool _biasLogged;

        private static readonly object _lock = new object();
        /// <summary>
        /// Each list holds (time, value) samples appended in time order, so Prune can trim from the
        /// front.
        /// </summary>
        private static readonly List<Sample> _hid = new List<Sample>(8192);
        private static readonly List<Sample> _sim = new List<Sample>(2048);
        private static readonly List<Sample> _raw = new List<Sample>(2048);
        private static readonly List<Sample> _spd = new List<Sample>(1024);

        /// <summary>
        /// Moves toward AnchoredTarget by at most 0.5 ms per Analyze call; see UpdateTarget.
        /// </summary>
        public static double FeelTargetHFitMs { get { lock (_lock) return _targetMs; } }

        private static double _targetMs = TorqueSyncLagMeter.FallbackTargetHFitMs;

        private static void UpdateTarget()
        {
            // Rate-limits the target: from 13 ms toward a wanted 22 ms it steps +0.5 per call, so
            // it needs 18 analyses to arrive.
            double want = AnchoredTarget(TelemetryDelayProbe.PedalTransportMedianMs);
            lock (_lock)
            {
                double d = want - _targetMs;
                if      (d > 0.5)  d =  0.5;
                else if (d < -0.5) d = -0.5;
                _targetMs += d;
            }
        }

        /// <summary>
        /// Scales the fallback by the pedal median relative to the reference, then clamps to 6..22
        /// ms. Example: 62.6 ms gives 13 × 2 = 26, clamped to 22; 15.65 ms gives 6.5.
        /// </summary>
        public static double AnchoredTarget(double pedalMedianMs)
        {
            if (double.IsNaN(pedalMedianMs) || pedalMedianMs <= 0) return FallbackTargetHFitMs;
            double t = FallbackTargetHFitMs * (pedalMedianMs / RefPedalTransportMs);
            return Math.Max(6.0, Math.Min(22.0, t));
        }

        /// <summary>Raised on the background thread after every analysis.</summary>
        public static event Action<LagResult> OnLag;
        /// <summary>Latest result.</summary>
        public static LagResult Latest { get; private set; }
        /// <summary>Seconds since Latest was computed.</summary>
        public static double LatestAgeS => Now() - _latestT;

        /// <summary>
        /// Negative infinity makes LatestAgeS infinite until the first Emit.
        /// </summary>
        private static double _latestT = double.NegativeInfinity;

        /// <summary>
        /// Monotonic seconds from Stopwatch ticks; all sample times share this clock.
        /// </summary>
        private static double Now() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

        /// <summary>
        /// Idempotent: the _started flag under _lock makes later calls return at once, so handlers
        /// and the thread are attached only once.
        /// </summary>
        public static void EnsureStarted()
        {
            lock (_lock)
            {
                if (_started) return;
                _started = true;
                SoloManager.OnStreamingDataReceived += OnRawBatch;
                // A TS change rebuilds the delay ring: restart the smoothing windows
                DdsTorqueSync.Changed += (v, source) =>
                {
                    // Stamping the change time makes Analyze treat the next WindowS seconds as
                    // settling. Clearing the histories keeps earlier medians out.
                    lock (_lock) { _lastTsChangeT = Now(); _dtHist.Clear(); _linkHist.Clear(); }
                };
                _thread = new Thread(Loop) { IsBackground = true, Name = "TorqueSyncLagMeter" };
                _thread.Start();
                SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture,
                    "TSLAG: meter started (hid poll {0} Hz, window {1:0} s, band {2:0.0}-{3:0.0} Hz)",
                    HidPollHz, WindowS, BandLoHz, BandHiHz));
            }
        }

        /// <summary>Signed sim steering angle in radians, timestamped on arrival.</summary>
        public static void FeedSimSteer(double steerRad)
        {
            // Before EnsureStarted, sim angles are dropped.
            if (!_started) return;
            // Repeated identical angles are skipped, so only changes are stored, and Resample
            // interpolates linearly between them.
            if (steerRad == _lastSimSteer) return;
            _lastSimSteer = steerRad;
            double t = Now();
            lock (_lock)
            {
                _sim.Add(new Sample { T = t, V = steerRad });
                Prune(_sim, t);
            }
        }

        /// <summary>
        /// 0xA0 Position batches from the telemetry stream. Samples are spread uniformly over
        /// the measured interval since the previous batch (otherwise 200 ms).
        /// </summary>
        private static void OnRawBatch(Dictionary<string, double[]> data)
        {
            // Only the "Position" series is used; a batch without it, or an empty one, is ignored
            // and leaves the batch clock untouched.
            double[] xs;
            if (!data.TryGetValue("Position", out xs) || xs == null || xs.Length == 0) return;
            long t1 = Stopwatch.GetTimestamp();
            double t1s = t1 / (double)Stopwatch.Frequency;
            double dt = 0.20;
            if (_lastRawBatchTicks != 0)
            {
                double gap = (t1 - _lastRawBatchTicks) / (double)Stopwatch.Frequency;
                // The measured gap is used only if it lies between 20 ms and 2 s; otherwise the
                // batch is assumed to span 200 ms.
                if (gap > 0.02 && gap < 2.0) dt = gap;
            }
            _lastRawBatchTicks = t1;
            lock (_lock)
            {
                // The last sample gets the arrival time and earlier ones step back evenly.
                // Example: 20 samples over a 0.1 s gap gives 5 ms steps, the first sample 95 ms
                // before arrival.
                double step = dt / xs.Length;
                for (int i = 0; i < xs.Length; i++)
                    _raw.Add(new Sample { T = t1s - (xs.Length - 1 - i) * step, V = xs[i] });
                Prune(_raw, t1s);
            }
        }

        /// <summary>
        /// Removes the leading samples older than KeepS before now; relies on time order, and stops
        /// at the first recent sample.
        /// </summary>
        private static void Prune(List<Sample> list, double now)
        {
            // lists are appended in time order
            int cut = 0;
            while (cut < list.Count && list[cut].T < now - KeepS) cut++;
            if (cut > 0) list.RemoveRange(0, cut);
        }

        private static void Loop()
        {
            DirectInputManager.ControllerDevice js = null;
            double nextScan = 0;
            double nextAnalyze = 0;
            // Max guards against a poll rate above 1000 Hz giving a zero sleep.
            int tick = Math.Max(1, 1000 / HidPollHz);
            while (true)
            {
                try
                {
                    // nextScan and nextAnalyze hold the times of the last scan and analysis;
                    // starting at 0 makes both fire on the first pass.
                    double now = Now();

                    // Find the DDS axis by name.
                    if (js == null && now - nextScan > JoystickRescanS)
                    {
                        nextScan = now;
                        // Rescans happen at most every JoystickRescanS while no device is held.
                        js = FindDdsJoystick();
                    }

                    if (js != null)
                    {
                        int x;
                        try { x = js.GetAxis(DirectInputManager.ControllerDevice.Axis.X); }
                        catch { js = null; x = 0; }

                        if (js != null)
                        {
                            lock (_lock)
                            {
                                _hid.Add(new Sample { T = now, V = x });
                                Prune(_hid, now);
                                // Speed is sampled at the same moments as the axis, so _spd only
                                // grows while a device is held.
                                _spd.Add(new Sample { T = now, V = SoloCommsLog.LastSpeedKmh });
                                Prune(_spd, now);
                            }
                        }
                    }

                    if (now - nextAnalyze > AnalyzeEveryS)
                    {
                        nextAnalyze = now;
                        // Analysis runs even without a device so that an invalid result is still
                        // emitted and counted.
                        Analyze(now, js != null);
                    }
                }
                catch (Exception e)
                {
                    // Any error is logged and the loop goes on; the thread never exits.
                    Logging.Warn("TorqueSyncLagMeter: loop error: " + e.Message);
                }
                Thread.Sleep(tick);
            }
        }

        /// <summary>
        /// Returns the first controller whose name contains either substring, connecting it if
        /// needed. A controller that fails to connect is skipped, and null means none was found.
        /// </summary>
        private static DirectInputManager.ControllerDevice FindDdsJoystick()
        {
            try
            {
                var list = DirectInputManager.Controllers;
                if (list == null) return null;
                foreach (var c in list)
                {
                    if (!c.Name.Contains("Direct-Drive") && !c.Name.Contains("AlnoNor")) continue;
                    if (!c.IsConnected)
                    {
                        try { c.Connect(); } catch { continue; }
                    }
                    return c;
                }
            }
            catch (Exception e) { Logging.Warn("TorqueSyncLagMeter: joystick scan failed: " + e.Message); }
            return null;
        }

        private static double _lastSimSteer = double.NaN;
        private static readonly List<double> _dtHist = new List<double>();
        private static readonly List<double> _linkHist = new List<double>();
        private static double _lastTsChangeT = double.NegativeInfinity;

        /// <summary>
        /// Works on copies taken under _lock so the math runs unlocked. The gates run in order:
        /// device, sim and position counts, full window coverage, frozen axis, steering activity,
        /// coherence, degenerate lag. Each failure emits an invalid result without a log line.
        /// </summary>
        private static void Analyze(double now, bool haveJoystick)
        {
            Sample[] hid;
            Sample[] sim;
            Sample[] raw;
            double meanSpd = 0;
            lock (_lock)
            {
                hid = _hid.ToArray();
                sim = _sim.ToArray();
                raw = _raw.ToArray();
                int n = 0; double s = 0;
                // Mean speed covers only the last WindowS seconds, though the list holds KeepS.
                foreach (var v in _spd) if (v.T >= now - WindowS) { s += v.V; n++; }
                if (n > 0) meanSpd = s / n;
            }
            var res = new LagResult { Valid = false, MeanSpeedKmh = meanSpd };
            if (!haveJoystick) { res.Invalid = "no DDS joystick"; Emit(res, false); return; }
            if (sim.Length < 60) { res.Invalid = "no sim telemetry"; Emit(res, false); return; }
            if (raw.Length < 200) { res.Invalid = "no 0xA0 stream"; Emit(res, false); return; }

            // whole window present
            double t1 = now, t0 = now - WindowS;
            // Each stream's oldest sample must predate t0, so Resample never holds a first value
            // across the start of the window.
            if (hid.Length < 100 || hid[0].T > t0 || sim[0].T > t0 || raw[0].T > t0)
            { res.Invalid = "collecting"; Emit(res, false); return; }

            // 10 s × 400 Hz = 4000 grid points for every stream.
            int N = (int)(WindowS * GridHz);
            var hdd = ResampleBand(hid, t0, N);
            var sS = Resample(sim, t0, N);
            var sB = BandPass(sS, GridHz, BandLoHz, BandHiHz);
            var rw = Resample(raw, t0, N);
            var rB = BandPass(rw, GridHz, BandLoHz, BandHiHz);
            res.SteerLowRms = Rms(BandPass(sS, GridHz, BandLoHz, 1.5));

            // The target and the fit run before the activity gates, so results rejected later
            // still carry HFitMs and FitR2.
            UpdateTarget();
            double fitH, fitR2;

            // The fit uses the unfiltered resampled position and sim signals, not the band-passed
            // ones.
            FitVelocityPredictor(rw, sS, GridHz, out fitH, out fitR2);

            res.HFitMs = fitH;
            res.FitR2 = fitR2;

            // A flat axis while the sim shows steering is reported as frozen; the calibration hint
            // is logged once per process.
            if (Rms(hdd) < 1e-6 && Rms(sB) > MinActivityRad)
            {
                if (!_axisFrozenLogged)
                {
                    _axisFrozenLogged = true;
                    SoloCommsLog.Log("TSLAG: X axis is FROZEN - run the Windows calibration (joy.cpl, 'Calibrate in Windows' on the DDS page) once.");
                }
                res.Invalid = "axis frozen - calibrate in Windows"; Emit(res, false); return;
            }
            if (Rms(sB) < MinActivityRad) { res.Invalid = "no steering activity"; Emit(res, false); return; }

            // EstimateLagMs gives a positive result when its second argument trails its first, so
            // both lags are measured with sim steering as the later signal.
            double linkMs = EstimateLagMs(hdd, sB, GridHz, MaxLagS, out double lr);
            double dT = EstimateLagMs(rB, sB, GridHz, MaxLagS, out double lh);

            if (lr < MinCorr || lh < MinCorr) { res.Invalid = "low coherence"; Emit(res, false); return; }

            if (linkMs < 2.0) { res.Invalid = "degenerate window"; Emit(res, false); return; }

            bool settled;
            lock (_lock)
            {
                // Until WindowS seconds have passed since the last torque-sync change, the raw
                // values are emitted flagged Settling and kept out of the histories.
                settled = now - _lastTsChangeT >= WindowS;
                if (settled)
                {
                    _linkHist.Add(linkMs); if (_linkHist.Count > SmoothN) _linkHist.RemoveAt(0);
                    _dtHist.Add(dT); if (_dtHist.Count > SmoothN) _dtHist.RemoveAt(0);
                    // Medians over up to five values: for [30, 31, 45, 32, 29] the reported link
                    // is 31.
                    linkMs = Median(_linkHist);
                    dT = Median(_dtHist);
                }
            }
            res.Valid = true;
            res.Settling = !settled;
            res.LinkMs = linkMs;
            res.DeltaTMs = dT;
            res.PredMs = linkMs - dT;
            res.CorrA = lr;
            res.CorrB = lh;
            double ts = DdsTorqueSync.Current;
            // Bias samples are taken only while torque sync is at or below CalibTsMax; up to 30
            // are kept, and from five on their median becomes the bias.
            if (settled && ts <= CalibTsMax)
            {
                lock (_lock)
                {
                    _biasSamples.Add(res.PredMs);
                    if (_biasSamples.Count > CalibCap) _biasSamples.RemoveAt(0);
                    if (_biasSamples.Count >= CalibMinSamples)
                    {
                        _biasMs = Median(_biasSamples);
                        if (!_biasLogged)
                        {
                            _biasLogged = true;
                            SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture,
                                "TSLAG: zeroed - raw-stream timing bias {0:0.0} ms (from {1} windows at TS=0)",
                                _biasMs, _biasSamples.Count));
                        }
                    }
                }
            }
            if (!double.IsNaN(_biasMs))
            {
                res.Calibrated = true;
                // Example: link 40 and dT 25 give pred 15; with a bias of 12, predc is 3 and dTc
                // is 37.
                res.PredCorrMs = res.PredMs - _biasMs;
                res.DeltaDisplayMs = res.LinkMs - res.PredCorrMs;
            }
            Emit(res, true);
        }

        private static bool _axisFrozenLogged = false;

        private const double AliveEveryS = 30.0;
        private static double _lastAliveT = 0;
        private static int _validSinceAlive = 0;
        private static readonly Dictionary<string, int> _invalidSinceAlive = new Dictionary<string, int>();

        private static readonly List<double> _biasSamples = new List<double>();
        private static double _biasMs = double.NaN;
        private const double CalibTsMax = 0.005;
        private const int CalibMinSamples = 5;
        private const int CalibCap = 30;

        /// <summary>
        /// Counts results by validity and by reason. Every AliveEveryS seconds it logs a summary,
        /// but only when none were valid, then resets the counts. Called only from Emit on the
        /// analysis thread.
        /// </summary>
        private static void CountForAlive(LagResult res)
        {
            double now = Now();
            // The first call starts the period instead of logging at once.
            if (_lastAliveT == 0) _lastAliveT = now;
            if (res.Valid) _validSinceAlive++;
            else
            {
                // A missing reason is counted under "?".
                string key = res.Invalid ?? "?";
                int count;
                _invalidSinceAlive.TryGetValue(key, out count);
                _invalidSinceAlive[key] = count + 1;
            }
            if (now - _lastAliveT < AliveEveryS) return;
            if (_validSinceAlive == 0 && _invalidSinceAlive.Count > 0)
            {
                var parts = new List<string>();
                foreach (var kv in _invalidSinceAlive) parts.Add(kv.Key + "=" + kv.Value.ToString());
                SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture,
                    "TSLAG: alive - no valid window in the last {0:0} s ({1}); spd={2:0.0} km/h. The servo holds TS {3:0.000} until it gets measurements.",
                    now - _lastAliveT, string.Join(", ", parts), res.MeanSpeedKmh, DdsTorqueSync.Current));
            }
            _lastAliveT = now;
            _validSinceAlive = 0;
            _invalidSinceAlive.Clear();
        }

        /// <summary>
        /// Publishes a result: stores it with its time, counts it, optionally logs it, then raises
        /// OnLag on the analysis thread. A handler's exception is logged so the loop keeps running.
        /// </summary>
        private static void Emit(LagResult res, bool logLine)
        {
            Latest = res;
            _latestT = Now();
            CountForAlive(res);
            if (logLine)
            {
                // Calibrated results show bias-corrected values; others are tagged " uncal".
                string cal = res.Calibrated
                    ? string.Format(CultureInfo.InvariantCulture, " predc={0:+0.0;-0.0;0.0} dTc={1:+0.0;-0.0;0.0}", res.PredCorrMs, res.DeltaDisplayMs)
                    : " uncal";
                SoloCommsLog.Log(string.Format(CultureInfo.InvariantCulture,
                    "TSLAG: ts={0:0.000} dT={1:+0.0;-0.0;0.0} link={2:0.0} pred={3:+0.0;-0.0;0.0}{4}{5} hfit={6:+0.0;-0.0;0.0} tgt={12:0.0} r2={7:0.000} spd={8:0.0} act={9:0.000} corrA={10:0.00} corrB={11:0.00}",
                    DdsTorqueSync.Current, res.DeltaTMs, res.LinkMs, res.PredMs, cal, res.Settling ? " settling" : "",
                    res.HFitMs, res.FitR2, res.MeanSpeedKmh, res.SteerLowRms, res.CorrA, res.CorrB, FeelTargetHFitMs));
            }
            try
            {
                OnLag?.Invoke(res);
            }
            catch (Exception e)
            {
                Logging.Warn("TorqueSyncLagMeter: OnLag handler threw: " + e.Message);
            }
        }

        #region maths

        /// <summary>
        /// Resamples onto the grid and then applies the 0.3–6 Hz band-pass.
        /// </summary>
        private static double[] ResampleBand(Sample[] s, double t0, int n) => BandPass(Resample(s, t0, n), GridHz, BandLoHz, BandHiHz);

        /// <summary>
        /// Linear interpolation at 400 Hz from t0; j only moves forward, so the inputs must be in
        /// time order and non-empty. Grid times after the last sample hold the last value, and
        /// times before the first get the first value because f is clamped to 0.
        /// </summary>
        private static double[] Resample(Sample[] s, double t0, int n)
        {
            var y = new double[n];
            int j = 0;
            for (int i = 0; i < n; i++)
            {
                double t = t0 + i / GridHz;
                while (j < s.Length - 1 && s[j + 1].T <= t) j++;
                if (j >= s.Length - 1) y[i] = s[s.Length - 1].V;
                else
                {
                    double span = s[j + 1].T - s[j].T;
                    double f = span > 0 ? (t - s[j].T) / span : 0;
                    if (f < 0) f = 0; else if (f > 1) f = 1;
                    y[i] = s[j].V + f * (s[j + 1].V - s[j].V);
                }
            }
            return y;
        }

        /// <summary>
        /// Least-squares fit of sim = a·raw + b·d(raw)/dt (both smoothed at 8 Hz); hMs = b/a in ms.
        /// </summary>
        public static void FitVelocityPredictor(double[] raw, double[] sim, double fs, out double hMs, out double r2)
        {
            // Both outputs stay 0 when the input is too short, lengths differ, or the system is
            // singular.
            hMs = 0;
            r2 = 0;
            int n = raw.Length;
            if (n < 16 || sim.Length != n) return;
            // One-pole coefficient for 8 Hz; at 400 Hz it is about 0.118. Both filters start at
            // the first sample, so they start without a jump.
            double alpha = 1.0 - Math.Exp(-2.0 * Math.PI * 8.0 / fs);
            var pos = new double[n];
            var cmd = new double[n];
            double pf = raw[0];
            double cf = sim[0];
            for (int i = 0; i < n; i++)
            {
                pf += alpha * (raw[i] - pf);
                pos[i] = pf;
                cf += alpha * (sim[i] - cf);
                cmd[i] = cf;
            }
            var vel = new double[n];
            // Central difference, scaled to units per second; the two end points copy their
            // neighbours.
            for (int i = 1; i < n - 1; i++) vel[i] = (pos[i + 1] - pos[i - 1]) * fs / 2.0;
            vel[0] = vel[1];
            vel[n - 1] = vel[n - 2];

            double mp = 0, mv = 0, mc = 0;
            for (int i = 0; i < n; i++) { mp += pos[i]; mv += vel[i]; mc += cmd[i]; }
            mp /= n; mv /= n; mc /= n;

            double spp = 0, spv = 0, svv = 0, spc = 0, svc = 0, scc = 0;
            for (int i = 0; i < n; i++)
            {
                double dp = pos[i] - mp;
                double dv = vel[i] - mv;
                double dc = cmd[i] - mc;
                spp += dp * dp;
                spv += dp * dv;
                svv += dv * dv;
                spc += dp * dc;
                svc += dv * dc;
                scc += dc * dc;
            }
            // The two-regressor least squares on centred data is solved by Cramer's rule; det is
            // zero when velocity is a multiple of position.
            double det = spp * svv - spv * spv;
            if (Math.Abs(det) < 1e-12 || scc < 1e-12) return;
            double gain = (spc * svv - svc * spv) / det;
            double lead = (svc * spp - spc * spv) / det;
            if (Math.Abs(gain) < 1e-9) return;
            double sse = 0;
            for (int i = 0; i < n; i++)
            {
                double e = cmd[i] - mc - gain * (pos[i] - mp) - lead * (vel[i] - mv);
                sse += e * e;
            }
            r2 = 1.0 - sse / scc;
            // lead/gain is the velocity lead in seconds. Example: gain 2 and lead 0.026 give 13
            // ms.
            hMs = lead / gain * 1000.0;
        }

        /// <summary>Difference of two one-pole low-passes at hiHz and loHz.</summary>
        public static double[] BandPass(double[] x, double fs, double loHz, double hiHz)
        {
            var y = new double[x.Length];
            // At 400 Hz the 6 Hz coefficient is about 0.090 and the 0.3 Hz one about 0.0047. The
            // output starts at 0 because both filters start at x[0], and the input must be
            // non-empty.
            double aHi = 1.0 - Math.Exp(-2.0 * Math.PI * hiHz / fs);
            double aLo = 1.0 - Math.Exp(-2.0 * Math.PI * loHz / fs);
            double fast = x[0];
            double slow = x[0];
            for (int i = 0; i < x.Length; i++)
            {
                fast += aHi * (x[i] - fast);
                slow += aLo * (x[i] - slow);
                y[i] = fast - slow;
            }
            return y;
        }

        /// <summary>
        /// Normalised cross-correlation over lags −maxLag..+maxLag samples. With 0.15 s at 400 Hz
        /// that is ±60 samples, 121 values. Lag L pairs x[i] with y[i + L], so a y delayed by D
        /// samples peaks at L = D. The peak is chosen by absolute value, so an inverted signal
        /// counts too, and corr is that absolute value. Flat input returns 0 with corr 0.
        /// </summary>
        public static double EstimateLagMs(double[] x, double[] y, double fs, double maxLagS, out double corr)
        {
            int n = x.Length;
            int maxLag = (int)(maxLagS * fs);
            double mx = 0, my = 0;
            for (int i = 0; i < n; i++) { mx += x[i]; my += y[i]; }
            mx /= n; my /= n;
            double sx = 0, sy = 0;
            for (int i = 0; i < n; i++) { sx += (x[i] - mx) * (x[i] - mx); sy += (y[i] - my) * (y[i] - my); }
            sx = Math.Sqrt(sx / n); sy = Math.Sqrt(sy / n);
            corr = 0;
            if (sx < 1e-12 || sy < 1e-12) return 0;

            var cc = new double[2 * maxLag + 1];
            int apex = maxLag; double peak = -1;
            for (int lag = -maxLag; lag <= maxLag; lag++)
            {
                double s = 0; int c = 0;
                int lo = Math.Max(0, -lag), hi = Math.Min(n, n - lag);
                for (int i = lo; i < hi; i++) { s += (x[i] - mx) * (y[i + lag] - my); c++; }
                // Sums run over the overlap only, but the deviations come from the whole signal.
                double r = c > 0 ? s / (c * sx * sy) : 0;
                cc[lag + maxLag] = r;
                if (Math.Abs(r) > peak) { peak = Math.Abs(r); apex = lag + maxLag; }
            }
            corr = peak;

            double frac = 0;
            // Parabolic refinement around the peak, skipped when it sits at the edge of the range.
            // Example: neighbours 0.90, 0.95, 0.93 give frac ≈ 0.21, about 0.54 ms at 2.5 ms per
            // sample.
            if (apex > 0 && apex < cc.Length - 1)
            {
                double a = Math.Abs(cc[apex - 1]), b = Math.Abs(cc[apex]), cR = Math.Abs(cc[apex + 1]);
                double den = a - 2 * b + cR;
                if (Math.Abs(den) > 1e-12) frac = 0.5 * (a - cR) / den;
                if (frac > 0.5) frac = 0.5; else if (frac < -0.5) frac = -0.5;
            }
            return (apex - maxLag + frac) / fs * 1000.0;
        }

        private static double Rms(double[] x)
        {
            double ss = 0;
            for (int i = 0; i < x.Length; i++) ss += x[i] * x[i];
            // Plain RMS with no mean removed; the band-passed signals it gets start at zero.
            return Math.Sqrt(ss / x.Length);
        }

        /// <summary>
        /// Sorts a copy so the history keeps its insertion order for dropping the oldest entry;
        /// returns 0 when empty and averages the middle pair when the count is even.
        /// </summary>
        private static double Median(List<double> v)
        {
            var s = new List<double>(v);
            s.Sort();
            int c = s.Count;
            if (c == 0) return 0;
            return c % 2 == 1 ? s[c / 2] : 0.5 * (s[c / 2 - 1] + s[c / 2]);
        }
        #endregion maths

        /// <summary>
        /// One analysis outcome. When Valid is false, Invalid names the gate that failed and the
        /// lag fields stay 0. CorrA and CorrB are the peak correlations for link and dT. PredMs is
        /// link minus dT. The corrected fields are filled only once a bias exists.
        /// </summary>
        public struct LagResult
        {
            public bool Valid;
            public string Invalid;
            public double DeltaTMs;
            public double LinkMs;
            public double PredMs;
            public double CorrA;
            public double CorrB;
            public bool Settling;
            public bool Calibrated;
            public double PredCorrMs;
            public double DeltaDisplayMs;
            public double MeanSpeedKmh;
            public double SteerLowRms;
            public double HFitMs;
            public double FitR2;
        }

        /// <summary>
        /// T is in Stopwatch seconds as returned by Now; V is the raw value in the stream's own
        /// units.
        /// </summary>
        private struct Sample
        {
            public double T;
            public double V;
        }
    }
}
