/*
 * Adjusts a steering TorqueSync value from two background threads that share static state. The
 * automatic thread polls the connection and the sim/car/track identity, and adopts a combination
 * only after it has stayed unchanged for five seconds. It then starts from a stored value if one
 * exists, reads the lag meter about once a second and nudges TorqueSync until the median timing
 * error settles inside the deadband. The manual sweep, begun by Start and stopped by Cancel,
 * writes each fixed step and scores it through ScorePoint and MeasureWindow. In a finally block it
 * either applies the best step or restores the starting value. While a sweep runs, the automatic
 * loop only waits; state, applied values and status text leave through events whose handler
 * exceptions are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Tunes TorqueSync by measurement instead of by hand.
    ///
    /// Automatic mode follows the lag meter: while the driver corners and the fit is good, the
    /// median timing error against the feel target is turned into a bounded TorqueSync step,
    /// a setting that stays inside the deadband is locked and, after holding for a while, stored
    /// for the current sim, car and track.
    ///
    /// The manual sweep sets each step in turn and scores hand-wheel wobble on straights: the
    /// steering angle minus a slow moving average is counted for zero crossings and its RMS,
    /// normalised by speed, is the score. The setting with the lowest score is applied.
    /// </summary>
    public static class TorqueSyncAutotune
    {
        /// <summary>
        /// Straight-line gate used by MeasureWindow and ScorePoint: a sample counts as straight at
        /// or above 80 km/h, at most 2 g lateral, and with the slow steering average within 0.25
        /// rad of centre.
        /// </summary>
        private const double StraightMinSpeedKmh = 80d;
        private const double StraightMaxLatG = 2d;
        private const double StraightMaxSteerRad = 0.25;
        /// <summary>
        /// More than 20% gate misses in one window rejects it, e.g. 81 misses among 400 samples.
        /// </summary>
        private const double GateSlackFraction = 0.2;
        /// <summary>
        /// 200 Hz gives a 5 ms sleep per sample; reads and arithmetic add to each pass, so a window
        /// holds at most about 400 samples.
        /// </summary>
        private const int SampleHz = 200;
        private const double DetrendTauS = 0.12;
        private const double MeasureWindowS = 2d;
        /// <summary>
        /// Accepted oscillation band; with a 2 s window, 6 crossings give exactly 1.5 Hz, so
        /// MinCrossings and MinOscHz agree at the low end.
        /// </summary>
        private const double MinOscHz = 1.5;
        private const double MaxOscHz = 12d;
        private const int MinCrossings = 6;
        /// <summary>
        /// Scores are scaled as if driven at 200 km/h, so wobble measured at 100 km/h counts
        /// double.
        /// </summary>
        private const double ScoreRefSpeedKmh = 200d;
        /// <summary>
        /// Any single detrended sample beyond 2 rad aborts the window at once.
        /// </summary>
        private const double AbortSteerRad = 2d;
        /// <summary>
        /// ScorePoint stops at three accepted windows, after 180 s on one point, or once 10 minutes
        /// have passed since the run began.
        /// </summary>
        private const int MeasurementsPerPoint = 3;
        private const int MaxAdjustments = 10;
        private const double MaxCalibrationMinutes = 10d;
        private const double PointTimeoutS = 180d;

        /// <summary>
        /// Up to five errors are kept, but when at least three are present and their median exceeds
        /// 8 ms, three are enough to act.
        /// </summary>
        private const int ErrMedianN = 5;
        private const double FarErrMs = 8d;
        private const int ErrMedianFarN = 3;
        /// <summary>
        /// Per-adjustment TS limits: 0.06 when the median error exceeds 8 ms, 0.01 otherwise.
        /// </summary>
        private const double MaxStepFarTs = 0.06;
        private const double MaxStepNearTs = 0.01;
        /// <summary>
        /// Lag results with a fit R² below 0.95 are ignored and clear the error history.
        /// </summary>
        private const double MinFitR2 = 0.95;
        /// <summary>
        /// Step = error / 75 ms per TS unit × 0.7; e.g. +6 ms gives 0.056 before the 0.01 near
        /// limit applies.
        /// </summary>
        private const double SlopeMsPerTs = 75d;
        private const double AdjustGain = 0.7;
        /// <summary>
        /// MaxStepTs is the back-off amount when ringing is detected, not the step clamp. TsCeiling
        /// limits both stored starting values and automatic steps until a ring back-off replaces
        /// the cap.
        /// </summary>
        private const double MaxStepTs = 0.03;
        private const double TsCeiling = 0.35;
        /// <summary>
        /// Ring back-off triggers when the sweep meter's recent ratio exceeds 3 and TS is at least
        /// 0.2.
        /// </summary>
        private const double RingGuardRatio = 3d;
        /// <summary>
        /// Lag results older than 6 s are treated as missing.
        /// </summary>
        private const double StaleResultS = 6d;
        /// <summary>
        /// A lock must hold 60 s before the value is stored; at or below 20 km/h the corner gate
        /// drops to two thirds.
        /// </summary>
        private const double StoreAfterLockedS = 60d;
        private const double StandstillMaxKmh = 20d;
        /// <summary>
        /// Calibrate's refine probes 0.08 on either side of the best anchor.
        /// </summary>
        private const double RefineStep = 0.08;

        /// <summary>
        /// The automatic and sweep threads each own a token source; starting again replaces it
        /// rather than reusing it.
        /// </summary>
        private static Thread _autoThread;
        private static Thread _thread;
        private static CancellationTokenSource _autoCts;
        private static CancellationTokenSource _cts;
        private static bool _autoEnabled;
        /// <summary>
        /// Window outcome counters, reset by ScorePoint at each point and read only by its progress
        /// messages.
        /// </summary>
        private static int _rejNotStraight;
        private static int _rejBand;
        private static int _rejAccepted;
        /// <summary>
        /// Volatile because NotifyKnobsChanged sets it on a caller's thread while AutoLoop reads
        /// and clears it on its own thread.
        /// </summary>
        private static volatile bool _knobsChanged;

        /// <summary>
        /// Guards _state and _stateDetail together, so readers never see a state paired with
        /// another state's detail.
        /// </summary>
        private static readonly object _stateLock = new object();
        private static AutoState _state = AutoState.Disabled;
        private static string _stateDetail = "";
        /// <summary>
        /// Handed from Start to RunLoop; NaN means the caller's value was outside 0..1 and the live
        /// value is used instead.
        /// </summary>
        private static double _pendingOriginalTs = double.NaN;
        /// <summary>
        /// Rolling timing errors for the current combination, oldest first, touched only by the
        /// automatic thread.
        /// </summary>
        private static readonly List<double> _errHist = new List<double>();
        /// <summary>
        /// TS values visited by Calibrate, in this order.
        /// </summary>
        private static readonly double[] AutoAnchors = new double[] { 0d, 0.06, 0.12, 0.2, 0.3, 0.4 };
        /// <summary>
        /// TS values visited by the manual sweep, evenly spaced by 0.08 from 0 to 0.4.
        /// </summary>
        private static readonly double[] Steps = new double[] { 0d, 0.08, 0.16, 0.24, 0.32, 0.4 };

        public enum AutoState
        {
            Disabled = 0,
            WaitingForSim = 1,
            WaitingForStraight = 2,
            Measuring = 3,
            Adjusting = 4,
            Done = 5,
            Failed = 6,
        }

        /// <summary>
        /// Result of one measurement window; Value is NaN for a rejected window, and rejected
        /// windows leave PeakAbs at zero.
        /// </summary>
        private sealed class Score
        {
            public double Value;
            public double RawRms;
            public double FreqHz;
            public int Crossings;
            public double SpeedKmh;
            public double PeakAbs;
        }

        /// <summary>
        /// Set by Start before the sweep thread starts and cleared in RunLoop's finally; AutoLoop
        /// checks it to stand aside.
        /// </summary>
        public static bool IsRunning { get; private set; }

        /// <summary>
        /// Read under the lock so a state written by a background thread is seen together with its
        /// detail.
        /// </summary>
        public static AutoState State
        {
            get
            {
                lock (_stateLock)
                {
                    return _state;
                }
            }
        }

        public static string StateDetail
        {
            get
            {
                lock (_stateLock)
                {
                    return _stateDetail;
                }
            }
        }

        /// <summary>
        /// Adjusting reads as "tuning", and Failed falls to the default branch.
        /// </summary>
        public static string StateLabel
        {
            get
            {
                switch (State)
                {
                    case AutoState.Disabled:
                        return "off";
                    case AutoState.WaitingForSim:
                        return "waiting for sim";
                    case AutoState.WaitingForStraight:
                        return "waiting for a straight";
                    case AutoState.Measuring:
                        return "measuring";
                    case AutoState.Adjusting:
                        return "tuning";
                    case AutoState.Done:
                        return "done";
                    default:
                        return "failed";
                }
            }
        }

        /// <summary>
        /// Eight-digit hex colours, alpha first; Measuring and Adjusting share one colour, and
        /// Failed falls to the default branch.
        /// </summary>
        public static string StateColor
        {
            get
            {
                switch (State)
                {
                    case AutoState.Disabled:
                        return "#44FFFFFF";
                    case AutoState.WaitingForSim:
                        return "#FF888888";
                    case AutoState.WaitingForStraight:
                        return "#FFFFB000";
                    case AutoState.Measuring:
                    case AutoState.Adjusting:
                        return "#FF3399FF";
                    case AutoState.Done:
                        return "#FF44CC55";
                    default:
                        return "#FFE04040";
                }
            }
        }

        /// <summary>
        /// Raised on the autotune threads; any exception a handler throws is caught and dropped.
        /// </summary>
        public static event Action<string> OnStatus;
        public static event Action<AutoState, string> OnStateChanged;
        public static event Action<double> OnValueApplied;
        public static event Action<double?> OnFinished;

        /// <summary>
        /// Setting the same value does nothing. True starts a fresh automatic thread, stopping any
        /// previous one first, and false cancels it.
        /// </summary>
        public static bool AutoEnabled
        {
            get => _autoEnabled;
            set
            {
                if (_autoEnabled == value) return;
                _autoEnabled = value;
                if (value) StartAutoThread();
                else StopAutoThread();
            }
        }

        /// <summary>
        /// Returns DdsTorqueSync.Current on every read, so RunLoop's fallback original is the live
        /// value at sweep start.
        /// </summary>
        public static double LastWrittenTs
        {
            get => DdsTorqueSync.Current;
            set { }
        }

        /// <summary>
        /// Deadband in ms from settings, 4.5 when no value is available, clamped to 1..10.
        /// </summary>
        private static double DeadbandMs => Clamp(SettingsManager.ActiveSettings?.DdsTsDeadbandMs ?? 4.5, 1d, 10d);

        /// <summary>
        /// The unlock threshold is 2 ms wider than the deadband, e.g. 4.5 → 6.5 ms, which gives
        /// AutoLoop its lock hysteresis.
        /// </summary>
        private static double UnlockMs => DeadbandMs + 2d;

        /// <summary>
        /// Minimum low-band steering RMS that counts as cornering: default 0.1 rad, clamped to
        /// 0.02..0.3. The standstill variant is two thirds of it, e.g. 0.1 → about 0.067.
        /// </summary>
        private static double GateLowBandRms => Clamp(SettingsManager.ActiveSettings?.DdsTsCornerGateRms ?? 0.1, 0.02, 0.3);

        private static double GateLowBandRmsStandstill => GateLowBandRms * 0.6666666666666666;

        /// <summary>
        /// Only raises a flag; AutoLoop acts on it at its next pass that gets past the lag-result
        /// checks.
        /// </summary>
        public static void NotifyKnobsChanged()
        {
            _knobsChanged = true;
        }

        /// <summary>
        /// Samples steering, speed and lateral g for about 2 s and detrends steering against the
        /// caller's slow average, which is carried across windows through ref. It counts hysteresis
        /// crossings of the detrended signal. Returns null on cancellation, a NaN-valued Score when
        /// the window is rejected, or a Score whose Value is speed-normalised RMS.
        /// </summary>
        private static Score MeasureWindow(ref double slow, CancellationToken ct, string why)
        {
            int sleepMs = 1000 / SampleHz;
            // Exponential moving-average weight per sample, numerically equal to the 5 ms sample
            // period divided by DetrendTauS, 0.12 s.
            double alpha = 0.04166666666666667;
            int samples = 0;
            int crossings = 0;
            double sumSq = 0d;
            double peak = 0d;
            double sumSpeed = 0d;
            int sign = 0;
            int gateMisses = 0;
            string gateReason = "";
            DateTime deadline = DateTime.UtcNow.AddSeconds(MeasureWindowS);
            DateTime startedAt = DateTime.UtcNow;

            while (DateTime.UtcNow < deadline)
            {
                if (ct.IsCancellationRequested) return null;

                double steer = FFBManager.SteeringAngleRad;
                double speed = SoloCommsLog.LastSpeedKmh;
                double latG = FFBManager.CorneringLatG;

                // Because slow is updated first, each sample is compared with an average that
                // already includes it.
                slow = slow + (steer - slow) * alpha;
                double detrended = steer - slow;
                double absDetrended = Math.Abs(detrended);

                // The abort reports the RMS so far and 0 Hz, since no frequency has been computed
                // yet.
                if (absDetrended > AbortSteerRad)
                {
                    return Reject(why,
                        string.Format(CultureInfo.InvariantCulture, "hand-wheel swing {0:0.00} rad (spin or big correction)", absDetrended),
                        Math.Sqrt(sumSq / Math.Max(1, samples)), 0d, crossings, speed);
                }

                // Gate misses are counted, but the sample is still accumulated; only the share of
                // misses decides rejection, and gateReason keeps the last reason seen.
                if (speed < StraightMinSpeedKmh)
                {
                    gateMisses++;
                    gateReason = "too slow";
                }
                else if (Math.Abs(latG) > StraightMaxLatG)
                {
                    gateMisses++;
                    gateReason = "cornering";
                }
                else if (Math.Abs(slow) > StraightMaxSteerRad)
                {
                    gateMisses++;
                    gateReason = "steering held";
                }

                if (absDetrended > peak) peak = absDetrended;
                sumSq += detrended * detrended;
                sumSpeed += speed;
                samples++;

                // The hysteresis threshold is 40% of running RMS with a 0.002 rad floor, so small
                // noise around zero is not counted. The first excursion only sets sign; each later
                // flip counts one crossing.
                double runningRms = samples > 0 ? Math.Sqrt(sumSq / samples) : 0d;
                double threshold = Math.Max(0.002, 0.4 * runningRms);
                if (detrended > threshold && !(sign > 0))
                {
                    if (sign != 0) crossings++;
                    sign = 1;
                }
                else if (detrended < -threshold && !(sign < 0))
                {
                    if (sign != 0) crossings++;
                    sign = -1;
                }

                Thread.Sleep(sleepMs);
            }

            double elapsed = (DateTime.UtcNow - startedAt).TotalSeconds;
            double rms = samples > 0 ? Math.Sqrt(sumSq / samples) : 0d;
            double meanSpeed = samples > 0 ? sumSpeed / samples : 0d;
            // Two crossings make one cycle, e.g. 12 crossings in 2.0 s gives 3.0 Hz.
            double freq = elapsed > 0d ? crossings / (2d * elapsed) : 0d;

            // Rejection checks run in order: gate share, then crossing count, then frequency band.
            if (samples > 0 && gateMisses > samples * GateSlackFraction)
            {
                return Reject(why,
                    string.Format(CultureInfo.InvariantCulture, "not a straight ({0}, {1:0}% of the window)", gateReason, 100d * gateMisses / samples),
                    rms, freq, crossings, meanSpeed);
            }
            if (crossings < MinCrossings)
                return Reject(why, "too few crossings", rms, freq, crossings, meanSpeed);
            if (freq < MinOscHz || freq > MaxOscHz)
                return Reject(why, "outside the oscillation band", rms, freq, crossings, meanSpeed);

            // Example: 0.01 rad RMS at 100 km/h scores 0.01 × 200/100 = 0.02. Speed is floored at
            // 1 km/h so a stopped car does not divide by zero.
            double value = rms * (ScoreRefSpeedKmh / Math.Max(1d, meanSpeed));
            return new Score
            {
                Value = value,
                RawRms = rms,
                FreqHz = freq,
                Crossings = crossings,
                SpeedKmh = meanSpeed,
                PeakAbs = peak
            };
        }

        /// <summary>
        /// Classifies rejections by message prefix: the not-straight and hand-wheel texts count as
        /// not straight, and everything else as out of band. The prefixes in MeasureWindow must
        /// therefore stay matched. Logs only when why is non-null.
        /// </summary>
        private static Score Reject(string why, string reason, double rms, double freq, int cross, double spd)
        {
            if (reason.StartsWith("not a straight") || reason.StartsWith("hand-wheel swing")) _rejNotStraight++;
            else _rejBand++;

            if (why != null)
            {
                Report(string.Format(CultureInfo.InvariantCulture,
                    "Autotune:   window rejected - {0} (rms {1:0.0000} rad, {2:0.0} Hz, {3} crossings, {4:0} km/h)",
                    reason, rms, freq, cross, spd));
            }

            return new Score
            {
                Value = double.NaN,
                RawRms = rms,
                FreqHz = freq,
                Crossings = cross,
                SpeedKmh = spd
            };
        }

        /// <summary>
        /// Collects up to three accepted windows at one TS value and returns their median. Returns
        /// null when cancelled mid-window, or when no window was accepted before the point or run
        /// limit. Adds one to total for each accepted window, across all points.
        /// </summary>
        private static double? ScorePoint(double ts, CancellationToken ct, ref int total, DateTime started, bool verbose)
        {
            List<double> scores = new List<double>();
            DateTime pointDeadline = DateTime.UtcNow.AddSeconds(PointTimeoutS);
            // Seeding the slow average with the current angle keeps the first detrended samples
            // near zero instead of starting from an arbitrary average.
            double slow = FFBManager.SteeringAngleRad;
            _rejAccepted = 0;
            _rejBand = 0;
            _rejNotStraight = 0;
            DateTime lastProgress = DateTime.UtcNow;

            while (scores.Count < MeasurementsPerPoint && !ct.IsCancellationRequested)
            {
                if (DateTime.UtcNow > pointDeadline) break;
                if ((DateTime.UtcNow - started).TotalMinutes > MaxCalibrationMinutes) break;

                // Below straight speed no window is started; the point waits in 400 ms steps,
                // which still count against the point and run deadlines.
                if (SoloCommsLog.LastSpeedKmh < StraightMinSpeedKmh)
                {
                    SetState(AutoState.WaitingForStraight, string.Format(CultureInfo.InvariantCulture, "TS {0:0.00}", ts));
                    Sleep(400, ct);
                    continue;
                }

                SetState(AutoState.Measuring, string.Format(CultureInfo.InvariantCulture, "TS {0:0.00}, {1}/{2}", ts, scores.Count, MeasurementsPerPoint));
                Score score = MeasureWindow(ref slow, ct, verbose ? "v" : null);
                if (score == null) return null;

                if (double.IsNaN(score.Value))
                {
                    // Rejections are reported at most every 30 s; accepted windows do not reset
                    // lastProgress.
                    if ((DateTime.UtcNow - lastProgress).TotalSeconds >= 30d)
                    {
                        lastProgress = DateTime.UtcNow;
                        Report(string.Format(CultureInfo.InvariantCulture,
                            "Autotune: still looking at TS {0:0.00} - {1} accepted, {2} rejected as not-a-straight, {3} rejected as out-of-band. Needs {4:0}+ km/h, wheel near centre, under 0.5 g.",
                            ts, _rejAccepted, _rejNotStraight, _rejBand, StraightMinSpeedKmh));
                    }
                }
                else
                {
                    scores.Add(score.Value);
                    total = total + 1;
                    _rejAccepted++;
                    Report(string.Format(CultureInfo.InvariantCulture,
                        "Autotune:   TS {0:0.00} sample {1}/{2} - score {3:0.0000} (rms {4:0.0000} rad, {5:0.0} Hz, {6} crossings, peak {7:0.000} rad, {8:0} km/h)",
                        ts, scores.Count, MeasurementsPerPoint, score.Value, score.RawRms, score.FreqHz, score.Crossings, score.PeakAbs, score.SpeedKmh));
                }
            }

            if (scores.Count >= 2)
            {
                Report(string.Format(CultureInfo.InvariantCulture,
                    "Autotune: TS {0:0.00} - {1} windows, scores {2:0.0000}..{3:0.0000} (median {4:0.0000}). A spread wider than the gaps between settings means this point is noise.",
                    ts, scores.Count, Min(scores), Max(scores), Median(scores)));
            }

            if (scores.Count == 0)
            {
                Report(string.Format(CultureInfo.InvariantCulture,
                    "Autotune: TS {0:0.00} produced no usable window - {1} rejected as not-a-straight, {2} reached the straight gate but held no oscillation.",
                    ts, _rejNotStraight, _rejBand));
                return null;
            }

            // Count/2 picks the middle of three and the upper of two, e.g. scores 0.02 and 0.03
            // return 0.03.
            scores.Sort();
            return scores[scores.Count / 2];
        }

        /// <summary>
        /// StopAutoThread runs first, so the previous loop's token is cancelled before the new
        /// thread starts.
        /// </summary>
        private static void StartAutoThread()
        {
            StopAutoThread();
            _autoCts = new CancellationTokenSource();
            _autoThread = new Thread(() => AutoLoop(_autoCts.Token)) { IsBackground = true, Name = "TorqueSync Auto" };
            _autoThread.Start();
            Report(string.Format(CultureInfo.InvariantCulture,
                "Autotune: automatic mode ON - watching for a sim. (deadband {0:0.0} ms, unlock {1:0.0} ms, corner gate {2:0.00} rad RMS)",
                DeadbandMs, UnlockMs, GateLowBandRms));
        }

        /// <summary>
        /// Cancels without waiting for the thread to exit; the loop ends at its next cancellation
        /// check or wake from Sleep. Exceptions from Cancel are ignored.
        /// </summary>
        private static void StopAutoThread()
        {
            try
            {
                _autoCts?.Cancel();
            }
            catch
            {
            }
            _autoCts = null;
            _autoThread = null;
            SetState(AutoState.Disabled, "");
        }

        /// <summary>
        /// Updates under the lock but raises OnStateChanged outside it. The event fires only when
        /// state or detail actually changed, so repeated calls with the same text do not flood
        /// listeners.
        /// </summary>
        private static void SetState(AutoState s, string detail)
        {
            bool changed;
            lock (_stateLock)
            {
                changed = _state != s || _stateDetail != detail;
                _state = s;
                _stateDetail = detail;
            }
            if (changed)
            {
                try
                {
                    OnStateChanged?.Invoke(s, detail);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A missing connector, car or track becomes an empty string, so an unloaded combination
        /// gives keys such as "sim||".
        /// </summary>
        private static string CurrentKey(out string sim, out string car, out string track)
        {
            sim = SimConnectorManager.ActiveSimConnector?.Name ?? "";
            SimDataStruct.DataStruct data = SimConnectorManager.SimDataStruct;
            car = data.carId ?? "";
            track = data.trackName ?? "";
            return sim + "|" + car + "|" + track;
        }

        /// <summary>
        /// Each pass, in order: yield to a manual sweep, wait for a connected sim, debounce and
        /// apply a new combination, vet the lag result, handle ringing and knob changes, collect
        /// the error, then lock or step. Most branches sleep about 1 s before the next pass.
        /// </summary>
        private static void AutoLoop(CancellationToken ct)
        {
            string activeKey = null;
            string pendingKey = null;
            DateTime pendingSince = DateTime.MinValue;
            double tsCap = TsCeiling;
            double storedTs = double.NaN;
            DateTime lockedSince = DateTime.MinValue;

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    if (IsRunning)
                    {
                        SetState(AutoState.WaitingForStraight, "manual run in progress");
                        Sleep(1000, ct);
                        continue;
                    }

                    string sim, car, track;
                    string key = CurrentKey(out sim, out car, out track);
                    // Losing the sim clears activeKey, so the combination goes through the
                    // debounce again and its stored value is reapplied when the sim returns.
                    if (!SoloManager.IsConnected || string.IsNullOrWhiteSpace(sim))
                    {
                        SetState(AutoState.WaitingForSim, "");
                        activeKey = null;
                        Sleep(1000, ct);
                        continue;
                    }

                    // A new key must be seen unchanged for at least 5 s before it is adopted; a
                    // different key in between restarts the wait.
                    if (key != activeKey)
                    {
                        if (string.IsNullOrWhiteSpace(car) || string.IsNullOrWhiteSpace(track))
                        {
                            SetState(AutoState.WaitingForSim, "loading");
                            Sleep(1000, ct);
                            continue;
                        }
                        if (key != pendingKey)
                        {
                            pendingKey = key;
                            pendingSince = DateTime.UtcNow;
                            Sleep(1000, ct);
                            continue;
                        }
                        if ((DateTime.UtcNow - pendingSince).TotalSeconds < 5d)
                        {
                            Sleep(1000, ct);
                            continue;
                        }

                        // Per-combination state resets here, including the ring cap and the lock
                        // timer.
                        activeKey = key;
                        pendingKey = null;
                        tsCap = TsCeiling;
                        storedTs = double.NaN;
                        lockedSince = DateTime.MinValue;
                        _errHist.Clear();

                        TorqueSyncCalibrationStore.MatchKind match;
                        double? stored = TorqueSyncCalibrationStore.Lookup(sim, car, track, out match);
                        if (stored.HasValue)
                        {
                            // Stored values are limited to TsCeiling. storedTs is set only for an
                            // exact match, so a value taken from a looser match is stored for this
                            // exact combination once it has locked for 60 s.
                            double startTs = Math.Min(stored.Value, TsCeiling);
                            WriteTorqueSync(startTs);
                            RaiseValueApplied(startTs);
                            storedTs = match == TorqueSyncCalibrationStore.MatchKind.Exact ? startTs : double.NaN;
                            Report(string.Format(CultureInfo.InvariantCulture,
                                "Autotune: '{0}' / '{1}' / '{2}' - starting from {3} match at TS {4:0.00}, tracking dT from there.",
                                sim, car, track, match, startTs));
                        }
                        else
                        {
                            Report(string.Format(CultureInfo.InvariantCulture,
                                "Autotune: new combination '{0}' / '{1}' / '{2}' - tracking dT from TS {3:0.00}.",
                                sim, car, track, DdsTorqueSync.Current));
                        }
                    }

                    TorqueSyncLagMeter.LagResult lag = TorqueSyncLagMeter.Latest;
                    double current = DdsTorqueSync.Current;

                    if (!lag.Valid || TorqueSyncLagMeter.LatestAgeS > StaleResultS)
                    {
                        SetState(AutoState.WaitingForStraight, string.IsNullOrEmpty(lag.Invalid) ? "needs wheel movement" : lag.Invalid);
                        Sleep(1000, ct);
                        continue;
                    }

                    // A poor fit clears the history, so errors from different conditions are not
                    // mixed in one median.
                    if (lag.FitR2 < MinFitR2)
                    {
                        SetState(AutoState.WaitingForStraight, "needs steering (fit)");
                        _errHist.Clear();
                        Sleep(1000, ct);
                        continue;
                    }

                    // Settling waits without clearing the error history.
                    if (lag.Settling)
                    {
                        SetState(AutoState.Measuring, string.Format(CultureInfo.InvariantCulture, "TS {0:0.00} settling", current));
                        Sleep(1000, ct);
                        continue;
                    }

                    // Example: at 15 km/h with the default gate, steering low-band RMS must reach
                    // about 0.067 rad instead of 0.1; too little cornering also clears the
                    // history.
                    double gate = lag.MeanSpeedKmh <= StandstillMaxKmh ? GateLowBandRmsStandstill : GateLowBandRms;
                    if (lag.SteerLowRms < gate)
                    {
                        SetState(AutoState.Measuring, string.Format(CultureInfo.InvariantCulture, "TS {0:0.00} holding (needs cornering)", current));
                        _errHist.Clear();
                        Sleep(1000, ct);
                        continue;
                    }

                    // A NaN ratio skips the guard. Example: at TS 0.30 the cap becomes 0.27; the
                    // 0.05 floor takes over below TS 0.08. The cap stays until the combination
                    // changes.
                    double ringRatio = TorqueSyncSweepMeter.RecentRingRatio;
                    if (!double.IsNaN(ringRatio) && ringRatio > RingGuardRatio && current >= 0.2)
                    {
                        tsCap = Math.Max(0.05, current - MaxStepTs);
                        Report(string.Format(CultureInfo.InvariantCulture,
                            "Autotune: ring ratio {0:0.0}x - backing off to TS {1:0.00} and capping there.", ringRatio, tsCap));
                        WriteTorqueSync(tsCap);
                        RaiseValueApplied(tsCap);
                        lockedSince = DateTime.MinValue;
                        _errHist.Clear();
                        Sleep(2000, ct);
                        continue;
                    }

                    if (_knobsChanged)
                    {
                        _knobsChanged = false;
                        lockedSince = DateTime.MinValue;
                        _errHist.Clear();
                        Report(string.Format(CultureInfo.InvariantCulture,
                            "Autotune: knobs changed - lock released, re-measuring (deadband {0:0.0} ms, gate {1:0.00}).",
                            DeadbandMs, GateLowBandRms));
                    }

                    // A positive error means the measured fit is below the target and raises TS;
                    // the history keeps the newest five entries.
                    double err = TorqueSyncLagMeter.FeelTargetHFitMs - lag.HFitMs;
                    _errHist.Add(err);
                    if (_errHist.Count > ErrMedianN) _errHist.RemoveAt(0);

                    // Example: errors +10, +12, +9 give a median of +10, above 8, so three
                    // suffice; +5, +6, +7 need five.
                    int needed = _errHist.Count >= ErrMedianFarN && Math.Abs(Median(_errHist)) > FarErrMs ? ErrMedianFarN : ErrMedianN;
                    if (_errHist.Count < needed)
                    {
                        SetState(AutoState.Measuring, string.Format(CultureInfo.InvariantCulture,
                            "TS {0:0.00} measuring ({1}/{2})", current, _errHist.Count, needed));
                        Sleep(1000, ct);
                        continue;
                    }

                    double medianErr = Median(_errHist);
                    // Entering the lock needs |median| ≤ deadband; staying locked allows up to
                    // UnlockMs.
                    bool stillLocked = lockedSince != DateTime.MinValue && Math.Abs(medianErr) <= UnlockMs;
                    if (Math.Abs(medianErr) <= DeadbandMs || stillLocked)
                    {
                        if (lockedSince == DateTime.MinValue) lockedSince = DateTime.UtcNow;
                        SetState(AutoState.Done, string.Format(CultureInfo.InvariantCulture,
                            "locked TS {0:0.00}  dT {1:+0.0;-0.0;0.0}", current, medianErr));

                        // Stores once the lock has held 60 s and either nothing is stored yet or
                        // the value differs from the last stored one by more than 0.02. It passes
                        // 0 where Calibrate passes its window count.
                        if ((DateTime.UtcNow - lockedSince).TotalSeconds >= StoreAfterLockedS
                            && (double.IsNaN(storedTs) || Math.Abs(current - storedTs) > 0.02))
                        {
                            TorqueSyncCalibrationStore.Store(sim, car, track, current, 0);
                            storedTs = current;
                            Report(string.Format(CultureInfo.InvariantCulture,
                                "Autotune: TS {0:0.00} stored for '{1}' / '{2}' / '{3}' (dT {4:+0.0;-0.0;0.0} ms).",
                                current, sim, car, track, medianErr));
                        }
                        Sleep(1000, ct);
                        continue;
                    }

                    lockedSince = DateTime.MinValue;
                    // Example: a median of +12 ms gives 12/75 × 0.7 = 0.112, clamped to the far
                    // limit 0.06; −6 ms gives −0.056, clamped to −0.01.
                    double step = medianErr / SlopeMsPerTs * AdjustGain;
                    double maxStep = Math.Abs(medianErr) > FarErrMs ? MaxStepFarTs : MaxStepNearTs;
                    if (step > maxStep) step = maxStep;
                    else if (step < -maxStep) step = -maxStep;

                    double next = current + step;
                    if (next < 0d) next = 0d;
                    // If current is already above tsCap, next is pulled down to the cap.
                    if (next > tsCap) next = tsCap;

                    // Changes under 0.005 are not written; this happens when clamping to 0 or
                    // tsCap leaves next almost at current. The history is cleared after a write,
                    // so the next decision uses only errors measured at the new value.
                    if (Math.Abs(next - current) >= 0.005)
                    {
                        SetState(AutoState.Adjusting, string.Format(CultureInfo.InvariantCulture,
                            "TS {0:0.00} -> {1:0.00}  dT {2:+0.0;-0.0;0.0}", current, next, medianErr));
                        WriteTorqueSync(next);
                        RaiseValueApplied(next);
                        _errHist.Clear();
                    }
                    else
                    {
                        SetState(AutoState.Done, string.Format(CultureInfo.InvariantCulture,
                            "at limit TS {0:0.00}  dT {1:+0.0;-0.0;0.0}", current, medianErr));
                    }
                    Sleep(1000, ct);
                }
                catch (Exception ex)
                {
                    // Any exception in a pass is logged, and the loop resumes after 2 s.
                    Logging.Error("TorqueSyncAutotune (auto): " + ex.Message);
                    Sleep(2000, ct);
                }
            }
        }

        /// <summary>
        /// Scans AutoAnchors and needs at least two scored points. It takes the lowest score (the
        /// first one on ties), probes 0.08 on each side of it, then writes and stores the best
        /// value with the number of accepted windows. With fewer than two points it restores the
        /// clamped seed and ends in Failed.
        /// </summary>
        private static void Calibrate(string sim, string car, string track, double seed, CancellationToken ct)
        {
            DateTime started = DateTime.UtcNow;
            int total = 0;
            double original = Clamp01(seed);
            List<KeyValuePair<double, double>> points = new List<KeyValuePair<double, double>>();

            Report(string.Format(CultureInfo.InvariantCulture,
                "Autotune: scanning {0} settings for '{1}' / '{2}' / '{3}'. Just drive - each point needs {4} windows above {5:0} km/h with the wheel near centre.",
                AutoAnchors.Length, sim, car, track, MeasurementsPerPoint, StraightMinSpeedKmh));

            foreach (double ts in AutoAnchors)
            {
                if (ct.IsCancellationRequested) break;
                if ((DateTime.UtcNow - started).TotalMinutes > MaxCalibrationMinutes)
                {
                    Report("Autotune: time limit reached - stopping the scan.");
                    break;
                }

                SetState(AutoState.Adjusting, string.Format(CultureInfo.InvariantCulture, "TS {0:0.00}", ts));
                if (!WriteTorqueSync(ts))
                {
                    Report("Autotune: write failed - aborting.");
                    break;
                }

                double? score = ScorePoint(ts, ct, ref total, started, true);
                if (score.HasValue)
                {
                    points.Add(new KeyValuePair<double, double>(ts, score.Value));
                    Report(string.Format(CultureInfo.InvariantCulture, "Autotune: TS {0:0.00} - score {1:0.0000}", ts, score.Value));
                }
            }

            if (points.Count < 2)
            {
                WriteTorqueSync(original);
                RaiseValueApplied(original);
                Report(string.Format(CultureInfo.InvariantCulture,
                    "Autotune: only {0} usable point(s) - not enough to choose. TorqueSync restored to {1:0.00}, nothing stored.",
                    points.Count, original));
                SetState(AutoState.Failed, "no data");
                return;
            }

            double bestTs = points[0].Key;
            double bestScore = points[0].Value;
            foreach (KeyValuePair<double, double> point in points)
            {
                if (point.Value < bestScore)
                {
                    bestScore = point.Value;
                    bestTs = point.Key;
                }
            }

            foreach (double offset in new double[] { -RefineStep, RefineStep })
            {
                if (ct.IsCancellationRequested) break;
                if ((DateTime.UtcNow - started).TotalMinutes > MaxCalibrationMinutes) break;

                double candidate = Clamp01(bestTs + offset);
                // Skips an offset that clamping collapses onto the best value, e.g. best 0 with
                // −0.08.
                if (Math.Abs(candidate - bestTs) < 1e-09) continue;

                SetState(AutoState.Adjusting, string.Format(CultureInfo.InvariantCulture, "TS {0:0.00}", candidate));
                // A failed write ends refining, but the best value found so far is still applied
                // and stored below.
                if (!WriteTorqueSync(candidate)) break;

                double? score = ScorePoint(candidate, ct, ref total, started, false);
                if (!score.HasValue) continue;

                points.Add(new KeyValuePair<double, double>(candidate, score.Value));
                Report(string.Format(CultureInfo.InvariantCulture,
                    "Autotune: refine TS {0:0.00} - score {1:0.0000} vs {2:0.0000} at {3:0.00}.",
                    candidate, score.Value, bestScore, bestTs));
                if (score.Value < bestScore)
                {
                    bestScore = score.Value;
                    bestTs = candidate;
                }
            }

            // Points are sorted by TS only for the log line; the best was already chosen.
            points.Sort((x, y) => x.Key.CompareTo(y.Key));
            Report("Autotune: curve " + string.Join("  ", points.ConvertAll(FormatPoint)));

            WriteTorqueSync(bestTs);
            RaiseValueApplied(bestTs);
            TorqueSyncCalibrationStore.Store(sim, car, track, bestTs, total);
            Report(string.Format(CultureInfo.InvariantCulture,
                "Autotune: done - TorqueSync {0:0.00} (score {1:0.0000}, was {2:0.00}) for '{3}' / '{4}' / '{5}' from {6} windows.",
                bestTs, bestScore, original, sim, car, track, total));
            SetState(AutoState.Done, string.Format(CultureInfo.InvariantCulture, "{0:0.00}", bestTs));
        }

        /// <summary>
        /// Refuses when a sweep is running or the device is disconnected. A caller value outside
        /// 0..1 is replaced by the live TorqueSync value in RunLoop. IsRunning is set before the
        /// thread starts, so AutoLoop yields from its next pass.
        /// </summary>
        public static bool Start(double currentTs01)
        {
            if (IsRunning) return false;
            if (!SoloManager.IsConnected)
            {
                Report("Autotune: DDS not connected.");
                return false;
            }

            _pendingOriginalTs = currentTs01 >= 0d && currentTs01 <= 1d ? currentTs01 : double.NaN;
            IsRunning = true;
            _cts = new CancellationTokenSource();
            _thread = new Thread(() => RunLoop(_cts.Token)) { IsBackground = true, Name = "TorqueSync Sweep" };
            _thread.Start();
            return true;
        }

        /// <summary>
        /// Only requests cancellation; RunLoop restores the previous value in its finally block.
        /// </summary>
        public static void Cancel()
        {
            if (IsRunning) _cts?.Cancel();
        }

        /// <summary>
        /// Each message goes to the log, the comms log and OnStatus; a throwing OnStatus handler
        /// does not stop the caller.
        /// </summary>
        private static void Report(string msg)
        {
            Logging.Info(msg);
            SoloCommsLog.Log(msg);
            try
            {
                OnStatus?.Invoke(msg);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sweeps Steps in order, skipping points that yield no score, and picks the lowest score
        /// once at least two points exist. The finally block writes the best step on success. It
        /// restores the original after cancellation, with too few points, or after an exception.
        /// </summary>
        private static void RunLoop(CancellationToken ct)
        {
            double? result = null;
            List<KeyValuePair<double, double>> points = new List<KeyValuePair<double, double>>();
            DateTime started = DateTime.UtcNow;
            int total = 0;
            double original = double.IsNaN(_pendingOriginalTs) ? LastWrittenTs : _pendingOriginalTs;

            try
            {
                try
                {
                    Report(string.Format(CultureInfo.InvariantCulture,
                        "Autotune sweep: starting - sim '{0}'. Drive the straights at speed; each step needs {1} qualifying windows above {2:0} km/h with the wheel near centre.",
                        SimConnectorManager.ActiveSimConnector?.Name ?? "<none>", MeasurementsPerPoint, StraightMinSpeedKmh));

                    foreach (double ts in Steps)
                    {
                        if (ct.IsCancellationRequested) break;
                        if (!WriteTorqueSync(ts))
                        {
                            Report("Autotune sweep: write failed - aborting.");
                            break;
                        }

                        SetState(AutoState.Measuring, string.Format(CultureInfo.InvariantCulture, "TS {0:0.00}", ts));
                        double? score = ScorePoint(ts, ct, ref total, started, true);
                        if (score.HasValue)
                        {
                            points.Add(new KeyValuePair<double, double>(ts, score.Value));
                            Report(string.Format(CultureInfo.InvariantCulture, "Autotune sweep: TS {0:0.00} - score {1:0.0000}", ts, score.Value));
                        }
                        else
                        {
                            Report(string.Format(CultureInfo.InvariantCulture, "Autotune sweep: TS {0:0.00} - no qualifying straights, point skipped.", ts));
                        }
                    }

                    // Cancellation wins over results: even with enough points, a cancelled sweep
                    // returns no result.
                    if (ct.IsCancellationRequested)
                    {
                        Report("Autotune sweep: cancelled by user.");
                    }
                    else if (points.Count < 2)
                    {
                        Report("Autotune sweep: fewer than two usable points - no result.");
                    }
                    else
                    {
                        Report("Autotune sweep: curve " + string.Join("  ", points.ConvertAll(FormatPoint)));
                        double bestTs = points[0].Key;
                        double bestScore = points[0].Value;
                        foreach (KeyValuePair<double, double> point in points)
                        {
                            if (point.Value < bestScore)
                            {
                                bestScore = point.Value;
                                bestTs = point.Key;
                            }
                        }
                        result = bestTs;
                        Report(string.Format(CultureInfo.InvariantCulture,
                            "Autotune sweep: lowest wobble at TS {0:0.00} (score {1:0.0000}).", bestTs, bestScore));
                    }
                }
                catch (Exception ex)
                {
                    Report("Autotune sweep: aborted on error - " + ex.Message);
                }
            }
            finally
            {
                if (result.HasValue)
                {
                    WriteTorqueSync(result.Value);
                    RaiseValueApplied(result.Value);
                    SetState(AutoState.Done, string.Format(CultureInfo.InvariantCulture, "{0:0.00}", result.Value));
                }
                else
                {
                    WriteTorqueSync(original);
                    RaiseValueApplied(original);
                    Report("Autotune sweep: no result - TorqueSync restored to its previous value.");
                }

                // IsRunning is cleared before OnFinished, so handlers see the sweep as finished;
                // OnFinished receives null whenever the original was restored.
                IsRunning = false;
                try
                {
                    OnFinished?.Invoke(result);
                }
                catch
                {
                }
                _cts?.Dispose();
                _cts = null;
            }
        }

        private static string FormatPoint(KeyValuePair<double, double> kv)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.00}->{1:0.0000}", kv.Key, kv.Value);
        }

        /// <summary>
        /// Min and Max read v[0] and need a non-empty list; ScorePoint calls them only with two or
        /// more scores.
        /// </summary>
        private static double Min(List<double> v)
        {
            double min = v[0];
            foreach (double x in v) if (x < min) min = x;
            return min;
        }

        private static double Max(List<double> v)
        {
            double max = v[0];
            foreach (double x in v) if (x > max) max = x;
            return max;
        }

        /// <summary>
        /// Sorts a copy so the caller's order, oldest first in _errHist, is kept. Returns the upper
        /// middle for even counts and needs at least one element.
        /// </summary>
        private static double Median(List<double> v)
        {
            List<double> sorted = new List<double>(v);
            sorted.Sort();
            return sorted[sorted.Count / 2];
        }

        private static void RaiseValueApplied(double v)
        {
            try
            {
                OnValueApplied?.Invoke(v);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns early when ct is cancelled. If waiting on the handle throws, it falls back to an
        /// uncancellable sleep of the same length.
        /// </summary>
        private static void Sleep(int ms, CancellationToken ct)
        {
            try
            {
                ct.WaitHandle.WaitOne(ms);
            }
            catch
            {
                Thread.Sleep(ms);
            }
        }

        private static double Clamp01(double v) => v < 0d ? 0d : v > 1d ? 1d : v;

        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

        /// <summary>
        /// Clamps to 0..1 and blocks the calling background thread on the asynchronous device
        /// write. Returns false on a failed write or an exception, so callers can abort.
        /// </summary>
        private static bool WriteTorqueSync(double value01)
        {
            value01 = Clamp01(value01);
            try
            {
                bool ok = Task.Run(() => DdsTorqueSync.SetAsync(value01, "autotune", false)).GetAwaiter().GetResult();
                if (ok) LastWrittenTs = value01;
                return ok;
            }
            catch (Exception ex)
            {
                Logging.Error("TorqueSyncAutotune: TorqueSync write failed: " + ex.Message);
                return false;
            }
        }
    }
}
