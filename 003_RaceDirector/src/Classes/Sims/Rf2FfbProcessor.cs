/*
 * Converts each rFactor 2 / Le Mans Ultimate vehicle telemetry record into force feedback. Process
 * builds one torque sample from road texture plus kerb rumble and submits it as a one-sample
 * batch. It also sets the other effects (engine, ABS, rev limiter, gear tick, lockup, spin,
 * understeer, oversteer, loose surface, bottoming, floor scrape) as static FFBManager properties.
 * Every filter, deadline and learned fit lives in instance fields and advances by game-time
 * deltas, so calls must come in order for a single car. Reset zeroes the output and most
 * short-term state but keeps the learned torque-per-g, steer-per-g and reference values. When the
 * logs are enabled, each frame becomes a telemetry row and every fifth frame also goes to a text
 * log.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Derives FFB from rFactor 2 / Le Mans Ultimate shared memory.
    ///
    /// The road texture comes from suspension velocity, computed per corner from
    /// the suspension deflection: v[i] = (defl[i] - defl_prev[i]) / dt_game. Game
    /// elapsed time is the denominator because wall clock keeps running while
    /// paused; the processor resets when game time runs backwards or stalls.
    ///
    /// The larger of the front (RF - LF) and rear (RR - LR) velocity differences
    /// drives the road force. Engine vibration, ABS, rev limiter, gear shifts,
    /// kerbs, lockup, wheelspin, understeer, oversteer, bottoming and floor
    /// scrape are handed to the FFB manager as auxiliary effects.
    /// </summary>
    internal sealed class Rf2FfbProcessor
    {
        /// <summary>
        /// Absolute wheel rotation is multiplied by this fixed radius to estimate tyre surface
        /// speed, which is compared with car speed for lockup and wheelspin.
        /// </summary>
        private const float ApproxTyreRadius = 0.33f;
        private const double TwoPi = Math.PI * 2.0;

        private readonly string _simName;

        /// <summary>
        /// Single slot reused for every SubmitSampleBatch call; its final value is also logged as
        /// the SubmittedNm column.
        /// </summary>
        private readonly float[] _effectsSample = new float[1];

        /// <summary>
        /// Per-corner deflection from the previous advancing frame; the current deflection minus
        /// this, divided by dt, gives suspension velocity.
        /// </summary>
        private float _prevDeflLF;
        private float _prevDeflRF;
        private float _prevDeflLR;
        private float _prevDeflRR;
        /// <summary>
        /// Game time of the last frame whose elapsed time moved forward.
        /// </summary>
        private double _prevElapsedTime;
        private bool _haveDeflBaseline;
        /// <summary>
        /// Stopwatch ticks taken when game time last advanced, used to detect a paused or stalled
        /// game after 0.3 s of wall time.
        /// </summary>
        private long _lastFreshWallTicks;

        /// <summary>
        /// Previous brake pressures and pedal position; the ABS check compares each frame against
        /// them.
        /// </summary>
        private float _prevPressLF;
        private float _prevPressRF;
        private float _prevPressLR;
        private float _prevPressRR;
        private float _prevBrakeInput;
        private bool _haveBrakeBaseline;

        /// <summary>
        /// Game-time deadline for the ABS flag; -1 means nothing is pending, and each detected
        /// pulse pushes it 0.15 s ahead.
        /// </summary>
        private double _absActiveUntil = -1;
        private float _prevRpm;
        /// <summary>
        /// Game time at which rpm first reached 99.5% of max; -1 while not pinned.
        /// </summary>
        private double _revLimitPinnedSince = -1;
        private double _revLimitCutUntil = -1;
        /// <summary>
        /// MinValue sentinels ensure the first frame after construction or Reset never counts as a
        /// gear change.
        /// </summary>
        private double _lastGearChangeAt = double.MinValue;
        private int _prevGear = int.MinValue;

        /// <summary>
        /// Kerb carrier phases in radians, kept in [0, 2π) by the modulo in Process.
        /// </summary>
        private double _rumblePhaseL;
        private double _rumblePhaseR;
        /// <summary>
        /// Per-side kerb contact smoothed toward 0 or 1 with a 0.06 s time constant.
        /// </summary>
        private float _volSmoothL;
        private float _volSmoothR;

        /// <summary>
        /// Slow per-wheel ride-height baseline; 0 means unseeded, and the next reading is then
        /// copied straight in.
        /// </summary>
        private readonly float[] _rideHeightLP = new float[4];
        private double _bottomingBlockedUntil = -1;

        private float _scrapeLP;
        /// <summary>
        /// Per axle (0 front, 1 rear): a 0.3 s mean of third-spring deflection, its mean absolute
        /// deviation, and a slowly decaying peak.
        /// </summary>
        private readonly float[] _d3ShortLP = new float[2];
        private readonly float[] _d3DevLP = new float[2];
        private readonly float[] _d3MaxDecay = new float[2];

        // ---------- understeer: learned torque per g ----------
        private float _torqAbsLP;
        private float _latGAbsLP;
        /// <summary>
        /// Exponentially weighted means of T·g and g², using the low-passed shaft torque and
        /// lateral g; their ratio is a least-squares fit through the origin, in Nm per g.
        /// </summary>
        private float _tNum;
        private float _tDen;
        /// <summary>
        /// Seconds spent fitting, capped just above 10; understeer from the torque deficit needs at
        /// least 5.
        /// </summary>
        private float _torqFitConfidence;
        private float _undLP;
        private float _steerAbsPrev;
        private float _steerRateLP;
        /// <summary>
        /// Lateral-g envelope: it rises quickly to new peaks and decays slowly, so a sudden loss of
        /// grip shows as a gap below it.
        /// </summary>
        private float _latGEnv;
        /// <summary>
        /// Learned sign of steer × lateral g during cornering, which takes up the sign convention
        /// between the two channels.
        /// </summary>
        private float _steerLatGPol;
        private float _vetoLP;
        private float _cohLP;

        // ---------- understeer: learned steer angle per g ----------
        private float _sPerGNum;
        /// <summary>
        /// Normal-equation sums for fitting steer = a·g + b·g/v²: ΣS·g, Σg², Σg·(g/v²), Σ(g/v²)²
        /// and ΣS·(g/v²), each an exponential mean.
        /// </summary>
        private float _sPerGDen;
        private float _kGeoXz;
        private float _kGeoZz;
        private float _kGeoZy;
        private float _sPerGConf;
        private float _kinLP;

        // ---------- oversteer ----------
        private float _osLP;

        /// <summary>
        /// Typical steering angle reached while cornering, used to tell a centred
        /// wheel from one held into a corner.
        /// </summary>
        private float _steerRefLP = 0.8f;  // rad

        /// <summary>
        /// Typical body slip angle while cornering with a planted rear.
        /// </summary>
        private float _slipRefLP = 1f;  // deg
        private float _slipAbsPrev;
        private float _slipRateLP;

        /// <summary>
        /// Counts processed frames so the text diagnostics are written every fifth frame.
        /// </summary>
        private int _diagCounter;

        /// <summary>
        /// Column names for the telemetry row; the row indices in Process follow this exact order,
        /// so adding a column means adding a matching index.
        /// </summary>
        private static readonly string[] TlmColumns = new string[]
        {
            "dt_ms", "ElapsedTime", "SteerShaftNm", "UnfSteer", "UnfThrottle", "UnfBrake", "Rpm", "MaxRpm", "Gear", "SpeedLimiter",
            "LocalVelX", "LocalVelY", "LocalVelZ", "LocalAccX", "LocalAccY", "LocalAccZ",
            "DeflLF", "DeflRF", "DeflLR", "DeflRR", "Defl3rdF", "Defl3rdR",
            "BrakePressLF", "BrakePressRF", "BrakePressLR", "BrakePressRR",
            "WheelSpdFL", "WheelSpdFR", "WheelSpdRL", "WheelSpdRR",
            "SurfFL", "SurfFR", "SurfRL", "SurfRR", "DtValid",
            "ShockLF", "ShockRF", "ShockLR", "ShockRR", "FrontDiff", "RearDiff", "RoadVelDiff", "RoadNm",
            "EngineHz", "MaxPressDelta", "RevPinned", "SpeedMs", "VolL", "VolR", "KerbCarrierHz", "RumbleNorm", "RumbleNm",
            "LockupInt", "LockupHz", "SpinInt", "SpinHz", "LatG", "TorqAbsLP", "LatGAbsLP", "NmPerG", "TorqConf",
            "SteerRad", "SteerRateLP", "VetoLP", "LatGEnv", "CohLP", "Centered", "Incoherent", "SlipDeg", "OsVeto",
            "TorqDeficit", "DeficitNm", "SteerExpected", "Kin", "KinLP", "UndTarget", "UndLP",
            "SlipRefLP", "SlipRateLP", "SlipLead", "OsRaw", "OsLP", "LooseCount",
            "RideHMinMm", "RideHBaseMm", "ScrapeTarget", "ScrapeLP", "SubmittedNm"
        };

        /// <summary>
        /// Row buffer reused every frame, sized from the column list.
        /// </summary>
        private readonly float[] _tlmValues = new float[TlmColumns.Length];

        public Rf2FfbProcessor(string simName)
        {
            _simName = simName;
        }

        /// <summary>
        /// A NaN input fails both comparisons and is returned unchanged.
        /// </summary>
        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        /// <summary>
        /// Clears the output and transient effect state; call it whenever the telemetry stream
        /// breaks continuity.
        /// </summary>
        public void Reset()
        {
            _effectsSample[0] = 0f;
            // A single zero sample drops the submitted torque at once instead of holding the last
            // road force.
            FFBManager.SubmitSampleBatch(_effectsSample, 1);
            FFBManager.EngineVibFreqHz = 0f;
            FFBManager.EngineVibAmplitudeNm = 0f;
            FFBManager.AbsActive = false;
            FFBManager.RevLimiterActive = false;
            FFBManager.ResetAuxEffects();

            // With the baseline flags cleared, the next frame only re-seeds previous deflections
            // and pressures, so no derivative spans the discontinuity.
            _haveDeflBaseline = false;
            _haveBrakeBaseline = false;
            _absActiveUntil = -1;
            _revLimitPinnedSince = -1;
            _revLimitCutUntil = -1;
            _lastGearChangeAt = double.MinValue;
            _prevGear = int.MinValue;
            _volSmoothL = 0f;
            _volSmoothR = 0f;

            // A zero baseline makes the bottoming loop re-seed each wheel from its next reading.
            for (int w = 0; w < 4; w++) _rideHeightLP[w] = 0f;
            _bottomingBlockedUntil = -1;
            for (int axle = 0; axle < 2; axle++)
            {
                _d3ShortLP[axle] = 0f;
                _d3DevLP[axle] = 0f;
                _d3MaxDecay[axle] = 0f;
            }
            _scrapeLP = 0f;

            // The learned fit sums, confidences, reference values and steer/g polarity are
            // deliberately left out here and survive Reset.
            _torqAbsLP = 0f;
            _latGAbsLP = 0f;
            _undLP = 0f;
            _steerAbsPrev = 0f;
            _steerRateLP = 0f;
            _latGEnv = 0f;
            _vetoLP = 0f;
            _cohLP = 0f;
            _kinLP = 0f;
            _osLP = 0f;
        }

        /// <summary>
        /// Takes one telemetry record by ref and runs each effect in sequence, every stage sharing
        /// the same game-time dt; the road and kerb torque is submitted near the end.
        /// </summary>
        public void Process(ref rfWrapper.rFactor2Data.rF2VehicleTelemetry veh)
        {
            double elapsed = veh.mElapsedTime;
            double dt = elapsed - _prevElapsedTime;
            long nowTicks = Stopwatch.GetTimestamp();

            // Negative dt (a restart or rewind) resets and re-baselines at the new time. Zero dt
            // resets only after 0.3 s of wall time without progress, and then on every call while
            // stalled, because the fresh-tick stamp is not updated. Neither case submits a new
            // sample.
            if (dt <= 0d)
            {
                if (dt < 0d)
                {
                    Reset();
                    _prevElapsedTime = elapsed;
                    _lastFreshWallTicks = nowTicks;
                }
                else if (nowTicks - _lastFreshWallTicks > Stopwatch.Frequency * 3L / 10L)
                {
                    Reset();
                }
                return;
            }

            _prevElapsedTime = elapsed;
            _lastFreshWallTicks = nowTicks;
            // Steps longer than 50 ms (20 Hz) skip the derivative-based stages; for example, a 100
            // ms hitch produces no road force or ABS pulse that frame.
            bool dtValid = dt <= 0.05;

            // ---------- road texture from suspension velocity ----------
            float roadNm = 0f;
            float shockLF = 0f;
            float shockRF = 0f;
            float shockLR = 0f;
            float shockRR = 0f;
            float frontDiff = 0f;
            float rearDiff = 0f;
            float roadVelDiff = 0f;

            float deflLF = (float)veh.mWheels[0].mSuspensionDeflection;
            float deflRF = (float)veh.mWheels[1].mSuspensionDeflection;
            float deflLR = (float)veh.mWheels[2].mSuspensionDeflection;
            float deflRR = (float)veh.mWheels[3].mSuspensionDeflection;

            // On the first frame after a reset the velocities stay zero and the block below only
            // stores the baseline.
            if (_haveDeflBaseline && dtValid)
            {
                // Example: deflection changing by 0.0005 m over a 0.01 s step gives 0.05 m/s.
                float invDt = (float)(1d / dt);
                shockLF = (deflLF - _prevDeflLF) * invDt;
                shockRF = (deflRF - _prevDeflRF) * invDt;
                shockLR = (deflLR - _prevDeflLR) * invDt;
                shockRR = (deflRR - _prevDeflRR) * invDt;

                // If the plausibility check rejects the four velocities (limit argument 1000),
                // both differences stay zero and the road force is zero, although the velocities
                // are still logged.
                if (TelemetrySanity.ShocksPlausible("rFactor 2 / LMU", "derived suspension velocity", 1000f, shockLF, shockLR, shockRF, shockRR))
                {
                    frontDiff = shockRF - shockLF;
                    rearDiff = shockRR - shockLR;
                }

                // Keeps the signed difference of larger magnitude, front on a tie. Example: front
                // -0.02 and rear 0.03 choose 0.03, which at gain 1 gives 0.03 × 400 = 12 Nm.
                roadVelDiff = Math.Abs(frontDiff) >= Math.Abs(rearDiff) ? frontDiff : rearDiff;
                roadNm = roadVelDiff * FFBManager.RoadTextureGain * 400f;
            }

            // Baselines refresh even on an invalid dt, so the next valid frame differences across
            // one normal step rather than the gap.
            _prevDeflLF = deflLF;
            _prevDeflRF = deflRF;
            _prevDeflLR = deflLR;
            _prevDeflRR = deflRR;
            _haveDeflBaseline = true;

            // ---------- engine vibration ----------
            float rpm = (float)veh.mEngineRPM;
            float maxRpm = (float)veh.mEngineMaxRPM;
            float engineHz;
            // Example: rpm 4650 with max 9000 gives (4350 / 8700) = 0.5, so 16 + 7 = 23 Hz; the
            // range is 16–30 Hz and the top is capped.
            if (rpm < 300f || maxRpm <= 300f)
            {
                engineHz = 0f;
            }
            else
            {
                float rpmFrac = Math.Min(1f, (rpm - 300f) / (maxRpm - 300f));
                engineHz = 16f + rpmFrac * 14f;
            }
            FFBManager.EngineVibFreqHz = engineHz;
            // Amplitude depends only on gain and output range, not on rpm; it is set even when the
            // frequency is 0.
            FFBManager.EngineVibAmplitudeNm = FFBManager.EngineVibrationGain * FFBManager.OutputRange * 0.65f;

            // ---------- ABS: brake pressure pulsing under a steady pedal ----------
            float brakeInput = (float)veh.mUnfilteredBrake;
            float pressLF = (float)veh.mWheels[0].mBrakePressure;
            float pressRF = (float)veh.mWheels[1].mBrakePressure;
            float pressLR = (float)veh.mWheels[2].mBrakePressure;
            float pressRR = (float)veh.mWheels[3].mBrakePressure;
            float maxPressDelta = 0f;

            if (_haveBrakeBaseline && dtValid)
            {
                // Largest single-step pressure change over the four wheels.
                maxPressDelta = Math.Max(
                    Math.Max(Math.Abs(pressLF - _prevPressLF), Math.Abs(pressRF - _prevPressRF)),
                    Math.Max(Math.Abs(pressLR - _prevPressLR), Math.Abs(pressRR - _prevPressRR)));
                bool pedalSteady = Math.Abs(brakeInput - _prevBrakeInput) < 0.02f;
                // ABS is inferred when the pedal is above half and moves less than 0.02 while some
                // wheel pressure jumps by more than 0.03 in one step; each hit holds the flag 0.15
                // s of game time.
                if (brakeInput > 0.5f && pedalSteady && maxPressDelta > 0.03f)
                {
                    _absActiveUntil = elapsed + 0.15;
                }
            }

            _prevPressLF = pressLF;
            _prevPressRF = pressRF;
            _prevPressLR = pressLR;
            _prevPressRR = pressRR;
            _prevBrakeInput = brakeInput;
            _haveBrakeBaseline = true;

            FFBManager.AbsActive = elapsed < _absActiveUntil;
            FFBManager.AbsIntensity = 1f;

            // ---------- gear shifts ----------
            int gear = veh.mGear;
            // Records the time of any gear change for the rev-limiter gate, but a change into gear
            // value 0 produces no shift tick.
            if (_prevGear != int.MinValue && gear != _prevGear)
            {
                _lastGearChangeAt = elapsed;
                if (gear != 0)
                {
                    FFBManager.TriggerGearShiftTick();
                }
            }
            _prevGear = gear;

            // ---------- rev limiter ----------
            if (maxRpm > 0f && rpm >= maxRpm * 0.995f)
            {
                if (_revLimitPinnedSince < 0d) _revLimitPinnedSince = elapsed;
            }
            else if (rpm < maxRpm * 0.97f)
            {
                _revLimitPinnedSince = -1;
            }

            float throttle = (float)veh.mUnfilteredThrottle;
            // Detects a fuel-cut dip: throttle over 90%, rpm near the top (above 90% of max in
            // this or the last frame), a one-step drop larger than 0.5% of max, and more than 0.2
            // s since a gear change, so upshift drops don't count. Example with max 9000: a drop
            // of more than 45 rpm.
            if (dtValid && maxRpm > 0f && throttle > 0.9f
                && Math.Max(rpm, _prevRpm) > maxRpm * 0.9f
                && rpm - _prevRpm < -(maxRpm * 0.005f)
                && elapsed - _lastGearChangeAt > 0.2)
            {
                _revLimitCutUntil = elapsed + 0.15;
            }
            _prevRpm = rpm;

            // Pinning counts only after it has lasted 30 ms; a detected cut holds the flag 0.15 s.
            bool revPinned = _revLimitPinnedSince >= 0d && elapsed - _revLimitPinnedSince >= 0.03;
            bool revLimiter = revPinned || elapsed < _revLimitCutUntil;
            FFBManager.RevLimiterActive = revLimiter;

            // ---------- kerbs ----------
            float speed = (float)Math.Sqrt(veh.mLocalVel.x * veh.mLocalVel.x + veh.mLocalVel.y * veh.mLocalVel.y + veh.mLocalVel.z * veh.mLocalVel.z);

            int surfFL = veh.mWheels[0].mSurfaceType;
            int surfFR = veh.mWheels[1].mSurfaceType;
            int surfRL = veh.mWheels[2].mSurfaceType;
            int surfRR = veh.mWheels[3].mSurfaceType;

            // A side counts as on a kerb when its front or rear wheel reports surface type 5.
            float kerbL = (surfFL == 5 || surfRL == 5) ? 1f : 0f;
            float kerbR = (surfFR == 5 || surfRR == 5) ? 1f : 0f;
            // Exact exponential smoothing factor for a 0.06 s time constant; a 10 ms step gives 1
            // - e^(-0.167) ≈ 0.154.
            float volAlpha = (float)(1d - Math.Exp(-dt / 0.06));
            _volSmoothL += (kerbL - _volSmoothL) * volAlpha;
            _volSmoothR += (kerbR - _volSmoothR) * volAlpha;

            // Carrier frequency rises with speed and is clamped to 8–25 Hz; at 40 m/s, 6 + 14 = 20
            // Hz.
            float kerbHz = Math.Max(8f, Math.Min(25f, 6f + speed * 0.35f));
            _rumblePhaseL = (_rumblePhaseL + TwoPi * kerbHz * dt) % TwoPi;
            // The right side runs 3% faster, so the two carriers drift in and out of phase instead
            // of cancelling.
            _rumblePhaseR = (_rumblePhaseR + TwoPi * kerbHz * 1.03 * dt) % TwoPi;
            // Right minus left: kerbs on opposite sides pull the wheel in opposite directions, and
            // each side fades in with its smoothed contact.
            float rumbleNorm = (float)Math.Sin(_rumblePhaseR) * _volSmoothR - (float)Math.Sin(_rumblePhaseL) * _volSmoothL;
            float rumbleNm = rumbleNorm * FFBManager.RumbleStripGain * FFBManager.OutputRange;

            // This processor never signals traction control.
            FFBManager.TcActive = false;
            // The pit limiter is reported only while the limiter is on and the car moves faster
            // than 1 m/s.
            bool pitLimiter = veh.mSpeedLimiter != 0 && speed > 1f;
            FFBManager.PitLimiterActive = pitLimiter;

            // ---------- lockup / wheelspin ----------
            float lockupIntensity = 0f;
            float lockupHz = 25f;
            float spinIntensity = 0f;
            float spinHz = 30f;

            float wheelSpdFL = (float)Math.Abs(veh.mWheels[0].mRotation) * ApproxTyreRadius;
            float wheelSpdFR = (float)Math.Abs(veh.mWheels[1].mRotation) * ApproxTyreRadius;
            float wheelSpdRL = (float)Math.Abs(veh.mWheels[2].mRotation) * ApproxTyreRadius;
            float wheelSpdRR = (float)Math.Abs(veh.mWheels[3].mRotation) * ApproxTyreRadius;

            // Lockup compares the slower front wheel with car speed. Example at 30 m/s with a
            // front wheel at 9 m/s: ratio 0.3, intensity (0.45 - 0.3) / 0.45 ≈ 0.33, frequency 10
            // + 15 = 25 Hz (clamped 12–35).
            if (brakeInput > 0.2f && speed > 5f)
            {
                float slowestFront = Math.Min(wheelSpdFL, wheelSpdFR);
                float ratio = slowestFront / Math.Max(speed, 1f);
                lockupIntensity = Clamp01((0.45f - ratio) / 0.45f);
                lockupHz = Math.Max(12f, Math.Min(35f, 10f + speed * 0.5f));
            }

            // Spin uses how far the faster rear wheel exceeds car speed. Example: excess 4.5 m/s
            // gives (4.5 - 1.5) / 6 = 0.5 intensity at 20 + 9 = 29 Hz.
            if (throttle > 0.2f)
            {
                float fastestRear = Math.Max(wheelSpdRL, wheelSpdRR);
                float excess = fastestRear - speed;
                spinIntensity = Clamp01((excess - 1.5f) / 6f);
                spinHz = 20f + Math.Min(25f, Math.Max(0f, excess) * 2f);
            }

            FFBManager.LockupIntensity = lockupIntensity;
            FFBManager.LockupFreqHz = lockupHz;
            FFBManager.WheelSpinIntensity = spinIntensity;
            FFBManager.WheelSpinFreqHz = spinHz;

            // ---------- understeer: torque deficit against learned Nm per g ----------
            float latG = (float)(veh.mLocalAccel.x / 9.81);
            float latGAbs = Math.Abs(latG);
            float shaftNm = (float)veh.mSteeringShaftTorque;
            float dtF = (float)dt;

            // Min(1, dt/τ) is a first-order low-pass with τ = 0.12 s; a step longer than τ jumps
            // straight to the input.
            _torqAbsLP += (Math.Abs(shaftNm) - _torqAbsLP) * Math.Min(1f, dtF / 0.12f);
            _latGAbsLP += (latGAbs - _latGAbsLP) * Math.Min(1f, dtF / 0.12f);

            // The torque fit learns only in steady cornering above 10 m/s with filtered lateral g
            // between 0.4 and 1.6, averaging over about 20 s.
            if (speed > 10f && _latGAbsLP > 0.4f && _latGAbsLP < 1.6f)
            {
                float fitAlpha = Math.Min(1f, dtF / 20f);
                _tNum += (_torqAbsLP * _latGAbsLP - _tNum) * fitAlpha;
                _tDen += (_latGAbsLP * _latGAbsLP - _tDen) * fitAlpha;
                if (_torqFitConfidence < 10f) _torqFitConfidence += dtF;
            }

            // Example: converged means of 18 Nm at 1.2 g give 21.6 / 1.44 = 15 Nm per g; below a
            // denominator of 0.05 the fit reads 0.
            float nmPerG = _tDen > 0.05f ? _tNum / _tDen : 0f;

            // The normalised steering input is scaled by 4 here, while the wheel-position call
            // receives it unscaled.
            float steerRad = (float)veh.mUnfilteredSteering * 4f;
            FFBManager.SubmitGameWheelPosition(veh.mUnfilteredSteering);
            float steerAbs = Math.Abs(steerRad);

            // Rate of the steering magnitude: positive while winding on lock, negative while
            // unwinding.
            if (dt > 0.0001)
            {
                float steerRate = (steerAbs - _steerAbsPrev) / dtF;
                _steerRateLP += (steerRate - _steerRateLP) * Math.Min(1f, dtF / 0.08f);
            }
            _steerAbsPrev = steerAbs;

            FFBManager.SteeringAngleRad = steerRad;
            SoloCommsLog.LogSteeringDelay(_simName, steerRad, shaftNm, speed * 3.6f);

            // Unwinding faster than 0.4 rad/s starts the veto, which is full at 1.4 rad/s; it
            // rises with τ 0.08 s and falls with τ 0.15 s.
            float vetoTarget = Clamp01((-_steerRateLP - 0.4f) / 1f);
            _vetoLP += (vetoTarget - _vetoLP) * Math.Min(1f, dtF / (vetoTarget > _vetoLP ? 0.08f : 0.15f));

            // Above 0.8 g the typical cornering steer angle is learned over about 30 s.
            if (latGAbs > 0.8f) _steerRefLP += (steerAbs - _steerRefLP) * Math.Min(1f, dtF / 30f);
            // With the default 0.8 rad reference, less than 0.2 rad counts as centred; the
            // reference is floored at 0.2, so the threshold never drops below 0.05 rad.
            bool centered = steerAbs < 0.25f * Math.Max(0.2f, _steerRefLP);

            if (steerAbs > 0.1f && latGAbs > 0.4f) _steerLatGPol += (steerRad * latG - _steerLatGPol) * Math.Min(1f, dtF / 30f);
            float polarity = _steerLatGPol >= 0f ? 1f : -1f;
            // Steer × lateral g, aligned by the learned polarity and filtered over 0.15 s. Below
            // -0.03 with more than 0.35 g, the car corners against the steering (countersteer),
            // and understeer is blocked.
            _cohLP += (steerRad * latG * polarity - _cohLP) * Math.Min(1f, dtF / 0.15f);
            bool incoherent = latGAbs > 0.35f && _cohLP < -0.03f;

            // Body slip angle in degrees from the lateral and longitudinal local velocities; it is
            // forced to 0 at or below 5 m/s, where the angle is unstable.
            float slipDeg = speed > 5f
                ? (float)(Math.Atan2(veh.mLocalVel.x, Math.Abs(veh.mLocalVel.z)) * 180d / Math.PI)
                : 0f;
            // Above 8 m/s, slip over 4° starts vetoing understeer, fully at 8°.
            float osVeto = speed > 8f ? Clamp01((Math.Abs(slipDeg) - 4f) / 4f) : 0f;

            bool suppressEnvelope = _vetoLP > 0.5f || incoherent || centered || osVeto > 0.5f;
            // The envelope rises with τ 0.1 s. It decays over 1.5 s normally, but over only 0.15 s
            // while unwinding, countersteering, centred or sliding, so those states don't leave a
            // stale peak that fakes a deficit.
            float envTau = _latGAbsLP > _latGEnv ? 0.1f : (suppressEnvelope ? 0.15f : 1.5f);
            _latGEnv += (_latGAbsLP - _latGEnv) * Math.Min(1f, dtF / envTau);

            float torqDeficit = 0f;
            float deficitNm = 0f;
            // Example: 15 Nm/g × 1.2 g envelope = 18 Nm expected; 10 Nm measured gives a deficit
            // of 8 Nm and a ratio of 0.44.
            if (nmPerG > 0.5f)
            {
                float expectedNm = nmPerG * _latGEnv;
                if (expectedNm > 0.5f) torqDeficit = 1f - _torqAbsLP / expectedNm;
                deficitNm = Math.Max(0f, expectedNm - _torqAbsLP);
            }

            // ---------- understeer: steer angle against learned steer per g ----------
            float invSpeedSq = 1f / Math.Max(25f, speed * speed);
            float det = _sPerGDen * _kGeoZz - _kGeoXz * _kGeoXz;
            // The two-term fit is used only when the determinant exceeds 10% of the product of the
            // diagonals, which rejects nearly collinear data where Cramer's rule would amplify
            // noise.
            bool geoFitValid = _kGeoZz > 1e-09f && det > 0.1f * _sPerGDen * _kGeoZz;

            float sPerGLinear = 0f;
            float sPerGSpeed = 0f;
            if (geoFitValid)
            {
                // Cramer's rule on the 2×2 normal equations gives the linear coefficient a and the
                // speed-dependent coefficient b, which are clamped to b ∈ [0, 800] and a ≥ 0.05.
                sPerGLinear = (_sPerGNum * _kGeoZz - _kGeoZy * _kGeoXz) / det;
                sPerGSpeed = (_sPerGDen * _kGeoZy - _kGeoXz * _sPerGNum) / det;
                if (sPerGSpeed < 0f) sPerGSpeed = 0f;
                if (sPerGSpeed > 800f) sPerGSpeed = 800f;
                if (sPerGLinear < 0.05f) sPerGLinear = 0.05f;
            }
            if (!geoFitValid)
            {
                // Without a usable two-term fit, this falls back to a single-term ratio through
                // the origin.
                sPerGLinear = _sPerGDen > 0.02f ? _sPerGNum / _sPerGDen : 0f;
                sPerGSpeed = 0f;
            }

            // Default steer per g; at 20 m/s, 1.1 + 280/400 = 1.8 rad per g.
            float sPerGDefault = 1.1f + 280f * invSpeedSq;
            bool sPerGLearned = _sPerGDen > 0.05f;
            // Lateral g is floored at 0.35, so the expected steer never approaches zero in light
            // corners.
            float latGForExpected = Math.Max(_latGAbsLP, 0.35f);
            float steerExpected = sPerGLearned && geoFitValid
                ? sPerGLinear * latGForExpected + sPerGSpeed * latGForExpected * invSpeedSq
                : sPerGDefault * latGForExpected;
            // Whatever was learned, the expected steer is never below 60% of the default, which
            // limits false understeer from a low fit.
            steerExpected = Math.Max(steerExpected, 0.6f * sPerGDefault * latGForExpected);

            // The steer fit learns only from smooth, coherent cornering with a small torque
            // deficit and steer below the default expectation, so understeering samples don't
            // raise the learned ratio.
            if (speed > 8f && latGAbs > 0.4f && latGAbs < 1.6f && Math.Abs(_steerRateLP) < 0.6f
                && !incoherent && deficitNm < 4f && steerAbs < sPerGDefault * latGAbs)
            {
                float speedTerm = latGAbs * invSpeedSq;
                float fitAlpha = Math.Min(1f, dtF / 20f);
                _sPerGNum += (steerAbs * latGAbs - _sPerGNum) * fitAlpha;
                _sPerGDen += (latGAbs * latGAbs - _sPerGDen) * fitAlpha;
                _kGeoXz += (latGAbs * speedTerm - _kGeoXz) * fitAlpha;
                _kGeoZz += (speedTerm * speedTerm - _kGeoZz) * fitAlpha;
                _kGeoZy += (steerAbs * speedTerm - _kGeoZy) * fitAlpha;
                if (_sPerGConf < 10f) _sPerGConf += dtF;
            }

            float kin = 0f;
            // Kinematic understeer: steering (plus a lead of 0.15 × winding-on rate) well past the
            // expected angle. Example: a ratio of 1.9 gives (1.9 - 1.4) = 0.5.
            if (speed > 10f && _latGAbsLP > 0.35f && steerAbs > 0.8f * _steerRefLP)
            {
                float steerLead = steerAbs + 0.15f * Math.Max(0f, _steerRateLP);
                float steerRatio = steerLead / Math.Max(0.1f, steerExpected);
                kin = Clamp01((steerRatio - 1.4f) / 1f);
                // Above 33.3 m/s with a valid learned fit, a second test against the learned
                // expectation alone applies, rising from a ratio of 2.5 to full at 4.
                if (speed > 33.3f && sPerGLearned && geoFitValid)
                {
                    float learnedExpected = sPerGLinear * latGForExpected + sPerGSpeed * latGForExpected * invSpeedSq;
                    if (learnedExpected > 0.01f) kin = Math.Max(kin, Clamp01((steerLead / learnedExpected - 2.5f) / 1.5f));
                }
            }
            // Rises with τ 0.25 s and falls with τ 0.15 s.
            _kinLP += (kin - _kinLP) * Math.Min(1f, dtF / (kin > _kinLP ? 0.25f : 0.15f));

            float undTarget = 0f;
            // Torque-based understeer needs 5 s of fit confidence. Example: an 11.5 Nm deficit
            // gives 0.5, and filtered g 20% below its envelope gives 0.5, for 0.25.
            if (_torqFitConfidence >= 5f && nmPerG > 0.5f && speed > 10f && _latGEnv > 0.5f)
            {
                float latGDrop = 1f - _latGAbsLP / Math.Max(0.01f, _latGEnv);
                undTarget = Clamp01((deficitNm - 8f) / 7f) * Clamp01((latGDrop - 0.1f) / 0.2f);
            }
            if (sPerGLearned && geoFitValid)
            {
                float learnedExpected = sPerGLinear * latGForExpected + sPerGSpeed * latGForExpected * invSpeedSq;
                // With a learned steer fit, the torque result counts only when steering reaches at
                // least 80% of the learned angle, fully at 120%.
                if (learnedExpected > 0.01f) undTarget *= Clamp01((steerAbs / learnedExpected - 0.8f) / 0.4f);
            }
            // The larger of the two understeer signals is scaled down by the unwind and slip
            // vetoes, then cleared entirely when countersteering or centred.
            undTarget = Math.Max(undTarget, _kinLP);
            undTarget *= (1f - _vetoLP) * (1f - osVeto);
            if (incoherent || centered) undTarget = 0f;

            // Output smoothing rises with τ 0.08 s and falls with τ 0.1 s.
            _undLP += (undTarget - _undLP) * Math.Min(1f, dtF / (undTarget > _undLP ? 0.08f : 0.1f));
            FFBManager.UndersteerIntensity = _undLP;

            // ---------- oversteer from body slip angle ----------
            float slipAbs = Math.Abs(slipDeg);
            // The normal slip level is learned only in grippy cornering (below 3°, more than 0.5
            // g, coherent), over about 30 s.
            if (speed > 10f && latGAbs > 0.5f && slipAbs < 3f && !incoherent)
                _slipRefLP += (slipAbs - _slipRefLP) * Math.Min(1f, dtF / 30f);
            // The default 1° reference gives a 3.5° onset.
            float slipThreshold = 1.5f + 2f * _slipRefLP;

            if (dt > 0.0001)
            {
                float slipRate = (slipAbs - _slipAbsPrev) / dtF;
                _slipRateLP += (slipRate - _slipRateLP) * Math.Min(1f, dtF / 0.08f);
            }
            _slipAbsPrev = slipAbs;

            // A growing slip angle adds 0.15 s of look-ahead, capped at 6°, so oversteer starts
            // before the angle itself arrives.
            float slipLead = Math.Min(6f, Math.Max(0f, _slipRateLP) * 0.15f);
            float slipLeadTotal = slipAbs + slipLead;
            float osRaw = 0f;
            if (speed > 8f)
            {
                // Example: 5.5° against a 3.5° threshold gives 0.5. The second factor fades the
                // effect between 20° and 28°, the range of spins and reverse travel.
                osRaw = Clamp01((slipLeadTotal - slipThreshold) / 4f) * Clamp01((28f - slipAbs) / 8f);
            }
            // Oversteer attacks fast (τ 0.035 s) and releases slowly (τ 0.2 s).
            _osLP += (osRaw - _osLP) * Math.Min(1f, dtF / (osRaw > _osLP ? 0.035f : 0.2f));
            FFBManager.OversteerIntensity = _osLP;

            // Signed lateral g, doubled.
            FFBManager.CorneringLatG = 2f * (float)(veh.mLocalAccel.x / 9.81);

            // ---------- loose surface rumble ----------
            int looseCount = 0;
            // Wheels on surface types 2 through 4 count as loose.
            if (surfFL >= 2 && surfFL <= 4) looseCount++;
            if (surfFR >= 2 && surfFR <= 4) looseCount++;
            if (surfRL >= 2 && surfRL <= 4) looseCount++;
            if (surfRR >= 2 && surfRR <= 4) looseCount++;
            // At least two loose wheels above 2 m/s are needed; at 15 m/s, 0.4 + 0.6 × 0.5 = 0.7.
            float surfaceRumble = (looseCount >= 2 && speed > 2f) ? 0.4f + 0.6f * Math.Min(1f, speed / 30f) : 0f;
            FFBManager.SurfaceRumbleIntensity = surfaceRumble;

            // ---------- bottoming ----------
            float rideMinMm = float.MaxValue;
            float rideBaseMm = 0f;
            for (int w = 0; w < 4; w++)
            {
                float rideH = (float)veh.mWheels[w].mRideHeight;
                if (_rideHeightLP[w] == 0f) _rideHeightLP[w] = rideH;
                // The baseline follows ride height with τ 2 s, so brief compression barely moves
                // it.
                _rideHeightLP[w] += (rideH - _rideHeightLP[w]) * (float)Math.Min(1d, dt / 2d);
                float baseline = _rideHeightLP[w];

                // Records the lowest wheel this frame, with its own baseline, in mm for the logs.
                if (rideH * 1000f < rideMinMm)
                {
                    rideMinMm = rideH * 1000f;
                    rideBaseMm = baseline * 1000f;
                }

                // Example: with a 20 mm baseline the threshold is 8 mm; 5 mm gives depth (8 - 5) /
                // 6 = 0.5 and a 0.7 thump. All wheels share the 0.25 s block, so one bump yields a
                // single thump.
                if (elapsed > _bottomingBlockedUntil && speed > 10f && baseline > 0.006f
                    && rideH < baseline * 0.4f && rideH < 0.008f)
                {
                    float depth = Clamp01((baseline * 0.4f - rideH) / 0.006f);
                    FFBManager.TriggerBottomingThump(0.4f + 0.6f * depth);
                    _bottomingBlockedUntil = elapsed + 0.25;
                }
            }

            // ---------- floor scrape from third-spring deflection ----------
            float defl3rdF = (float)veh.mFront3rdDeflection;
            float defl3rdR = (float)veh.mRear3rdDeflection;
            float scrapeTarget = 0f;
            for (int axle = 0; axle < 2; axle++)
            {
                float defl3rd = axle == 0 ? defl3rdF : defl3rdR;
                // A 0.3 s mean, then a 1 s mean of the absolute deviation from it: a small
                // deviation means the spring is static, not oscillating.
                _d3ShortLP[axle] += (defl3rd - _d3ShortLP[axle]) * (float)Math.Min(1d, dt / 0.3);
                _d3DevLP[axle] += (Math.Abs(defl3rd - _d3ShortLP[axle]) - _d3DevLP[axle]) * (float)Math.Min(1d, dt / 1d);
                // The peak decays about dt/60 per step, so over roughly a minute it forgets old
                // maxima, and any new higher deflection replaces it at once.
                _d3MaxDecay[axle] = Math.Max(_d3MaxDecay[axle] * (1f - (float)Math.Min(1d, dt / 60d)), defl3rd);

                // Scrape needs speed above 30 m/s, more than 2 mm deflection, at least 75% of the
                // recent peak and a deviation below 0.08 mm, that is, a spring held at the stop.
                bool pinned = speed > 30f && defl3rd > 0.002f && defl3rd > 0.75f * _d3MaxDecay[axle] && _d3DevLP[axle] < 8e-05f;
                if (pinned)
                {
                    // 75% of the peak maps to 0 and 95% to 1, giving scrape between 0.4 and 1.0;
                    // the worse axle wins.
                    float nearMax = Clamp01((defl3rd / Math.Max(0.0001f, _d3MaxDecay[axle]) - 0.75f) / 0.2f);
                    scrapeTarget = Math.Max(scrapeTarget, 0.4f + 0.6f * nearMax);
                }
            }
            _scrapeLP += (scrapeTarget - _scrapeLP) * (float)Math.Min(1d, dt / 0.15);
            // Values below 0.02 are reported as 0, so the slow 0.15 s decay doesn't leave a faint
            // tail.
            FFBManager.FloorScrapeIntensity = _scrapeLP < 0.02f ? 0f : _scrapeLP;

            // ---------- output ----------
            _effectsSample[0] = roadNm;
            // The submitted sample is road texture plus kerb rumble, both in Nm.
            _effectsSample[0] = roadNm + rumbleNm;
            FFBManager.SubmitSampleBatch(_effectsSample, 1);

            if (DdsTelemetryLog.Enabled)
            {
                float[] row = _tlmValues;
                row[0] = (float)(dt * 1000d);
                row[1] = (float)elapsed;
                row[2] = shaftNm;
                row[3] = (float)veh.mUnfilteredSteering;
                row[4] = throttle;
                row[5] = brakeInput;
                row[6] = rpm;
                row[7] = maxRpm;
                row[8] = gear;
                row[9] = veh.mSpeedLimiter;
                row[10] = (float)veh.mLocalVel.x;
                row[11] = (float)veh.mLocalVel.y;
                row[12] = (float)veh.mLocalVel.z;
                row[13] = (float)veh.mLocalAccel.x;
                row[14] = (float)veh.mLocalAccel.y;
                row[15] = (float)veh.mLocalAccel.z;
                row[16] = deflLF;
                row[17] = deflRF;
                row[18] = deflLR;
                row[19] = deflRR;
                row[20] = defl3rdF;
                row[21] = defl3rdR;
                row[22] = pressLF;
                row[23] = pressRF;
                row[24] = pressLR;
                row[25] = pressRR;
                row[26] = wheelSpdFL;
                row[27] = wheelSpdFR;
                row[28] = wheelSpdRL;
                row[29] = wheelSpdRR;
                row[30] = surfFL;
                row[31] = surfFR;
                row[32] = surfRL;
                row[33] = surfRR;
                row[34] = dtValid ? 1f : 0f;
                row[35] = shockLF;
                row[36] = shockRF;
                row[37] = shockLR;
                row[38] = shockRR;
                row[39] = frontDiff;
                row[40] = rearDiff;
                row[41] = roadVelDiff;
                row[42] = roadNm;
                row[43] = engineHz;
                row[44] = maxPressDelta;
                row[45] = revPinned ? 1f : 0f;
                row[46] = speed;
                row[47] = _volSmoothL;
                row[48] = _volSmoothR;
                row[49] = kerbHz;
                row[50] = rumbleNorm;
                row[51] = rumbleNm;
                row[52] = lockupIntensity;
                row[53] = lockupHz;
                row[54] = spinIntensity;
                row[55] = spinHz;
                row[56] = latG;
                row[57] = _torqAbsLP;
                row[58] = _latGAbsLP;
                row[59] = nmPerG;
                row[60] = _torqFitConfidence;
                row[61] = steerRad;
                row[62] = _steerRateLP;
                row[63] = _vetoLP;
                row[64] = _latGEnv;
                row[65] = _cohLP;
                row[66] = centered ? 1f : 0f;
                row[67] = incoherent ? 1f : 0f;
                row[68] = slipDeg;
                row[69] = osVeto;
                row[70] = torqDeficit;
                row[71] = deficitNm;
                row[72] = steerExpected;
                row[73] = kin;
                row[74] = _kinLP;
                row[75] = undTarget;
                row[76] = _undLP;
                row[77] = _slipRefLP;
                row[78] = _slipRateLP;
                row[79] = slipLead;
                row[80] = osRaw;
                row[81] = _osLP;
                row[82] = looseCount;
                // Reports 0 when no wheel replaced the MaxValue sentinel.
                row[83] = rideMinMm == float.MaxValue ? 0f : rideMinMm;
                row[84] = rideBaseMm;
                row[85] = scrapeTarget;
                row[86] = _scrapeLP;
                row[87] = _effectsSample[0];
                DdsTelemetryLog.LogInput(_simName, TlmColumns, row);
            }

            // The counter advances even when text logging is off, so the cadence stays every fifth
            // frame.
            _diagCounter++;
            if (_diagCounter < 5) return;
            _diagCounter = 0;
            if (!SoloCommsLog.Enabled) return;

            CultureInfo inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps decimal points stable; the three-part formats print an
            // explicit + for positives and an unsigned zero.
            SoloCommsLog.Log(string.Format(inv,
                "RF2_FFB[{0}]: dt={1:0.0000}s shock(m/s)=LF{2:+0.0000;-0.0000;0.0000}/LR{3:+0.0000;-0.0000;0.0000}/RF{4:+0.0000;-0.0000;0.0000}/RR{5:+0.0000;-0.0000;0.0000} frontDiff={6:+0.0000;-0.0000;0.0000} rearDiff={7:+0.0000;-0.0000;0.0000} chosen={8:+0.0000;-0.0000;0.0000} gain={9:0.00} torque={10:+0.000;-0.000;0.000}Nm rpm={11:0}/{12:0} engFreq={13:0.0} brake={14:0.00} pressDelta={15:0.000} abs={16} revLim={17} gear={18}",
                new object[]
                {
                    _simName, dt, shockLF, shockLR, shockRF, shockRR, frontDiff, rearDiff, roadVelDiff,
                    FFBManager.RoadTextureGain, roadNm, rpm, maxRpm, engineHz, brakeInput, maxPressDelta,
                    FFBManager.AbsActive ? 1 : 0, FFBManager.RevLimiterActive ? 1 : 0, gear
                }));
            // Indices 37 and 38 (slip and oversteer) appear out of order in the template and match
            // the last two array items; coh prints 1 when coherent.
            SoloCommsLog.Log(string.Format(inv,
                "RF2_FX[{0}]: surf=FL{1}/FR{2}/RL{3}/RR{4} kerbVol=L{5:0.00}/R{6:0.00} pit={7} lock={8:0.00}@{9:0.0}Hz spin={10:0.00}@{11:0.0}Hz und={12:0.00} nmPerG={13:0.00} deficit={14:+0.00;-0.00;0.00} defNm={15:0.0} sRate={16:+0.0;-0.0;0.0} veto={17:0.00} env={18:0.00} steer={19:+0.00;-0.00;0.00} coh={20} kin={21:0.00} sExp={22:0.00} tconf={23:0.0} baseNm={24:+0.0;-0.0;0.0} slip={37:+0.0;-0.0;0.0} ovr={38:0.00} latG={25:+0.00;-0.00;0.00} surfRumble={26:0.00} scrape={27:0.00} rh={28:0.0}/{29:0.0}mm d3F={30:0.0}dev{31:0.00}max{32:0.0} d3R={33:0.0}dev{34:0.00}max{35:0.0} car={36:0.0}m/s",
                new object[]
                {
                    _simName, surfFL, surfFR, surfRL, surfRR, _volSmoothL, _volSmoothR,
                    FFBManager.PitLimiterActive ? 1 : 0, lockupIntensity, lockupHz, spinIntensity, spinHz,
                    _undLP, nmPerG, torqDeficit, deficitNm, _steerRateLP, _vetoLP, _latGEnv, steerRad,
                    incoherent ? 0 : 1, _kinLP, steerExpected, _torqFitConfidence, shaftNm,
                    FFBManager.CorneringLatG, FFBManager.SurfaceRumbleIntensity, FFBManager.FloorScrapeIntensity,
                    rideMinMm, rideBaseMm,
                    defl3rdF * 1000f, _d3DevLP[0] * 1000f, _d3MaxDecay[0] * 1000f,
                    defl3rdR * 1000f, _d3DevLP[1] * 1000f, _d3MaxDecay[1] * 1000f,
                    speed, slipDeg, _osLP
                }));
        }
    }
}
