using R3E;
using R3E.Data;
using System;
using System.Globalization;
using System.Diagnostics;

namespace RaceDirector.Classes.Sims
{
    internal sealed class R3eFfbProcessor
    {
        private const double TwoPi = 6.283185307179586;
        /// <summary>
        /// One-element buffer reused each tick for SubmitSampleBatch.
        /// </summary>
        private readonly float[] _effectsSample = new float[1];

        // Rev-limiter hold-latch counter (ticks)
        private int _revLimitHoldTicks;

        // Smoothed kerb-rumble playback state.
        private double _rumblePhaseL;
        private double _rumblePhaseR;
        private float _volSmoothL;
        private float _volSmoothR;
        private long _lastTicks;
        /// <summary>
        /// int.MinValue means no previous gear is known yet.
        /// </summary>
        private int _prevGear = int.MinValue;

        // Bottoming thump state
        private int _bottomingRefractoryTicks;
        private float _vertGLP;

        // Passive diagnostic counter: comms-log lines for the R3E adapter every 5th Process() tick
        private int _diagCounter;

        private static float Clamp01(float v)
        {
            if (v < 0f) return 0f;
            if (v > 1f) return 1f;
            return v;
        }

        public void Reset()
        {
            // Submits a zero sample so no rumble torque stays on the wheel after Reset.
            _effectsSample[0] = 0f;
            FFBManager.SubmitSampleBatch(_effectsSample, 1);
            FFBManager.EngineVibFreqHz = 0f;
            FFBManager.EngineVibAmplitudeNm = 0f;
            FFBManager.AbsActive = false;
            FFBManager.RevLimiterActive = false;
            FFBManager.ResetAuxEffects();
            _prevGear = int.MinValue;
            _revLimitHoldTicks = 0;
            _volSmoothL = 0f;
            _volSmoothR = 0f;
            _bottomingRefractoryTicks = 0;
            _vertGLP = 0f;
        }

        public void Process(Shared data)
        {
            // Per-tick dt from Stopwatch (3 ms assumed on the first tick), capped at 0.05 s so a
            // paused or blocked stretch can't produce a single-tick burst.
            long nowTicks = Stopwatch.GetTimestamp();
            // _lastTicks of 0 marks the first tick, which gets 3 ms. Reset does not clear
            // _lastTicks, so the first tick after Reset measures the real gap, and the 0.05 s cap
            // then limits it.
            double dt = (_lastTicks == 0) ? 0.003 : (nowTicks - _lastTicks) / (double)Stopwatch.Frequency;
            _lastTicks = nowTicks;
            if (dt > 0.05) dt = 0.05;

            // ===== 1. Telemetry sanity + axle differential =====
            // Suspension velocities are meters/second in R3E's shared memory struct.
            float susVelFL = (float)data.Player.SuspensionVelocity.FrontLeft;
            float susVelFR = (float)data.Player.SuspensionVelocity.FrontRight;
            float susVelRL = (float)data.Player.SuspensionVelocity.RearLeft;
            float susVelRR = (float)data.Player.SuspensionVelocity.RearRight;
            bool shocksValid = TelemetrySanity.ShocksPlausible(
                "RaceRoom", "suspension velocity", 15f, susVelFL, susVelRL, susVelFR, susVelRR);
            // Implausible shocks zero both differentials, which removes the road-texture term
            // entirely.
            float rawFront = shocksValid ? (susVelFR - susVelFL) : 0f;
            float rawRear = shocksValid ? (susVelRR - susVelRL) : 0f;
            // On equal magnitudes the front axle wins.
            float chosen = (Math.Abs(rawFront) >= Math.Abs(rawRear)) ? rawFront : rawRear;
            // A 0.02 m/s differential with gain 1 gives 1.0.
            float rumbleForce = chosen * FFBManager.RoadTextureGain * 50f;

            // ===== 2. Engine vibration (RPM-derived frequency) =====
            // Ramps 16->30 Hz linearly from 300 rpm to max rpm. R3E source = engine_rps (rev/s);
            // converted to rpm via RpsToRpm.
            float engineRpm = Utilities.RpsToRpm(data.EngineRps);
            float maxRpm = Utilities.RpsToRpm(data.MaxEngineRps);
            float engineFreqHz;
            if (engineRpm < 300f || maxRpm <= 300f)
            {
                engineFreqHz = 0f;
            }
            else
            {
                // The maxRpm > 300 guard above keeps this divisor positive. With maxRpm 8000 and
                // 4150 rpm, t = 0.5, giving 23 Hz.
                float t = Math.Min(1f, (engineRpm - 300f) / (maxRpm - 300f));
                engineFreqHz = 16f + t * 14f;   // 16 Hz @ 300 rpm -> 30 Hz @ rpmMax
            }
            FFBManager.EngineVibFreqHz = engineFreqHz;
            FFBManager.EngineVibAmplitudeNm = FFBManager.EngineVibrationGain * FFBManager.OutputRange * 0.5f;

            // ===== 3. ABS (level gate only — FFBManager.ComputeEffectMod handles pulse) =====
            FFBManager.AbsActive = (data.AidSettings.Abs == 5);
            FFBManager.AbsIntensity = 1f;

            // ===== 4. Rev-limiter — binary hold-latch (engages after 10 ticks at the limiter) =====
            if (maxRpm > 0f && engineRpm >= maxRpm * 0.995f)
            {
                // Hysteresis: the count climbs only at 99.5% of max rpm or above and clears only
                // below 97%. Between the two it holds. At maxRpm 8000 it engages after 10 ticks at
                // 7960 or more and releases below 7760.
                if (_revLimitHoldTicks < 10) _revLimitHoldTicks++;
            }
            else if (engineRpm < maxRpm * 0.97f)
            {
                _revLimitHoldTicks = 0;
            }
            FFBManager.RevLimiterActive = _revLimitHoldTicks >= 10;

            // ===== 5. Gear-shift detection (fires on transition; cooldown gated in FFBManager) =====
            int gear = data.Gear;
            // Never fires on the first tick after construction or Reset. Shifts into neutral (0)
            // are ignored, but shifts out of neutral fire.
            if (_prevGear != int.MinValue && gear != _prevGear && gear != 0)
            {
                FFBManager.TriggerGearShiftTick();
            }
            _prevGear = gear;

            // ===== 6. Kerb rumble =====
            float speedMeters = data.CarSpeed;

            // Tire surface material per wheel (5 = kerb). FL + RL kerb-left, FR + RR kerb-right.
            int mtrlFL = data.TireOnMtrl.FrontLeft;
            int mtrlFR = data.TireOnMtrl.FrontRight;
            int mtrlRL = data.TireOnMtrl.RearLeft;
            int mtrlRR = data.TireOnMtrl.RearRight;
            bool kerbL = (mtrlFL == 5) || (mtrlRL == 5);
            bool kerbR = (mtrlFR == 5) || (mtrlRR == 5);

            // Volume smoothing — first-order lowpass (60 ms time constant). Instantaneous on/off would
            // click on kerb contact transitions.
            float volTargetL = kerbL ? 1f : 0f;
            float volTargetR = kerbR ? 1f : 0f;
            // With dt = 3 ms, alpha ≈ 0.049, so a full kerb step takes roughly 20 ticks to reach
            // 63%.
            float volAlpha = (float)(1.0 - Math.Exp(-dt / 0.06));
            _volSmoothL += (volTargetL - _volSmoothL) * volAlpha;
            _volSmoothR += (volTargetR - _volSmoothR) * volAlpha;

            // Band-limited sine LFO (8-25 Hz). Per-axle phase split so L/R rumble independently.
            float carrierHz = Math.Max(8f, Math.Min(25f, 6f + speedMeters * 0.35f));
            // The modulo keeps the phase in [0, 2π) so it never grows large. The right side runs
            // 3% faster, so the two sides drift apart instead of staying locked together.
            _rumblePhaseL = (_rumblePhaseL + TwoPi * carrierHz * dt) % TwoPi;
            _rumblePhaseR = (_rumblePhaseR + TwoPi * carrierHz * 1.03 * dt) % TwoPi;

            // Mono composite with R-L sign convention so steering bias interacts with effect peaks.
            float rumbleNorm = (float)Math.Sin(_rumblePhaseR) * _volSmoothR
                             - (float)Math.Sin(_rumblePhaseL) * _volSmoothL;

            float rumbleNm = rumbleNorm * FFBManager.RumbleStripGain * FFBManager.OutputRange;

            // ===== 7. TC latch =====
            // Active when the TC aid reports intervention; intensity from the TC percentage when
            // present, otherwise full.
            FFBManager.TcActive = (data.AidSettings.Tc == 5);
            // A percentage above 1 scales intensity, so 40 gives 0.4. A value of 1 or less falls
            // back to full intensity.
            float tcIntensity = data.TractionControlPercent > 1f
                ? Clamp01(data.TractionControlPercent / 100f)
                : 1f;
            FFBManager.TcIntensity = tcIntensity;

            // ===== 8. Pit limiter latch =====
            bool pitLimiterActive = (data.PitLimiter == 1) && (speedMeters > 1f);
            FFBManager.PitLimiterActive = pitLimiterActive;

            // ===== 9. Lockup / wheelspin vibrations =====
            // Lockup = braking with front wheel surface speed noticeably below vehicle speed.
            float lockupIntensity = 0f;
            float lockupFreq = 25f;
            float wheelSpinIntensity = 0f;
            float wheelSpinFreq = 30f;
            if (data.Brake > 0.2f && speedMeters > 5f)
            {
                float minWheelSpeed = Math.Min(Math.Abs(data.TireSpeed.FrontLeft), Math.Abs(data.TireSpeed.FrontRight));
                // Intensity is 0 at a ratio of 0.45 or more and 1 with the wheel stopped. At 20
                // m/s with the slower front wheel at 4.5, the ratio is 0.225 and intensity 0.5.
                float slipRatio = minWheelSpeed / Math.Max(speedMeters, 1f);
                lockupIntensity = Clamp01((0.45f - slipRatio) / 0.45f);
                // 10 + 0.5 × speed, clamped to 12..35 Hz. 20 m/s gives 20 Hz.
                lockupFreq = Math.Max(12f, Math.Min(35f, 10f + speedMeters * 0.5f));
            }
            if (data.Throttle > 0.2f)
            {
                // Wheelspin under power: rear wheel surface speed significantly above vehicle
                // ground speed.
                float maxRearSpeed = Math.Max(Math.Abs(data.TireSpeed.RearLeft), Math.Abs(data.TireSpeed.RearRight));
                float spinDelta = maxRearSpeed - speedMeters;
                // Starts above 1.5 m/s of excess and is full at 7.5 m/s. An excess of 4.5 gives
                // 0.5 at 29 Hz. Frequency caps at 45 Hz.
                wheelSpinIntensity = Clamp01((spinDelta - 1.5f) / 6f);
                wheelSpinFreq = 20f + Math.Min(25f, Math.Max(0f, spinDelta) * 2f);
            }
            FFBManager.LockupIntensity = lockupIntensity;
            FFBManager.LockupFreqHz = lockupFreq;
            FFBManager.WheelSpinIntensity = wheelSpinIntensity;
            FFBManager.WheelSpinFreqHz = wheelSpinFreq;

            // ===== 10. Understeer =====
            // Not used for R3E; held at 0.
            FFBManager.UndersteerIntensity = 0f;

            // ===== 11. Cornering G direction extension of speed preload =====
            FFBManager.CorneringLatG = (float)data.Player.LocalGforce.X;

            // ===== 12. Bottoming thump + surface rumble =====
            // Surface rumble: two or more wheels on material 2..4 while moving fires the continuous rumble.
            int wheelsOffPitch = 0;
            if (mtrlFL >= 2 && mtrlFL <= 4) wheelsOffPitch++;
            if (mtrlFR >= 2 && mtrlFR <= 4) wheelsOffPitch++;
            if (mtrlRL >= 2 && mtrlRL <= 4) wheelsOffPitch++;
            if (mtrlRR >= 2 && mtrlRR <= 4) wheelsOffPitch++;
            // 0.4 just above 2 m/s, rising linearly to 1.0 at 30 m/s. 15 m/s gives 0.7.
            float surfaceRumble = (wheelsOffPitch >= 2 && speedMeters > 2f)
                ? 0.4f + 0.6f * Math.Min(1f, speedMeters / 30f)
                : 0f;
            FFBManager.SurfaceRumbleIntensity = surfaceRumble;

            // Bottoming rule: vertical-G deviation from its lowpass; fires on magnitude either way.
            if (_bottomingRefractoryTicks > 0) _bottomingRefractoryTicks--;
            float vertG = (float)data.Player.LocalGforce.Y;
            _vertGLP += (vertG - _vertGLP) * (float)(1.0 - Math.Exp(-dt / 0.15));
            float vertDev = Math.Abs(vertG - _vertGLP);
            // The refractory count is in ticks, so its length in time depends on tick rate. 80
            // ticks at 3 ms is about 0.24 s. Thump strength is deviation/5, so a deviation of 3.5
            // gives 0.7.
            if (vertDev > 2f && _bottomingRefractoryTicks <= 0 && speedMeters > 5f)
            {
                FFBManager.TriggerBottomingThump(Math.Min(1f, vertDev / 5f));
                _bottomingRefractoryTicks = 80;
            }

            // Road texture and kerb rumble share the single submitted sample.
            _effectsSample[0] = rumbleForce + rumbleNm;
            FFBManager.SubmitSampleBatch(_effectsSample, 1);

            // Per-tick snapshot. Raw inputs + what we emitted (chosen-axle rumble, engine
            // vibration frequency, lockup / spin / surface coefficients). Single CSV, common schema.
            if (DdsTelemetryLog.Enabled)
            {
                // Indices must stay in the same order as TlmColumns. The buffer is reused every
                // tick and sized from it, so a new value needs a new column name too.
                var v = _tlmValues;
                v[0]  = (float)(dt * 1000.0);
                v[1]  = speedMeters;
                v[2]  = engineRpm;
                v[3]  = maxRpm;
                v[4]  = gear;
                v[5]  = data.Throttle;
                v[6]  = data.Brake;
                v[7]  = data.PitLimiter;
                v[8]  = data.AidSettings.Abs;
                v[9]  = data.AidSettings.Tc;
                v[10] = data.TractionControlPercent;
                v[11] = (float)data.Player.LocalGforce.X;
                v[12] = vertG;
                v[13] = susVelFL; v[14] = susVelFR; v[15] = susVelRL; v[16] = susVelRR;
                v[17] = data.TireSpeed.FrontLeft;  v[18] = data.TireSpeed.FrontRight;
                v[19] = data.TireSpeed.RearLeft;   v[20] = data.TireSpeed.RearRight;
                v[21] = mtrlFL; v[22] = mtrlFR; v[23] = mtrlRL; v[24] = mtrlRR;
                v[25] = rawFront; v[26] = rawRear; v[27] = chosen;
                v[28] = rumbleForce;
                v[29] = engineFreqHz;
                v[30] = _volSmoothL; v[31] = _volSmoothR;
                v[32] = carrierHz;
                v[33] = rumbleNorm; v[34] = rumbleNm;
                v[35] = lockupIntensity; v[36] = lockupFreq;
                v[37] = wheelSpinIntensity; v[38] = wheelSpinFreq;
                v[39] = wheelsOffPitch;
                v[40] = _vertGLP;
                v[41] = vertDev;
                v[42] = _revLimitHoldTicks;
                v[43] = rumbleForce + rumbleNm;   // SubmittedNm — what actually hits the wheel
                DdsTelemetryLog.LogInput("RaceRoom", TlmColumns, v);
            }

            // Passive comms-log evidence-trail. Counter-throttled to every 5th tick: raw shocks +
            // axle differential + chosen + gain + resulting torque, plus a line of effect inputs.
            _diagCounter++;
            if (_diagCounter >= 5)
            {
                _diagCounter = 0;
                // This return ends Process, so anything added after this block would be skipped
                // whenever the comms log is off. The counter still resets either way.
                if (!SoloCommsLog.Enabled) return;
                var c = CultureInfo.InvariantCulture;
                // Argument order here is LF, LR, RF, RR, unlike the FL, FR, RL, RR order of the
                // telemetry columns.
                SoloCommsLog.Log(string.Format(c,
                    "R3E_FFB: shock(m/s)=LF{0:+0.0000;-0.0000;0.0000}/LR{1:+0.0000;-0.0000;0.0000}/RF{2:+0.0000;-0.0000;0.0000}/RR{3:+0.0000;-0.0000;0.0000} frontDiff={4:+0.0000;-0.0000;0.0000} rearDiff={5:+0.0000;-0.0000;0.0000} chosen={6:+0.0000;-0.0000;0.0000} gain={7:0.00} torque={8:+0.000;-0.000;0.000}Nm rpm={9:0} engFreq={10:0.0} abs={11} revLim={12} gear={13}",
                    susVelFL, susVelRL, susVelFR, susVelRR, rawFront, rawRear, chosen, FFBManager.RoadTextureGain, rumbleForce, engineRpm, engineFreqHz,
                    FFBManager.AbsActive ? 1 : 0, FFBManager.RevLimiterActive ? 1 : 0, gear));
                SoloCommsLog.Log(string.Format(c,
                    "R3E_FX: mtrl=FL{0}/FR{1}/RL{2}/RR{3} kerbVol=L{4:0.00}/R{5:0.00} tc={6}({7:0.00}) pit={8} lock={9:0.00}@{10:0.0}Hz spin={11:0.00}@{12:0.0}Hz latG={13:+0.00;-0.00;0.00} surf={14:0.00} car={15:0.0}m/s",
                    mtrlFL, mtrlFR, mtrlRL, mtrlRR,
                    _volSmoothL, _volSmoothR, FFBManager.TcActive ? 1 : 0, FFBManager.TcIntensity, FFBManager.PitLimiterActive ? 1 : 0,
                    lockupIntensity, lockupFreq, wheelSpinIntensity, wheelSpinFreq,
                    FFBManager.CorneringLatG, FFBManager.SurfaceRumbleIntensity, speedMeters));
            }
        }

        private static readonly string[] TlmColumns = new[]
        {
            "dt_ms", "CarSpeed", "Rpm", "MaxRpm", "Gear", "Throttle", "Brake", "PitLimiter", "AidAbs", "AidTc", "TcPercent",
            "GforceX", "GforceY", "ShockLF", "ShockRF", "ShockLR", "ShockRR",
            "TireSpdFL", "TireSpdFR", "TireSpdRL", "TireSpdRR", "MtrlFL", "MtrlFR", "MtrlRL", "MtrlRR",
            "FrontDiff", "RearDiff", "RoadVelDiff", "RoadNm", "EngineHz",
            "VolL", "VolR", "KerbCarrierHz", "RumbleNorm", "RumbleNm",
            "LockupInt", "LockupHz", "SpinInt", "SpinHz", "LooseCount", "VertGLP", "VertDev", "RevLimHold", "SubmittedNm"
        };
        private readonly float[] _tlmValues = new float[TlmColumns.Length];
    }
}
