/*
 * Turns each AC Evo physics frame into force-feedback effect settings on FFBManager plus one
 * road-and-kerb torque sample. Process computes the simple effects first: road and kerb texture,
 * engine vibration, ABS, rev limiter, gear shift, lockup and wheel spin. It then updates filters
 * and slowly learned fits kept in fields across calls, such as torque per G and steering per G
 * with a speed term. Those drive the understeer, oversteer and bottoming outputs, followed by
 * optional telemetry and throttled logging. Reset clears outputs and most filter state but keeps
 * the learned fits, the steering and slip references and _lastTicks.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace RaceDirector.Classes.Sims
{
    internal sealed class AcEvoFfbProcessor
    {
        /// <summary>
        /// One-slot buffer reused on every call, so submitting a sample allocates nothing.
        /// </summary>
        private readonly float[] _effectsSample = new float[1];
        /// <summary>
        /// Sentinel meaning no previous gear, so the first frame never counts as a shift.
        /// </summary>
        private int _prevGear = int.MinValue;
        /// <summary>
        /// Telemetry row sized from TlmColumns; each index written in Process must match the column
        /// at the same position.
        /// </summary>
        private readonly float[] _tlmValues = new float[TlmColumns.Length];
        /// <summary>
        /// Learned steering reference, starting at 0.8, and slip-angle reference in degrees,
        /// starting at 1. Reset leaves both as they are.
        /// </summary>
        private float _steerRefLP = 0.8f, _slipRefLP = 1f;

        /// <summary>
        /// Frames spent near max rpm, capped at 10; reaching 10 marks the rev limiter active.
        /// </summary>
        private int _revLimitHoldTicks;
        private int _diagCounter;
        /// <summary>
        /// Calls left before another bottoming thump may fire.
        /// </summary>
        private int _bottomingRefractoryTicks;
        private float _vertGLP;
        /// <summary>
        /// Stopwatch timestamp of the previous call; 0 only before the first call, because Reset
        /// does not clear it.
        /// </summary>
        private long _lastTicks;
        private float _torqAbsLP;
        private float _latGAbsLP;
        /// <summary>
        /// _tNum and _tDen are moving averages of torque×latG and latG², whose ratio is the
        /// least-squares torque-per-G slope through the origin.
        /// </summary>
        private float _tNum;
        private float _tDen;
        /// <summary>
        /// Seconds of accepted torque-fit samples, capped at 10; the understeer torque term needs
        /// 5.
        /// </summary>
        private float _torqFitConfidence;
        private float _undLP;
        private float _steerAbsPrev;
        private float _steerRateLP;
        private float _latGEnv;
        private float _steerLatGPol;
        private float _vetoLP;
        private float _cohLP;
        /// <summary>
        /// The next five fields are moving-average normal-equation sums for the fit steer ≈ a·latG
        /// + b·latG·speedTerm.
        /// </summary>
        private float _sPerGNum;
        private float _sPerGDen;
        private float _kGeoXz;
        private float _kGeoZz;
        private float _kGeoZy;
        private float _sPerGConf;
        private float _kinLP;
        private float _osLP;
        private float _slipAbsPrev;
        private float _slipRateLP;

        /// <summary>
        /// Converts wheel angular speed into surface speed in m/s, so it can be compared with car
        /// speed.
        /// </summary>
        private const float ApproxTyreRadius = 0.33f;

        private static readonly string[] TlmColumns =
        {
            "dt_ms", "FinalFF", "BaseNm", "SpeedKmh", "Rpm", "MaxRpm", "Gear", "Gas", "Brake", "SteerAngle",
            "AccG0_lat", "AccG1_vert", "AccG2_long", "LocalVelX", "LocalVelZ",
            "WheelSpdFL", "WheelSpdFR", "WheelSpdRL", "WheelSpdRR",
            "KerbVib", "AbsInAction", "TcInAction", "PitLimiterOn", "TyresOut",
            "RoadVib", "SlipVib", "AbsVib", "VertDev", "RumbleNm", "RoadNm", "EngineHz", "SpeedMs",
            "LockupInt", "LockupHz", "SpinInt", "SpinHz", "LatG", "TorqAbsLP", "LatGAbsLP", "NmPerG", "TorqConf",
            "SteerRad", "SteerRateLP", "VetoLP", "LatGEnv", "CohLP", "Centered", "Incoherent", "SlipDeg", "OsVeto",
            "TorqDeficit", "DeficitNm", "SteerExpected", "Kin", "KinLP", "UndTarget", "UndLP",
            "SlipRefLP", "SlipRateLP", "OsRaw", "OsLP", "VertGLP", "RevLimHold", "SubmittedNm"
        };

        public bool RpmLimiterOn { get; set; }

        /// <summary>
        /// Returns 0 for a null or too-short array, so a missing array logs as zero instead of
        /// throwing.
        /// </summary>
        private static float TlmAt(float[] values, int index)
        {
            return values != null && index < values.Length ? values[index] : 0f;
        }

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        /// <summary>
        /// Zeroes all effect outputs and short-term filters. Fit sums, confidences, references and
        /// the polarity average survive, so learning carries over.
        /// </summary>
        public void Reset()
        {
            _effectsSample[0] = 0f;
            // Pushes a zero sample so the last road and kerb value does not keep playing.
            FFBManager.SubmitSampleBatch(_effectsSample, 1);
            FFBManager.EngineVibFreqHz = 0f;
            FFBManager.EngineVibAmplitudeNm = 0f;
            FFBManager.AbsActive = false;
            FFBManager.AbsIntensity = 1f;
            FFBManager.RevLimiterActive = false;
            FFBManager.ResetAuxEffects();
            _prevGear = int.MinValue;
            _revLimitHoldTicks = 0;
            _bottomingRefractoryTicks = 0;
            _vertGLP = 0f;
            RpmLimiterOn = false;
            _torqAbsLP = 0f; _latGAbsLP = 0f;
            _undLP = 0f; _steerAbsPrev = 0f; _steerRateLP = 0f; _latGEnv = 0f;
            _vetoLP = 0f; _cohLP = 0f; _kinLP = 0f; _osLP = 0f;
            _slipAbsPrev = 0f; _slipRateLP = 0f;
        }

        public void Process(ACRSharedMemory.PhysicsEvo phys)
        {
            // Frame time; the first frame assumes one 333 Hz tick.
            long now = Stopwatch.GetTimestamp();
            double dtSec = _lastTicks == 0L ? 0.003003003003003003 : (double)(now - _lastTicks) / Stopwatch.Frequency;
            _lastTicks = now;
            // Caps dt at 50 ms so a stall cannot push a filter past one step. Every filter blends
            // by Math.Min(1, dt/tau): for example, dt 0.05 s with tau 0.08 s gives a 0.625 step.
            if (dtSec > 0.05) dtSec = 0.05;

            // ---- Road / kerb texture ----
            float roadVib = TelemetrySanity.ValuePlausible("AC Evo", "road vibration", 5f, phys.RoadVibrations) ? phys.RoadVibrations : 0f;
            float roadNm = roadVib * FFBManager.RoadTextureGain * FFBManager.OutputRange;
            float rumbleNm = phys.KerbVibration * FFBManager.RumbleStripGain * FFBManager.OutputRange;

            // ---- Engine vibration ----
            float maxRpm = phys.CurrentMaxRpm;
            float rpm = phys.Rpms;
            float engineHz;
            // No vibration below 300 rpm or without a usable max rpm. This also keeps the division
            // below from reaching zero.
            if (rpm < 300f || maxRpm <= 300f)
            {
                engineHz = 0f;
            }
            else
            {
                float rpmFrac = Math.Min(1f, (rpm - 300f) / (maxRpm - 300f));
                // Maps rpm linearly to 16–30 Hz. For example, rpm 4150 with max 8000 gives
                // (3850/7700) = 0.5, so 23 Hz.
                engineHz = 16f + rpmFrac * 14f;
            }
            FFBManager.EngineVibFreqHz = engineHz;
            // Amplitude is fixed at half the scaled gain and does not vary with rpm.
            FFBManager.EngineVibAmplitudeNm = FFBManager.EngineVibrationGain * FFBManager.OutputRange * 0.5f;

            // ---- ABS ----
            FFBManager.AbsActive = phys.AbsInAction != 0 || phys.AbsVibrations > 0.05f;
            // When only the AbsInAction flag is set, intensity falls back to full (1).
            FFBManager.AbsIntensity = phys.AbsVibrations > 0.05f ? Math.Min(1f, phys.AbsVibrations) : 1f;

            // ---- Rev limiter ----
            if (maxRpm > 0f && rpm >= maxRpm * 0.995f)
            {
                if (_revLimitHoldTicks < 10) _revLimitHoldTicks++;
            }
            else if (rpm < maxRpm * 0.97f)
            {
                _revLimitHoldTicks = 0;
            }
            FFBManager.RevLimiterActive = RpmLimiterOn || _revLimitHoldTicks >= 10;

            // ---- Gear shift ----
            int gear = phys.Gear;
            // Changes that land on gear value 1 produce no tick.
            if (_prevGear != int.MinValue && gear != _prevGear && gear != 1)
                FFBManager.TriggerGearShiftTick();
            _prevGear = gear;

            float speedMs = phys.SpeedKmh / 3.6f;
            FFBManager.TcActive = phys.TcInAction != 0;
            FFBManager.TcIntensity = 1f;
            // The pit limiter effect needs more than 1 m/s, so it stays quiet at a standstill.
            FFBManager.PitLimiterActive = phys.PitLimiterOn != 0 && speedMs > 1f;

            // ---- Lockup / wheel spin ----
            float lockupInt = 0f, lockupHz = 25f, spinInt = 0f, spinHz = 30f;
            if (phys.WheelAngularSpeed != null && phys.WheelAngularSpeed.Length >= 4)
            {
                float flSpeed = Math.Abs(phys.WheelAngularSpeed[0]) * ApproxTyreRadius;
                float frSpeed = Math.Abs(phys.WheelAngularSpeed[1]) * ApproxTyreRadius;
                float rlSpeed = Math.Abs(phys.WheelAngularSpeed[2]) * ApproxTyreRadius;
                float rrSpeed = Math.Abs(phys.WheelAngularSpeed[3]) * ApproxTyreRadius;
                // Lockup compares the slowest front wheel with car speed. At 20 m/s with 4.5 m/s
                // front speed, ratio 0.225 gives intensity 0.5 at 20 Hz, with frequency clamped to
                // 12–35 Hz.
                if (phys.Brake > 0.2f && speedMs > 5f)
                {
                    float slowestFront = Math.Min(flSpeed, frSpeed);
                    float rollRatio = slowestFront / Math.Max(speedMs, 1f);
                    lockupInt = Clamp01((0.45f - rollRatio) / 0.45f);
                    lockupHz = Math.Max(12f, Math.Min(35f, 10f + speedMs * 0.5f));
                }
                if (phys.Gas > 0.2f)
                {
                    // Spin uses how far the fastest rear wheel outruns the car. Excess 4.5 m/s
                    // gives (3/6) = 0.5 at 29 Hz; intensity starts above 1.5 m/s and frequency
                    // tops out at 45 Hz.
                    float fastestRear = Math.Max(rlSpeed, rrSpeed);
                    float excess = fastestRear - speedMs;
                    spinInt = Clamp01((excess - 1.5f) / 6f);
                    spinHz = 20f + Math.Min(25f, Math.Max(0f, excess) * 2f);
                }
            }
            // The game's slip vibration can only raise an intensity, and only with more than half
            // pedal.
            if (phys.SlipVibrations > 0.05f)
            {
                if (phys.Brake > 0.5f) lockupInt = Math.Max(lockupInt, Math.Min(1f, phys.SlipVibrations));
                if (phys.Gas > 0.5f) spinInt = Math.Max(spinInt, Math.Min(1f, phys.SlipVibrations));
            }
            FFBManager.LockupIntensity = lockupInt;
            FFBManager.LockupFreqHz = lockupHz;
            FFBManager.WheelSpinIntensity = spinInt;
            FFBManager.WheelSpinFreqHz = spinHz;

            // ---- Torque-per-G fit ----
            float latG = phys.AccG != null && phys.AccG.Length >= 1 ? phys.AccG[0] : 0f;
            float latGAbs = Math.Abs(latG);
            float baseNm = phys.FinalFF * FFBManager.OutputRange;
            float dt = (float)dtSec;
            // Both magnitudes are low-passed with a 0.12 s time constant before fitting.
            _torqAbsLP += (Math.Abs(baseNm) - _torqAbsLP) * Math.Min(1f, dt / 0.12f);
            _latGAbsLP += (latGAbs - _latGAbsLP) * Math.Min(1f, dt / 0.12f);
            // The fit learns only above 10 m/s with 0.4–1.6 G of filtered lateral G, averaging
            // over about 20 s. For example, steady 6 Nm at 1.2 G gives 7.2/1.44 = 5 Nm/G.
            if (speedMs > 10f && _latGAbsLP > 0.4f && _latGAbsLP < 1.6f)
            {
                float fitRate = Math.Min(1f, dt / 20f);
                _tNum += (_torqAbsLP * _latGAbsLP - _tNum) * fitRate;
                _tDen += (_latGAbsLP * _latGAbsLP - _tDen) * fitRate;
                if (_torqFitConfidence < 10f) _torqFitConfidence += dt;
            }
            // Stays 0 until enough squared lateral G has accumulated.
            float nmPerG = _tDen > 0.05f ? _tNum / _tDen : 0f;

            // ---- Steering ----
            float steer = phys.SteerAngle;
            float steerAbs = Math.Abs(steer);
            // Rate of |steer|, positive when winding lock on; guarded against dividing by a
            // near-zero dt.
            if (dtSec > 0.0001)
            {
                float steerRate = (steerAbs - _steerAbsPrev) / dt;
                _steerRateLP += (steerRate - _steerRateLP) * Math.Min(1f, dt / 0.08f);
            }
            _steerAbsPrev = steerAbs;
            FFBManager.SteeringAngleRad = steer;
            SoloCommsLog.LogSteeringDelay("ACE", steer, baseNm, phys.SpeedKmh);

            // ---- Understeer vetoes ----
            float unwindVeto = Clamp01((-_steerRateLP - 0.4f) / 1f);
            _vetoLP += (unwindVeto - _vetoLP) * Math.Min(1f, dt / (unwindVeto > _vetoLP ? 0.08f : 0.15f));
            // The reference adapts only in real cornering above 0.8 G. Centered means below a
            // quarter of it; for example, ref 0.8 gives a 0.2 threshold, with the reference
            // floored at 0.2.
            if (latGAbs > 0.8f) _steerRefLP += (steerAbs - _steerRefLP) * Math.Min(1f, dt / 30f);
            bool centered = steerAbs < 0.25f * Math.Max(0.2f, _steerRefLP);
            // The learned sign of steer×latG makes _cohLP positive in normal cornering whatever
            // the sign convention. It goes negative when steering opposes the learned relation.
            if (steerAbs > 0.1f && latGAbs > 0.4f) _steerLatGPol += (steer * latG - _steerLatGPol) * Math.Min(1f, dt / 30f);
            float polaritySign = _steerLatGPol >= 0f ? 1f : -1f;
            _cohLP += (steer * latG * polaritySign - _cohLP) * Math.Min(1f, dt / 0.15f);
            bool incoherent = latGAbs > 0.35f && _cohLP < -0.03f;

            float slipDeg = 0f;
            if (phys.LocalVelocity != null && phys.LocalVelocity.Length >= 3 && speedMs > 5f)
                slipDeg = (float)(Math.Atan2(phys.LocalVelocity[0], Math.Abs(phys.LocalVelocity[2])) * 180.0 / Math.PI);
            // Oversteer veto ramps from 0 at 4° slip to 1 at 8°, above 8 m/s.
            float osVeto = speedMs > 8f ? Clamp01((Math.Abs(slipDeg) - 4f) / 4f) : 0f;
            bool vetoed = _vetoLP > 0.5f || incoherent || centered || osVeto > 0.5f;

            // Peak-hold envelope of lateral G: it rises in 0.1 s and decays over 1.5 s, or 0.15 s
            // while vetoed.
            float envTau = _latGAbsLP > _latGEnv ? 0.1f : vetoed ? 0.15f : 1.5f;
            _latGEnv += (_latGAbsLP - _latGEnv) * Math.Min(1f, dt / envTau);

            // ---- Torque deficit ----
            float torqDeficit = 0f;
            float deficitNm = 0f;
            // Expected torque is slope × envelope. For example, 5 Nm/G × 1.5 G = 7.5 Nm against 3
            // Nm measured gives deficit 0.6 and 4.5 Nm.
            if (nmPerG > 0.5f)
            {
                float expectedNm = nmPerG * _latGEnv;
                if (expectedNm > 0.5f) torqDeficit = 1f - _torqAbsLP / expectedNm;
                deficitNm = Math.Max(0f, expectedNm - _torqAbsLP);
            }

            // ---- Expected steering angle (linear + speed term fit) ----
            float speedTerm = 1f / Math.Max(25f, speedMs * speedMs);
            // Solves the 2×2 normal equations by Cramer's rule. The fit is rejected when det is
            // under 10% of the diagonal product, meaning the two regressors are nearly collinear.
            float det = _sPerGDen * _kGeoZz - _kGeoXz * _kGeoXz;
            bool geoFitOk = _kGeoZz > 1e-09f && det > 0.1f * _sPerGDen * _kGeoZz;
            float steerPerG = 0f;
            float geoCoef = 0f;
            if (geoFitOk)
            {
                steerPerG = (_sPerGNum * _kGeoZz - _kGeoZy * _kGeoXz) / det;
                geoCoef = (_sPerGDen * _kGeoZy - _kGeoXz * _sPerGNum) / det;
                if (geoCoef < 0f) geoCoef = 0f;
                if (geoCoef > 800f) geoCoef = 800f;
                if (steerPerG < 0.05f) steerPerG = 0.05f;
            }
            // Falls back to a single slope through the origin when the two-term fit is unusable.
            if (!geoFitOk)
            {
                steerPerG = _sPerGDen > 0.02f ? _sPerGNum / _sPerGDen : 0f;
                geoCoef = 0f;
            }
            // Fixed prior. For example, at 20 m/s it gives 1.1 + 280/400 = 1.8 per G.
            float nominalSteerPerG = 1.1f + 280f * speedTerm;
            bool steerFitValid = _sPerGDen > 0.05f;
            float latGRef = Math.Max(_latGAbsLP, 0.35f);
            // Uses the fit only when both checks pass, then floors the result at 60% of the prior.
            // For example, 1 G at 20 m/s gives a floor of 1.08.
            float steerExpected = steerFitValid && geoFitOk
                ? steerPerG * latGRef + geoCoef * latGRef * speedTerm
                : nominalSteerPerG * latGRef;
            steerExpected = Math.Max(steerExpected, 0.6f * nominalSteerPerG * latGRef);

            // Learns only in steady, coherent cornering with little torque deficit and steering
            // under the prior. This keeps understeering samples from inflating the fit.
            if (speedMs > 8f && latGAbs > 0.4f && latGAbs < 1.6f && Math.Abs(_steerRateLP) < 0.6f
                && !incoherent && deficitNm < 4f && steerAbs < nominalSteerPerG * latGAbs)
            {
                float geoSample = latGAbs * speedTerm;
                float learnRate = Math.Min(1f, dt / 20f);
                _sPerGNum += (steerAbs * latGAbs - _sPerGNum) * learnRate;
                _sPerGDen += (latGAbs * latGAbs - _sPerGDen) * learnRate;
                _kGeoXz += (latGAbs * geoSample - _kGeoXz) * learnRate;
                _kGeoZz += (geoSample * geoSample - _kGeoZz) * learnRate;
                _kGeoZy += (steerAbs * geoSample - _kGeoZy) * learnRate;
                if (_sPerGConf < 10f) _sPerGConf += dt;
            }

            // ---- Kinematic understeer ----
            float kin = 0f;
            // Adds 0.15 s of wind-in rate as lookahead. The ratio to expected steer maps 1.4→0 and
            // 2.4→1; for example, 1.9 against 1.0 gives 0.5.
            if (speedMs > 10f && _latGAbsLP > 0.35f && steerAbs > 0.8f * _steerRefLP)
            {
                float steerLead = steerAbs + 0.15f * Math.Max(0f, _steerRateLP);
                float steerRatio = steerLead / Math.Max(0.1f, steerExpected);
                kin = Clamp01((steerRatio - 1.4f) / 1f);
                // Above 33.3 m/s, a looser check against the raw fit (2.5× to 4×) can also raise
                // the value.
                if (speedMs > 33.3f && steerFitValid && geoFitOk)
                {
                    float fitSteer = steerPerG * latGRef + geoCoef * latGRef * speedTerm;
                    if (fitSteer > 0.01f) kin = Math.Max(kin, Clamp01((steerLead / fitSteer - 2.5f) / 1.5f));
                }
            }
            // Rises with a 0.25 s time constant and falls with 0.15 s.
            _kinLP += (kin - _kinLP) * Math.Min(1f, dt / (kin > _kinLP ? 0.25f : 0.15f));

            // ---- Understeer target ----
            float undTarget = 0f;
            // The torque term needs 5 s of fit confidence. Deficit ramps from 8 to 15 Nm and grip
            // drop from 10% to 30%, multiplied together: 11.5 Nm with a 0.2 drop gives 0.5×0.5 =
            // 0.25.
            if (_torqFitConfidence >= 5f && nmPerG > 0.5f && speedMs > 10f && _latGEnv > 0.5f)
            {
                float gripDrop = 1f - _latGAbsLP / Math.Max(0.01f, _latGEnv);
                undTarget = Clamp01((deficitNm - 8f) / 7f) * Clamp01((gripDrop - 0.1f) / 0.2f);
            }
            // Scales only the torque term, from 0 at 0.8× to 1 at 1.2× of fitted steer, before the
            // kinematic value is merged.
            if (steerFitValid && geoFitOk)
            {
                float fitSteer = steerPerG * latGRef + geoCoef * latGRef * speedTerm;
                if (fitSteer > 0.01f) undTarget *= Clamp01((steerAbs / fitSteer - 0.8f) / 0.4f);
            }
            undTarget = Math.Max(undTarget, _kinLP);
            // Unwinding and slip vetoes scale the target down; incoherent or centered steering
            // forces it to 0.
            undTarget *= (1f - _vetoLP) * (1f - osVeto);
            if (incoherent || centered) undTarget = 0f;
            _undLP += (undTarget - _undLP) * Math.Min(1f, dt / (undTarget > _undLP ? 0.08f : 0.1f));
            FFBManager.UndersteerIntensity = _undLP;

            // ---- Oversteer ----
            float slipAbs = Math.Abs(slipDeg);
            // The slip reference learns only under load at small slip. The threshold is 1.5 +
            // 2×ref, so the starting reference gives 3.5°.
            if (speedMs > 10f && latGAbs > 0.5f && slipAbs < 3f && !incoherent)
                _slipRefLP += (slipAbs - _slipRefLP) * Math.Min(1f, dt / 30f);
            float slipThreshold = 1.5f + 2f * _slipRefLP;
            if (dtSec > 0.0001)
            {
                float slipRate = (slipAbs - _slipAbsPrev) / dt;
                _slipRateLP += (slipRate - _slipRateLP) * Math.Min(1f, dt / 0.08f);
            }
            _slipAbsPrev = slipAbs;
            // Adds up to 6° of predicted slip from the last 0.15 s of rising slip rate.
            float slipPredicted = slipAbs + Math.Min(6f, Math.Max(0f, _slipRateLP) * 0.15f);
            float osRaw = 0f;
            // Ramps over 4° above the threshold and fades out between 20° and 28°. For example,
            // predicted 5.5 over a 3.5 threshold gives 0.5, and at 24° slip that halves to 0.25.
            if (speedMs > 8f) osRaw = Clamp01((slipPredicted - slipThreshold) / 4f) * Clamp01((28f - slipAbs) / 8f);
            // Fast 0.035 s attack and 0.2 s release.
            _osLP += (osRaw - _osLP) * Math.Min(1f, dt / (osRaw > _osLP ? 0.035f : 0.2f));
            FFBManager.OversteerIntensity = _osLP;

            FFBManager.CorneringLatG = 2f * latG;

            // ---- Off-track rumble ----
            FFBManager.SurfaceRumbleIntensity = phys.NumberOfTyresOut >= 2 && speedMs > 2f
                ? 0.4f + 0.6f * Math.Min(1f, speedMs / 30f)
                : 0f;

            // ---- Bottoming ----
            if (_bottomingRefractoryTicks > 0) _bottomingRefractoryTicks--;
            float vertG = phys.AccG != null && phys.AccG.Length >= 2 ? phys.AccG[1] : 0f;
            // The blend factor is fixed per call (about 0.02), not based on dt. The smoothing time
            // therefore depends on how often Process is called.
            _vertGLP += (vertG - _vertGLP) * (1f - (float)Math.Exp(-0.020020020020020023));
            float vertDev = Math.Abs(vertG - _vertGLP);
            // A deviation above 2 fires a thump of strength dev/5, so 3.5 gives 0.7, then blocks
            // further thumps for 80 calls.
            if (vertDev > 2f && _bottomingRefractoryTicks <= 0 && speedMs > 5f)
            {
                FFBManager.TriggerBottomingThump(Math.Min(1f, vertDev / 5f));
                _bottomingRefractoryTicks = 80;
            }

            // Only road and kerb torque go out as samples; every other effect travels through
            // FFBManager properties.
            _effectsSample[0] = roadNm + rumbleNm;
            FFBManager.SubmitSampleBatch(_effectsSample, 1);

            if (DdsTelemetryLog.Enabled)
            {
                // Reuses the preallocated row; values are cast to float, including flags and
                // counters.
                float[] row = _tlmValues;
                row[0] = (float)(dtSec * 1000.0);
                row[1] = phys.FinalFF;
                row[2] = baseNm;
                row[3] = phys.SpeedKmh;
                row[4] = phys.Rpms;
                row[5] = maxRpm;
                row[6] = phys.Gear;
                row[7] = phys.Gas;
                row[8] = phys.Brake;
                row[9] = phys.SteerAngle;
                row[10] = TlmAt(phys.AccG, 0);
                row[11] = TlmAt(phys.AccG, 1);
                row[12] = TlmAt(phys.AccG, 2);
                row[13] = TlmAt(phys.LocalVelocity, 0);
                row[14] = TlmAt(phys.LocalVelocity, 2);
                row[15] = TlmAt(phys.WheelAngularSpeed, 0);
                row[16] = TlmAt(phys.WheelAngularSpeed, 1);
                row[17] = TlmAt(phys.WheelAngularSpeed, 2);
                row[18] = TlmAt(phys.WheelAngularSpeed, 3);
                row[19] = phys.KerbVibration;
                row[20] = phys.AbsInAction;
                row[21] = phys.TcInAction;
                row[22] = phys.PitLimiterOn;
                row[23] = phys.NumberOfTyresOut;
                row[24] = phys.RoadVibrations;
                row[25] = phys.SlipVibrations;
                row[26] = phys.AbsVibrations;
                row[27] = vertDev;
                row[28] = rumbleNm;
                row[29] = roadNm;
                row[30] = engineHz;
                row[31] = speedMs;
                row[32] = lockupInt;
                row[33] = lockupHz;
                row[34] = spinInt;
                row[35] = spinHz;
                row[36] = latG;
                row[37] = _torqAbsLP;
                row[38] = _latGAbsLP;
                row[39] = nmPerG;
                row[40] = _torqFitConfidence;
                row[41] = steer;
                row[42] = _steerRateLP;
                row[43] = _vetoLP;
                row[44] = _latGEnv;
                row[45] = _cohLP;
                row[46] = centered ? 1f : 0f;
                row[47] = incoherent ? 1f : 0f;
                row[48] = slipDeg;
                row[49] = osVeto;
                row[50] = torqDeficit;
                row[51] = deficitNm;
                row[52] = steerExpected;
                row[53] = kin;
                row[54] = _kinLP;
                row[55] = undTarget;
                row[56] = _undLP;
                row[57] = _slipRefLP;
                row[58] = _slipRateLP;
                row[59] = osRaw;
                row[60] = _osLP;
                row[61] = _vertGLP;
                row[62] = _revLimitHoldTicks;
                row[63] = _effectsSample[0];
                DdsTelemetryLog.LogInput("AssettoCorsaEvo", TlmColumns, row);
            }

            // Logs every fifth call. The counter resets even when logging is off, and the return
            // is safe because nothing follows it.
            _diagCounter++;
            if (_diagCounter >= 5)
            {
                _diagCounter = 0;
                if (!SoloCommsLog.Enabled) return;
                CultureInfo inv = CultureInfo.InvariantCulture;
                SoloCommsLog.Log(string.Format(inv,
                    "AC_FFB[ACE]: road={0:0.000} kerb={1:0.000} abs={2:0.000} slip={3:0.000} torque={4:+0.000;-0.000;0.000}Nm rpm={5:0}/{6:0} engFreq={7:0.0} absAct={8} revLim={9} gear={10}",
                    phys.RoadVibrations, phys.KerbVibration, phys.AbsVibrations, phys.SlipVibrations, _effectsSample[0],
                    rpm, maxRpm, engineHz, FFBManager.AbsActive ? 1 : 0, FFBManager.RevLimiterActive ? 1 : 0, gear));
                SoloCommsLog.Log(string.Format(inv,
                    "AC_FX[ACE]: tc={0} pit={1} lock={2:0.00}@{3:0.0}Hz spin={4:0.00}@{5:0.0}Hz latG={6:+0.00;-0.00;0.00} surf={7:0.00} tyresOut={8} limiterFlag={9} car={10:0.0}m/s steer={11:+0.00;-0.00;0.00} out={12:+0.00;-0.00;0.00} game={13:+0.0;-0.0;0.0} cornGain={14:0.000}",
                    FFBManager.TcActive ? 1 : 0, FFBManager.PitLimiterActive ? 1 : 0, lockupInt, lockupHz, spinInt, spinHz,
                    FFBManager.CorneringLatG, FFBManager.SurfaceRumbleIntensity, phys.NumberOfTyresOut, RpmLimiterOn ? 1 : 0,
                    speedMs, steer, FFBManager.LastWrittenValue, baseNm, FFBManager.CorneringForceGain));
                // The understeer line is written only when either steering gain is active. Its coh
                // field is 1 for coherent and 0 for incoherent.
                if (FFBManager.UndersteerGain > 0f || FFBManager.OversteerGain > 0f)
                {
                    SoloCommsLog.Log(string.Format(inv,
                        "AC_US[ACE]: und={0:0.00} nmPerG={1:0.00} deficit={2:+0.00;-0.00;0.00} defNm={3:0.0} tconf={4:0.0} sRate={5:+0.0;-0.0;0.0} veto={6:0.00} env={7:0.00} steer={8:+0.00;-0.00;0.00} sExp={9:0.00} sConf={10:0.0} coh={11} centered={12} kin={13:0.00} slip={14:+0.0;-0.0;0.0} slipRef={15:0.00} ovr={16:0.00} baseNm={17:+0.0;-0.0;0.0} tele={18:+0.0;-0.0;0.0} undGain={19:0.000} ovrGain={20:0.000}",
                        _undLP, nmPerG, torqDeficit, deficitNm, _torqFitConfidence, _steerRateLP, _vetoLP, _latGEnv, steer,
                        steerExpected, _sPerGConf, incoherent ? 0 : 1, centered ? 1 : 0, _kinLP, slipDeg, _slipRefLP, _osLP,
                        baseNm, FFBManager.LastWrittenValue, FFBManager.UndersteerGain, FFBManager.OversteerGain));
                }
            }
        }
    }
}
