/*
 * Raw packets go to an F26 connector, which parses them and raises one event for each packet kind;
 * each handler here copies its packet's values into one shared telemetry record, _simData. The
 * last telemetry, lap-data and session packets are also kept, because the status, motion and lap
 * handlers read them to finish their own values. _simData is published to SimConnectorManager only
 * by the telemetry handler. Values from every other packet kind therefore reach the rest of the
 * program when the next telemetry packet arrives.
 */
using System;
using System.Text;
using SimDataStruct;

namespace RaceDirector.Classes.Sims
{
    // The F1 26 handler of F1_25: F1 25 with the 2026 season pack sends packet format 2026 (24 cars, new layouts),
    // which F1_25 hands over here packet by packet. It fills the telemetry record as F1_25 does for the 2025 format.
    class F1_26
    {
        /// <summary>
        /// Parses each packet and raises the typed events that the constructor subscribes to.
        /// </summary>
        private readonly F26.F26Connector _f26 = new F26.F26Connector();
        /// <summary>
        /// These last-seen packets stay null until their first arrival, and every reader checks for
        /// that before using them.
        /// </summary>
        private F26.CarTelemetryPacket _telemetry;
        private F26.LapDataPacket _lapData;
        private F26.SessionPacket _session;
        /// <summary>
        /// Filled across all handlers and published from TelemetryUpdated.
        /// </summary>
        private DataStruct _simData = new DataStruct();
        /// <summary>
        /// Indexed by m_ersDeployMode; an index past the end keeps the previous label.
        /// </summary>
        private static readonly string[] DeployModes = { "1 NONE", "2 MED", "3 HOTLP", "4 OVRTK" };

        public F1_26()
        {
            _f26.TelemetryUpdated += TelemetryUpdated;
            _f26.SessionUpdated += SessionUpdated;
            _f26.CarStatusUpdated += CarStatusUpdated;
            _f26.CarDamageUpdated += CarDamageUpdated;
            _f26.MotionUpdated += MotionUpdated;
            _f26.LapDataUpdated += LapDataUpdated;
            _f26.CarSetupUpdated += CarSetupUpdated;
            _f26.SessionHistoryUpdated += SessionHistoryUpdated;
            _f26.TyreSetUpdated += TyreSetUpdated;
            _f26.EventDataUpdated += EventUpdated;

            // Sized once here (64, 15, 15); no handler in this class writes into them.
            _simData.driverInfo_DDU10 = new DriverInfo[64];
            _simData.relativeInfo_DDU10 = new Relative[15];
            _simData.standingsInfo_DDU10 = new Standings[15];
        }

        public void ProcessPacket(byte[] packet)
        {
            _f26.ProcessPacket(packet);
        }

        private void EventUpdated(object sender, F26.EventPacket eventPacket)
        {
            // The decoded code is compared as an exact string, so it matches only when the byte
            // array decodes to exactly those four characters.
            string code = Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode);
            if (code == "SSTA")
            {
                _simData.gearSync = 0;
            }
            if (code == "RDFL")
            {
                // Once set, redActive stays set until the start-lights event below, and while it
                // holds, TelemetryUpdated skips its gearSync reset.
                _simData.redActive = true;
            }
            // The flag is cleared only by a start-lights event reporting exactly one light while
            // redActive is set.
            if (_simData.redActive && code == "STLG" && eventPacket.EventData.m_eventDetails.startLights.numLights == 1)
            {
                _simData.redActive = false;
            }
        }

        private void SessionUpdated(object sender, F26.SessionPacket session)
        {
            // Kept so LapDataUpdated can read the track length.
            _session = session;
            _simData.remainingTime = session.Session.m_sessionTimeLeft;
            _simData.trackTemp = session.Session.m_trackTemperature;
            _simData.airTemp = session.Session.m_airTemperature;
            _simData.safetycarStatus = session.Session.m_safetyCarStatus;
        }

        private void TyreSetUpdated(object sender, F26.TyreSetPacket tyreSet)
        {
            // Every set flagged fitted writes its wear to all four corners; if more than one is
            // flagged, the last one in the array wins.
            foreach (F26.TyreSetData set in tyreSet.TyreSetsData.m_tyreSetData)
            {
                if (set.m_fitted == 1)
                {
                    _simData.LFwear = set.m_wear;
                    _simData.RFwear = set.m_wear;
                    _simData.LRwear = set.m_wear;
                    _simData.RRwear = set.m_wear;
                }
            }
        }

        private void LapDataUpdated(object sender, F26.LapDataPacket lapData)
        {
            _lapData = lapData;
            // The player's entry is chosen by the header's player car index.
            F26.LapData lap = lapData.LapData.m_lapData[lapData.LapData.m_header.m_playerCarIndex];
            _simData.lastLapTime = lap.m_lastLapTimeInMS / 1000.0f;
            _simData.position = lap.m_carPosition;
            // Left in milliseconds, unlike lastLapTime; the lap timer divides it by 1000.
            _simData.currentLapTime = lap.m_currentLapTimeInMS;
            _simData.safetycarDelta = lap.m_safetyCarDelta;

            if (_session != null)
            {
                ushort trackLength = _session.Session.m_trackLength;
                // A negative lap distance is counted back from the track length: with a length of
                // 5000 and a distance of -200, this gives 4800, so lapDistPerc is 0.96.
                float currentDist = lap.m_lapDistance < 0 ? trackLength + lap.m_lapDistance : lap.m_lapDistance;
                _simData.lapDistPerc = currentDist / trackLength;
            }

            if (_simData.currentLap != lap.m_currentLapNum)
            {
                // The best lap is updated only on a lap change, skipping the first change from lap
                // 0 and zero lap times; for example, a last lap of 92345 ms gives 92.345 s, which
                // is kept if bestLapTime is 0 or larger.
                if (_simData.currentLap != 0 && lap.m_lastLapTimeInMS != 0 && (_simData.bestLapTime == 0 || lap.m_lastLapTimeInMS / 1000.0f < _simData.bestLapTime))
                {
                    _simData.bestLapTime = lap.m_lastLapTimeInMS / 1000.0f;
                }
                _simData.currentLap = lap.m_currentLapNum;
            }
        }

        private void CarSetupUpdated(object sender, F26.CarSetupPacket setup)
        {
            _simData.diff = setup.CarSetupData.m_carSetups[setup.CarSetupData.m_header.m_playerCarIndex].m_onThrottle;
        }

        // Car left/right from the world positions (X and Z span the track plane); the 2026 g-forces are packed int16
        // without a published scale, so latAcc/longAcc are not filled from them.
        private void MotionUpdated(object sender, F26.CarMotionPacket motion)
        {
            int playerCarIndex = motion.Motion.m_header.m_playerCarIndex;
            F26.CarMotionData player = motion.Motion.m_carMotionData[playerCarIndex];
            int left = 0;
            int right = 0;

            if (_lapData != null)
            {
                for (int j = 0; j < motion.Motion.m_carMotionData.Length; j++)
                {
                    // Only cars with pit status 0 are counted, and only while the player's pit
                    // status is also 0.
                    if (j != playerCarIndex && _lapData.LapData.m_lapData[playerCarIndex].m_pitStatus == 0 && _lapData.LapData.m_lapData[j].m_pitStatus == 0)
                    {
                        float deltaX = motion.Motion.m_carMotionData[j].m_worldPositionX - player.m_worldPositionX;
                        float deltaZ = motion.Motion.m_carMotionData[j].m_worldPositionZ - player.m_worldPositionZ;
                        // The world offset is rotated into the car's frame by yaw. With yaw 0,
                        // deltaX 3 and deltaZ 2 give a lateral of 3 and a longitudinal of 2, so
                        // the car counts as left.
                        double lateral = Math.Cos(player.m_yaw) * deltaX + Math.Sin(player.m_yaw) * deltaZ;
                        double longitudinal = Math.Cos(player.m_yaw) * deltaZ - Math.Sin(player.m_yaw) * deltaX;
                        if (Math.Abs(lateral) < 10.0 && Math.Abs(longitudinal) < 5.0)
                        {
                            // A lateral offset of exactly 0 counts as neither side.
                            if (lateral < 0) right++;
                            if (lateral > 0) left++;
                        }
                    }
                }
            }
            // Without lap data, both flags come out false.
            _simData.carLeftActive = left > 0;
            _simData.carRightActive = right > 0;
        }

        private void CarDamageUpdated(object sender, F26.CarDamagePacket carDamage)
        {
            _simData.engineWarnings = "";
            // The engine warning is set when the engine damage value exceeds 10.
            _simData.engineWarningActive = carDamage.CarDamageData.m_carDamageData[carDamage.CarDamageData.m_header.m_playerCarIndex].m_engineDamage > 10;
        }

        private void CarStatusUpdated(object sender, F26.CarStatusPacket carStatus)
        {
            int playerCarIndex = carStatus.CarStatusData.m_header.m_playerCarIndex;
            F26.CarStatusData status = carStatus.CarStatusData.m_carStatusData[playerCarIndex];
            // Each flag value sets one boolean; any other value leaves all three false.
            _simData.greenActive = status.m_vehicleFiaFlags == 1;
            _simData.blueActive = status.m_vehicleFiaFlags == 2;
            _simData.yellowActive = status.m_vehicleFiaFlags == 3;
            _simData.pitLimiterActive = status.m_pitLimiterStatus == 1;

            // Priority order is open (3), allowed (2), activation distance pending (1), then 0.
            // The open state comes from the last cached telemetry packet, not from this status
            // packet.
            if (_telemetry != null && _telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_drs == 1)
            {
                _simData.drs = 3;
            }
            else if (status.m_drsAllowed == 1)
            {
                _simData.drs = 2;
            }
            else if (status.m_drsActivationDistance > 0)
            {
                _simData.drs = 1;
            }
            else
            {
                _simData.drs = 0;
            }
            _simData.DRSActive = _simData.drs;

            _simData.abs = status.m_antiLockBrakes;
            _simData.tc = status.m_tractionControl;
            _simData.brakeBias = status.m_frontBrakeBias;
            _simData.fuelMix = status.m_fuelMix;
            _simData.fuelLevel = status.m_fuelInTank;
            _simData.fuelLapsLeft = status.m_fuelRemainingLaps;
            _simData.maxFuel = status.m_fuelCapacity;
            // The threshold comes from the user's dash settings.
            _simData.lowFuelWarning = _simData.fuelLevel < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount;
            if (status.m_ersDeployMode < DeployModes.Length)
            {
                _simData.deployMode = DeployModes[status.m_ersDeployMode];
            }
            _simData.MGUKDeployMode = status.m_ersDeployMode;
            _simData.overtake = status.m_ersDeployMode == 3;
            // The stored energy is scaled to a percentage: 2,000,000 gives 50.
            _simData.battery = status.m_ersStoreEnergy / 4000000.0f * 100;
        }

        private void TelemetryUpdated(object sender, F26.CarTelemetryPacket telemetry)
        {
            _telemetry = telemetry;
            int playerCarIndex = telemetry.Telemetry.m_header.m_playerCarIndex;
            F26.CarTelemetryData car = telemetry.Telemetry.m_carTelemetryData[playerCarIndex];
            _simData.runningSim = "F1 2026";
            _simData.runningSimNumber = 7;
            _simData.speed = car.m_speed;
            _simData.RPM = car.m_engineRPM;
            _simData.throttle = car.m_throttle;
            _simData.brake = car.m_brake;
            // The brake-temperature indices map 0 and 1 to the rear pair and 2 and 3 to the front
            // pair.
            _simData.LFBrakeTemp = car.m_brakesTemperature[2];
            _simData.RFBrakeTemp = car.m_brakesTemperature[3];
            _simData.LRBrakeTemp = car.m_brakesTemperature[0];
            _simData.RRBrakeTemp = car.m_brakesTemperature[1];
            _simData.clutchPos = car.m_clutch;
            // Each tyre has one surface reading, repeated to fill the three-value array.
            _simData.LFtemp = new double[] { car.m_tyresSurfaceTemperature[2], car.m_tyresSurfaceTemperature[2], car.m_tyresSurfaceTemperature[2] };
            _simData.RFtemp = new double[] { car.m_tyresSurfaceTemperature[3], car.m_tyresSurfaceTemperature[3], car.m_tyresSurfaceTemperature[3] };
            _simData.LRtemp = new double[] { car.m_tyresSurfaceTemperature[0], car.m_tyresSurfaceTemperature[0], car.m_tyresSurfaceTemperature[0] };
            _simData.RRtemp = new double[] { car.m_tyresSurfaceTemperature[1], car.m_tyresSurfaceTemperature[1], car.m_tyresSurfaceTemperature[1] };
            _simData.f1RevLeds = car.m_revLightsBitValue;

            // gearSync drops to 0 when the player's driver status is 0, except while redActive
            // holds.
            if (_lapData != null && _lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 0 && !_simData.redActive)
            {
                _simData.gearSync = 0;
            }
            // gearSync rises one step only when the reported gear is exactly one above it, so it
            // cannot skip gears. For example, gearSync 2 with gear 3, throttle 0.8, 11000 RPM and
            // clutch 0 becomes 3.
            if (car.m_gear == _simData.gearSync + 1 && _simData.throttle > 0.4 && _simData.RPM > 9000 && _simData.clutchPos < 5.0f)
            {
                _simData.gearSync = _simData.gearSync + 1;
            }

            // Gear -1 reads "R", 0 reads "N", and any other gear reads as its number.
            _simData.gear = car.m_gear == -1 ? "R" : car.m_gear == 0 ? "N" : car.m_gear.ToString();
            _simData.rpmPercentage = car.m_revLightsPercent;

            // This is the only point where the record is published, and it is held back while the
            // test modal is open.
            if (!SimConnectorManager.IsTestModalOpen)
                SimConnectorManager.SimDataStruct = _simData;
        }

        private void SessionHistoryUpdated(object sender, F26.SessionHistoryPacket sessionHistory)
        {
            // Only the player's own history packet sets lapsCompleted, taken as one less than
            // m_numLaps.
            if (sessionHistory.SessionHistoryData.m_carIdx == sessionHistory.SessionHistoryData.m_header.m_playerCarIndex)
            {
                _simData.lapsCompleted = sessionHistory.SessionHistoryData.m_numLaps - 1;
            }
        }
    }
}
