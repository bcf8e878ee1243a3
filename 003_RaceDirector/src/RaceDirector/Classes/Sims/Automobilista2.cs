/*
 * Reads Automobilista 2's shared memory on a background loop every 16 ms and turns each consistent
 * snapshot into the dash's DataStruct. Connect opens the mapping, rejects the older layout by
 * version number and starts the polling task. ReadSharedMemory drops reads with an odd sequence
 * number or an exited game state, then hands the snapshot to UpdateDashData on a pool task under
 * _dashUpdateLock. UpdateDashData fills the struct and calls the fuel, spotter, opponent and
 * pit-timer helpers, which keep state across frames. It then publishes the struct to
 * SimConnectorManager. Disconnect cancels the loop and closes and nulls the mapping, which also
 * ends any read still in flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static RaceDirector.Classes.MemoryMappedFileManager;
using RaceDirector.Classes.devices.SimDash.dashes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.DDUs;
using SimDataStruct;
using Relative = SimDataStruct.Relative;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Automobilista 2 connector - reads AMS2's Project CARS 2 shared memory file.
    ///
    /// Requirements (in game): Options > System > Shared Memory must be set to 'Project CARS 2'.
    /// </summary>
    class Automobilista2 : SimConnector
    {
        public override string Name { get; protected set; } = "Automobilista 2";
        public override string Banner { get; } = @"/Assets/simulator_banners/AMS2.png";

        /// <summary>
        /// AMS2 can run as AMS2AVX.exe or AMS2.exe.
        /// </summary>
        protected override string[] ProcessNames { get; } = { "AMS2AVX", "AMS2" };

        /// <summary>
        /// Opened in Connect and closed and nulled in Disconnect; once it is null, the next poll
        /// throws NullReferenceException, which the polling loop treats as its stop signal.
        /// </summary>
        private MemoryMappedFileManager.SharedMemoryObject<AMS2SharedMemory> _sharedMemory;
        /// <summary>
        /// The latest raw read, reassigned on every poll, including torn reads that are then
        /// discarded.
        /// </summary>
        private AMS2SharedMemory _data;

        /// <summary>
        /// Persists across frames, so any field not written in a frame keeps its previous value,
        /// e.g. position and lap while there is no valid viewed participant.
        /// </summary>
        private DataStruct _simData = new DataStruct();

        // fuel usage tracking
        private uint _fuelLastLap = uint.MaxValue;
        /// <summary>
        /// -1 means there is no valid fuel reading for the start of the lap, so the next lap change
        /// only records a start value; _fuelLastLap starts at uint.MaxValue so the first frame
        /// always counts as a lap change.
        /// </summary>
        private float _fuelAtLapStart = -1f;
        /// <summary>
        /// Fuel used per measured lap, newest first, trimmed to the configured averaging lap count.
        /// </summary>
        private readonly List<double> _fuelUsage = new List<double>();
        /// <summary>
        /// Mean of _fuelUsage, kept unchanged on lap changes where no usage could be measured.
        /// </summary>
        private double _avgFuelUsage;

        // pit timer tracking
        private long _pitStopStart;
        /// <summary>
        /// _pitStopStart holds Unix milliseconds from the frame the car entered the in-pit state;
        /// _inPitPreviousFrame lets UpdatePitTimer detect that first frame.
        /// </summary>
        private bool _inPitPreviousFrame;

        // track/car name tracking (avoid re-creating strings every frame)
        private string _lastTrackLocation;
        /// <summary>
        /// Together with _lastTrackLocation, trackName is rebuilt only when either string differs
        /// from the previous frame.
        /// </summary>
        private string _lastTrackVariation;

        /// <summary>
        /// One slot per stored participant; the same array instance is handed to the dash each
        /// frame and overwritten in place.
        /// </summary>
        private readonly float[] _otherLapDistPerc = new float[AMS2.StoredParticipantsMax];

        /// <summary>
        /// Milliseconds slept between reads, about 62 reads per second (1000 / 16).
        /// </summary>
        private const int PollingInterval = 16;
        /// <summary>
        /// A new source is made on each Connect; Disconnect cancels it and the loop checks it after
        /// every sleep.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Each poll starts its own Task.Run, and those tasks share _simData and the fuel and pit
        /// fields, so UpdateDashData calls are run one at a time under this lock.
        /// </summary>
        private readonly object _dashUpdateLock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public Automobilista2()
        {
            // UpdateOpponentData indexes driverInfo_DDU10 by participant slot, so it needs one
            // entry per stored participant; this class never writes the two 15-entry arrays.
            _simData.driverInfo_DDU10 = new DriverInfo[AMS2.StoredParticipantsMax];
            _simData.relativeInfo_DDU10 = new Relative[15];
            _simData.standingsInfo_DDU10 = new Standings[15];
        }

        /// <summary>
        /// Connect to the sim - open the AMS2 shared memory file and start the polling loop.
        /// </summary>
        internal override Task<bool> Connect()
        {
            try
            {
                // openExisting means the game must already have created the mapping; the
                // FileNotFoundException handler below reports when it hasn't.
                _sharedMemory = new SharedMemoryObject<AMS2SharedMemory>(AMS2.SharedMemoryName, openExisting: true, useMutex: false);

                // validate the struct definition against the file the game is actually writing
                AMS2SharedMemory probe = _sharedMemory.Read();
                // A zero version is not treated as the old layout; only 1 to 7 are rejected, e.g.
                // version 5 closes the mapping and returns false without ever starting polling.
                if (probe.mVersion != 0 && probe.mVersion < 8)
                {
                    Logging.Error($"Automobilista 2: Shared memory version {probe.mVersion} is the Project CARS 1 layout - " +
                        $"set Options > System > Shared Memory to 'Project CARS 2' in AMS2");
                    // Closed and nulled so a later Connect or Disconnect does not find this
                    // rejected mapping.
                    _sharedMemory.Close();
                    _sharedMemory = null;
                    return Task.FromResult(false);
                }

                // A newer version only logs a warning and the read goes on with this struct's own
                // size.
                if (probe.mVersion > AMS2.SharedMemoryVersion)
                {
                    Logging.Warn($"Automobilista 2: Shared memory version {probe.mVersion} is newer than the supported " +
                        $"version {AMS2.SharedMemoryVersion} - reading anyway, new fields will be ignored");
                }

                Logging.Info($"Automobilista 2: Connected to shared memory (version {probe.mVersion}, " +
                    $"struct size {Marshal.SizeOf<AMS2SharedMemory>()} bytes)");

                _cancellationTokenSource = new CancellationTokenSource();
                // A task built with new Task must be started explicitly; it is not awaited, so
                // Connect returns while polling runs on.
                CreatePollingTask(PollingInterval, _cancellationTokenSource).Start();

                return Task.FromResult(true);
            }
            catch (System.IO.FileNotFoundException)
            {
                Logging.Warn("Automobilista 2: Shared memory not found - enable Options > System > Shared Memory ('Project CARS 2' mode) in AMS2");
                return Task.FromResult(false);
            }
            catch (Exception e)
            {
                Logging.Error($"Automobilista 2: Failed to open shared memory - {e.Message}");
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Create the polling task loop
        /// </summary>
        private Task CreatePollingTask(int delay, CancellationTokenSource cancellationTokenSource)
        {
            CancellationToken token = cancellationTokenSource.Token;

            // LongRunning asks for a dedicated thread, since this loop blocks on Thread.Sleep for
            // the life of the connection.
            Task task = new Task(() =>
            {
                while (true)
                {
                    try
                    {
                        // NullReferenceException and ObjectDisposedException end the loop because
                        // Disconnect nulls and closes the mapping; any other error is logged and
                        // polling carries on.
                        ReadSharedMemory();
                    }
                    catch (NullReferenceException)
                    {
                        Logging.Info("Automobilista 2: Shared memory closed, stopping polling");
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        Logging.Info("Automobilista 2: Shared memory disposed, stopping polling");
                        return;
                    }
                    catch (Exception e)
                    {
                        Logging.Warn($"Automobilista 2: Error reading shared memory - {e.Message}");
                    }

                    // Cancellation is checked only after the sleep, so after Disconnect the loop
                    // can still run one read and one sleep.
                    Thread.Sleep(delay);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                }
            }, token, TaskCreationOptions.LongRunning);

            return task;
        }

        /// <summary>
        /// Read the shared memory on a background thread
        /// </summary>
        private void ReadSharedMemory()
        {
            _data = _sharedMemory.Read();

            // odd sequence number = torn write in progress, skip this read
            if ((_data.mSequenceNumber & 1) == 1)
            {
                return;
            }

            // no session running - nothing to report
            if (_data.mGameState == AMS2.GameExited)
            {
                return;
            }

            // Captured in a local so the lambda does not read the _data field, which the next poll
            // reassigns.
            AMS2SharedMemory data = _data;
            // Fire and forget: if updates run slower than polling, tasks pile up on the lock, and
            // the lock does not guarantee they run in poll order.
            Task.Run(() =>
            {
                try
                {
                    lock (_dashUpdateLock)
                    {
                        UpdateDashData(data);
                    }
                }
                catch (Exception e)
                {
                    Logging.Error($"Automobilista 2 dash handler error: {e}");
                }
            });
        }

        /// <summary>
        /// Update the dash with the data
        /// </summary>
        private void UpdateDashData(AMS2SharedMemory _data)
        {
            // The parameter named _data hides the field, so every _data below is the snapshot
            // passed in; the ref local makes writes land in the _simData field, which the helper
            // methods also write directly.
            ref DataStruct simData = ref _simData;

            simData.runningSim = Name;

            // -1 maps to "R", 0 to "N", and any other value to its number, e.g. 3 to "3".
            simData.gear = _data.mGear == -1 ? "R" :
                _data.mGear == 0 ? "N" :
                _data.mGear.ToString();

            // Compared every frame, but a new string is built only on change, e.g. location "A"
            // with a blank variation gives "A", and with variation "B" gives "A B".
            if (_data.mTrackLocation != _lastTrackLocation || _data.mTrackVariation != _lastTrackVariation)
            {
                _lastTrackLocation = _data.mTrackLocation;
                _lastTrackVariation = _data.mTrackVariation;
                simData.trackName = string.IsNullOrWhiteSpace(_data.mTrackVariation)
                    ? _data.mTrackLocation
                    : _data.mTrackLocation + " " + _data.mTrackVariation;
            }

            simData.carId = _data.mCarName;

            // AMS2 speed is m/s
            simData.speed = _data.mSpeed * 3.6;
            simData.RPM = _data.mRpm;
            // The zero check avoids dividing by a zero max; e.g. 6000 of 8000 rpm gives 75.
            simData.rpmPercentage = _data.mMaxRPM > 0 ? (_data.mRpm / _data.mMaxRPM) * 100f : 0;

            // mFuelLevel is scaled by capacity, so it is read as a fraction, e.g. 0.5 × 60 = 30;
            // the low fuel check and the fuel averages use this scaled amount.
            simData.fuelLevel = _data.mFuelLevel * _data.mFuelCapacity;
            simData.maxFuel = _data.mFuelCapacity;
            simData.lowFuelWarning = simData.fuelLevel < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount;

            // AMS2 lap times are seconds, dash expects ms; -1 = not set
            simData.lastLapTime = Math.Max(_data.mLastLapTime, 0) * 1000f;
            // A value of -1 clamps to 0 before scaling, e.g. 92.345 s becomes 92345 ms and -1
            // becomes 0.
            simData.bestLapTime = Math.Max(_data.mBestLapTime, 0) * 1000f;
            simData.currentLapTime = Math.Max(_data.mCurrentTime, 0) * 1000f;

            // Clamped at zero but left in seconds, unlike the lap times above.
            simData.remainingTime = Math.Max(_data.mEventTimeRemaining, 0);
            simData.carAheadDelta = _data.mSplitTimeAhead;
            simData.carBehindDelta = _data.mSplitTimeBehind;

            // Any session state not listed gives an empty string.
            simData.sessionType = _data.mSessionState switch
            {
                AMS2.SessionPractice => "Practice",
                AMS2.SessionTest => "Test",
                AMS2.SessionQualify => "Qualify",
                AMS2.SessionFormationLap => "Formation Lap",
                AMS2.SessionRace => "Race",
                AMS2.SessionTimeAttack => "Time Attack",
                _ => ""
            };

            // just send the lap count
            simData.lapAmount = _data.mLapsInEvent > 0 ? _data.mLapsInEvent.ToString() : "";
            simData.waterTemp = _data.mWaterTempCelsius;
            simData.waterPressure = _data.mWaterPressureKPa;
            simData.oilTemp = _data.mOilTempCelsius;
            simData.oilPressure = _data.mOilPressureKPa;
            simData.fuelPressure = _data.mFuelPressureKPa;

            // The bounds check comes before indexing; when it fails, the viewed-car fields,
            // spotter, opponent lists and fuel averages are all left as they were in the previous
            // frame.
            int viewedIndex = _data.mViewedParticipantIndex;
            bool hasViewed = viewedIndex >= 0 && viewedIndex < AMS2.StoredParticipantsMax && _data.mParticipantInfo != null;
            if (hasViewed)
            {
                AMS2ParticipantInfo viewed = _data.mParticipantInfo[viewedIndex];

                simData.playerID = viewedIndex;
                simData.position = (int)viewed.mRacePosition;
                simData.currentLap = (int)viewed.mCurrentLap;
                simData.lapsCompleted = (int)viewed.mLapsCompleted;

                // Guards against division by zero; with no track length, lapDistPerc keeps its old
                // value. Example: 1000 m into a 4000 m lap gives 0.25.
                if (_data.mTrackLength > 0)
                {
                    simData.lapDistPerc = viewed.mCurrentLapDistance / _data.mTrackLength;
                }

                // Must run after fuelLevel is set above, because UpdateFuelAverages reads
                // _simData.fuelLevel for the current frame.
                UpdateFuelAverages(viewed.mLapsCompleted, _data.mPitMode);
                UpdateSpotter(in _data, viewedIndex);
                UpdateOpponentData(in _data, viewedIndex);
            }

            // A negative participant count is clamped to 0.
            simData.numDrivers = Math.Max(_data.mNumParticipants, 0);

            // Runs even without a viewed participant, so the timer still resets when leaving the
            // pit.
            UpdatePitTimer(_data.mPitMode);

            // per-participant lap distance percentages, used by the dash's other cars widget
            if (_data.mTrackLength > 0 && _data.mParticipantInfo != null)
            {
                // Every stored slot is written, and slots at or past mNumParticipants are zeroed
                // so positions left from an earlier, larger field do not linger.
                for (int i = 0; i < AMS2.StoredParticipantsMax; i++)
                {
                    _otherLapDistPerc[i] = i < _data.mNumParticipants ? _data.mParticipantInfo[i].mCurrentLapDistance / _data.mTrackLength : 0f;
                }
                simData.otherLapDistPerc = _otherLapDistPerc;
            }

            // Throttle and brake go from 0–1 to percent; clutch and steering are passed on
            // unscaled.
            simData.throttle = _data.mThrottle * 100f;
            simData.brake = _data.mBrake * 100f;
            simData.clutchPos = _data.mClutch;
            simData.powerSteer = _data.mUnfilteredSteering;

            // A negative bias clamps to 0, then it is scaled by 100.
            simData.brakeBias = Math.Max(_data.mBrakeBias, 0f) * 100f;

            // Component 0 feeds lateral and component 2 longitudinal acceleration; component 1 is
            // not used.
            simData.latAcc = _data.mLocalAcceleration[0];
            simData.longAcc = _data.mLocalAcceleration[2];

            // Any pit mode other than none counts as on pit road, not only being stopped in the
            // box.
            simData.onPitRoad = _data.mPitMode != AMS2.PitModeNone;

            // mCarFlags carries the simple on/off view of each assist in AMS2
            bool speedLimiterActive = (_data.mCarFlags & AMS2.CarSpeedLimiter) != 0;
            simData.limiter = speedLimiterActive;
            simData.pitLimiterActive = speedLimiterActive;
            simData.headLights = (_data.mCarFlags & AMS2.CarHeadlight) != 0;
            // Either the TCS or the SCS bit lights the traction control indicator.
            simData.TCActive = (_data.mCarFlags & (AMS2.CarTcs | AMS2.CarScs)) != 0;
            // Only one ABS-active flag is read, so both sides get the same value.
            simData.absLeft = simData.absRight = SimConnector.AbsPercent(_data.mAntiLockActive != 0, 0f);
            simData.engineWarningActive = (_data.mCarFlags & AMS2.CarEngineWarning) != 0;
            // Stalled is shown only in the in-game playing state with the engine-active bit clear;
            // every other game state leaves it false.
            simData.ewEngineStalled = _data.mGameState == AMS2.GameIngamePlaying && (_data.mCarFlags & AMS2.CarEngineActive) == 0;

            // AMS2 reports the driver's *adjustable* ABS/TC settings rather than intervention amounts
            simData.abs = Math.Max(_data.mAntiLockSetting, 0);
            simData.tc = Math.Max(_data.mTractionControlSetting, 0);

            // DRS: active takes priority over available-now, then available-next
            if ((_data.mDrsState & AMS2.DrsActive) != 0)
            {
                // Checked in priority order, so a state with both the active and available-now
                // bits set gives 3.
                simData.DRSActive = 3;
            }
            else if ((_data.mDrsState & AMS2.DrsAvailableNow) != 0)
            {
                simData.DRSActive = 2;
            }
            else if ((_data.mDrsState & AMS2.DrsAvailableNext) != 0)
            {
                simData.DRSActive = 1;
            }
            else
            {
                simData.DRSActive = 0;
            }
            simData.drs = simData.DRSActive;

            // Within 3% of max rpm counts as on the limiter, e.g. a max of 8000 lights it at 7760.
            simData.ewRevLimiterActive = _data.mMaxRPM > 0 && _data.mRpm >= _data.mMaxRPM * 0.97f;

            // Mode values outside 1–5, including 0, give an empty string.
            simData.deployMode = _data.mErsDeploymentMode switch
            {
                1 => "Off",
                2 => "Build",
                3 => "Balanced",
                4 => "Attack",
                5 => "Qual",
                _ => ""
            };

            // flags - AMS2 reports a single highest flag colour (plus separate yellow sector state)
            uint flag = _data.mHighestFlagColour;
            // The highest flag is a single value, so at most one of these comes from it; yellow
            // can also be raised by the separate yellow flag state.
            simData.greenActive = flag == AMS2.FlagColourGreen;
            simData.blueActive = flag == AMS2.FlagColourBlue;
            simData.whiteActive = flag == AMS2.FlagColourWhiteSlowCar || flag == AMS2.FlagColourWhiteFinalLap;
            simData.redActive = flag == AMS2.FlagColourRed;
            simData.yellowActive = flag == AMS2.FlagColourYellow || flag == AMS2.FlagColourDoubleYellow || _data.mYellowFlagState > AMS2.YfsNone;
            simData.blackActive = flag == AMS2.FlagColourBlack;
            simData.checkeredActive = flag == AMS2.FlagColourChequered;

            // AMS2 'BlackOrangeCircle' is the meatball (now-shown) penalty flag
            simData.meatballActive = flag == AMS2.FlagColourBlackOrangeCircle;

            // weather
            simData.airTemp = _data.mAmbientTemperature;
            simData.trackTemp = _data.mTrackTemperature;
            simData.wind = _data.mWindSpeed;

            // mWindDirectionX/Y is the wind direction vector - convert atan2 result to degrees
            simData.windDir = Math.Atan2(_data.mWindDirectionY, _data.mWindDirectionX) * (180.0 / Math.PI);

            // tyre temps - AMS2 gives three zones around each tyre (left-center-right)
            simData.LFtemp = TyreTempZones(in _data, AMS2.TyreFrontLeft);
            simData.RFtemp = TyreTempZones(in _data, AMS2.TyreFrontRight);
            simData.LRtemp = TyreTempZones(in _data, AMS2.TyreRearLeft);
            simData.RRtemp = TyreTempZones(in _data, AMS2.TyreRearRight);

            simData.LFwear = _data.mTyreWear[AMS2.TyreFrontLeft];
            simData.RFwear = _data.mTyreWear[AMS2.TyreFrontRight];
            simData.LRwear = _data.mTyreWear[AMS2.TyreRearLeft];
            simData.RRwear = _data.mTyreWear[AMS2.TyreRearRight];

            simData.LFPressure = _data.mAirPressure[AMS2.TyreFrontLeft];
            simData.RFPressure = _data.mAirPressure[AMS2.TyreFrontRight];
            simData.LRPressure = _data.mAirPressure[AMS2.TyreRearLeft];
            simData.RRPressure = _data.mAirPressure[AMS2.TyreRearRight];

            simData.LFBrakeTemp = _data.mBrakeTempCelsius[AMS2.TyreFrontLeft];
            simData.RFBrakeTemp = _data.mBrakeTempCelsius[AMS2.TyreFrontRight];
            simData.LRBrakeTemp = _data.mBrakeTempCelsius[AMS2.TyreRearLeft];
            simData.RRBrakeTemp = _data.mBrakeTempCelsius[AMS2.TyreRearRight];

            // send to dashs
            if (!SimConnectorManager.IsTestModalOpen)
            {
                // Publishing is skipped while the test modal is open, so live data does not
                // overwrite what the modal shows.
                SimConnectorManager.SimDataStruct = simData;
            }

            // live update the trackmap ddu10
            if (hasViewed && HardwareManager.IsHardwareEnabled(typeof(DDU10)))
            {
                // Sorted only when hasViewed is true, the only case where UpdateOpponentData
                // rebuilds these lists.
                trackMap_ddu10.sortRelative();
                trackMap_ddu10.sortTimeTable();
            }
        }

        /// <summary>
        /// Update the spotter data from the other cars on track
        /// </summary>
        private void UpdateSpotter(in AMS2SharedMemory data, int viewed)
        {
            // Reset on every call, so both indicators go false while the player is in a pit mode
            // or the orientation or pit-mode arrays are missing.
            int carLeftCount = 0;
            int carRightCount = 0;

            // don't count cars alongside when the player is in pit lane
            if (data.mPitMode == AMS2.PitModeNone && data.mOrientations != null && data.mPitModes != null)
            {
                // car yaw in world space, and the player's position
                float playerYaw = data.mOrientations[viewed * 3 + 1];
                // Orientations hold three floats per participant and index 1 is used as yaw; only
                // the X and Z world coordinates are used, so height differences are ignored.
                float playerX = data.mParticipantInfo[viewed].mWorldPosition[0];
                float playerZ = data.mParticipantInfo[viewed].mWorldPosition[2];

                float cos = (float)Math.Cos(playerYaw);
                float sin = (float)Math.Sin(playerYaw);

                // Clamped so a reported count above the stored maximum cannot index past the
                // arrays.
                int numParticipants = Math.Min(data.mNumParticipants, AMS2.StoredParticipantsMax);
                for (int i = 0; i < numParticipants; i++)
                {
                    if (i == viewed)
                    {
                        continue;
                    }

                    AMS2ParticipantInfo other = data.mParticipantInfo[i];
                    // Inactive cars and cars in any pit mode are never counted.
                    if (other.mIsActive == 0 || data.mPitModes[i] != AMS2.PitModeNone)
                    {
                        continue;
                    }

                    // relative position of the other car, rotated into the player's local space
                    float dx = other.mWorldPosition[0] - playerX;
                    float dz = other.mWorldPosition[2] - playerZ;
                    // Example with yaw 0: cos is 1 and sin is 0, so localZ = dx and localX = dz; a
                    // car at dx -3, dz 1 gives localZ -3 and localX 1.
                    float localZ = cos * dx + sin * dz;
                    float localX = cos * dz - sin * dx;

                    // within 20m and 6m counts as a car alongside
                    if (Math.Abs(localZ) < 20f && Math.Abs(localX) < 6f)
                    {
                        // Inside the 20 by 6 box, localZ below -2.5 counts right and above 2.5
                        // counts left; e.g. localZ -3 counts right, and values between -2.5 and
                        // 2.5 count on neither side.
                        if (localZ < -2.5f)
                        {
                            carRightCount++;
                        }
                        else if (localZ > 2.5f)
                        {
                            carLeftCount++;
                        }
                    }
                }
            }

            _simData.carLeftActive = carLeftCount > 0;
            _simData.carRightActive = carRightCount > 0;
        }

        /// <summary>
        /// Update the relative/time table/car ahead and behind data used by the trackmap and standings widgets
        /// </summary>
        private void UpdateOpponentData(in AMS2SharedMemory data, int viewed)
        {
            // Returning early leaves the relative and timetable lists and the car-ahead and
            // car-behind times from the previous frame.
            if (data.mTrackLength <= 0 || data.mPitModes == null || data.mFastestLapTimes == null || data.mLastLapTimes == null)
            {
                return;
            }

            // AMS2 has no estimated lap time, use the player's fastest lap as the basis
            float estimatedLap = data.mFastestLapTimes[viewed];
            // Falls back from the viewed car's fastest lap to the session best, then the last lap,
            // then track length / 45, e.g. 4500 m gives 100 s.
            if (estimatedLap <= 0)
            {
                estimatedLap = data.mBestLapTime;
            }
            if (estimatedLap <= 0)
            {
                estimatedLap = data.mLastLapTime;
            }
            if (estimatedLap <= 0)
            {
                estimatedLap = data.mTrackLength / 45f; // rough 45m/s average
            }

            // Distance fraction times estimated lap, e.g. 1000 of 4000 m with a 100 s lap gives 25
            // s.
            float playerTimeIntoLap = (data.mParticipantInfo[viewed].mCurrentLapDistance / data.mTrackLength) * estimatedLap;
            uint viewedPosition = data.mParticipantInfo[viewed].mRacePosition;

            // The lists are rebuilt from scratch every frame; the neighbour times are reset so a
            // missing car ahead or behind reads 0.
            trackMap_ddu10.relative.Clear();
            trackMap_ddu10.timeTable.Clear();
            _simData.carAheadLastLaptime = 0f;
            _simData.carAheadBestLaptime = 0f;
            _simData.carBehindLastLaptime = 0f;
            _simData.carBehindBestLaptime = 0f;

            int numParticipants = Math.Min(data.mNumParticipants, AMS2.StoredParticipantsMax);
            // Loops over every stored slot so inactive slots also get their driver entries reset.
            for (int i = 0; i < AMS2.StoredParticipantsMax; i++)
            {
                AMS2ParticipantInfo participant = data.mParticipantInfo[i];
                bool isActive = i < numParticipants && participant.mIsActive != 0;
                bool onPit = data.mPitModes[i] != AMS2.PitModeNone;
                // Names are decoded only for active cars; inactive ones get an empty string.
                string name = isActive ? AMS2.DecodeString(participant.mName) : "";

                if (isActive)
                {
                    _simData.driverInfo_DDU10[i].id = i;
                    _simData.driverInfo_DDU10[i].initials = GetInitials(name);
                    _simData.driverInfo_DDU10[i].onPitRoad = onPit;
                    _simData.driverInfo_DDU10[i].trackLocation = participant.mCurrentLapDistance / data.mTrackLength;
                }
                else
                {
                    // An inactive slot is marked with id -1 and flagged as on pit road.
                    _simData.driverInfo_DDU10[i].id = -1;
                    _simData.driverInfo_DDU10[i].initials = "";
                    _simData.driverInfo_DDU10[i].onPitRoad = true;
                    _simData.driverInfo_DDU10[i].trackLocation = 0f;
                }

                if (!isActive)
                {
                    continue;
                }

                // Relative entries keep up to 15 characters and timetable entries up to 13.
                string shortName = name.Length > 15 ? name.Substring(0, 15) : name;

                // relative calculation, include the player and anyone not in the pits
                if (i == viewed || !onPit)
                {
                    float opponentTimeIntoLap = (participant.mCurrentLapDistance / data.mTrackLength) * estimatedLap;
                    // The viewed car's own entry is fixed at 0; the others go through
                    // CalculateRelative.
                    float relativeTime = i == viewed ? 0f : CalculateRelative(playerTimeIntoLap, opponentTimeIntoLap, estimatedLap);
                    trackMap_ddu10.relative.Add(new Relative_ddu10(i, relativeTime, shortName, (int)participant.mRacePosition));
                }

                // Only drivers with a positive fastest lap appear in the timetable.
                if (data.mFastestLapTimes[i] > 0)
                {
                    string timetableName = name.Length > 13 ? name.Substring(0, 13) : name;
                    trackMap_ddu10.timeTable.Add(new TimeTable_ddu10(timetableName, data.mFastestLapTimes[i], i, (int)participant.mRacePosition));
                }

                // car ahead/behind laptimes for the standings widget
                if (i != viewed && viewedPosition > 0)
                {
                    // The viewedPosition > 0 check above matters because the position is unsigned,
                    // and 0 - 1 would wrap to uint.MaxValue.
                    if (participant.mRacePosition == viewedPosition - 1)
                    {
                        _simData.carAheadLastLaptime = Math.Max(data.mLastLapTimes[i], 0f);
                        _simData.carAheadBestLaptime = Math.Max(data.mFastestLapTimes[i], 0f);
                    }
                    else if (participant.mRacePosition == viewedPosition + 1)
                    {
                        _simData.carBehindLastLaptime = Math.Max(data.mLastLapTimes[i], 0f);
                        _simData.carBehindBestLaptime = Math.Max(data.mFastestLapTimes[i], 0f);
                    }
                }
            }
        }

        /// <summary>
        /// Time from the player to this opponent moving along the lap, positive = opponent ahead
        /// </summary>
        private static float CalculateRelative(float playerTimeIntoLap, float opponentTimeIntoLap, float estLapTime)
        {
            // Returns whichever way round the lap is shorter. Example: a 100 s lap with the player
            // at 10 and the opponent at 90 gives forwards 80 and backwards 20, so the result is
            // -20 (behind).
            if (opponentTimeIntoLap > playerTimeIntoLap)
            {
                float forwards = opponentTimeIntoLap - playerTimeIntoLap;
                float backwards = estLapTime - opponentTimeIntoLap + playerTimeIntoLap;
                return forwards < backwards ? forwards : -backwards;
            }
            else
            {
                float backwards = playerTimeIntoLap - opponentTimeIntoLap;
                float forwards = estLapTime - playerTimeIntoLap + opponentTimeIntoLap;
                return backwards < forwards ? -backwards : forwards;
            }
        }

        /// <summary>
        /// Takes up to three characters after the last space, e.g. "A Bcdef" gives "Bcd"; with no
        /// space LastIndexOf returns -1 and the whole name is used; a trailing space gives "".
        /// </summary>
        private static string GetInitials(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }

            int lastSpace = name.LastIndexOf(' ');
            string surname = name.Substring(lastSpace + 1);
            return surname.Length > 3 ? surname.Substring(0, 3) : surname;
        }

        /// <summary>
        /// Update the 'pit timer' - how long the player has been stopped in the pits for
        /// </summary>
        private void UpdatePitTimer(uint pitMode)
        {
            // Only the in-pit mode counts; entering and leaving the pits reset the timer to 0.
            bool inPit = pitMode == AMS2.PitModeInPit;

            if (inPit)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // The start is stamped only on the first in-pit frame; e.g. 2500 ms of wall clock
                // later pitTimer reads 2500.
                if (!_inPitPreviousFrame)
                {
                    _pitStopStart = now;
                }
                _simData.pitTimer = now - _pitStopStart;
            }
            else
            {
                _simData.pitTimer = 0;
                _pitStopStart = 0;
            }

            // Stored after the branch so the next frame can tell whether the stop has just begun.
            _inPitPreviousFrame = inPit;
        }

        private static double[] TyreTempZones(in AMS2SharedMemory data, int tyre)
        {
            return new double[]
            {
                data.mTyreTempLeft[tyre],
                data.mTyreTempCenter[tyre],
                data.mTyreTempRight[tyre],
            };
        }

        /// <summary>
        /// Update the fuel usage averaging from lap completions, AMS2 doesn't provide these
        /// </summary>
        private void UpdateFuelAverages(uint lapsCompleted, uint pitMode)
        {
            // can't trust fuel deltas while pitting - refuelling would be counted as usage
            bool inPitSequence = pitMode == AMS2.PitModeInPit || pitMode == AMS2.PitModeInGarage;
            // While in the pit or garage the lap start is discarded, so the first lap change after
            // a stop only records a new start and refuelling is never counted as usage.
            if (inPitSequence)
            {
                _fuelAtLapStart = -1;
                return;
            }

            // Work is done only when the completed lap count changes, so one measurement is taken
            // per lap.
            if (lapsCompleted == _fuelLastLap)
            {
                return;
            }

            _fuelLastLap = lapsCompleted;

            if (_fuelAtLapStart >= 0)
            {
                // Example: starting the lap at 40 and now at 37.5 gives 2.5; zero or negative
                // results, as after a refuel, are not recorded.
                double fuelUsed = _fuelAtLapStart - _simData.fuelLevel;
                if (fuelUsed > 0)
                {
                    _simData.lastLapFuelUsage = fuelUsed;
                    _simData.LastLapFuleUsage = fuelUsed; // legacy field
                    _fuelUsage.Insert(0, fuelUsed);

                    int lapCount = SettingsManager.ActiveSettings.DashSettings.AvgFuelCalcLapAmount;
                    // Example: with a setting of 5 and 6 entries, the oldest entry at index 5 is
                    // removed; a setting of 0 or below keeps every lap.
                    if (lapCount > 0 && _fuelUsage.Count > lapCount)
                    {
                        _fuelUsage.RemoveRange(lapCount, _fuelUsage.Count - lapCount);
                    }

                    _avgFuelUsage = _fuelUsage.Average();
                    _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                    _simData.fuelLapTargetDelta = fuelUsed - _simData.fuelLapTarget;
                }
            }

            // The current level becomes the next lap's start; laps left is level / average, e.g.
            // 30 / 2.5 = 12, and 0 while there is no average.
            _fuelAtLapStart = _simData.fuelLevel;
            _simData.averageFuelUsage = _avgFuelUsage;
            _simData.fuelLapsLeft = _avgFuelUsage > 0 ? _simData.fuelLevel / _avgFuelUsage : 0;
        }

        /// <summary>
        /// Once detected that the AMS2 exe has been terminated, close the shared memory file
        /// </summary>
        internal override Task Disconnect()
        {
            StopExitPolling();

            // Cancel stops the loop after its current sleep, and closing and nulling the mapping
            // makes any read still in flight throw, which the loop treats as a stop.
            _cancellationTokenSource?.Cancel();
            _sharedMemory?.Close();
            _sharedMemory = null;

            return Task.CompletedTask;
        }
    }
}
