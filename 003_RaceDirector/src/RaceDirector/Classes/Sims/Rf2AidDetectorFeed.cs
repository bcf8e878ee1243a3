namespace RaceDirector.Classes.Sims {
    // Adapts one rFactor2 telemetry frame to the detector's scalar inputs.
    internal static class Rf2AidDetectorFeed {
        // When not driving the detector is reset so a frame in the pit or a menu
        // cannot carry a held indicator into the next stint. The caller decides
        // what driving means.
        public static void Feed(this Rf2AidDetector detector,
            ref rfWrapper.rFactor2Data.rF2VehicleTelemetry veh, bool driving) {
            // Without four wheels there is nothing to measure.
            if (!driving || veh.mWheels == null || veh.mWheels.Length < 4) {
                detector.Reset();
                return;
            }
            double speedMs = System.Math.Sqrt(
                veh.mLocalVel.x * veh.mLocalVel.x + veh.mLocalVel.y * veh.mLocalVel.y
                    + veh.mLocalVel.z * veh.mLocalVel.z);
            detector.Update(veh.mElapsedTime, speedMs, veh.mFilteredBrake,
                veh.mRearBrakeBias,
                veh.mWheels[0].mBrakePressure, veh.mWheels[1].mBrakePressure,
                veh.mWheels[2].mBrakePressure, veh.mWheels[3].mBrakePressure,
                veh.mUnfilteredThrottle, veh.mFilteredThrottle,
                veh.mSpeedLimiter != 0, veh.mGear);
        }
    }
}
