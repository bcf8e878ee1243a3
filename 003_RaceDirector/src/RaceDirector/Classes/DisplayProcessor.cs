/*
 * Copies each field of a RawTelemetryData sample into a new DataStruct under its legacy field
 * name, one assignment per value, with no scaling or unit conversion. Null text fields become
 * empty strings, and the two per-car arrays are assigned only when present. If the copy throws,
 * the exception is logged and the DataStruct is returned with whatever was filled in before the
 * failure. Callers therefore get a DataStruct back rather than an exception from the copy.
 */
using SimDataStruct;
using System;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Shared processing logic that converts RawTelemetryData to DataStruct.
    /// This ensures consistency between FFB and Display paths.
    /// </summary>
    public static class DisplayProcessor
    {
        /// <summary>
        /// Converts raw telemetry data to the legacy DataStruct format.
        /// This shared method is used by both FFB and Display to ensure identical values.
        /// </summary>
        public static DataStruct ProcessTelemetry(RawTelemetryData raw)
        {
            // Created before the try so the catch path still has a value to return; fields not
            // reached keep whatever new DataStruct gives them.
            var data = new DataStruct();

            // If reading any property of raw throws, the copy stops at that assignment and control
            // moves to the catch below.
            try
            {
                // === Core Vehicle State ===
                data.runningSim = raw.SimName ?? "";
                // Gear is carried as a string; a null is replaced with an empty string, as with
                // SimName, TrackName and EngineWarnings.
                data.gear = raw.Gear ?? "";
                data.speed = raw.Speed;
                data.RPM = raw.RPM;
                data.throttle = raw.ThrottlePosition;
                data.brake = raw.BrakePosition;
                data.clutchPos = raw.ClutchPosition;
                data.fuelLevel = raw.FuelLevel;

                // === Lap/Session Data ===
                data.currentLapTime = raw.CurrentLapTime;
                data.lastLapTime = raw.LastLapTime;
                data.bestLapTime = raw.BestLapTime;
                // The word order differs between the two types: DeltaBest maps to bestLapDelta and
                // DeltaLast to lastLapDelta.
                data.bestLapDelta = raw.DeltaBest;
                data.lastLapDelta = raw.DeltaLast;
                data.position = raw.Position;
                data.currentLap = raw.CurrentLap;
                data.lapsCompleted = raw.LapsCompleted;
                data.remainingTime = raw.SessionTimeRemaining;
                data.trackName = raw.TrackName ?? "";
                data.onPitRoad = raw.IsInPit;

                // === Motion Data ===
                data.latAcc = raw.LateralAccel;
                data.longAcc = raw.LongitudinalAccel;

                // === Engine Data ===
                data.waterTemp = raw.WaterTemp;
                data.waterPressure = raw.WaterPressure;
                data.oilTemp = raw.OilTemp;
                data.oilPressure = raw.OilPressure;
                data.fuelPressure = raw.FuelPressure;
                data.fuelHour = raw.FuelPerHour;

                // === Environment Data ===
                data.airTemp = raw.AirTemp;
                data.trackTemp = raw.TrackTemp;
                data.voltage = raw.Voltage;
                data.incidents = raw.Incidents;
                data.brakeBias = raw.BrakeBias;
                data.lapDistPerc = raw.LapDistancePercentage;

                // === Tire Data ===
                data.RFPressure = raw.RFTirePressure;
                data.LFPressure = raw.LFTirePressure;
                data.RRPressure = raw.RRTirePressure;
                data.LRPressure = raw.LRTirePressure;
                data.RFBrakePressure = raw.RFBrakePressure;
                data.LFBrakePressure = raw.LFBrakePressure;
                data.RRBrakePressure = raw.RRBrakePressure;
                data.LRBrakePressure = raw.LRBrakePressure;

                // === Car Controls ===
                data.fuelMix = raw.FuelMix;
                data.battery = raw.Battery;
                data.drs = raw.DRS;
                data.MGUKDeployMode = raw.MGUKDeployMode;

                // === Weather ===
                data.wind = raw.WindSpeed;
                data.windDir = raw.WindDirection;
                data.visibility = raw.Visibility;
                data.humidity = raw.Humidity;

                // === Steering ===
                data.powerSteer = raw.PowerSteering;

                // === Engine State ===
                data.engineWarnings = raw.EngineWarnings ?? "";

                // === Calculations ===
                data.rpmPercentage = raw.RPMPercentage;

                // === Relative Positioning ===
                if (raw.OtherLapDistancePercentages != null)
                {
                    // When the source has no array, otherLapDistPerc keeps its initial DataStruct
                    // value instead of being set to null.
                    data.otherLapDistPerc = raw.OtherLapDistancePercentages;
                }

                if (raw.OtherOnPitRoad != null)
                {
                    data.otherOnPitRoad = raw.OtherOnPitRoad;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the method still returns normally, so the caller
                // gets no sign that the data is incomplete.
                Logging.Error($"DisplayProcessor: Error processing telemetry: {ex.Message}");
            }

            return data;
        }
    }
}
