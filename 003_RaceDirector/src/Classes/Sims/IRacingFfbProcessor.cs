/*
 * Turns each iRacing telemetry update into force-feedback inputs. The per-sample torque is built
 * from rumble-strip carriers and a shock-velocity road texture, and the other effects (engine
 * vibration, ABS, limiters, cornering G, surface rumble, bottoming, understeer, oversteer, gear
 * clicks) are pushed to FFBManager as parameters. Process runs once per update and carries state
 * between calls: low-pass filters, running least-squares fits learned only under gated driving
 * conditions, and confidence counters that hold back the derived effects until the fits have
 * settled. Leaving the track or calling Reset silences the outputs. Both keep the torque-per-G and
 * steer-per-G fits. When enabled, each update writes one telemetry row, and every 18th update
 * writes a diagnostic readout.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using iRacingSdkWrapper;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Every Process call reads and advances the fields below, so calls must arrive in telemetry
    /// order from a single source.
    /// </summary>
    internal sealed class IRacingFfbProcessor
    {
        /// <summary>
        /// Used to advance and wrap the rumble carrier phases in radians.
        /// </summary>
        private const double TwoPi = 2.0 * Math.PI;

        // Last steering-wheel torque sample reported by the game (N·m).
        public float BaseTorque { get; private set; }

        // --- Physics rumble state ---
        // Per-corner smoothed strip volume and carrier phase.
        private float _volSmoothLF, _volSmoothLR, _volSmoothRF, _volSmoothRR;
        /// <summary>
        /// The phases carry over between calls so each carrier stays continuous. The modulo by
        /// TwoPi keeps them small over long sessions.
        /// </summary>
        private double _rumblePhaseLF, _rumblePhaseLR, _rumblePhaseRF, _rumblePhaseRR;
        /// <summary>
        /// Stopwatch timestamp of the previous Process call. Zero means there has been no call yet,
        /// which gives the first step a nominal dt of 1/360 s. Reset does not clear it.
        /// </summary>
        private long _rumbleLastTicks;
        // Previous gear for the gear-shift click; int.MinValue means unknown.
        private int _previousGear = int.MinValue;
        // Diagnostic throttle counter for the [RUMBLE]/[ROAD]/[CF] readout.
        private int _diagCounter;
        // Vertical-acceleration bottoming thump: high-pass of the body's vertical acceleration.
        private float _vertAccelLP;
        /// <summary>
        /// Counts Process calls, not seconds: after a thump it is set to 90 and must reach zero
        /// before another can fire.
        /// </summary>
        private int _bottomingRefractoryTicks;

        // --- Shock-roll cornering state ---
        private float _shockRollBaseline;
        /// <summary>
        /// Roll filtered with a 0.1 s time constant. _rollTrend follows it at 1 s, so their
        /// difference isolates the fast, transient part of roll.
        /// </summary>
        private float _rollLP;
        private float _rollTrend;
        // Regression of roll against lateral G over samples with |latG| > 0.3.
        private float _rollGNum;
        private float _rollGDen;
        /// <summary>
        /// Accumulates latG²·dt while fitting and stops growing once it reaches 3. The transient
        /// term needs at least 2.
        /// </summary>
        private float _rollFitConfidence;
        /// <summary>
        /// One-shot flags, so each missing-variable message is logged only once per instance. Reset
        /// does not clear them.
        /// </summary>
        private bool _shockDeflMissingLogged;
        private bool _shockVelMissingLogged;

        // --- Torque-deficit understeer state ---
        private float _baseTorqueLP;
        /// <summary>
        /// |torque| and |latG| filtered at 0.12 s. They feed both the torque-per-G fit and the
        /// understeer deficit.
        /// </summary>
        private float _torqAbsLP;
        private float _latGAbsLP;
        /// <summary>
        /// Running averages for the slope of torque against G. _torqFitConfidence counts fitted
        /// seconds, up to 10, and the torque-based understeer path needs 5.
        /// </summary>
        private float _tNum;
        private float _tDen;
        private float _torqFitConfidence;
        private float _undLP;
        /// <summary>
        /// True from the moment _undLP rises above 0.05 until it falls below 0.02. This hysteresis
        /// stops the episode from flickering.
        /// </summary>
        private bool _undEpisode;
        private float _undLostFracMax;
        /// <summary>
        /// Throttle peak that decays at 1 unit per second. It detects a lift during an understeer
        /// episode.
        /// </summary>
        private float _throttlePeak;

        private float _steerAbsPrev;
        private float _steerRateLP;
        /// <summary>
        /// Slow reference for the steering magnitude used at high G. It starts at 0.8 rad, so
        /// "centered" and the kinematic gate work before anything has been learned.
        /// </summary>
        private float _steerRefLP = 0.8f;
        /// <summary>
        /// Envelope of lateral G. It rises quickly and, unless released, decays slowly, so it
        /// remembers the grip the car recently had.
        /// </summary>
        private float _latGEnv;
        /// <summary>
        /// Slow average of steer·latG. Only its sign is used, to orient the coherence test.
        /// </summary>
        private float _steerLatGPol;
        private float _vetoLP;
        private float _cohLP;

        // Kinematic understeer: expected steer angle per G, fitted with a speed-dependent term.
        private float _sPerGNum;
        private float _sPerGDen;
        private float _kGeoXz;
        private float _kGeoZz;
        private float _kGeoZy;
        private float _sPerGConf;
        private float _kinLP;

        // Oversteer state.
        private float _osLP;
        private float _slipAbsPrev;
        /// <summary>
        /// Rate of change of |slip| and a slow reference for normal cornering slip. The reference
        /// starts at 1°.
        /// </summary>
        private float _slipRateLP;
        private float _slipRefLP = 1f;

        /// <summary>
        /// Reused one-element buffer, so that submitting a sample allocates nothing per update.
        /// </summary>
        private readonly float[] _effectsSample = new float[1];

        /// <summary>
        /// Column names for the telemetry log. Their order must match the values[] indices written
        /// at the end of Process (0 to 70).
        /// </summary>
        private static readonly string[] TlmColumns = new string[]
        {
            "dt_ms", "BaseTorqueNm", "SpeedMs", "Rpm", "Gear", "LatAccel", "VertAccel", "SteerRad", "VelX", "VelY",
            "SurfaceMat", "PitchLF", "PitchLR", "PitchRF", "PitchRR", "ShockVelLF", "ShockVelLR", "ShockVelRF", "ShockVelRR", "RollRaw",
            "VolLF", "VolLR", "VolRF", "VolRR", "RumbleNorm", "RumbleNm", "RoadVelDiff", "RoadNm", "EngineHz", "LatG",
            "Roll", "RollLP", "RollBaseline", "RollPerG", "RollConf", "TransientG", "BaseTorqueAvg", "VertDev", "VertLP", "TorqAbsLP",
            "LatGAbsLP", "NmPerG", "TorqConf", "TorqDeficit", "DeficitNm", "SteerRateLP", "VetoLP", "LatGEnv", "CohLP", "Centered",
            "Incoherent", "SteerExpected", "Kin", "KinLP", "UndTarget", "UndLP", "SlipDeg", "SlipRefLP", "SlipRateLP", "OsRaw",
            "OsLP", "SubmittedNm", "MaxForceNm", "PctTorque", "PeakForceNm", "RefLoadNm", "LostFracMax", "Throttle", "UndRelease", "SteerAngleMaxRad",
            "GameWheelPos"
        };

        /// <summary>
        /// Sized from the column list, so adding a column also needs a matching values[]
        /// assignment.
        /// </summary>
        private readonly float[] _tlmValues = new float[TlmColumns.Length];

        /// <summary>
        /// NaN fails both comparisons and is returned unchanged.
        /// </summary>
        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        /// <summary>
        /// True only when the variable was found and the SDK reports that it exists. A null result
        /// counts as missing.
        /// </summary>
        private static bool Has(TelemetryValue<float> variable)
        {
            return variable != null && variable.Exists;
        }

        /// <summary>
        /// Silences every output the same way the off-track path does and clears the rumble,
        /// roll-fit, understeer and oversteer filters. The torque-per-G and steer-per-G fits,
        /// _steerRefLP, _slipRefLP and the timestamp are kept.
        /// </summary>
        public void Reset()
        {
            _effectsSample[0] = 0f;
            FFBManager.SubmitSampleBatch(_effectsSample, 1);
            FFBManager.EngineVibFreqHz = 0f;
            FFBManager.EngineVibAmplitudeNm = 0f;
            FFBManager.AbsActive = false;
            FFBManager.RevLimiterActive = false;
            FFBManager.ResetAuxEffects();

            _volSmoothLF = 0f;
            _volSmoothLR = 0f;
            _volSmoothRF = 0f;
            _volSmoothRR = 0f;
            _rumblePhaseLF = 0d;
            _rumblePhaseLR = 0d;
            _rumblePhaseRF = 0d;
            _rumblePhaseRR = 0d;
            _previousGear = int.MinValue;
            _vertAccelLP = 0f;
            _bottomingRefractoryTicks = 0;

            _shockRollBaseline = 0f;
            _rollLP = 0f;
            _rollTrend = 0f;
            _rollGNum = 0f;
            _rollGDen = 0f;
            _rollFitConfidence = 0f;

            _baseTorqueLP = 0f;
            _torqAbsLP = 0f;
            _latGAbsLP = 0f;
            _undLP = 0f;
            _undEpisode = false;
            _undLostFracMax = 0f;
            _throttlePeak = 0f;
            _steerAbsPrev = 0f;
            _steerRateLP = 0f;
            _latGEnv = 0f;
            _vetoLP = 0f;
            _cohLP = 0f;
            _kinLP = 0f;
            _osLP = 0f;
        }

        /// <summary>
        /// Must be called once per telemetry update. Each section below updates its own filters
        /// and, in most cases, publishes one FFBManager value. Only the rumble and road torques go
        /// into the sample stream.
        /// </summary>
        public void Process(SdkWrapper wrapper, SdkWrapper.TelemetryUpdatedEventArgs e)
        {
            // Uses the final element of the sampled torque array. A missing or empty array gives
            // 0.
            TelemetryValue<float[]> torqueSamples = wrapper.GetTelemetryValue<float[]>("SteeringWheelTorque_ST");
            BaseTorque = torqueSamples?.Value != null && torqueSamples.Value.Length > 0
                ? torqueSamples.Value[torqueSamples.Value.Length - 1]
                : 0f;

            // dt is measured wall-clock time between calls. For example, 2.8 ms between updates
            // gives dt ≈ 0.0028. A one-second stall is capped at 0.05 s so that no filter jumps in
            // a single step.
            long nowTicks = Stopwatch.GetTimestamp();
            double dt = _rumbleLastTicks == 0L
                ? 1.0 / 360.0
                : (double)(nowTicks - _rumbleLastTicks) / Stopwatch.Frequency;
            _rumbleLastTicks = nowTicks;
            if (dt > 0.05) dt = 0.05;

            // The timestamp is already updated above, so the first call back on track measures a
            // normal step. The learned fits and phases are left intact.
            if (!e.TelemetryInfo.IsOnTrack.Value)
            {
                _effectsSample[0] = 0f;
                FFBManager.SubmitSampleBatch(_effectsSample, 1);
                FFBManager.EngineVibFreqHz = 0f;
                FFBManager.EngineVibAmplitudeNm = 0f;
                FFBManager.AbsActive = false;
                FFBManager.RevLimiterActive = false;
                FFBManager.ResetAuxEffects();
                _volSmoothLF = 0f;
                _volSmoothLR = 0f;
                _volSmoothRF = 0f;
                _volSmoothRR = 0f;
                _vertAccelLP = 0f;
                _bottomingRefractoryTicks = 0;
                return;
            }

            // --- Rumble strips: per-corner carrier at the tyre rumble pitch, on/off volume smoothed ---
            float pitchLF = e.TelemetryInfo.TireLF_RumblePitch.Value;
            float pitchLR = e.TelemetryInfo.TireLR_RumblePitch.Value;
            float pitchRF = e.TelemetryInfo.TireRF_RumblePitch.Value;
            float pitchRR = e.TelemetryInfo.TireRR_RumblePitch.Value;
            // Rumble pitch above the plausibility limit of 1000 is treated as garbage: the
            // variable table is refreshed and all four corners read as silent.
            if (!TelemetrySanity.ShocksPlausible("iRacing", "tyre rumble pitch", 1000f, pitchLF, pitchLR, pitchRF, pitchRR))
            {
                IRacingVarTable.RefreshAfterGarbage(wrapper);
                pitchLF = pitchLR = pitchRF = pitchRR = 0f;
            }

            // Exact first-order smoothing factor for a 60 ms time constant. At dt = 1/60 s, alpha
            // = 1 − e^(−0.278) ≈ 0.24.
            float volAlpha = (float)(1d - Math.Exp(-dt / 0.06));
            // Each corner's volume heads toward 1 while its pitch exceeds 0.5, and toward 0
            // otherwise. This fades the strip in and out without clicks.
            _volSmoothLF += ((pitchLF > 0.5f ? 1f : 0f) - _volSmoothLF) * volAlpha;
            _volSmoothLR += ((pitchLR > 0.5f ? 1f : 0f) - _volSmoothLR) * volAlpha;
            _volSmoothRF += ((pitchRF > 0.5f ? 1f : 0f) - _volSmoothRF) * volAlpha;
            _volSmoothRR += ((pitchRR > 0.5f ? 1f : 0f) - _volSmoothRR) * volAlpha;

            // Carrier frequency is pitch × 0.33, capped at 25 Hz. For example, pitch 60 gives 19.8
            // Hz, and anything from about 76 upward gives 25 Hz.
            float carrierLF = Math.Min(pitchLF * 0.33f, 25f);
            float carrierLR = Math.Min(pitchLR * 0.33f, 25f);
            float carrierRF = Math.Min(pitchRF * 0.33f, 25f);
            float carrierRR = Math.Min(pitchRR * 0.33f, 25f);
            // Advancing the phase by 2π·f·dt keeps each carrier continuous even when its frequency
            // or dt changes between calls.
            _rumblePhaseLF = (_rumblePhaseLF + TwoPi * carrierLF * dt) % TwoPi;
            _rumblePhaseLR = (_rumblePhaseLR + TwoPi * carrierLR * dt) % TwoPi;
            _rumblePhaseRF = (_rumblePhaseRF + TwoPi * carrierRF * dt) % TwoPi;
            _rumblePhaseRR = (_rumblePhaseRR + TwoPi * carrierRR * dt) % TwoPi;

            float waveLF = (float)Math.Sin(_rumblePhaseLF) * _volSmoothLF;
            float waveLR = (float)Math.Sin(_rumblePhaseLR) * _volSmoothLR;
            float waveRF = (float)Math.Sin(_rumblePhaseRF) * _volSmoothRF;
            float waveRR = (float)Math.Sin(_rumblePhaseRR) * _volSmoothRR;
            // Each side averages its two corners, and the output is right minus left. Strips under
            // only the right wheels at volume 1 give rumbleNorm = sin(phase) in ±1. Equal,
            // in-phase waves on both sides cancel.
            float leftRumble = (waveLF + waveLR) * 0.5f;
            float rightRumble = (waveRF + waveRR) * 0.5f;
            float rumbleNorm = rightRumble - leftRumble;
            // Scaled to N·m by the user gain and the output range.
            float rumbleNm = rumbleNorm * FFBManager.RumbleStripGain * FFBManager.OutputRange;

            // --- Road texture from left/right shock-velocity difference ---
            TelemetryValue<float> shockVelLFVar = wrapper.GetTelemetryValue<float>("LFshockVel");
            TelemetryValue<float> shockVelLRVar = wrapper.GetTelemetryValue<float>("LRshockVel");
            TelemetryValue<float> shockVelRFVar = wrapper.GetTelemetryValue<float>("RFshockVel");
            TelemetryValue<float> shockVelRRVar = wrapper.GetTelemetryValue<float>("RRshockVel");
            // A variable that was not found reads as 0, which makes the road texture silent for
            // this car.
            float shockVelLF = shockVelLFVar?.Value ?? 0f;
            float shockVelLR = shockVelLRVar?.Value ?? 0f;
            float shockVelRF = shockVelRFVar?.Value ?? 0f;
            float shockVelRR = shockVelRRVar?.Value ?? 0f;
            if (!_shockVelMissingLogged
                && !(Has(shockVelLFVar) && Has(shockVelLRVar) && Has(shockVelRFVar) && Has(shockVelRRVar)))
            {
                SoloCommsLog.Log("ROAD: shockVel var missing (this car has no live shock data, road texture stays silent) — LF="
                    + (Has(shockVelLFVar) ? "ok" : "MISSING")
                    + " LR=" + (Has(shockVelLRVar) ? "ok" : "MISSING")
                    + " RF=" + (Has(shockVelRFVar) ? "ok" : "MISSING")
                    + " RR=" + (Has(shockVelRRVar) ? "ok" : "MISSING"));
                _shockVelMissingLogged = true;
            }

            // Shock velocities beyond ±15 are treated as garbage: the table is refreshed and both
            // axle differences are zeroed.
            bool shockVelOk = TelemetrySanity.ShocksPlausible("iRacing", "shock velocity", 15f, shockVelLF, shockVelLR, shockVelRF, shockVelRR);
            if (!shockVelOk) IRacingVarTable.RefreshAfterGarbage(wrapper);
            float frontDiff = shockVelOk ? shockVelRF - shockVelLF : 0f;
            float rearDiff = shockVelOk ? shockVelRR - shockVelLR : 0f;
            // Takes whichever axle has the larger left/right difference and keeps its sign. For
            // front 0.02 and rear −0.05, the rear value −0.05 gives roadNm = −6 × RoadTextureGain.
            float chosenDiff = Math.Abs(frontDiff) >= Math.Abs(rearDiff) ? frontDiff : rearDiff;
            float roadNm = chosenDiff * FFBManager.RoadTextureGain * 120f;

            // --- Engine vibration, ABS, limiters ---
            float rpm = e.TelemetryInfo.RPM.Value;
            // Maps RPM to a vibration frequency: 0 Hz below 300 rpm, then 16 Hz rising linearly to
            // 30 Hz at 7500 rpm and above. For example, 3900 rpm gives 16 + 0.5 × 14 = 23 Hz.
            float engineHz = rpm < 300f ? 0f : 16f + Math.Min(1f, (rpm - 300f) / 7200f) * 14f;
            FFBManager.EngineVibFreqHz = engineHz;
            // Amplitude does not vary with RPM. It is half the output range times the engine gain.
            FFBManager.EngineVibAmplitudeNm = FFBManager.EngineVibrationGain * FFBManager.OutputRange * 0.5f;

            TelemetryValue<bool> absVar = wrapper.GetTelemetryValue<bool>("BrakeABSactive");
            // A missing ABS variable reads as inactive. Intensity is always full.
            FFBManager.AbsActive = absVar?.Value ?? false;
            FFBManager.AbsIntensity = 1f;
            FFBManager.RevLimiterActive = e.TelemetryInfo.EngineWarnings.Value.Contains(iRacingSdkWrapper.Bitfields.EngineWarnings.RevLimiterActive);

            float speed = wrapper.GetTelemetryValue<float>("Speed")?.Value ?? 0f;
            // Only updated above 5 m/s, so standing in the pits doesn't drag the average toward
            // zero.
            if (speed > 5f)
                _baseTorqueLP += (Math.Abs(BaseTorque) - _baseTorqueLP) * Math.Min(1f, (float)dt / 20f);
            // The pit limiter effect also needs the car to be moving faster than 1 m/s.
            FFBManager.PitLimiterActive = e.TelemetryInfo.EngineWarnings.Value.Contains(iRacingSdkWrapper.Bitfields.EngineWarnings.PitSpeedLimiter) && speed > 1f;

            // --- Shock-roll cornering ---
            float latAccel = wrapper.GetTelemetryValue<float>("LatAccel")?.Value ?? 0f;
            // Converts lateral acceleration to G using 9.81 m/s².
            float latG = latAccel / 9.81f;
            TelemetryValue<float> shockDeflLFVar = wrapper.GetTelemetryValue<float>("LFshockDefl");
            TelemetryValue<float> shockDeflRFVar = wrapper.GetTelemetryValue<float>("RFshockDefl");
            TelemetryValue<float> shockDeflLRVar = wrapper.GetTelemetryValue<float>("LRshockDefl");
            TelemetryValue<float> shockDeflRRVar = wrapper.GetTelemetryValue<float>("RRshockDefl");
            float deflLF = shockDeflLFVar?.Value ?? 0f;
            float deflRF = shockDeflRFVar?.Value ?? 0f;
            float deflLR = shockDeflLRVar?.Value ?? 0f;
            float deflRR = shockDeflRRVar?.Value ?? 0f;
            bool shockDeflOk = TelemetrySanity.ShocksPlausible("iRacing", "shock deflection", 1f, deflLF, deflLR, deflRF, deflRR);
            if (!shockDeflOk) IRacingVarTable.RefreshAfterGarbage(wrapper);
            // Roll is the right shock deflections minus the left ones. Deflection beyond ±1 is
            // treated as garbage and gives zero roll.
            float rollRaw = shockDeflOk ? deflRF + deflRR - (deflLF + deflLR) : 0f;
            if (!_shockDeflMissingLogged
                && !(Has(shockDeflLFVar) && Has(shockDeflRFVar) && Has(shockDeflLRVar) && Has(shockDeflRRVar)))
            {
                SoloCommsLog.Log("CF: shockDefl var missing — shock-roll cornering variant will stay silent");
                _shockDeflMissingLogged = true;
            }

            // The baseline is learned only when driving nearly straight (|latG| < 0.15, above 10
            // m/s), with a 1 s time constant. It removes static left/right ride-height offset from
            // roll.
            if (Math.Abs(latG) < 0.15f && speed > 10f)
                _shockRollBaseline += (rollRaw - _shockRollBaseline) * Math.Min(1f, (float)dt / 1f);
            float roll = rollRaw - _shockRollBaseline;
            _rollLP += (roll - _rollLP) * Math.Min(1f, (float)dt / 0.1f);
            _rollTrend += (_rollLP - _rollTrend) * Math.Min(1f, (float)dt / 1f);
            // The roll-per-G fit uses only samples above 0.3 g, where roll clearly exceeds noise.
            if (Math.Abs(latG) > 0.3f)
            {
                float fitAlpha = Math.Min(1f, (float)dt / 20f);
                _rollGNum += (_rollLP * latG - _rollGNum) * fitAlpha;
                _rollGDen += (latG * latG - _rollGDen) * fitAlpha;
                // Sustained 1 g for 2 s reaches a confidence of 2, which enables the transient
                // term.
                if (_rollFitConfidence < 3f) _rollFitConfidence += latG * latG * (float)dt;
            }
            float rollPerG = _rollGDen > 0.05f ? _rollGNum / _rollGDen : 0f;
            float transientG = 0f;
            // Converts the fast-minus-slow roll into an equivalent G using the fitted slope and
            // clamps it to ±1.5. A gate then ramps it in between 0.15 g (0) and 0.35 g (1); at
            // 0.25 g the gate is 0.5.
            if (_rollFitConfidence >= 2f && Math.Abs(rollPerG) > 0.002f)
            {
                float transient = (_rollLP - _rollTrend) / rollPerG;
                if (transient > 1.5f) transient = 1.5f;
                else if (transient < -1.5f) transient = -1.5f;
                float latGGate = (Math.Abs(latG) - 0.15f) / 0.2f;
                if (latGGate < 0f) latGGate = 0f;
                else if (latGGate > 1f) latGGate = 1f;
                transientG = transient * latGGate;
            }
            // Cornering output is 2 × (latG + 0.4 × transient). For example, latG 1.0 with
            // transient 0.5 gives 2.4.
            FFBManager.CorneringLatG = 2f * (latG + 0.4f * transientG);

            // --- Surface rumble (kerb/grass/gravel materials) ---
            int surfaceMaterial = wrapper.GetTelemetryValue<int>("PlayerTrackSurfaceMaterial")?.Value ?? -1;
            // Materials 15 to 27 inclusive count as rumble surfaces, and a missing variable reads
            // as −1. Intensity is 0.4 + 0.6 × min(1, speed/30), so 15 m/s gives 0.7.
            bool onRumbleSurface = surfaceMaterial >= 15 && surfaceMaterial <= 27;
            FFBManager.SurfaceRumbleIntensity = onRumbleSurface && speed > 2f
                ? 0.4f + 0.6f * Math.Min(1f, speed / 30f)
                : 0f;

            // --- Bottoming thump ---
            float vertAccel = wrapper.GetTelemetryValue<float>("VertAccel")?.Value ?? 0f;
            // High-pass filtering: subtracting a 0.15 s average leaves only sudden vertical
            // spikes.
            float vertAlpha = (float)(1d - Math.Exp(-dt / 0.15f));
            _vertAccelLP += (vertAccel - _vertAccelLP) * vertAlpha;
            float vertDev = Math.Abs(vertAccel - _vertAccelLP);
            if (_bottomingRefractoryTicks > 0) _bottomingRefractoryTicks--;
            // A spike above 25, at more than 5 m/s and outside the refractory count, triggers a
            // thump of strength vertDev/60 capped at 1 (for example, 40 gives 0.67). The next 90
            // calls are then blocked.
            if (vertDev > 25f && _bottomingRefractoryTicks <= 0 && speed > 5f)
            {
                FFBManager.TriggerBottomingThump(Math.Min(1f, vertDev / 60f));
                _bottomingRefractoryTicks = 90;
            }

            // --- Torque-deficit understeer ---
            float latGAbs = Math.Abs(latG);
            _torqAbsLP += (Math.Abs(BaseTorque) - _torqAbsLP) * (float)Math.Min(1d, dt / 0.12);
            _latGAbsLP += (latGAbs - _latGAbsLP) * (float)Math.Min(1d, dt / 0.12);
            // The torque-per-G slope is fitted only at 0.4 to 1.6 g above 10 m/s, where the
            // steering torque still tracks grip roughly linearly.
            if (speed > 10f && _latGAbsLP > 0.4f && _latGAbsLP < 1.6f)
            {
                float fitAlpha = (float)Math.Min(1d, dt / 20d);
                _tNum += (_torqAbsLP * _latGAbsLP - _tNum) * fitAlpha;
                _tDen += (_latGAbsLP * _latGAbsLP - _tDen) * fitAlpha;
                if (_torqFitConfidence < 10f) _torqFitConfidence += (float)dt;
            }
            float nmPerG = _tDen > 0.05f ? _tNum / _tDen : 0f;

            float steerAngle = wrapper.GetTelemetryValue<float>("SteeringWheelAngle")?.Value ?? 0f;
            float maxForceNm = wrapper.GetTelemetryValue<float>("SteeringWheelMaxForceNm")?.Value ?? 0f;
            float pctTorque = wrapper.GetTelemetryValue<float>("SteeringWheelPctTorque")?.Value ?? 0f;
            float peakForceNm = wrapper.GetTelemetryValue<float>("SteeringWheelPeakForceNm")?.Value ?? 0f;
            // Passes the in-game force scale on every update, so FFBManager sees changes made in
            // the game.
            FFBManager.SetIngameFfbFullScale(maxForceNm, peakForceNm);
            float steerAngleMax = wrapper.GetTelemetryValue<float>("SteeringWheelAngleMax")?.Value ?? 0f;
            // Normalised and sign-flipped wheel position. For example, 1.5 rad with a 4.5 rad
            // maximum gives −0.333. It is skipped when the maximum is missing or ≤ 0.1.
            if (steerAngleMax > 0.1f) FFBManager.SubmitGameWheelPosition(-steerAngle / steerAngleMax);

            float steerAbs = Math.Abs(steerAngle);
            // Rate of the steering magnitude: positive while adding lock, negative while
            // unwinding. Tiny dt is skipped to avoid dividing by almost nothing.
            if (dt > 0.0001)
            {
                float steerRate = (steerAbs - _steerAbsPrev) / (float)dt;
                _steerRateLP += (steerRate - _steerRateLP) * (float)Math.Min(1d, dt / 0.08);
            }
            _steerAbsPrev = steerAbs;
            FFBManager.SteeringAngleRad = steerAngle;
            SoloCommsLog.LogSteeringDelay("iR", steerAngle, BaseTorque, speed * 3.6f);

            // Unwinding the wheel vetoes understeer.
            float vetoTarget = Clamp01((-_steerRateLP - 0.4f) / 1f);
            _vetoLP += (vetoTarget - _vetoLP) * (float)Math.Min(1d, dt / (vetoTarget > _vetoLP ? 0.08 : 0.15));

            // The reference tracks steering magnitude only above 0.8 g. "Centered" means less than
            // 25% of max(0.2, ref); with ref 0.8 that is under 0.2 rad.
            if (latGAbs > 0.8f) _steerRefLP += (steerAbs - _steerRefLP) * (float)Math.Min(1d, dt / 30d);
            bool centered = steerAbs < 0.25f * Math.Max(0.2f, _steerRefLP);

            if (steerAbs > 0.1f && latGAbs > 0.4f)
                _steerLatGPol += (steerAngle * latG - _steerLatGPol) * (float)Math.Min(1d, dt / 30d);
            // The learned sign makes _cohLP positive when steer and lateral G share their usual
            // relation. A clearly negative value above 0.35 g, such as countersteering, marks the
            // sample incoherent.
            float steerPolarity = _steerLatGPol >= 0f ? 1f : -1f;
            _cohLP += (steerAngle * latG * steerPolarity - _cohLP) * (float)Math.Min(1d, dt / 0.15);
            bool incoherent = latGAbs > 0.35f && _cohLP < -0.03f;

            // velX defaults to 1, so a missing variable yields 0° slip rather than atan2(0, 0).
            // Using |velX| keeps the angle within ±90°.
            float velX = wrapper.GetTelemetryValue<float>("VelocityX")?.Value ?? 1f;
            float velY = wrapper.GetTelemetryValue<float>("VelocityY")?.Value ?? 0f;
            float slipDeg = speed > 5f ? (float)(Math.Atan2(velY, Math.Abs(velX)) * 180d / Math.PI) : 0f;
            // The slip gate ramps from 0 at 4° to 1 at 8° of body slip, above 8 m/s.
            float slipGate = speed > 8f ? Clamp01((Math.Abs(slipDeg) - 4f) / 4f) : 0f;

            // The envelope rises with a 0.1 s time constant. It falls in 0.15 s when the
            // understeer is released, and otherwise in 1.5 s, so it holds the recent peak G while
            // grip is being lost.
            bool envRelease = _vetoLP > 0.5f || incoherent || centered || slipGate > 0.5f;
            float envTau = _latGAbsLP > _latGEnv ? 0.1f : (envRelease ? 0.15f : 1.5f);
            _latGEnv += (_latGAbsLP - _latGEnv) * (float)Math.Min(1d, dt / envTau);

            float torqueDeficit = 0f;
            float deficitNm = 0f;
            if (nmPerG > 0.5f)
            {
                // Expected torque is nmPerG × envelope. With nmPerG 10, an envelope of 1.2 and
                // _torqAbsLP 7, expected is 12 N·m, the deficit is 0.417 and deficitNm is 5.
                float expectedNm = nmPerG * _latGEnv;
                if (expectedNm > 0.5f) torqueDeficit = 1f - _torqAbsLP / expectedNm;
                deficitNm = Math.Max(0f, expectedNm - _torqAbsLP);
            }

            // Kinematic understeer: steer angle against a per-G fit with a 1/v² term.
            float speedTerm = 1f / Math.Max(25f, speed * speed);
            // Solves the 2×2 normal equations by Cramer's rule. The fit is accepted only if the
            // determinant exceeds 10% of the diagonal product, meaning the g and g·s columns are
            // not nearly collinear, so the data covered a spread of speeds.
            float det = _sPerGDen * _kGeoZz - _kGeoXz * _kGeoXz;
            bool geoFitOk = _kGeoZz > 1e-09f && det > 0.1f * _sPerGDen * _kGeoZz;
            float steerPerG;
            float steerSpeedCoef;
            if (geoFitOk)
            {
                steerPerG = (_sPerGNum * _kGeoZz - _kGeoZy * _kGeoXz) / det;
                steerSpeedCoef = (_sPerGDen * _kGeoZy - _kGeoXz * _sPerGNum) / det;
                // The speed coefficient is clamped to 0–800 and the per-G steer is floored at
                // 0.05, so the fitted expectation stays positive.
                if (steerSpeedCoef < 0f) steerSpeedCoef = 0f;
                if (steerSpeedCoef > 800f) steerSpeedCoef = 800f;
                if (steerPerG < 0.05f) steerPerG = 0.05f;
            }
            else
            {
                // Without a usable two-term fit, this falls back to a plain slope through the
                // origin with no speed term.
                steerPerG = _sPerGDen > 0.02f ? _sPerGNum / _sPerGDen : 0f;
                steerSpeedCoef = 0f;
            }

            // Fallback expectation of 1.1 + 280/v² rad per G. At 20 m/s that is 1.8.
            float defaultSteerPerG = 1.1f + 280f * speedTerm;
            bool steerFitReady = _sPerGDen > 0.05f;
            float latGRef = Math.Max(_latGAbsLP, 0.35f);
            float steerExpected = steerFitReady && geoFitOk
                ? steerPerG * latGRef + steerSpeedCoef * latGRef * speedTerm
                : defaultSteerPerG * latGRef;
            // The expected steer never drops below 60% of the default, so a low fit cannot make
            // normal lock look like understeer.
            steerExpected = Math.Max(steerExpected, 0.6f * defaultSteerPerG * latGRef);

            // Fits only steady, coherent cornering with a small torque deficit, and only samples
            // steering less than the default expectation. This keeps understeering samples out of
            // the fit.
            if (speed > 8f && latGAbs > 0.4f && latGAbs < 1.6f && Math.Abs(_steerRateLP) < 0.6f
                && !incoherent && deficitNm < 4f && steerAbs < defaultSteerPerG * latGAbs)
            {
                float latGSpeed = latGAbs * speedTerm;
                float fitAlpha = (float)Math.Min(1d, dt / 20d);
                _sPerGNum += (steerAbs * latGAbs - _sPerGNum) * fitAlpha;
                _sPerGDen += (latGAbs * latGAbs - _sPerGDen) * fitAlpha;
                _kGeoXz += (latGAbs * latGSpeed - _kGeoXz) * fitAlpha;
                _kGeoZz += (latGSpeed * latGSpeed - _kGeoZz) * fitAlpha;
                _kGeoZy += (steerAbs * latGSpeed - _kGeoZy) * fitAlpha;
                if (_sPerGConf < 10f) _sPerGConf += (float)dt;
            }

            float kinTarget = 0f;
            // Kinematic understeer needs steer above 80% of the reference. steerLead adds 0.15 s
            // of winding rate, and a ratio to expected above 1.4 ramps to full at 2.4; for
            // example, lead 2.0 against expected 1.0 gives 0.6.
            if (speed > 10f && _latGAbsLP > 0.35f && steerAbs > 0.8f * _steerRefLP)
            {
                float steerLead = steerAbs + 0.15f * Math.Max(0f, _steerRateLP);
                float steerRatio = steerLead / Math.Max(0.1f, steerExpected);
                kinTarget = Clamp01((steerRatio - 1.4f) / 1f);
                // Above 33.3 m/s, a second, looser ramp from 2.5× to 4× the fitted steer also
                // applies, and the larger of the two targets is kept.
                if (speed > 33.3f && steerFitReady && geoFitOk)
                {
                    float fitted = steerPerG * latGRef + steerSpeedCoef * latGRef * speedTerm;
                    if (fitted > 0.01f) kinTarget = Math.Max(kinTarget, Clamp01((steerLead / fitted - 2.5f) / 1.5f));
                }
            }
            // Kinematic understeer rises with a 0.25 s time constant and falls with 0.15 s.
            _kinLP += (kinTarget - _kinLP) * (float)Math.Min(1d, dt / (kinTarget > _kinLP ? 0.25 : 0.15));

            float undTarget = 0f;
            // Torque-based target: a deficit ramp from 8 to 15 N·m multiplied by a ramp of lost G
            // from 0.1 to 0.3. A deficit of 11.5 N·m with 0.2 lost gives 0.5 × 0.5 = 0.25.
            if (_torqFitConfidence >= 5f && nmPerG > 0.5f && speed > 10f && _latGEnv > 0.5f)
            {
                float latGLost = 1f - _latGAbsLP / Math.Max(0.01f, _latGEnv);
                undTarget = Clamp01((deficitNm - 8f) / 7f) * Clamp01((latGLost - 0.1f) / 0.2f);
            }
            if (steerFitReady && geoFitOk)
            {
                float fitted = steerPerG * latGRef + steerSpeedCoef * latGRef * speedTerm;
                // Once the steer fit is usable, the torque target is also scaled by steer relative
                // to the fitted expectation, ramping from 0.8× to 1.2×.
                if (fitted > 0.01f) undTarget *= Clamp01((steerAbs / fitted - 0.8f) / 0.4f);
            }
            // The larger of the torque and kinematic targets is used. It is then reduced by the
            // unwind veto and the slip gate, and zeroed outright while incoherent or centered.
            undTarget = Math.Max(undTarget, _kinLP);
            undTarget *= (1f - _vetoLP) * (1f - slipGate);
            if (incoherent || centered) undTarget = 0f;
            _undLP += (undTarget - _undLP) * (float)Math.Min(1d, dt / (undTarget > _undLP ? 0.08 : 0.1));

            // Reference load is the expected torque, given only once the torque fit has 5 s of
            // confidence.
            float refLoadNm = _torqFitConfidence >= 5f && nmPerG > 0.5f ? nmPerG * _latGEnv : 0f;
            // Hysteresis between 0.05 and 0.02 defines an understeer episode. During an episode,
            // the largest fraction of the reference torque that has been lost is kept.
            if (_undLP > 0.05f)
            {
                if (!_undEpisode)
                {
                    _undEpisode = true;
                    _undLostFracMax = 0f;
                }
                if (refLoadNm > 0.5f)
                    _undLostFracMax = Math.Max(_undLostFracMax, Clamp01(1f - _torqAbsLP / refLoadNm));
            }
            else if (_undLP < 0.02f)
            {
                _undEpisode = false;
                _undLostFracMax = 0f;
            }

            // Lifting off the throttle during an understeer episode releases the effect.
            float throttle = wrapper.GetTelemetryValue<float>("Throttle")?.Value ?? 0f;
            // The peak decays at 1 per second, so a lift holds the release until peak − throttle
            // falls back to 0.3. A full lift from 1 to 0 releases for about 0.7 s; a lift from 0.9
            // to 0.5 releases for about 0.1 s.
            _throttlePeak = Math.Max(throttle, _throttlePeak - (float)dt);
            float undRelease = _undEpisode && _throttlePeak - throttle > 0.3f ? 0f : 1f;
            FFBManager.UndersteerIntensity = _undLP * undRelease;
            FFBManager.SetUndersteerRefLoad(refLoadNm, _undLostFracMax);

            // --- Oversteer from body slip angle ---
            float slipAbs = Math.Abs(slipDeg);
            // The slip reference is a 30 s average of the small slip (under 3°) seen in coherent
            // cornering above 0.5 g. The threshold is 1.5 + 2 × ref, so a ref of 1° gives 3.5°.
            if (speed > 10f && latGAbs > 0.5f && slipAbs < 3f && !incoherent)
                _slipRefLP += (slipAbs - _slipRefLP) * (float)Math.Min(1d, dt / 30d);
            float slipThreshold = 1.5f + 2f * _slipRefLP;
            if (dt > 0.0001)
            {
                float slipRate = (slipAbs - _slipAbsPrev) / (float)dt;
                _slipRateLP += (slipRate - _slipRateLP) * (float)Math.Min(1d, dt / 0.08);
            }
            _slipAbsPrev = slipAbs;
            // Adds 0.15 s of slip growth, capped at 6°, so the effect starts while the slide is
            // building.
            float slipLead = slipAbs + Math.Min(6f, Math.Max(0f, _slipRateLP) * 0.15f);
            float osTarget = 0f;
            if (speed > 8f)
                osTarget = Clamp01((slipLead - slipThreshold) / 4f) * Clamp01((28f - slipAbs) / 8f);
            _osLP += (osTarget - _osLP) * (float)Math.Min(1d, dt / (osTarget > _osLP ? 0.035 : 0.2));
            FFBManager.OversteerIntensity = _osLP;
            // Lockup, wheelspin and traction control are always zeroed for this sim.
            FFBManager.LockupIntensity = 0f;
            FFBManager.WheelSpinIntensity = 0f;
            FFBManager.TcActive = false;

            // --- Gear-shift click ---
            int gear = e.TelemetryInfo.Gear.Value;
            // Clicks on any gear change except into gear 0, and never on the first sample after a
            // reset.
            if (_previousGear != int.MinValue && gear != _previousGear && gear != 0)
                FFBManager.TriggerGearShiftTick();
            _previousGear = gear;

            // Only the rumble and road torques go into the sample stream. Every other effect
            // reaches FFBManager through the properties set above.
            float submittedNm = rumbleNm + roadNm;
            _effectsSample[0] = submittedNm;
            FFBManager.SubmitSampleBatch(_effectsSample, 1);

            // Each index must line up with the same position in TlmColumns.
            if (DdsTelemetryLog.Enabled)
            {
                float[] values = _tlmValues;
                values[0] = (float)(dt * 1000d);
                values[1] = BaseTorque;
                values[2] = speed;
                values[3] = rpm;
                values[4] = gear;
                values[5] = latAccel;
                values[6] = vertAccel;
                values[7] = steerAngle;
                values[8] = velX;
                values[9] = velY;
                values[10] = surfaceMaterial;
                values[11] = pitchLF;
                values[12] = pitchLR;
                values[13] = pitchRF;
                values[14] = pitchRR;
                values[15] = shockVelLF;
                values[16] = shockVelLR;
                values[17] = shockVelRF;
                values[18] = shockVelRR;
                values[19] = rollRaw;
                values[20] = _volSmoothLF;
                values[21] = _volSmoothLR;
                values[22] = _volSmoothRF;
                values[23] = _volSmoothRR;
                values[24] = rumbleNorm;
                values[25] = rumbleNm;
                values[26] = chosenDiff;
                values[27] = roadNm;
                values[28] = engineHz;
                values[29] = latG;
                values[30] = roll;
                values[31] = _rollLP;
                values[32] = _shockRollBaseline;
                values[33] = rollPerG;
                values[34] = _rollFitConfidence;
                values[35] = transientG;
                values[36] = _baseTorqueLP;
                values[37] = vertDev;
                values[38] = _vertAccelLP;
                values[39] = _torqAbsLP;
                values[40] = _latGAbsLP;
                values[41] = nmPerG;
                values[42] = _torqFitConfidence;
                values[43] = torqueDeficit;
                values[44] = deficitNm;
                values[45] = _steerRateLP;
                values[46] = _vetoLP;
                values[47] = _latGEnv;
                values[48] = _cohLP;
                values[49] = centered ? 1f : 0f;
                values[50] = incoherent ? 1f : 0f;
                values[51] = steerExpected;
                values[52] = kinTarget;
                values[53] = _kinLP;
                values[54] = undTarget;
                values[55] = _undLP;
                values[56] = slipDeg;
                values[57] = _slipRefLP;
                values[58] = _slipRateLP;
                values[59] = osTarget;
                values[60] = _osLP;
                values[61] = submittedNm;
                values[62] = maxForceNm;
                values[63] = pctTorque;
                values[64] = peakForceNm;
                values[65] = refLoadNm;
                values[66] = _undLostFracMax;
                values[67] = throttle;
                values[68] = undRelease;
                values[69] = steerAngleMax;
                values[70] = FFBManager.LastGameWheelPosition;
                DdsTelemetryLog.LogInput("iRacing", TlmColumns, values);
            }

            // Counts every on-track update whether or not logging is enabled, so the readout
            // appears every 18th call.
            _diagCounter++;
            if (_diagCounter < 18) return;
            _diagCounter = 0;
            if (!SoloCommsLog.Enabled) return;

            CultureInfo inv = CultureInfo.InvariantCulture;
            SoloCommsLog.Log(string.Format(inv,
                "RUMBLE: pitchHz=LF{0:0.0}/LR{1:0.0}/RF{2:0.0}/RR{3:0.0}  carrierHz=LF{4:0.0}/LR{5:0.0}/RF{6:0.0}/RR{7:0.0}  vol=LF{8:0.00}/LR{9:0.00}/RF{10:0.00}/RR{11:0.00}  L={12:+0.00;-0.00;0.00} R={13:+0.00;-0.00;0.00} norm={14:+0.00;-0.00;0.00} gain={15:0.00} torque={16:+0.00;-0.00;0.00}Nm",
                new object[]
                {
                    pitchLF, pitchLR, pitchRF, pitchRR,
                    carrierLF, carrierLR, carrierRF, carrierRR,
                    _volSmoothLF, _volSmoothLR, _volSmoothRF, _volSmoothRR,
                    leftRumble, rightRumble, rumbleNorm, FFBManager.RumbleStripGain, rumbleNm
                }));
            SoloCommsLog.Log(string.Format(inv,
                "ROAD:   shock(m/s)=LF{0:+0.0000;-0.0000;0.0000}/LR{1:+0.0000;-0.0000;0.0000}/RF{2:+0.0000;-0.0000;0.0000}/RR{3:+0.0000;-0.0000;0.0000}  frontDiff={4:+0.0000;-0.0000;0.0000} rearDiff={5:+0.0000;-0.0000;0.0000} chosen={6:+0.0000;-0.0000;0.0000} gain={7:0.00} scale={8:0.0} torque={9:+0.000;-0.000;0.000}Nm",
                new object[]
                {
                    shockVelLF, shockVelLR, shockVelRF, shockVelRR,
                    frontDiff, rearDiff, chosenDiff, FFBManager.RoadTextureGain, 120f, roadNm
                }));
            // The cornering/understeer line is written only when one of those gains is above 0.
            // "coh" prints 1 when coherent. "res" is BaseTorque·(1 − master gain) − last written
            // value · master gain.
            if (FFBManager.CorneringForceGain > 0f || FFBManager.UndersteerGain > 0f)
            {
                SoloCommsLog.Log(string.Format(inv,
                    "CF:     latG={0:+0.00;-0.00;0.00}  rollLP(m)={1:+0.0000;-0.0000;0.0000} base={2:+0.0000;-0.0000;0.0000} mmPerG={3:+0.0;-0.0;0.0} conf={4:0.00} trans={5:+0.00;-0.00;0.00}  out={6:+0.00;-0.00;0.00} gain={7:0.000}  baseNm={8:+0.0;-0.0;0.0} baseAvg={9:0.00}  und={10:0.00} nmPerG={11:0.00} deficit={12:+0.00;-0.00;0.00} defNm={13:0.0} sRate={14:+0.0;-0.0;0.0} veto={15:0.00} env={16:0.00} steer={17:+0.00;-0.00;0.00} coh={18} kin={19:0.00} spd={20:0.0} sExp={21:0.00} tele={22:+0.0;-0.0;0.0} res={23:+0.0;-0.0;0.0} slip={24:+0.0;-0.0;0.0} ovr={25:0.00} tconf={26:0.0} undGain={27:0.000}",
                    new object[]
                    {
                        latG, _rollLP, _shockRollBaseline, rollPerG * 1000f, _rollFitConfidence, transientG,
                        FFBManager.CorneringLatG, FFBManager.CorneringForceGain, BaseTorque, _baseTorqueLP,
                        _undLP, nmPerG, torqueDeficit, deficitNm, _steerRateLP, _vetoLP, _latGEnv, steerAngle,
                        incoherent ? 0 : 1, _kinLP, speed, steerExpected, FFBManager.LastWrittenValue,
                        BaseTorque * (1f - FFBManager.TelemetryMasterGain) - FFBManager.LastWrittenValue * FFBManager.TelemetryMasterGain,
                        slipDeg, _osLP, _torqFitConfidence, FFBManager.UndersteerGain
                    }));
            }
        }
    }
}
