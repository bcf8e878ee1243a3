namespace RaceDirector.Classes.Sims {
    // Heuristic ABS and TC indicators for rFactor2. Both are read back from the
    // telemetry: ABS shows as a wheel's brake pressure falling short of its share
    // of the driver's brake demand, TC as the filtered throttle falling short of
    // the pedal.
    internal sealed class Rf2AidDetector {
        // Below walking pace a locked wheel is not ABS doing anything interesting,
        // and the measurement is arithmetic on near-zero values anyway.
        private const double MinSpeedMs = 1.0;

        // Minimum driver brake demand (and minimum rear brake bias) before ABS is
        // measured at all. Light work carries no ABS by definition.
        private const double MinBrake = 0.05;

        // Smallest per-wheel pressure cut, as a fraction of the expected
        // pressure, that counts as ABS at all.
        private const double MinWheelCut = 0.03;

        // Summed wheel pressures against the brake demand. At or above this ratio
        // no wheel is short of pressure and nothing is measured.
        private const double MaxTotalRatio = 0.99;

        // ABS release cadence. The cut decays toward zero with this time constant
        // between releases, so the indicator holds through the cycle.
        private const double AbsReleaseSeconds = 0.1;

        // Threshold below which the decayed indicator reads zero.
        private const float AbsOffBelowPercent = 3;

        // Below this throttle demand TC isn't asking either; a coast isn't "TC".
        // Also the upper bound for one frame's time step.
        private const double MinThrottle = 0.2;

        // Filtered-to-pedal throttle ratio below which the cut is read as a
        // gear-change cut rather than TC.
        private const double ShiftCutRatio = 0.05;

        // This at or above throttle ratio means unaided pedal, TC off. Also the
        // upper bound of rear brake bias for the ABS measurement.
        private const double TcCutRatio = 0.95;

        // Window past a gear change where a throttle collapse reads as the shift
        // rather than the aid.
        private const double ShiftLockoutSeconds = 0.3;

        // How long an active TC stays on after the last cut frame, so the light
        // does not flicker out mid-wheelspin.
        private const double TcHoldSeconds = 0.1;

        private double _lastElapsed = double.NaN;
        private double _time;
        private double _lastShiftAt = double.NegativeInfinity;
        private double _tcActiveUntil = double.NegativeInfinity;
        private int _prevGear = int.MinValue;

        public float AbsLeftPercent { get; private set; }
        public float AbsRightPercent { get; private set; }
        public bool TcActive { get; private set; }

        public void Reset() {
            _time = 0.0;
            _lastElapsed = double.NaN;
            _lastShiftAt = double.NegativeInfinity;
            _tcActiveUntil = double.NegativeInfinity;
            _prevGear = int.MinValue;
            AbsLeftPercent = 0f;
            AbsRightPercent = 0f;
            TcActive = false;
        }

        // One telemetry frame. brakeFiltered is the brake demand, rearBrakeBias
        // splits it between the axles, and the four pressures are the per-wheel
        // brake pressures. throttle is the pedal value in [0, 1] and
        // throttleFiltered the value actually applied.
        public void Update(double elapsedTime, double speedMs, double brakeFiltered,
            double rearBrakeBias, double pressLF, double pressRF, double pressLR,
            double pressRR, double throttle, double throttleFiltered,
            bool speedLimiter, int gear) {
            // A repeated timestamp is the same frame, so it is dropped whole and leaves the decay
            // and hold timers untouched.
            if (elapsedTime == _lastElapsed) return;
            double dt = elapsedTime - _lastElapsed;
            _lastElapsed = elapsedTime;
            // The first frame after construction or Reset gives a NaN dt, and a stalled or
            // backward clock gives dt <= 0. Both count as one 0.2 s step, and no step may exceed
            // 0.2 s.
            if (!(dt > 0.0) || dt > 0.2) dt = 0.2;
            _time += dt;

            double cutL = 0.0;
            double cutR = 0.0;
            // These bounds keep both expected pressures above 0.05 × 0.05, so neither the ratio
            // nor WheelCut divides by zero.
            if (speedMs > MinSpeedMs && brakeFiltered > MinBrake
                && rearBrakeBias > MinBrake && rearBrakeBias < TcCutRatio) {
                // With the front share on two wheels and the rear share on two, full pressure sums
                // to twice the demand. At demand 0.8 and bias 0.4 that is 0.48 + 0.48 + 0.32 +
                // 0.32 = 1.6, a ratio of 1.0.
                double totalRatio = (pressLF + pressRF + pressLR + pressRR)
                    / (2.0 * brakeFiltered);
                if (totalRatio < MaxTotalRatio) {
                    double expectedFront = brakeFiltered * (1.0 - rearBrakeBias);
                    double expectedRear = brakeFiltered * rearBrakeBias;
                    // Per side, folded to the worst wheel. The left column feeds
                    // the left graph and the right column the right graph.
                    cutL = System.Math.Max(WheelCut(pressLF, expectedFront),
                        WheelCut(pressLR, expectedRear));
                    cutR = System.Math.Max(WheelCut(pressRF, expectedFront),
                        WheelCut(pressRR, expectedRear));
                }
            }
            // At dt = 0.01 the decay is e^-0.1 ≈ 0.905, so a held 50% becomes about 45% on the
            // next frame.
            float decay = (float)System.Math.Exp(-dt / AbsReleaseSeconds);
            AbsLeftPercent = Smooth(AbsLeftPercent, (float)(cutL * 100.0), decay);
            AbsRightPercent = Smooth(AbsRightPercent, (float)(cutR * 100.0), decay);

            // The first frame has no previous gear and does not count as a shift.
            if (_prevGear != int.MinValue && gear != _prevGear) _lastShiftAt = _time;
            _prevGear = gear;
            if (throttle > MinThrottle && !speedLimiter) {
                // Throttle is above 0.2 here, so the division is safe.
                double torqueRatio = throttleFiltered / throttle;
                if (torqueRatio < ShiftCutRatio) _lastShiftAt = _time;
                else if (torqueRatio < TcCutRatio
                    && _time - _lastShiftAt > ShiftLockoutSeconds)
                    _tcActiveUntil = _time + TcHoldSeconds;
            }
            // The hold is measured in clamped frame time, not wall time.
            TcActive = _time < _tcActiveUntil;
        }

        // Cut of a wheel's brake pressure against that wheel's expected share of
        // the brake demand. 0.0 at the expected pressure, 1.0 at no pressure.
        private static double WheelCut(double pressure, double expected) {
            // Pressure above the expected value gives a negative cut, which the threshold turns
            // into zero. At expected 0.48 and pressure 0.36 the cut is 0.25.
            double cut = 1.0 - pressure / expected;
            if (cut < MinWheelCut) return 0.0;
            return cut > 1.0 ? 1.0 : cut;
        }

        // Instant up to the cut; slow decay away from it; silence below the
        // display threshold.
        private static float Smooth(float current, float target, float decay) {
            float v = System.Math.Max(target, current * decay);
            return v < AbsOffBelowPercent ? 0f : v;
        }
    }
}
