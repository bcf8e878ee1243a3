/*
 * Turns each physics snapshot into force-feedback effect parameters. Process runs once per tick:
 * it measures the real time since the previous call, then works through numbered stages that write
 * values into static FFBManager properties or fire its one-shot triggers. Only road texture and
 * kerb torque are summed into the sample passed to SubmitSampleBatch; the other effects go out as
 * intensities, frequencies or flags. The understeer and oversteer detectors depend on filters and
 * slow running fits held in fields, so calls must arrive in time order on one instance. Reset
 * returns outputs to neutral and zeroes the fast filters but keeps the learned fits, the
 * steering-unit latch and the slow references.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace RaceDirector.Classes.Sims
{
    // Assetto Corsa FFB effects derived from the shared-memory physics page.
    //
    // Input: ACRSharedMemory.Physics at ~333 Hz (3 ms)
    //   FinalFF, Gas, Brake, Gear, Rpms, Abs, AbsInAction, TcInAction, SpeedKmh,
    //   WheelAngularSpeed[4], LocalVelocity[3], AccG[3], NumberOfTyresOut, PitLimiterOn,
    //   SteerAngle, KerbVibration, SuspensionTravel[4], CurrentMaxRpm
    internal sealed class AcFfbProcessor
    {
        /// <summary>
        /// Tag passed to the steering-delay log and written into the diagnostic log lines; the
        /// per-tick telemetry log uses a fixed tag instead.
        /// </summary>
        private readonly string _simName;
        /// <summary>
        /// One-element buffer reused for every SubmitSampleBatch call, so submitting the summed
        /// effect torque needs no new array each tick.
        /// </summary>
        private readonly float[] _effectsSample = new float[1];

        // Suspension velocity via finite difference on SuspensionTravel[4]
        private float _prevTravelLF, _prevTravelRF, _prevTravelLR, _prevTravelRR;
        /// <summary>
        /// Stopwatch timestamp of the previous Process call; zero means no call yet, which makes
        /// the first tick assume a nominal 1/333 s interval. Reset does not clear it.
        /// </summary>
        private long _lastTicks;

        // Track gear changes for shift tick
        private int _prevGear = int.MinValue;
        /// <summary>
        /// False until one travel sample has been stored, so the tick that sets it yields zero
        /// shock velocities instead of differencing against a zero baseline. Reset clears it.
        /// </summary>
        private bool _haveTravelBaseline;

        // Consecutive ticks spent at the rev limit
        private int _revLimitHoldTicks;

        // Game torque vs lateral g fit
        private float _torqAbsLP;
        /// <summary>
        /// Lateral g magnitude smoothed with the same 0.12 s time constant as _torqAbsLP, so both
        /// fit inputs lag equally.
        /// </summary>
        private float _latGAbsLP;
        /// <summary>
        /// _tNum and _tDen are slow (20 s) running means of torque·g and g², so their ratio is the
        /// least-squares slope of game torque per g through the origin.
        /// </summary>
        private float _tNum;
        private float _tDen;
        /// <summary>
        /// Seconds of valid fit samples, capped at 10; the torque-based understeer path waits for 5
        /// s of them. Reset leaves this and the fit sums untouched.
        /// </summary>
        private float _torqFitConfidence;

        // Understeer detection state
        private float _undLP;
        /// <summary>
        /// Previous |steer| in radians, the baseline for the steering-rate derivative.
        /// </summary>
        private float _steerAbsPrev;
        private float _steerRateLP;
        /// <summary>
        /// Lateral-g envelope that follows rises of _latGAbsLP quickly and decays slowly; it gives
        /// the grip level the torque fit predicts against.
        /// </summary>
        private float _latGEnv;
        /// <summary>
        /// Slow mean of steer·latG. Its sign records which steering direction normally goes with
        /// which lateral-g sign, so no sign convention is assumed for either channel.
        /// </summary>
        private float _steerLatGPol;
        private float _vetoLP;
        private float _cohLP;
        /// <summary>
        /// _sPerGNum, _sPerGDen and the _kGeo fields are running means for a two-parameter
        /// least-squares fit steer ≈ sPerG·g + kGeo·g/v², with z = g/v²: Num = E[s·g], Den = E[g²],
        /// Xz = E[g·z], Zz = E[z²], Zy = E[s·z].
        /// </summary>
        private float _sPerGNum;
        private float _sPerGDen;
        private float _kGeoXz;
        private float _kGeoZz;
        private float _kGeoZy;
        /// <summary>
        /// Seconds of steering-fit learning, capped at 10; it is only reported in the diagnostic
        /// log.
        /// </summary>
        private float _sPerGConf;
        /// <summary>
        /// Smoothed kinematic understeer score, rising with a 0.25 s and falling with a 0.15 s time
        /// constant.
        /// </summary>
        private float _kinLP;

        // Oversteer detection state
        private float _osLP;
        /// <summary>
        /// Previous |body slip| in degrees, the baseline for the slip-rate derivative.
        /// </summary>
        private float _slipAbsPrev;
        private float _slipRateLP;

        /// <summary>
        /// Latched true once any |SteerAngle| above 1.5 is seen. After that the channel is read as
        /// radians; before that it is read as a normalized value and scaled by 4. Reset does not
        /// clear the latch.
        /// </summary>
        private bool _steerIsRadians;
        /// <summary>
        /// Ticks left before another bottoming thump may fire; 80 ticks is about 0.24 s at 3 ms per
        /// tick.
        /// </summary>
        private int _bottomingRefractoryTicks;
        /// <summary>
        /// Slow average of vertical g for the fallback bottoming detector; a thump fires on the
        /// deviation from it.
        /// </summary>
        private float _vertGLP;
        /// <summary>
        /// Counts Process calls so the diagnostic lines are written on every fifth tick.
        /// </summary>
        private int _diagCounter;

        /// <summary>
        /// Reads one telemetry array slot and gives 0 when the array is null or too short, so the
        /// log row is filled without per-field checks.
        /// </summary>
        private static float TlmAt(float[] a, int i) => a != null && i < a.Length ? a[i] : 0f;

        // Max RPM from car data; 0 = unknown
        public int MaxRpm { get; set; }
        // Per-wheel suspension max travel (m); when set, bottoming is detected from the
        // travel reaching that limit
        public float[] SuspensionMaxTravel { get; set; }
        // Per-wheel tyre radius (m); falls back to an approximate radius when missing
        public float[] TyreRadius { get; set; }

        /// <summary>
        /// Wheel index follows the telemetry order FL, FR, RL, RR.
        /// </summary>
        private float RadiusFor(int wheel)
        {
            // The per-car radius is used only when at least four entries exist and this one
            // exceeds 5 cm; otherwise the 0.33 m default applies, so a null array gives 0.33 m for
            // every wheel.
            return TyreRadius != null && TyreRadius.Length >= 4 && TyreRadius[wheel] > 0.05f
                ? TyreRadius[wheel]
                : ApproxTyreRadius;
        }

        public AcFfbProcessor(string simName)
        {
            _simName = simName;
        }

        /// <summary>
        /// Submits one zero torque sample and clears engine, ABS, rev-limiter and auxiliary effect
        /// state in FFBManager. It also zeroes the derivative baselines and fast filters. The slow
        /// fits, steering envelope, slip reference, polarity, unit latch and last timestamp keep
        /// their values.
        /// </summary>
        public void Reset()
        {
            _effectsSample[0] = 0f;
            FFBManager.SubmitSampleBatch(_effectsSample, 1);
            FFBManager.EngineVibFreqHz = 0f;
            FFBManager.EngineVibAmplitudeNm = 0f;
            FFBManager.AbsActive = false;
            // 1 is also what Process uses when the game's ABS level is at or below 0.01, so this
            // matches the no-setting case.
            FFBManager.AbsIntensity = 1f;
            FFBManager.RevLimiterActive = false;
            FFBManager.ResetAuxEffects();
            // Makes the next travel sample a fresh baseline instead of differencing it against the
            // pre-reset one.
            _haveTravelBaseline = false;
            // int.MinValue marks "no previous gear", so the first gear read after a reset fires no
            // shift tick.
            _prevGear = int.MinValue;
            _revLimitHoldTicks = 0;
            _bottomingRefractoryTicks = 0;
            _vertGLP = 0f;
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
            _slipAbsPrev = 0f;
            _slipRateLP = 0f;
        }

        /// <summary>
        /// Call once per physics snapshot, in time order. Filters use Math.Min(1, dt/tau) with the
        /// measured interval, so irregular call rates still give the intended smoothing. For
        /// example, at 3 ms per tick a 0.12 s filter moves 2.5% of the way toward its input on each
        /// call.
        /// </summary>
        public void Process(ACRSharedMemory.Physics phys)
        {
            long nowTicks = Stopwatch.GetTimestamp();
            double dt;
            // The first call has no previous timestamp, so it assumes the nominal 333 Hz tick.
            if (_lastTicks == 0)
                dt = 1.0 / 333.0;
            else
                dt = (double)(nowTicks - _lastTicks) / Stopwatch.Frequency;
            _lastTicks = nowTicks;

            // Caps the step after a stall, so one late call moves each filter at most 0.05/tau of
            // the way (for example 42% for a 0.12 s filter) instead of jumping straight to its
            // input.
            if (dt > 0.05) dt = 0.05; // cap at 50ms in case of stall

            // 
            // 5. Suspension / road texture  SuspensionTravel[4]
            //    Velocity = (travel[i] - travelPrev[i]) / dt
            //    Road texture: differential suspension velocity front-rear
            // 
            // SuspensionTravel order: [0]=FL, [1]=FR, [2]=RL, [3]=RR
            float roadTextureEffect = 0f,
                  shockVelLF = 0f, shockVelRF = 0f, shockVelLR = 0f, shockVelRR = 0f,
                  frontDiff = 0f, rearDiff = 0f, roadVelDiff = 0f;

            // Needs all four corners; with fewer, road texture stays zero and the old baseline is
            // kept.
            if (phys.SuspensionTravel != null && phys.SuspensionTravel.Length >= 4)
            {
                float travelLF = phys.SuspensionTravel[0];
                float travelRF = phys.SuspensionTravel[1];
                float travelLR = phys.SuspensionTravel[2];
                float travelRR = phys.SuspensionTravel[3];

                // Finite difference per corner: 0.6 mm more travel over 3 ms gives 0.0006·333 ≈
                // 0.2 m/s.
                if (_haveTravelBaseline && dt > 0.0001)
                {
                    float invDt = (float)(1.0 / dt);
                    shockVelLF = (travelLF - _prevTravelLF) * invDt;
                    shockVelRF = (travelRF - _prevTravelRF) * invDt;
                    shockVelLR = (travelLR - _prevTravelLR) * invDt;
                    shockVelRR = (travelRR - _prevTravelRR) * invDt;

                    // Reject implausible shock velocities caused by glitched travel values
                    if (TelemetrySanity.ShocksPlausible("Assetto Corsa", "derived suspension velocity", 1000f,
                        shockVelLF, shockVelLR, shockVelRF, shockVelRR))
                    {
                        // Left-right differences per axle. A one-sided bump gives a large value,
                        // while both wheels moving together cancel out. They stay zero when the
                        // plausibility check fails, which silences road texture for that tick.
                        frontDiff = shockVelRF - shockVelLF;
                        rearDiff = shockVelRR - shockVelLR;
                    }

                    // Use the larger front-rear differential
                    roadVelDiff = Math.Abs(frontDiff) >= Math.Abs(rearDiff) ? frontDiff : rearDiff;

                    // With gain 1, a 0.05 m/s differential gives 0.05·120 = 6 torque units; the
                    // sign follows the chosen axle's right-minus-left difference.
                    roadTextureEffect = roadVelDiff * FFBManager.RoadTextureGain * 120f;
                }

                // The baseline updates even when the velocities were rejected, so a single
                // glitched travel value enters only this difference and the next one.
                _prevTravelLF = travelLF;
                _prevTravelRF = travelRF;
                _prevTravelLR = travelLR;
                _prevTravelRR = travelRR;
                _haveTravelBaseline = true;
            }

            // 
            // 6. Kerb vibration effect from the game's kerb channel
            // 
            float kerbEffect = phys.KerbVibration * FFBManager.RumbleStripGain * FFBManager.OutputRange;

            // 
            // 7. Engine vibration: frequency follows RPM
            // 
            float engineMaxRpm = MaxRpm > 0 ? MaxRpm : (phys.CurrentMaxRpm > 0f ? phys.CurrentMaxRpm : 0f);
            float rpm = phys.Rpms;
            float engFreqHz;
            // Below 300 rpm, or with no max rpm above 300, the engine vibration frequency is zero.
            if (rpm < 300f || engineMaxRpm <= 300f)
            {
                engFreqHz = 0f;
            }
            else
            {
                // Maps 300 rpm to max onto 16 to 30 Hz. With max 8000, 4150 rpm gives 3850/7700 =
                // 0.5, so 23 Hz; above max the fraction is held at 1.
                float rpmFraction = Math.Min(1f, (rpm - 300f) / (engineMaxRpm - 300f));
                engFreqHz = 16f + rpmFraction * 14f;
            }
            FFBManager.EngineVibFreqHz = engFreqHz;
            // Amplitude depends only on gain and output range; rpm changes only the frequency.
            FFBManager.EngineVibAmplitudeNm = FFBManager.EngineVibrationGain * FFBManager.OutputRange * 0.5f;

            // 
            // 8. ABS pulse effect
            // 
            FFBManager.AbsActive = phys.AbsInAction != 0;

            float absRaw = phys.Abs;
            // The game's ABS level becomes the intensity when above 0.01, capped at 1; a zero
            // level falls back to full intensity.
            float absIntensFrac = absRaw > 0.01f ? Math.Min(1f, absRaw) : 1f;
            FFBManager.AbsIntensity = absIntensFrac;

            // 
            // 9. Rev limiter: active after 10 ticks at >= 99.5% of max RPM,
            //    released below 97%
            // 
            if (engineMaxRpm > 0 && rpm >= engineMaxRpm * 0.995f)
            {
                // The counter saturates at 10, so the limiter engages after 10 consecutive ticks
                // (about 30 ms at 3 ms per tick) at or above 99.5% of max.
                if (_revLimitHoldTicks < 10) _revLimitHoldTicks++;
            }
            else if (rpm < engineMaxRpm * 0.97f)
            {
                // Between 97% and 99.5% the counter keeps its value, which gives hysteresis: with
                // max 8000 rpm the limiter stays on at 7900 and releases below 7760. With max rpm
                // 0 neither branch runs, so the count stays where it was.
                _revLimitHoldTicks = 0;
            }
            FFBManager.RevLimiterActive = _revLimitHoldTicks >= 10;

            // 
            // 10. Gear change detection (used for shift tick effect)
            // 
            int gear = phys.Gear;
            // Fires on any change of the gear value except a change to 1, and never on the first
            // tick after construction or Reset.
            if (_prevGear != int.MinValue && gear != _prevGear && gear != 1)
            {
                // Trigger shift tick via FFBManager event
                FFBManager.TriggerGearShiftTick();
            }
            _prevGear = gear;

            // 
            // 11. Traction control and pit limiter state
            // 
            float speedMs = phys.SpeedKmh / 3.6f;
            FFBManager.TcActive = phys.TcInAction != 0;
            // TC uses only the on/off flag, so its intensity is always 1.
            FFBManager.TcIntensity = 1f;

            // The pit limiter effect stays off at or below 1 m/s even when the game's limiter flag
            // is set.
            bool pitLimiterActive = phys.PitLimiterOn != 0 && speedMs > 1f;
            FFBManager.PitLimiterActive = pitLimiterActive;

            // 
            // 12. Lockup / wheelspin detection from wheel surface speed vs car speed
            // 
            float lockupIntens = 0f, lockupFreq = 25f;
            // These default frequencies are what FFBManager receives when the lockup or spin
            // condition is not met.
            float spinIntens = 0f, spinFreq = 30f;

            float lockupRr = 0f, lockupRl = 0f, lockupFr = 0f, lockupFl = 0f;

            if (phys.WheelAngularSpeed != null && phys.WheelAngularSpeed.Length >= 4)
            {
                // WheelAngularSpeed order: [0]=FL, [1]=FR, [2]=RL, [3]=RR
                lockupFl = Math.Abs(phys.WheelAngularSpeed[0]) * RadiusFor(0);
                lockupFr = Math.Abs(phys.WheelAngularSpeed[1]) * RadiusFor(1);
                lockupRl = Math.Abs(phys.WheelAngularSpeed[2]) * RadiusFor(2);
                lockupRr = Math.Abs(phys.WheelAngularSpeed[3]) * RadiusFor(3);

                // Lockup: braking and a front wheel running below the car's own speed
                if (phys.Brake > 0.20f && speedMs > 5f)
                {
                    float minFrontSpeed = Math.Min(lockupFl, lockupFr);
                    // Lockup example: car at 20 m/s with the slowest front wheel at 4.5 m/s gives
                    // a fraction of 0.225, so intensity (0.45−0.225)/0.45 = 0.5. A wheel at 45% or
                    // more of car speed gives zero.
                    float slipFraction = minFrontSpeed / Math.Max(speedMs, 1f);
                    lockupIntens = Clamp01((0.45f - slipFraction) / 0.45f);
                    // Frequency is 10 + 0.5·v clamped to 12..35 Hz, so 20 Hz at 20 m/s.
                    lockupFreq = Math.Max(12f, Math.Min(35f, 10f + speedMs * 0.5f));
                }

                // Wheelspin: throttle with a rear wheel running ahead of the car
                if (phys.Gas > 0.20f)
                {
                    float peakRearWheel = Math.Max(lockupRl, lockupRr);
                    float overspeed = peakRearWheel - speedMs;
                    // Spin example: rear wheel at 30 m/s and car at 25 m/s gives an overspeed of
                    // 5, so intensity (5−1.5)/6 ≈ 0.58 and frequency 20 + 10 = 30 Hz. Intensity is
                    // zero below 1.5 m/s overspeed and full from 7.5 m/s.
                    spinIntens = Clamp01((overspeed - 1.5f) / 6f);
                    spinFreq = 20f + Math.Min(25f, Math.Max(0f, overspeed) * 2f);
                }
            }

            FFBManager.LockupIntensity = lockupIntens;
            FFBManager.LockupFreqHz = lockupFreq;
            FFBManager.WheelSpinIntensity = spinIntens;
            FFBManager.WheelSpinFreqHz = spinFreq;

            // 
            // 13. Game torque vs lateral g fit
            //    AccG[0] is lateral acceleration in g
            // 
            float latG = phys.AccG != null && phys.AccG.Length >= 1 ? phys.AccG[0] : 0f;
            float absLatG = Math.Abs(latG);
            // The game's normalized force scaled to output torque. It is the torque signal for the
            // understeer fit and the logs, and is not part of the submitted sample.
            float baseNm = phys.FinalFF * FFBManager.OutputRange;
            float dtF = (float)dt;

            // Both signals get the same 0.12 s low-pass so the fit compares them with equal lag.
            _torqAbsLP += (Math.Abs(baseNm) - _torqAbsLP) * Math.Min(1f, dtF / 0.12f);
            _latGAbsLP += (absLatG - _latGAbsLP) * Math.Min(1f, dtF / 0.12f);
            // Learns only in the 0.4..1.6 g band above 10 m/s; fitAlpha's 20 s time constant makes
            // the fit a slow running average.
            if (speedMs > 10f && _latGAbsLP > 0.4f && _latGAbsLP < 1.6f)
            {
                float fitAlpha = Math.Min(1f, dtF / 20f);
                _tNum += (_torqAbsLP * _latGAbsLP - _tNum) * fitAlpha;
                _tDen += (_latGAbsLP * _latGAbsLP - _tDen) * fitAlpha;
                if (_torqFitConfidence < 10f) _torqFitConfidence += dtF;
            }
            // Example: E[T·g] = 8 and E[g²] = 1 give 8 torque units per g. With a denominator at
            // or below 0.05 the slope is reported as 0.
            float kPerG = _tDen > 0.05f ? _tNum / _tDen : 0f;

            // 
            // 14. Steering angle, steering rate and coherence with lateral g
            // 
            if (Math.Abs(phys.SteerAngle) > 1.5f) _steerIsRadians = true;
            // A normalized 0.2 becomes 0.8 rad; once a value above 1.5 has appeared, the raw
            // channel is used as is for all later ticks.
            float steerEff = _steerIsRadians ? phys.SteerAngle : phys.SteerAngle * 4f;
            // The game wheel position is forwarded only while the channel is treated as
            // normalized.
            if (!_steerIsRadians) FFBManager.SubmitGameWheelPosition(phys.SteerAngle);
            float steerAbs = Math.Abs(steerEff);
            if (dt > 0.0001)
            {
                // Rate of change of |steer|: positive while winding on lock, negative while
                // unwinding; smoothed over 0.08 s.
                float steerRate = (steerAbs - _steerAbsPrev) / dtF;
                _steerRateLP += (steerRate - _steerRateLP) * Math.Min(1f, dtF / 0.08f);
            }
            _steerAbsPrev = steerAbs;

            FFBManager.SteeringAngleRad = steerEff;
            SoloCommsLog.LogSteeringDelay(_simName, steerEff, baseNm, phys.SpeedKmh);

            // Steering being unwound quickly vetoes understeer
            float vetoTarget = Clamp01((-_steerRateLP - 0.4f) / 1f);
            _vetoLP += (vetoTarget - _vetoLP) * Math.Min(1f, dtF / (vetoTarget > _vetoLP ? 0.08f : 0.15f));

            // The steering envelope reference learns only above 0.8 g, over 30 s.
            if (absLatG > 0.8f) _steerRefLP += (steerAbs - _steerRefLP) * Math.Min(1f, dtF / 30f);
            // Steering counts as centered below a quarter of the reference, with the reference
            // floored at 0.2 rad. At the 0.8 rad start value the cutoff is 0.2 rad, and it never
            // drops below 0.05 rad.
            bool centered = steerAbs < 0.25f * Math.Max(0.2f, _steerRefLP);

            // Learn the sign relation between steering and lateral g; counter-steer breaks it
            if (steerAbs > 0.1f && absLatG > 0.4f) _steerLatGPol += (steerEff * latG - _steerLatGPol) * Math.Min(1f, dtF / 30f);
            // Polarity starts at +1 because the learned mean begins at zero.
            float polarity = _steerLatGPol >= 0f ? 1f : -1f;
            // Coherence stays positive while steering and lateral g keep their learned relation,
            // and goes negative when steering opposes it, as in counter-steer; smoothed over 0.15
            // s.
            _cohLP += (steerEff * latG * polarity - _cohLP) * Math.Min(1f, dtF / 0.15f);
            bool incoherent = absLatG > 0.35f && _cohLP < -0.03f;

            float slipDeg = 0f;
            if (phys.LocalVelocity != null && phys.LocalVelocity.Length >= 3 && speedMs > 5f)
                slipDeg = (float)(Math.Atan2(phys.LocalVelocity[0], Math.Abs(phys.LocalVelocity[2])) * 180.0 / Math.PI);
            // The oversteer veto ramps from 4° to 8° of slip and only applies above 8 m/s; it
            // suppresses understeer during slides.
            float osVeto = speedMs > 8f ? Clamp01((Math.Abs(slipDeg) - 4f) / 4f) : 0f;

            // 
            // 15. Understeer: game torque falls short of what the lateral g predicts,
            //     or the steering goes well beyond what the lateral g needs
            // 
            bool holdEnvelope = _vetoLP > 0.5f || incoherent || centered || osVeto > 0.5f;
            // Rises always track at 0.1 s. Falls use 0.15 s while any veto or centered condition
            // holds, and 1.5 s otherwise.
            float envTau = _latGAbsLP > _latGEnv ? 0.1f : (holdEnvelope ? 0.15f : 1.5f);
            _latGEnv += (_latGAbsLP - _latGEnv) * Math.Min(1f, dtF / envTau);

            float torqDeficit = 0f;
            float deficitNm = 0f;
            if (kPerG > 0.5f)
            {
                // With 8 per g and a 1.2 g envelope, 9.6 is expected; a smoothed torque of 4 then
                // gives deficitNm 5.6 and torqDeficit 1 − 4/9.6 ≈ 0.58.
                float expectedNm = kPerG * _latGEnv;
                if (expectedNm > 0.5f) torqDeficit = 1f - _torqAbsLP / expectedNm;
                deficitNm = Math.Max(0f, expectedNm - _torqAbsLP);
            }

            // Expected steering per g: linear term plus a speed-dependent geometric term
            float invSpeedSq = 1f / Math.Max(25f, speedMs * speedMs);
            float geoDet = _sPerGDen * _kGeoZz - _kGeoXz * _kGeoXz;
            // The fit is accepted only when det exceeds 10% of Den·Zz, that is, when the squared
            // correlation of g and g/v² is below 0.9. Otherwise the two slopes cannot be told
            // apart.
            bool geoFitValid = _kGeoZz > 1e-09f && geoDet > 0.1f * _sPerGDen * _kGeoZz;
            float sPerG = 0f;
            float kGeo = 0f;
            if (geoFitValid)
            {
                // Cramer's rule on the 2×2 normal equations; the results are then clamped to kGeo
                // 0..800 and sPerG at least 0.05.
                sPerG = (_sPerGNum * _kGeoZz - _kGeoZy * _kGeoXz) / geoDet;
                kGeo = (_sPerGDen * _kGeoZy - _kGeoXz * _sPerGNum) / geoDet;
                if (kGeo < 0f) kGeo = 0f;
                if (kGeo > 800f) kGeo = 800f;
                if (sPerG < 0.05f) sPerG = 0.05f;
            }
            else
            {
                // Without a usable two-term fit, falls back to a one-parameter slope through the
                // origin.
                sPerG = _sPerGDen > 0.02f ? _sPerGNum / _sPerGDen : 0f;
                kGeo = 0f;
            }

            // Bound on steering per g: at 20 m/s it is 1.1 + 280/400 = 1.8 rad, and at or below 5
            // m/s it is 12.3 rad.
            float steerLimitPerG = 1.1f + 280f * invSpeedSq;
            bool steerFitReady = _sPerGDen > 0.05f;
            // The 0.35 g floor keeps expected steering from collapsing toward zero on straights.
            float latGRef = Math.Max(_latGAbsLP, 0.35f);
            float steerExpected = steerFitReady && geoFitValid
                ? sPerG * latGRef + kGeo * latGRef * invSpeedSq
                : steerLimitPerG * latGRef;
            // Expected steering never drops below 60% of the bound, so a low learned fit alone
            // cannot make ordinary steering look excessive.
            steerExpected = Math.Max(steerExpected, 0.6f * steerLimitPerG * latGRef);

            // Learns only in steady, coherent cornering with a small torque deficit and steering
            // inside the bound, so understeer moments do not teach the fit to expect more
            // steering.
            if (speedMs > 8f && absLatG > 0.4f && absLatG < 1.6f && Math.Abs(_steerRateLP) < 0.6f
                && !incoherent && deficitNm < 4f && steerAbs < steerLimitPerG * absLatG)
            {
                // geoTerm is z = g/v², the regressor for the speed-dependent term.
                float geoTerm = absLatG * invSpeedSq;
                float learnAlpha = Math.Min(1f, dtF / 20f);
                _sPerGNum += (steerAbs * absLatG - _sPerGNum) * learnAlpha;
                _sPerGDen += (absLatG * absLatG - _sPerGDen) * learnAlpha;
                _kGeoXz += (absLatG * geoTerm - _kGeoXz) * learnAlpha;
                _kGeoZz += (geoTerm * geoTerm - _kGeoZz) * learnAlpha;
                _kGeoZy += (steerAbs * geoTerm - _kGeoZy) * learnAlpha;
                if (_sPerGConf < 10f) _sPerGConf += dtF;
            }

            // Kinematic gate: steering well beyond the expected amount
            float kinTarget = 0f;
            // The kinematic score applies only above 10 m/s and 0.35 g, with steering at least 80%
            // of the envelope reference.
            if (speedMs > 10f && _latGAbsLP > 0.35f && steerAbs > 0.8f * _steerRefLP)
            {
                // Adds 0.15 s worth of positive steering rate as a lead, so winding on lock is
                // caught earlier.
                float steerLead = steerAbs + 0.15f * Math.Max(0f, _steerRateLP);
                float steerRatio = steerLead / Math.Max(0.1f, steerExpected);
                // A ratio of 1.4 gives 0 and 2.4 gives 1; a 0.9 rad lead against 0.5 rad expected
                // is 1.8, which gives 0.4.
                kinTarget = Clamp01((steerRatio - 1.4f) / 1f);
                // Above 33.3 m/s (about 120 km/h) the fitted steering is also checked, scoring
                // ratios from 2.5 to 4.
                if (speedMs > 33.3f && steerFitReady && geoFitValid)
                {
                    float fitSteer = sPerG * latGRef + kGeo * latGRef * invSpeedSq;
                    if (fitSteer > 0.01f) kinTarget = Math.Max(kinTarget, Clamp01((steerLead / fitSteer - 2.5f) / 1.5f));
                }
            }
            _kinLP += (kinTarget - _kinLP) * Math.Min(1f, dtF / (kinTarget > _kinLP ? 0.25f : 0.15f));

            float undTarget = 0f;
            if (_torqFitConfidence >= 5f && kPerG > 0.5f && speedMs > 10f && _latGEnv > 0.5f)
            {
                // Torque understeer needs both a deficit of 8..15 and lateral g 10..30% below the
                // envelope; a deficit of 11.5 with a 20% drop gives 0.5·0.5 = 0.25.
                float latGDrop = 1f - _latGAbsLP / Math.Max(0.01f, _latGEnv);
                undTarget = Clamp01((deficitNm - 8f) / 7f) * Clamp01((latGDrop - 0.1f) / 0.2f);
            }
            if (steerFitReady && geoFitValid)
            {
                float fitSteer = sPerG * latGRef + kGeo * latGRef * invSpeedSq;
                // The torque score is scaled down unless steering reaches 0.8 of the fitted
                // amount, and is full from 1.2.
                if (fitSteer > 0.01f) undTarget *= Clamp01((steerAbs / fitSteer - 0.8f) / 0.4f);
            }
            // The kinematic score can only raise the torque score. The unwinding and slide vetoes
            // then scale the result, and incoherent or centered steering forces it to zero.
            undTarget = Math.Max(undTarget, _kinLP);
            undTarget *= (1f - _vetoLP) * (1f - osVeto);
            if (incoherent || centered) undTarget = 0f;
            // Attack is 0.08 s and release 0.1 s.
            _undLP += (undTarget - _undLP) * Math.Min(1f, dtF / (undTarget > _undLP ? 0.08f : 0.1f));
            FFBManager.UndersteerIntensity = _undLP;

            // 
            // 16. Oversteer from body slip angle with a slip-rate lead
            // 
            float slipAbs = Math.Abs(slipDeg);
            // The slip reference learns over 30 s from cornering above 0.5 g with less than 3° of
            // slip, starting from 1°.
            if (speedMs > 10f && absLatG > 0.5f && slipAbs < 3f && !incoherent)
                _slipRefLP += (slipAbs - _slipRefLP) * Math.Min(1f, dtF / 30f);
            // The threshold is 1.5 + 2·ref, which is 3.5° at the 1° start value.
            float overThr = 1.5f + 2f * _slipRefLP;
            if (dt > 0.0001)
            {
                float slipRate = (slipAbs - _slipAbsPrev) / dtF;
                _slipRateLP += (slipRate - _slipRateLP) * Math.Min(1f, dtF / 0.08f);
            }
            _slipAbsPrev = slipAbs;
            // A rising slip rate adds up to 6° of lead at 0.15 s. With 5.5° of slip rising at
            // 10°/s the lead is 7°, so (7−3.5)/4 = 0.875 at a 3.5° threshold.
            float slipLead = slipAbs + Math.Min(6f, Math.Max(0f, _slipRateLP) * 0.15f);
            float overRaw = 0f;
            // The second factor fades oversteer out between 20° and 28° of slip, so slip beyond
            // 28° gives zero.
            if (speedMs > 8f) overRaw = Clamp01((slipLead - overThr) / 4f) * Clamp01((28f - slipAbs) / 8f);
            // Attack is 0.035 s and release 0.2 s, so oversteer responds faster than understeer.
            _osLP += (overRaw - _osLP) * Math.Min(1f, dtF / (overRaw > _osLP ? 0.035f : 0.2f));
            FFBManager.OversteerIntensity = _osLP;

            FFBManager.CorneringLatG = 2f * latG;

            // 
            // 17. Off-track surface rumble from the number of tyres out
            // 
            float surfaceRumble;
            // Needs two or more tyres off and more than 2 m/s. Intensity is 0.4 plus a speed
            // share: 15 m/s gives 0.4 + 0.6·0.5 = 0.7, and it is full from 30 m/s.
            if (phys.NumberOfTyresOut >= 2 && speedMs > 2f)
            {
                // Granular buzz scaled to speed
                surfaceRumble = 0.40f + 0.60f * Math.Min(1f, speedMs / 30f);
            }
            else
            {
                surfaceRumble = 0f;
            }
            FFBManager.SurfaceRumbleIntensity = surfaceRumble;

            // 
            // 18. Bottoming out / suspension limit detection
            // 
            if (_bottomingRefractoryTicks > 0) _bottomingRefractoryTicks--;

            // With per-wheel max travel known, bottoming = that wheel's travel at its limit
            bool bottomSpec = SuspensionMaxTravel != null && SuspensionMaxTravel.Length >= 4
                && SuspensionMaxTravel[0] > 0.001f;
            // The spec path runs when per-wheel max travel has four entries and a positive first
            // one; otherwise the vertical-g fallback runs.
            if (bottomSpec && phys.SuspensionTravel != null && phys.SuspensionTravel.Length >= 4)
            {
                float[] shockVels = new float[] { shockVelLF, shockVelRF, shockVelLR, shockVelRR };
                // The loop stops once a thump fires because the refractory count turns positive,
                // so at most one thump fires per tick.
                for (int w = 0; w < 4 && _bottomingRefractoryTicks <= 0; w++)
                {
                    // Fires when travel is within 1% of max with the shock still moving faster
                    // than 0.2 m/s. Strength is |v|/1.5 capped at 1, so 0.75 m/s gives 0.5. Shock
                    // velocities are zero on the first tick after a reset, so no thump can fire
                    // then.
                    if (phys.SuspensionTravel[w] >= SuspensionMaxTravel[w] * 0.99f
                        && Math.Abs(shockVels[w]) > 0.2f && speedMs > 5f)
                    {
                        FFBManager.TriggerBottomingThump(Math.Min(1f, Math.Abs(shockVels[w]) / 1.5f));
                        _bottomingRefractoryTicks = 80;   // refractory period in ticks
                    }
                }
            }
            else
            {
                // Fallback: vertical g measured against its slow average (_vertGLP);
                // bump transients pass, steady g doesn't.
                float accVert = phys.AccG != null && phys.AccG.Length >= 2 ? phys.AccG[1] : 0f;
                // Exact exponential smoothing factor for a 0.15 s time constant, about 0.02 at 3
                // ms.
                float hpAlpha = (float)(1.0 - Math.Exp(-dt / 0.15));
                _vertGLP += (accVert - _vertGLP) * hpAlpha;
                float hpYVert = Math.Abs(accVert - _vertGLP);
                // Fires when vertical g departs more than 2 g from its average; strength reaches
                // full at 5 g.
                if (hpYVert > 2f && _bottomingRefractoryTicks <= 0 && speedMs > 5f)
                {
                    FFBManager.TriggerBottomingThump(Math.Min(1f, hpYVert / 5f));
                    _bottomingRefractoryTicks = 80;
                }
            }

            // 
            // 19. Submit the summed effect torque to FFBManager
            // 
            float effectsSample = roadTextureEffect + kerbEffect;
            // Only road texture and kerb torque form the submitted sample; every other effect went
            // out as FFBManager parameters above.
            _effectsSample[0] = effectsSample;
            FFBManager.SubmitSampleBatch(_effectsSample, 1);

            // 
            // 20. Per-tick telemetry input log
            // 
            if (DdsTelemetryLog.Enabled)
            {
                // Reused buffer sized from the column list. Each index matches the column name at
                // the same position, whatever order the assignments appear in.
                var t = _tlmValues;
                t[0] = (float)(dt * 1000.0);
                t[1] = phys.FinalFF;                        // game's own combined output
                t[2] = baseNm;
                t[3] = phys.SpeedKmh;
                t[4] = phys.Rpms;
                t[5] = engineMaxRpm;
                t[6] = phys.Gear;
                t[7] = phys.Gas;
                t[8] = phys.Brake;
                t[9] = phys.SteerAngle;
                t[10] = TlmAt(phys.AccG, 0);
                t[11] = TlmAt(phys.AccG, 1);
                t[12] = TlmAt(phys.AccG, 2);
                t[13] = TlmAt(phys.LocalVelocity, 0);
                t[14] = TlmAt(phys.LocalVelocity, 2);
                t[15] = TlmAt(phys.WheelAngularSpeed, 0);
                t[16] = TlmAt(phys.WheelAngularSpeed, 1);
                t[17] = TlmAt(phys.WheelAngularSpeed, 2);
                t[18] = TlmAt(phys.WheelAngularSpeed, 3);
                t[19] = phys.KerbVibration;
                t[20] = phys.AbsInAction;
                t[21] = phys.TcInAction;
                t[22] = phys.PitLimiterOn;
                t[23] = phys.NumberOfTyresOut;
                t[24] = TlmAt(phys.SuspensionTravel, 0);
                t[25] = TlmAt(phys.SuspensionTravel, 1);
                t[26] = TlmAt(phys.SuspensionTravel, 2);
                t[27] = TlmAt(phys.SuspensionTravel, 3);
                t[28] = phys.Abs;
                t[29] = shockVelLF;
                t[30] = shockVelRF;
                t[31] = shockVelLR;
                t[32] = shockVelRR;
                t[33] = frontDiff;
                t[34] = rearDiff;
                t[35] = roadVelDiff;
                t[36] = kerbEffect;
                t[37] = roadTextureEffect;
                t[38] = engFreqHz;
                t[39] = speedMs;
                t[40] = lockupIntens;
                t[41] = lockupFreq;
                t[42] = spinIntens;
                t[43] = spinFreq;
                t[44] = latG;
                t[52] = _latGEnv;
                t[53] = _cohLP;
                t[54] = centered ? 1f : 0f;
                t[55] = incoherent ? 1f : 0f;
                t[56] = slipDeg;
                t[57] = osVeto;
                t[58] = torqDeficit;
                t[59] = deficitNm;
                t[60] = steerExpected;
                t[61] = kinTarget;
                t[62] = _kinLP;
                t[63] = undTarget;
                t[64] = _undLP;
                t[45] = _torqAbsLP;
                t[46] = _latGAbsLP;
                t[47] = kPerG;
                t[48] = _torqFitConfidence;
                t[49] = steerEff;
                t[50] = _steerRateLP;
                t[51] = _vetoLP;
                t[65] = _slipRefLP;
                t[66] = _slipRateLP;
                t[67] = overRaw;
                t[68] = _osLP;
                t[69] = _vertGLP;
                t[70] = _revLimitHoldTicks;
                t[71] = _effectsSample[0];
                DdsTelemetryLog.LogInput("AssettoCorsa", TlmColumns, t);
            }

            // 
            // 21. Diagnostic logging (rate-limited)
            // 
            _diagCounter++;
            if (_diagCounter >= 5)
            {
                _diagCounter = 0;
                // The counter is cleared before the enabled check, so the every-fifth-tick rhythm
                // continues. Returning here only skips the log lines, because nothing follows
                // them.
                if (!SoloCommsLog.Enabled) return;

                var inv = CultureInfo.InvariantCulture;
                SoloCommsLog.Log(string.Format(inv,
                    "AC_FFB[{0}]: shock(m/s)=LF{1:+0.0000;-0.0000;0.0000}/LR{2:+0.0000;-0.0000;0.0000}/RF{3:+0.0000;-0.0000;0.0000}/RR{4:+0.0000;-0.0000;0.0000} frontDiff={5:+0.0000;-0.0000;0.0000} rearDiff={6:+0.0000;-0.0000;0.0000} chosen={7:+0.0000;-0.0000;0.0000} gain={8:0.00} torque={9:+0.000;-0.000;0.000}Nm rpm={10:0} engFreq={11:0.0} abs={12} revLim={13} gear={14}",
                    _simName, shockVelLF, shockVelLR, shockVelRF, shockVelRR,
                    frontDiff, rearDiff, roadVelDiff, FFBManager.RoadTextureGain,
                    roadTextureEffect, rpm, engFreqHz, FFBManager.AbsActive ? 1 : 0, FFBManager.RevLimiterActive ? 1 : 0, gear));

                SoloCommsLog.Log(string.Format(inv,
                    "AC_FX[{0}]: kerb={1:0.000} tc={2} pit={3} lock={4:0.00}@{5:0.0}Hz spin={6:0.00}@{7:0.0}Hz latG={8:+0.00;-0.00;0.00} surf={9:0.00} tyresOut={10} wheelSpd=FL{11:0.0}/FR{12:0.0}/RL{13:0.0}/RR{14:0.0} car={15:0.0}m/s steer={16:+0.00;-0.00;0.00} out={17:+0.00;-0.00;0.00} game={18:+0.0;-0.0;0.0} cornGain={19:0.000}",
                    _simName, phys.KerbVibration, FFBManager.TcActive ? 1 : 0, FFBManager.PitLimiterActive ? 1 : 0,
                    lockupIntens, lockupFreq, spinIntens, spinFreq, FFBManager.CorneringLatG,
                    FFBManager.SurfaceRumbleIntensity, phys.NumberOfTyresOut, lockupFl, lockupFr, lockupRl, lockupRr,
                    speedMs, steerEff, FFBManager.LastWrittenValue, baseNm, FFBManager.CorneringForceGain));

                // Under/oversteer trace when those effects are enabled
                if (FFBManager.UndersteerGain > 0f || FFBManager.OversteerGain > 0f)
                    SoloCommsLog.Log(string.Format(inv, "AC_US[{0}]: und={1:0.00} nmPerG={2:0.00} deficit={3:+0.00;-0.00;0.00} defNm={4:0.0} tconf={5:0.0} sRate={6:+0.0;-0.0;0.0} veto={7:0.00} env={8:0.00} steer={9:+0.00;-0.00;0.00} sExp={10:0.00} sConf={11:0.0} coh={12} centered={13} kin={14:0.00} slip={15:+0.0;-0.0;0.0} slipRef={16:0.00} ovr={17:0.00} baseNm={18:+0.0;-0.0;0.0} tele={19:+0.0;-0.0;0.0} rad={20} undGain={21:0.000} ovrGain={22:0.000}",
                        _simName, _undLP, kPerG, torqDeficit, deficitNm, _torqFitConfidence, _steerRateLP, _vetoLP, _latGEnv, steerEff, steerExpected, _sPerGConf,
                        incoherent ? 0 : 1, centered ? 1 : 0, _kinLP,
                        slipDeg, _slipRefLP, _osLP, baseNm, FFBManager.LastWrittenValue,
                        _steerIsRadians ? 1 : 0, FFBManager.UndersteerGain, FFBManager.OversteerGain));
            }
        }

        //  Private state variables 

        private const float ApproxTyreRadius = 0.33f;

        // Slow trackers for the steering envelope and the slip reference
        private float _steerRefLP = 0.8f;    // slow peak tracker: the car's cornering steer envelope (rad)
        /// <summary>
        /// Start value used until the slow tracker learns from steady cornering; Reset never
        /// changes it.
        /// </summary>
        private float _slipRefLP = 1.0f;    // reference slip magnitude (deg) in steady cornering

        /// <summary>
        /// Sized from TlmColumns so that every slot has a column name.
        /// </summary>
        private readonly float[] _tlmValues = new float[TlmColumns.Length];

        /// <summary>
        /// Clamps to 0..1, the limit for every ramp of the form (x − start)/width above.
        /// </summary>
        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        // Column names of the per-tick telemetry log
        private static readonly string[] TlmColumns = {
            "dt_ms", "FinalFF", "BaseNm", "SpeedKmh", "Rpm", "MaxRpm", "Gear", "Gas", "Brake",
            "SteerAngle", "AccG0_lat", "AccG1_vert", "AccG2_long", "LocalVelX", "LocalVelZ",
            "WheelSpdFL", "WheelSpdFR", "WheelSpdRL", "WheelSpdRR",
            "KerbVib", "AbsInAction", "TcInAction", "PitLimiterOn", "TyresOut",
            "SuspTravelFL", "SuspTravelFR", "SuspTravelRL", "SuspTravelRR", "AbsSetting",
            "ShockLF", "ShockRF", "ShockLR", "ShockRR", "FrontDiff", "RearDiff", "RoadVelDiff",
            "RumbleNm", "RoadNm", "EngineHz", "SpeedMs", "LockupInt", "LockupHz", "SpinInt", "SpinHz",
            // Understeer / oversteer detector state
            "LatG", "TorqAbsLP", "LatGAbsLP", "NmPerG", "TorqConf", "SteerRad", "SteerRateLP",
            "VetoLP", "LatGEnv", "CohLP", "Centered", "Incoherent", "SlipDeg", "OsVeto", "TorqDeficit", "DeficitNm", "SteerExpected", "Kin", "KinLP", "UndTarget", "UndLP", "SlipRefLP", "SlipRateLP", "OsRaw", "OsLP",
            // Bottoming detector, rev limiter and submitted torque
            "VertGLP", "RevLimHold", "SubmittedNm"
        };
    }
}
