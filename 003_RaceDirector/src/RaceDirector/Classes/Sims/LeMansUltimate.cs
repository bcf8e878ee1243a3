/*
 * Reads the game's shared-memory telemetry and scoring through rfWrapper and turns each update
 * into one SimDataStruct.DataStruct for SimConnectorManager to hand to the dashes. Construction
 * copies or downloads two plugin DLLs into the game's Plugins folder and switches them on in the
 * game's CustomPluginVariables.JSON. Connect then subscribes rfTelemetryUpdated to the wrapper's
 * static telemetryUpdated event, and Disconnect unsubscribes and resets. Each frame the handler
 * finds the player and feeds force feedback and aid detection. It then updates lap timing, fuel
 * averages, best-lap deltas, the relative and standings lists, nearby-car warnings and flags, and
 * an optional track-map recording. Values that must survive between frames live in instance and
 * static fields.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using rfWrapper;
using rfWrapper.rFactor2Data;
using RaceDirector.Classes.devices.SimDash;
using RaceDirector.Classes.devices.SimDash.dashes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.DDUs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Interop;
using System.Xml;
using System.Xml.Serialization;

namespace RaceDirector.Classes.Sims
{
    internal partial class LeMansUltimate : SimConnector
    {
        /// <summary>
        /// Static, so the one wrapper is shared by every instance of this connector. Connect
        /// replaces it and Disconnect stops and clears it, and the frame handler treats a null
        /// value as "no data".
        /// </summary>
        public static rfWrapper.wrapper rfData;
        public override string Banner => "/Assets/simulator_banners/LMU.png";

        /// <summary>
        /// Set only by handleData, from the digits after the first character of a message
        /// containing "G".
        /// </summary>
        public int gear = 0;

        public bool blueActive = false;
        public bool greenActive = false;
        public bool whiteActive = false;
        /// <summary>
        /// yellowActive and checkeredActive are written by handleData from its marker parsing. The
        /// frame handler publishes its own flag values into _simData instead of reading these
        /// fields.
        /// </summary>
        public bool yellowActive = false;
        public bool checkeredActive = false;
        /// <summary>
        /// Starts true and changes only through handleData "A" messages. While it is true, every
        /// frame resets _simData.gearSync to 0 before the upshift check.
        /// </summary>
        public bool isOnTrack = true;
        /// <summary>
        /// Counts consecutive frames in the game phase the handler treats as green, capped at 500.
        /// It drops back to 0 on the first frame outside that phase.
        /// </summary>
        public int greenCount = 0;
        public bool busy = false;
        /// <summary>
        /// tc, tc2 and abs hold the last values parsed from the extended buffer's changed-parameter
        /// field. They are compared each frame with the _simData copies to decide whether to pop a
        /// special screen.
        /// </summary>
        public float tc = 0;
        public float tc2 = 0;
        public float abs = 0;

        /// <summary>
        /// Lap number seen on the previous frame. Every "new lap" test in the handler compares
        /// against it, which is why it is only updated near the end of the frame.
        /// </summary>
        private int currentLap = 0;
        /// <summary>
        /// Fuel level at the start of the current lap. A value of 0 means there is no baseline yet
        /// (at startup or after pit exit), so the next lap change only seeds it and clears the
        /// history instead of recording a consumption.
        /// </summary>
        private double fuelInCar = 0;
        /// <summary>
        /// Per-lap fuel consumption with the newest lap at index 0, kept to at most
        /// AvgFuelCalcLapAmount entries so the average covers only recent laps.
        /// </summary>
        private List<double> fuelUsage = new List<double>();
        private double avgFuelUsage = 0;

        // track map coords
        private List<Coords> trackcoordinates = new List<Coords>();


        /// <summary>
        /// deltaTimes collects (lap fraction, lap time in ms) samples for the lap in progress and
        /// is emptied at every lap change. bestDeltaTimes holds a frozen copy of the samples from
        /// the last lap whose time equalled the best lap. Both are static, so they are shared
        /// across instances.
        /// </summary>
        public static List<DeltaTimes> deltaTimes = new List<DeltaTimes>();
        public static List<BestDeltaTimes> bestDeltaTimes = new List<BestDeltaTimes>();
        /// <summary>
        /// A track-map point as written into the track XML. x is the world x position and y is the
        /// negated world z position, both rounded to whole units when recorded.
        /// </summary>
        public class Coords
        {
            public double x;
            public double y;
            // Parameterless constructor required for XmlSerializer.
            public Coords() { }
            public Coords(double x, double y)
            {
                this.x = x;
                this.y = y;
            }
        }
        public class TrackMap
        {
            public string name;
            public string resourceName;
            public TrackMap(string name, string resourceName)
            {
                this.name = name;
                this.resourceName = resourceName;
            }
        }
        /// <summary>
        /// trackLocation is the fraction 0–1 of the lap distance, and time is milliseconds since
        /// elapsedTimeAtLapStart at the moment the sample was taken.
        /// </summary>
        public class DeltaTimes
        {
            public double trackLocation;
            public float time;
            public DeltaTimes(double trackLocation, float time)
            {
                this.trackLocation = trackLocation;
                this.time = time;
            }
        }
        /// <summary>
        /// Same shape as DeltaTimes, but kept as a separate list so the reference lap stays fixed
        /// while deltaTimes is refilled.
        /// </summary>
        public class BestDeltaTimes
        {
            public double trackLocation;
            public float time;
            public BestDeltaTimes(double trackLocation, float time)
            {
                this.trackLocation = trackLocation;
                this.time = time;
            }
        }
        /// <summary>Normalize a vehicle's VehicleName down to the bare car/model name by
        /// stripping the trailing "#N" race-number suffix
        /// (e.g. "Cat S1 - 983 Pure (2022)#1099" -> "Cat S1 - 983 Pure (2022)").
        /// </summary>
        internal static string NormalizeCarName(string vehicleName)
        {
            // A null, empty or whitespace name is returned as given, so callers may still receive
            // null.
            if (string.IsNullOrWhiteSpace(vehicleName))
                return vehicleName;

            var stripped = System.Text.RegularExpressions.Regex
                .Replace(vehicleName, @"\s*#\d+.*$", string.Empty)
                .Trim();

            // If stripping leaves nothing, for example an input of "#12", the trimmed original is
            // returned instead. A non-blank input therefore never comes back empty.
            return stripped.Length > 0 ? stripped : vehicleName.Trim();
        }
        protected override string[] ProcessNames => new string[] { "Le Mans Ultimate" };
        public override string Name { get; protected set; } = "Le Mans Ultimate";
        private string numDrivers = "0";
        private float bestLapTime = 0;
        private bool inPit = false;
        private bool newLapStarted = false;
        private bool readyForTiming = false;
        private double prevDistPercDelta = 0;
        private bool trackMapRecording = false;
        private bool trackMapRecordingRunning = false;
        private float elapsedTimeAtLapStart = 0;
        private bool formationLap = true;
        /// <summary>
        /// Set to 1 by the first telemetry callback. Special screens only appear once it is above
        /// 0.
        /// </summary>
        private int firstFrame = 0;
        /// <summary>
        /// The seed values -1 and "" make the first real changed-parameter reading differ from the
        /// remembered one, so it is parsed once.
        /// </summary>
        private int lastChangedParamType = -1;
        private string lastChangedParamValue = "";

        // hold simdata
        SimDataStruct.DataStruct _simData = new SimDataStruct.DataStruct();
        // FFB from the player's telemetry via the shared processor.
        private readonly Rf2FfbProcessor _ffb = new Rf2FfbProcessor("LMU");
        /// <summary>
        /// Starts at 0, so the first frame with the FFB gate closed logs immediately. After that it
        /// logs once every 100 closed frames.
        /// </summary>
        private int _ffbGateLogCountdown;
        // Dash driver aids (ABS, traction control).
        private readonly Rf2AidDetector _aids = new Rf2AidDetector();

        /// <summary>
        /// The plugin install and config update run synchronously here, before any Connect call.
        /// The driver array gets 64 slots and the relative and standings arrays 15 each. The timer
        /// must exist before the first setSpecialScreen call restarts it.
        /// </summary>
        public LeMansUltimate()
        {
            Logging.Info($"LeMansUltimate connector initialized");
            downloadPlugin(false);
            EnsurePluginEnabled();

            // Initialize arrays
            _simData.driverInfo_DDU10 = new SimDataStruct.DriverInfo[64];
            _simData.relativeInfo_DDU10 = new SimDataStruct.Relative[15];
            _simData.standingsInfo_DDU10 = new SimDataStruct.Standings[15];

            InitSpecialScreenTimer();
        }

        /// <summary>
        /// A failure while constructing the wrapper is logged and reported as false. Because the
        /// event is static, the handler is attached at class level rather than to the new wrapper
        /// object.
        /// </summary>
        internal override Task<bool> Connect()
        {
            Logging.Info("LeMansUltimate: Attempting to connect to shared memory...");
            try
            {
                rfData = new wrapper();
                wrapper.telemetryUpdated += rfTelemetryUpdated;
                Logging.Info("LeMansUltimate: Connected to rfWrapper successfully");
            }
            catch (Exception ex)
            {
                Logging.Error($"LeMansUltimate: Failed to connect to rfWrapper: {ex.Message}");
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// The handler is detached before the wrapper is stopped and rfData set to null. FFB and
        /// aid state are then reset so no stale force or aid indication remains once disconnected.
        /// </summary>
        internal override Task Disconnect()
        {
            StopExitPolling();
            wrapper.telemetryUpdated -= rfTelemetryUpdated;
            rfData?.Stop();
            rfData = null;
            _ffb.Reset();
            ResetDriverAids();
            return Task.FromResult(true);
        }
        static System.Timers.Timer lapTimer;
        public static float currentLaptime;
        public static Stopwatch stopWatch = new Stopwatch();

        private System.Timers.Timer specialScreenTimer;

        /// <summary>
        /// The setting is given in seconds; 0 keeps the 3000 ms default, and for example a setting
        /// of 5 gives 5000 ms. The interval is read only once, at construction. With AutoReset
        /// false the timer fires once per Start, and Elapsed clears the special-screen flags.
        /// </summary>
        public void InitSpecialScreenTimer()
        {
            int timerDuration = 3000;
            if (SettingsManager.ActiveSettings.specialScreenTimerDuration == 0)
            {
            }
            else
            {
                timerDuration = SettingsManager.ActiveSettings.specialScreenTimerDuration * 1000;
            }
            specialScreenTimer = new System.Timers.Timer(timerDuration);
            // Hook up the Elapsed event for the timer. 
            specialScreenTimer.Elapsed += OnTimedEventSpecialScreen;
            specialScreenTimer.AutoReset = false;
            specialScreenTimer.Enabled = false;
        }

        /// <summary>
        /// Runs for each wrapper telemetryUpdated event and builds the whole _simData snapshot from
        /// rfData.telemetry and rfData.scoring. It publishes the snapshot at the end unless the
        /// test modal is open.
        /// </summary>
        public void rfTelemetryUpdated()
        {
            if (firstFrame == 0)
            {
                Logging.Info($"LeMansUltimate: First telemetry data received!");
                SoloCommsLog.Log("LMU: first telemetry frame received");
                firstFrame = 1;
            }
            // Data validity check
            if (rfData == null || rfData.telemetry.mVehicles == null || rfData.scoring.mVehicles == null)
            {
                Logging.Warn($"LeMansUltimate: Received null telemetry or scoring data");
                _ffb.Reset();
                ResetDriverAids();
            }
            else
            {
                var telemetry = rfData.telemetry;
                var scoring = rfData.scoring;
                // mNumVehicles is clamped to the array length so a larger reported count cannot
                // index past the scoring array.
                int numVehicles = Math.Min(scoring.mScoringInfo.mNumVehicles, scoring.mVehicles.Length);
                int playerVehicleId = 0;
                var playerID = 0;
                int playerIndex = 0;
                bool playerFound = false;
                #region Player detection
                // The scoring array marks the player with mIsPlayer, and that car's mID is then
                // matched in the telemetry array because the two arrays can hold cars in different
                // orders. If no player is marked, playerIndex, playerVehicleId and therefore the
                // telemetry lookup all fall back to slot 0.
                for (int i = 0; i < numVehicles; i++)
                {
                    if (scoring.mVehicles[i].mIsPlayer == 1)
                    {
                        playerVehicleId = scoring.mVehicles[i].mID;
                        _simData.carId = NormalizeCarName(GetStringFromBytes(scoring.mVehicles[i].mVehicleName));
                        playerIndex = i;
                        playerFound = true;
                        _simData.carId = NormalizeCarName(GetStringFromBytes(scoring.mVehicles[i].mVehicleName));
                        break;
                    }
                }
                int numTelemetryVehicles = Math.Min(telemetry.mNumVehicles, telemetry.mVehicles.Length);

                for (int i = 0; i < numTelemetryVehicles; i++)
                {
                    if (telemetry.mVehicles[i].mID == playerVehicleId)
                    {
                        playerID = i;
                        break;
                    }
                }
                #endregion
                // playerID indexes telemetry but is also checked against the scoring count.
                // Failing either bound resets FFB and aids and skips the rest of the frame.
                if (playerID >= numTelemetryVehicles || playerID >= numVehicles)
                {
                    Logging.Warn($"LeMansUltimate: Invalid playerID {playerID}, telemetry count: {numTelemetryVehicles}, scoring count: {numVehicles}");
                    _ffb.Reset();
                    ResetDriverAids();
                }
                else
                {
                    var mVehicle = telemetry.mVehicles[playerID];
                    var mScoring = scoring.mVehicles[playerIndex];
                    var mScoringInfo = scoring.mScoringInfo;
                    // FFB — feed the shared processor the player's live telemetry.
                    bool ffbLive = Math.Abs(mVehicle.mElapsedTime - mScoringInfo.mCurrentET) >= 30.0
                        || (playerFound && scoring.mVehicles[playerIndex].mControl == 0);
                    // The gate is open when the telemetry elapsed time and the scoring clock
                    // differ by 30 s or more, or when the player was found with mControl equal to
                    // 0. A closed gate resets the processor so no force is held over, and the
                    // countdown limits the diagnostic log to one line per 100 closed frames.
                    if (ffbLive)
                    {
                        _ffb.Process(ref rfData.telemetry.mVehicles[playerID]);
                    }
                    else
                    {
                        _ffb.Reset();
                        if (--_ffbGateLogCountdown <= 0 && SoloCommsLog.Enabled)
                        {
                            _ffbGateLogCountdown = 100;
                            SoloCommsLog.Log(FormattableString.Invariant($"LMU: FFB gate closed — playerFound={(playerFound ? 1 : 0)} mControl={scoring.mVehicles[playerIndex].mControl} mInRealtime={scoring.mScoringInfo.mInRealtime} vehScoring={numVehicles} vehTelem={numTelemetryVehicles} scorET={scoring.mScoringInfo.mCurrentET:0.0} telemET={rfData.telemetry.mVehicles[playerID].mElapsedTime:0.0} (need playerFound and mControl==0)"));
                        }
                    }
                    // The aid detector receives the same ffbLive gate as FFB. Its ABS and TC
                    // outputs are copied into _simData on every frame that gets this far.
                    Rf2AidDetectorFeed.Feed(_aids, ref rfData.telemetry.mVehicles[playerID], ffbLive);
                    _simData.absLeft = _aids.AbsLeftPercent;
                    _simData.absRight = _aids.AbsRightPercent;
                    _simData.TCActive = _aids.TcActive;
                    _simData.ingameFFB = (float)mVehicle.mSteeringShaftTorque;
                    double rawSpeed = Math.Sqrt(mVehicle.mLocalVel.x * mVehicle.mLocalVel.x + mVehicle.mLocalVel.y * mVehicle.mLocalVel.y + mVehicle.mLocalVel.z * mVehicle.mLocalVel.z);

                    double wind = Math.Sqrt(scoring.mScoringInfo.mWind.x * scoring.mScoringInfo.mWind.x + scoring.mScoringInfo.mWind.y * scoring.mScoringInfo.mWind.y + scoring.mScoringInfo.mWind.z * scoring.mScoringInfo.mWind.z);

                    // Rev percentage of the maximum RPM; for example 7200 of 8000 RPM gives 90.
                    double RPMPerc = (mVehicle.mEngineRPM / mVehicle.mEngineMaxRPM) * 100;

                    double remainingTime = scoring.mScoringInfo.mEndET - scoring.mScoringInfo.mCurrentET;
                    // While the game phase is 2, 3, 4 or 9, the lap start keeps being pinned to
                    // the current elapsed time and formationLap is set. The first frame in phase 5
                    // after that restarts timing once and clears formationLap, so currentLapTime
                    // counts from that point.
                    if (scoring.mScoringInfo.mGamePhase == 2 || scoring.mScoringInfo.mGamePhase == 3 || scoring.mScoringInfo.mGamePhase == 4 || scoring.mScoringInfo.mGamePhase == 9)
                    {
                        elapsedTimeAtLapStart = (float)mVehicle.mElapsedTime;
                        formationLap = true;
                    }
                    if (scoring.mScoringInfo.mGamePhase == 5 && formationLap == true)
                    {
                        elapsedTimeAtLapStart = (float)mVehicle.mElapsedTime;
                        formationLap = false;
                    }

                    // Milliseconds since the lap start; for example an elapsed time of 125.4 s
                    // with a start of 100.0 s gives 25400.
                    _simData.currentLapTime = ((float)mVehicle.mElapsedTime - elapsedTimeAtLapStart) * 1000;
                    double trackLength = scoring.mScoringInfo.mLapDist;
                    double carDist = mScoring.mLapDist; //Remaining Meters Negative = Positive distance on greater distance. Eg: should be 5400 but car is 5410 = -10 mLapDist
                    if (carDist < 0)
                    {
                        carDist = trackLength + carDist;
                    }
                    // Fraction of the lap covered; for example 2700 m on a 5400 m lap gives 0.5,
                    // and an mLapDist of -10 on that lap becomes 5390 m, about 0.998.
                    double distPercDelta = (carDist / trackLength);
                    // A sample is recorded whenever the lap fraction changes. With a reference lap
                    // present, Aggregate scans it for the sample whose location is nearest the
                    // current fraction. The delta is current minus reference milliseconds, so a
                    // positive value means slower than the reference at this point.
                    if (prevDistPercDelta != distPercDelta)
                    {
                        deltaTimes.Add(new DeltaTimes(distPercDelta, _simData.currentLapTime));
                        if (bestDeltaTimes.Count > 0)
                        {
                            var closest = bestDeltaTimes.Aggregate((x, y) => Math.Abs(x.trackLocation - distPercDelta) < Math.Abs(y.trackLocation - distPercDelta) ? x : y);
                            if (closest.time > 0)
                            {
                                float deltaTime = _simData.currentLapTime - closest.time;
                                _simData.bestLapDelta = deltaTime;
                            }
                            prevDistPercDelta = distPercDelta;

                        }
                    }

                    // On a lap change the lap clock restarts. When the last lap equals the best
                    // lap exactly, the samples of the lap just finished replace the reference lap.
                    // The samples are then cleared for the new lap.
                    if (mVehicle.mLapNumber != currentLap)
                    {
                        Logging.Info($"New lap started");
                        elapsedTimeAtLapStart = (float)mVehicle.mElapsedTime;
                        Logging.Info($"Last lap: {mScoring.mLastLapTime}, Fastest: {mScoring.mBestLapTime}");
                        if (mScoring.mLastLapTime == mScoring.mBestLapTime)
                        {
                            Logging.Info($"Best lap set: {mScoring.mBestLapTime}");
                            bestDeltaTimes.Clear();
                            foreach (var deltaTime in deltaTimes)
                            {
                                bestDeltaTimes.Add(new BestDeltaTimes(deltaTime.trackLocation, deltaTime.time));
                            }

                        }
                        deltaTimes.Clear();
                    }

                    // Consumption is the previous baseline minus the current fuel level; for
                    // example 50.0 at the lap start and 47.5 now records 2.5 at the front of the
                    // list and moves the baseline to 47.5.
                    if (mVehicle.mLapNumber != currentLap)
                    {
                        if (fuelInCar != 0)
                        {
                            double fuelUsageInLap = fuelInCar - mVehicle.mFuel;
                            fuelUsage.Insert(0, fuelUsageInLap);
                            _simData.LastLapFuleUsage = fuelUsageInLap;
                            fuelInCar = mVehicle.mFuel;
                        }
                        else
                        {
                            fuelInCar = mVehicle.mFuel;
                            fuelUsage.Clear();
                        }

                        double totalFuelLastLaps = 0.0;
                        int amountOfFuelTimings = fuelUsage.Count();
                        // The list grows by at most one entry per lap change, so removing the last
                        // (oldest) entry once keeps the count at AvgFuelCalcLapAmount.
                        if (amountOfFuelTimings > SettingsManager.ActiveSettings.DashSettings.AvgFuelCalcLapAmount)
                        {
                            fuelUsage.RemoveRange(amountOfFuelTimings - 1, 1);
                            amountOfFuelTimings--;
                        }
                        foreach (var fuelData in fuelUsage)
                        {
                            totalFuelLastLaps += fuelData;
                        }
                        // With no entries this is 0/0, which gives NaN; the next line maps that to
                        // 0.
                        avgFuelUsage = totalFuelLastLaps / amountOfFuelTimings;
                        if (double.IsNaN(avgFuelUsage))
                            avgFuelUsage = 0;
                        _simData.fuelLapTargetDelta = (-_simData.lastLapFuelUsage) - SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                        _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                    }
                    // Zeroing the baseline makes the next lap change reseed the fuel level and
                    // clear the history through the else branch. The lap clock is also restarted
                    // on every frame while the pit state reads Exiting.
                    if (mScoring.mPitState == (byte)PitState.Exiting)
                    {
                        fuelInCar = 0; //reset the fuel for new tyres

                        elapsedTimeAtLapStart = (float)mVehicle.mElapsedTime; //Reset lap start time at the end of the pit out lap
                    }
                    // The track name comes from telemetry slot 0. A matching
                    // Settings\Tracks\LMU\<name>.xml is used when it exists, otherwise
                    // default.xml. The per-track path in resourceName is also where a track-map
                    // recording is saved.
                    _simData.trackName = GetStringFromBytes(telemetry.mVehicles[0].mTrackName);
                    String resourceName = AppDomain.CurrentDomain.BaseDirectory + "Settings\\Tracks\\LMU\\" + _simData.trackName + ".xml";
                    if (!File.Exists(resourceName))
                    {
                        _simData.resourceName = AppDomain.CurrentDomain.BaseDirectory + "Settings\\Tracks\\LMU\\default.xml";
                    }
                    else
                    {
                        _simData.resourceName = resourceName;
                    }


                    #region track Location
                    // The map list is rebuilt every frame, one entry per scoring slot. Each entry
                    // starts as on pit road and is switched off only when mInPits is exactly 0.
                    trackMap.trackLocation.Clear();
                    var numDriverTest = Math.Min(scoring.mScoringInfo.mNumVehicles, scoring.mVehicles.Length);
                    for (var car = 0; car < numDriverTest; car++)
                    {
                        var onPitRoad = true;

                        if (scoring.mVehicles[car].mInPits == 0)
                        {
                            onPitRoad = false;
                        }
                        else if (scoring.mVehicles[car].mInPits == 1)
                        {
                            onPitRoad = true;
                        }

                        double trackLength1 = scoring.mScoringInfo.mLapDist;
                        double carDist1 = scoring.mVehicles[car].mLapDist; //Remaining Meters Negative = Positive distance on greater distance. Eg: should be 5400 but car is 5410 = -10 mLapDist
                        if (carDist1 < 0)
                        {
                            carDist1 = trackLength1 + carDist1;
                        }
                        double distPercDelta1 = (carDist1 / trackLength1);
                        string initials1 = getInitials(GetStringFromBytes(scoring.mVehicles[car].mDriverName));

                        trackMap.trackLocation.Add(new TrackLocation(car, (float)distPercDelta1, initials1, onPitRoad));

                        #region try to assisgn tracklocation to special array
                        // Only the first 64 slots fit the DDU10 array; cars beyond that still
                        // appear on the track map. A slot whose mID is 0 and which is not the
                        // player is marked empty with id -1.
                        if (car < _simData.driverInfo_DDU10.Length)
                        {
                            if (scoring.mVehicles[car].mID != 0 || scoring.mVehicles[car].mIsPlayer != 0)
                            {
                                _simData.driverInfo_DDU10[car].id = car;
                                _simData.driverInfo_DDU10[car].initials= initials1;
                                _simData.driverInfo_DDU10[car].onPitRoad = onPitRoad;
                                _simData.driverInfo_DDU10[car].trackLocation = (float)distPercDelta1;

                            }
                            else
                            {
                                _simData.driverInfo_DDU10[car].id = -1;
                                _simData.driverInfo_DDU10[car].initials = "";
                                _simData.driverInfo_DDU10[car].onPitRoad = true;
                                _simData.driverInfo_DDU10[car].trackLocation = 0;
                            }
                        }
                        #endregion
                    }

                    #endregion

                    #region get Session Type

                    // Maps the session number to a label: 0 Testday, 1–4 practice, 5–8 qualify, 9
                    // Warmup, 10–13 Race, and any other number Unknown.
                    if (scoring.mScoringInfo.mSession == 0)
                    {
                        _simData.sessionType = "Testday";
                    }
                    else if (scoring.mScoringInfo.mSession == 1 || scoring.mScoringInfo.mSession == 2 || scoring.mScoringInfo.mSession == 3 || scoring.mScoringInfo.mSession == 4)
                    {
                        _simData.sessionType = "practice";
                    }
                    else if (scoring.mScoringInfo.mSession == 5 || scoring.mScoringInfo.mSession == 6 || scoring.mScoringInfo.mSession == 7 || scoring.mScoringInfo.mSession == 8)
                    {
                        _simData.sessionType = "qualify";
                    }
                    else if (scoring.mScoringInfo.mSession == 9)
                    {
                        _simData.sessionType = "Warmup";
                    }
                    else if (scoring.mScoringInfo.mSession == 10 || scoring.mScoringInfo.mSession == 11 || scoring.mScoringInfo.mSession == 12 || scoring.mScoringInfo.mSession == 13)
                    {
                        _simData.sessionType = "Race";
                    }
                    else
                    {
                        _simData.sessionType = "Unknown";
                    }
                    // inPit keeps its previous value when mInPits is neither 0 nor 1.
                    if (mScoring.mInPits == 0)
                    {
                        inPit = false;
                    }
                    else if (mScoring.mInPits == 1)
                    {
                        inPit = true;
                    }
                    #endregion

                    // relative
                    try
                    {
                        if (scoring.mScoringInfo.mNumVehicles > 0)
                        {
                            trackMap.relative.Clear();
                            trackMap_ddu10.relative.Clear();

                            // The count is also clamped to the telemetry length, because telemetry
                            // is indexed here by the scoring slot to read engine RPM.
                            var numDriverRelative = Math.Min(scoring.mScoringInfo.mNumVehicles, Math.Min(scoring.mVehicles.Length, telemetry.mVehicles.Length));

                            for (var car = 0; car < numDriverRelative; car++)
                            {
                                var fullDriverName = GetStringFromBytes(scoring.mVehicles[car].mDriverName);
                                var driverName = "";
                                if (fullDriverName.Length > 15)
                                {
                                    driverName = fullDriverName.Substring(0, 15);
                                }
                                else
                                {
                                    driverName = fullDriverName;
                                }
                                // Only cars out of the pits with a running engine are listed. The
                                // player is added in every case, with a gap of zero to itself, so
                                // the trimming below can centre on it.
                                if (scoring.mVehicles[car].mInPits == 0 && telemetry.mVehicles[car].mEngineRPM > 0)
                                {
                                    float relative =
                                        calculateRelative((float)mScoring.mTimeIntoLap, (float)scoring.mVehicles[car].mTimeIntoLap, (float)mScoring.mEstimatedLapTime);
                                    trackMap.relative.Add(new Relative(car, relative, driverName, scoring.mVehicles[car].mPlace));
                                    trackMap_ddu10.relative.Add(new Relative_ddu10(car, relative, driverName, scoring.mVehicles[car].mPlace));
                                }
                                else
                                {
                                    if (car == playerIndex) {
                                        float relative =
                                        calculateRelative((float)mScoring.mTimeIntoLap, (float)mScoring.mTimeIntoLap, (float)mScoring.mEstimatedLapTime);
                                        trackMap.relative.Add(new Relative(car, relative, driverName, scoring.mVehicles[car].mPlace));
                                        trackMap_ddu10.relative.Add(new Relative_ddu10(car, relative, driverName, scoring.mVehicles[car].mPlace));
                                    }
                                }
                            }
                            // The DDU10 list is sorted by its own method only when that device is
                            // enabled; otherwise it is left in insertion order.
                            if (HardwareManager.IsHardwareEnabled(typeof(DDU10)))
                            {
                                trackMap_ddu10.sortRelative();
                            }
                            trackMap.relative.RemoveAll(r => r == null);
                            // Sorted by gap in descending order, so cars ahead (positive gap) come
                            // first, then the player at 0, then cars behind.
                            trackMap.relative.Sort((x, y) =>
                            {
                                if (x == null && y == null) return 0;
                                if (x == null) return 1;   // nulls to end
                                if (y == null) return -1;
                                return y.relative.CompareTo(x.relative);
                            });
                            // With more than five entries the list is cut to a window around the
                            // player. For example, with 10 entries and the player at index 5, the
                            // first 3 entries are removed, leaving the player at index 2, and
                            // everything from index 5 on is dropped. That leaves two cars ahead,
                            // the player and two behind. With the player at index 0 or not found,
                            // the first five entries are kept.
                            int idx = trackMap.relative.FindIndex(a => a != null && a.id == playerIndex);
                            if (trackMap.relative.Count > 5)
                            {
                                if (idx > 2 && idx < trackMap.relative.Count - 2)
                                {
                                    trackMap.relative.RemoveRange(0, idx - 2);
                                    idx = trackMap.relative.FindIndex(a => a != null && a.id == playerIndex);
                                    trackMap.relative.RemoveRange(idx + 3, trackMap.relative.Count - (idx + 3));
                                }
                                else if (idx == 2)
                                {
                                    trackMap.relative.RemoveRange(idx + 3, trackMap.relative.Count - (idx + 3));
                                }
                                else if (idx == 1)
                                {
                                    trackMap.relative.RemoveRange(idx + 4, trackMap.relative.Count - (idx + 4));
                                }
                                else if (idx == trackMap.relative.Count - 2)
                                {
                                    // With 10 entries and the player at index 8, six entries are
                                    // removed, leaving four with the player third.
                                    trackMap.relative.RemoveRange(0, idx - 2);
                                }
                                else if (idx == trackMap.relative.Count - 1)
                                {
                                    // With 10 entries and the player at index 9, six entries are
                                    // removed, leaving four with the player last.
                                    trackMap.relative.RemoveRange(0, idx - 3);
                                }
                                else if (idx == trackMap.relative.Count)
                                {
                                    trackMap.relative.RemoveRange(0, idx - 4);
                                }
                                else if (idx == 0)
                                {
                                    trackMap.relative.RemoveRange(5, trackMap.relative.Count - 5);
                                }
                                else if (idx == -1)
                                {
                                    trackMap.relative.RemoveRange(5, trackMap.relative.Count - 5);
                                }
                            }

                        }
                    }
                    catch (Exception e)
                    {
                        Logging.Error(e.ToString());
                    }

                    // standings
                    try
                    {
                        // Only cars with a best lap above 0 are listed. Names are cut to 13
                        // characters here, while the relative list uses 15.
                        if (scoring.mScoringInfo.mNumVehicles > 0)
                        {
                            trackMap.timeTable.Clear();
                            trackMap_ddu10.timeTable.Clear();

                            for (var car = 0; car < scoring.mScoringInfo.mNumVehicles; car++)
                            {
                                if (scoring.mVehicles[car].mBestLapTime > 0)
                                {
                                    string truncated = "";
                                    if (GetStringFromBytes(scoring.mVehicles[car].mDriverName).Length > 13)
                                    {
                                        truncated = GetStringFromBytes(scoring.mVehicles[car].mDriverName).Substring(0, 13);
                                    }
                                    else
                                    {
                                        truncated = GetStringFromBytes(scoring.mVehicles[car].mDriverName);
                                    }
                                    trackMap.timeTable.Add(new TimeTable(truncated, (float)scoring.mVehicles[car].mBestLapTime, car, scoring.mVehicles[car].mPlace));
                                    trackMap_ddu10.timeTable.Add(new TimeTable_ddu10(truncated, (float)scoring.mVehicles[car].mBestLapTime, car, scoring.mVehicles[car].mPlace));
                                }
                            }
                            if (HardwareManager.IsHardwareEnabled(typeof(DDU10)))
                            {
                               trackMap_ddu10.sortTimeTable();
                            }

                            trackMap.timeTable.RemoveAll(t => t == null);
                            // Sorted by best lap in ascending order so index 0 is the fastest car.
                            trackMap.timeTable.Sort((x, y) =>
                            {
                                if (x == null && y == null) return 0;
                                if (x == null) return 1;   // nulls to end
                                if (y == null) return -1;
                                return x.time.CompareTo(y.time);
                            });
                            // Every entry after the leader becomes a gap to the leader, while the
                            // leader keeps its absolute time; for example 90.8 s behind a 90.0 s
                            // leader becomes 0.8.
                            for (int i = 1; i < trackMap.timeTable.Count; i++)
                            {
                                if (trackMap.timeTable[i] != null && trackMap.timeTable[0] != null)
                                    trackMap.timeTable[i].time = trackMap.timeTable[i].time - trackMap.timeTable[0].time;
                            }
                            
                            // If the player is the leader or has no timed lap, the first six
                            // entries are kept. In that case the second block no longer sees more
                            // than six entries.
                            int idx = trackMap.timeTable.FindIndex(a => a != null && a.id == playerIndex);
                            if ((idx == -1 || idx == 0) && trackMap.timeTable.Count > 6)
                            {
                                trackMap.timeTable.RemoveRange(6, trackMap.timeTable.Count - 6);
                            }
                            if (trackMap.timeTable.Count > 6)
                            {
                                // The leader is always kept in the middle case. For example, with
                                // 12 entries and the player at index 7, entries 1–4 are removed,
                                // leaving the player at index 3, and the list is then cut to six:
                                // leader, two ahead, player, two behind.
                                if (idx > 2 && idx < trackMap.timeTable.Count - 2)
                                {
                                    trackMap.timeTable.RemoveRange(1, idx - 3);
                                    idx = trackMap.timeTable.FindIndex(a => a != null && a.id == playerIndex);
                                    trackMap.timeTable.RemoveRange(idx + 3, trackMap.timeTable.Count - (idx + 3));
                                }
                                else if (idx == 2)
                                {
                                    trackMap.timeTable.RemoveRange(idx + 3, trackMap.timeTable.Count - (idx + 3));
                                }
                                else if (idx == 1)
                                {
                                    trackMap.timeTable.RemoveRange(idx + 4, trackMap.timeTable.Count - (idx + 4));
                                }
                                else if (idx == trackMap.timeTable.Count - 2)
                                {
                                    // With 12 entries and the player at index 10, seven entries
                                    // are removed, including the leader, leaving five with the
                                    // player at index 3.
                                    trackMap.timeTable.RemoveRange(0, idx - 3);
                                }
                                else if (idx == trackMap.timeTable.Count - 1)
                                {
                                    // With 12 entries and the player at index 11, seven entries
                                    // are removed, leaving five with the player last.
                                    trackMap.timeTable.RemoveRange(0, idx - 4);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logging.Error(e.ToString());
                    }

                    // lapsCompleted
                    string maxLaps;
                    // A lap limit above 1000 is shown as "unlimited" instead of as a number.
                    if (scoring.mScoringInfo.mMaxLaps > 1000)
                    {
                        maxLaps = "unlimited";
                    }
                    else
                    {
                        maxLaps = scoring.mScoringInfo.mMaxLaps.ToString();
                    }
                    // position
                    // gear
                    String gear;
                    // Gear -1 is shown as R and 0 as N; any other gear is shown as its number.
                    switch (mVehicle.mGear)
                    {
                        case -1:
                            gear = "R";
                            break;
                        case 0:
                            gear = "N";
                            break;
                        default:
                            gear = mVehicle.mGear.ToString();
                            break;
                    }

                    _simData.runningSim = "Le Mans Ultimate";
                    // m/s times 3.6 gives km/h, and times 0.62137 more gives mph; for example 50
                    // m/s shows 180 or about 111.8.
                    _simData.speed = SettingsManager.ActiveSettings.DashSettings.metric ? rawSpeed * 3.6 : rawSpeed * 3.6 * 0.62137;

                    _simData.RPM = (float)mVehicle.mEngineRPM;
                    _simData.revPerc = (int)RPMPerc;
                    _simData.gear = gear;
                    _simData.fuelLevel = (float)mVehicle.mFuel;
                    // Lap times arrive in seconds and are stored in milliseconds to match
                    // currentLapTime.
                    _simData.lastLapTime = (float)mScoring.mLastLapTime * 1000;
                    _simData.bestLapTime = (float)mScoring.mBestLapTime * 1000;
                    _simData.waterTemp = (float)mVehicle.mEngineWaterTemp;
                    _simData.oilTemp = (float)mVehicle.mEngineOilTemp;
                    _simData.currentLap = mVehicle.mLapNumber;
                    _simData.lapsCompleted = mVehicle.mLapNumber;
                    _simData.lapAmount = maxLaps;
                    _simData.position = mScoring.mPlace;
                    _simData.remainingTime = remainingTime;
                    _simData.bestLapDelta = (float)mVehicle.mDeltaBest;
                    // Throttle and brake are scaled from 0–1 to percentages, while the clutch is
                    // left in the 0–1 range that the gearSync check below relies on.
                    _simData.throttle = (float)mVehicle.mUnfilteredThrottle * 100;
                    _simData.brake = (float)mVehicle.mUnfilteredBrake * 100;
                    _simData.clutchPos = (float)mVehicle.mUnfilteredClutch;
                    _simData.airTemp = (float)scoring.mScoringInfo.mAmbientTemp;

                    _simData.averageFuelUsage = avgFuelUsage;
                    _simData.lapDistPerc = (float)(carDist / trackLength);
                    _simData.numDrivers = scoring.mScoringInfo.mNumVehicles;
                    _simData.visibility = (float)scoring.mScoringInfo.mRaining;
                    _simData.trackTemp = (float)scoring.mScoringInfo.mTrackTemp;
                    _simData.wind = wind;
                    // Wheel slots 0–3 are stored as LF, RF, LR and RR, with wear scaled by 100.
                    _simData.LFwear = mVehicle.mWheels[0].mWear * 100;
                    _simData.LFPressure = mVehicle.mWheels[0].mPressure;
                    _simData.RFwear = mVehicle.mWheels[1].mWear * 100;
                    _simData.RFPressure = mVehicle.mWheels[1].mPressure;
                    _simData.LRwear = mVehicle.mWheels[2].mWear * 100;
                    _simData.LRPressure = mVehicle.mWheels[2].mPressure;
                    _simData.RRwear = mVehicle.mWheels[3].mWear * 100;
                    _simData.RRPressure = mVehicle.mWheels[3].mPressure;
                    // The sign of the longitudinal acceleration is inverted before it is stored.
                    _simData.longAcc = (float)mVehicle.mLocalAccel.z * -1;
                    _simData.latAcc = (float)mVehicle.mLocalAccel.x;

                    _simData.onPitRoad = inPit;
                    _simData.playerID = playerIndex;

                    // The extended buffer reports the most recently changed setting as a type and
                    // an ASCII value. It is parsed only when either part differs from the last
                    // frame. The leading number is taken as two characters when the value starts
                    // with "10" or "11", otherwise as one leading digit; a value not starting with
                    // a digit is parsed whole. Types 2, 3 and 6 update tc, abs and tc2, and other
                    // types are ignored.
                    int changedType = rfData.lmuextended.mChangedParamType;
                    byte[] changedBytes = rfData.lmuextended.mChangedParamValue;
                    string changedValue = changedBytes != null ? Encoding.ASCII.GetString(changedBytes).TrimEnd('\0') : "";
                    if (changedType != lastChangedParamType || changedValue != lastChangedParamValue)
                    {
                        lastChangedParamType = changedType;
                        lastChangedParamValue = changedValue;
                        string digits = changedValue;
                        if (digits.Length >= 2 && (digits.StartsWith("10") || digits.StartsWith("11")))
                            digits = digits.Substring(0, 2);
                        else if (digits.Length >= 1 && char.IsDigit(digits[0]))
                            digits = digits.Substring(0, 1);
                        if (float.TryParse(digits, out float value))
                        {
                            switch (changedType)
                            {
                                case 2: tc = value; break;
                                case 3: abs = value; break;
                                case 6: tc2 = value; break;
                            }
                        }
                    }

                    // Best lap plus the current delta, in milliseconds; for example a best of 90.5
                    // s with a delta of -0.3 gives 90200.
                    _simData.predictedLapTime = ((float)mScoring.mBestLapTime + (float)mVehicle.mDeltaBest) * 1000;

                    // gearSync climbs by one each frame the car is in the next gear up with
                    // throttle above 40, RPM above 10000 and clutch below 1. It is zeroed every
                    // frame while isOnTrack is true.
                    if (isOnTrack == true)
                    {
                        _simData.gearSync = 0;
                    }
                    if (mVehicle.mGear == (_simData.gearSync + 1) && _simData.throttle > 40 && _simData.RPM > 10000 && _simData.clutchPos < 1)
                    {
                        _simData.gearSync = _simData.gearSync + 1;
                    }

                    // Heading from the forward (nose) direction, Ori row 2.
                    float rotationInRadians = (float)Math.Atan2(mVehicle.mOri[2].x, mVehicle.mOri[2].z);
                    // The heading is used to rotate each opponent's position offset into the
                    // player's frame, where x is lateral and z is along the car.
                    float playerX = (float)mVehicle.mPos.x;
                    float playerZ = (float)mVehicle.mPos.z;
                    int numCarsLeft = 0;
                    int numCarsRight = 0;
                    float maxZDistance = 6.0f;  // Maximum distance between player and AI (6 meters)
                    float maxXDistance = 20.0f; // Maximum distance between player and AI (20 meters)

                    // The loop is clamped to all three counts, because each index is used in both
                    // the telemetry and the scoring arrays.
                    int carsToCheck = Math.Min(telemetry.mNumVehicles, Math.Min(telemetry.mVehicles.Length, scoring.mVehicles.Length));
                    for (int vehicleIndex = 0; vehicleIndex < carsToCheck; vehicleIndex++)
                    {
                        if (vehicleIndex != playerID && mScoring.mInPits == 0 && scoring.mVehicles[vehicleIndex].mInPits == 0)
                        {
                            float[] alignedCoords = getAlignedXZCoordinates(rotationInRadians, playerX, playerZ, (float)telemetry.mVehicles[vehicleIndex].mPos.x, (float)telemetry.mVehicles[vehicleIndex].mPos.z);

                            // Check if opponent is within the maximum distance window
                            if (alignedCoords[0] < -2.5 && Math.Abs(alignedCoords[0]) < maxXDistance && Math.Abs(alignedCoords[1]) < maxZDistance)
                            {
                                // An aligned x below -2.5 counts as a car on the right and above
                                // 2.5 as a car on the left. The car must also be within 20 units
                                // sideways and 6 along the car. A car within 2.5 sideways counts
                                // on neither side, and no car counts while the player or that car
                                // is in the pits.
                                numCarsRight++;
                            }
                            if (alignedCoords[0] > 2.5 && Math.Abs(alignedCoords[0]) < maxXDistance && Math.Abs(alignedCoords[1]) < maxZDistance)
                            {
                                numCarsLeft++;
                            }
                        }
                    }
                    // Tyre temperatures arrive in Kelvin; subtracting 273.15 gives Celsius for
                    // each of the three readings per tyre.
                    double KELVIN_OPERAND = 273.15;
                    double[] tempsLFperc = { (telemetry.mVehicles[playerID].mWheels[0].mTemperature[0] - KELVIN_OPERAND), (telemetry.mVehicles[playerID].mWheels[0].mTemperature[1] - KELVIN_OPERAND), (telemetry.mVehicles[playerID].mWheels[0].mTemperature[2] - KELVIN_OPERAND) };
                    double[] tempsRFperc = { (telemetry.mVehicles[playerID].mWheels[1].mTemperature[0] - KELVIN_OPERAND), (telemetry.mVehicles[playerID].mWheels[1].mTemperature[1] - KELVIN_OPERAND), (telemetry.mVehicles[playerID].mWheels[1].mTemperature[2] - KELVIN_OPERAND) };
                    double[] tempsLRperc = { (telemetry.mVehicles[playerID].mWheels[2].mTemperature[0] - KELVIN_OPERAND), (telemetry.mVehicles[playerID].mWheels[2].mTemperature[1] - KELVIN_OPERAND), (telemetry.mVehicles[playerID].mWheels[2].mTemperature[2] - KELVIN_OPERAND) };
                    double[] tempsRRperc = { (telemetry.mVehicles[playerID].mWheels[3].mTemperature[0] - KELVIN_OPERAND), (telemetry.mVehicles[playerID].mWheels[3].mTemperature[1] - KELVIN_OPERAND), (telemetry.mVehicles[playerID].mWheels[3].mTemperature[2] - KELVIN_OPERAND) };
                    _simData.LFtemp = tempsLFperc;
                    _simData.RFtemp = tempsRFperc;
                    _simData.LRtemp = tempsLRperc;
                    _simData.RRtemp = tempsRRperc;

                    // While in the pits, both lap-time fields are zeroed after they were filled
                    // above.
                    if (mScoring.mInPits == 1)
                    {
                        _simData.currentLapTime = 0;
                        _simData.lastLapTime = 0;
                    }
                    _simData.headLights = mVehicle.mHeadlights == 1;
                    _simData.engineWarnings = mVehicle.mOverheating  == 1 ? "EngineStalled" : "";

                    // The else-if chain handles one change per frame in the order ABS, traction
                    // control, TC power cut, brake bias. A simultaneous change in another setting
                    // is picked up on a later frame, because its _simData copy is still stale. The
                    // value is always stored, but the screen only pops after the first frame and
                    // when the timer setting is above 0.
                    if (_simData.abs != abs)
                    {
                        _simData.abs = abs;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("ABS", _simData.abs.ToString());
                        }
                    }
                    else if (_simData.tc != tc)
                    {
                        _simData.tc = tc;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("Traction Control", _simData.tc.ToString());
                        }
                    }
                    else if (_simData.tc2 != tc2)
                    {
                        _simData.tc2 = tc2;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("TC power cut", _simData.tc2.ToString());
                        }
                    }
                    else if (Math.Abs(_simData.brakeBias - (100f - (float)mVehicle.mRearBrakeBias * 100f)) > .01f)
                    {
                        // Front brake bias in percent, derived from the rear fraction; for example
                        // a rear value of 0.44 shows "56.00". Changes of 0.01 or less are ignored.
                        _simData.brakeBias = 100f - (float)mVehicle.mRearBrakeBias * 100f;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("Brake Bias", _simData.brakeBias.ToString("0.00"));
                        }
                    }

                    // Recording starts only at a lap boundary, so the captured points cover one
                    // full lap from the line.
                    if (mVehicle.mLapNumber != currentLap && !trackMapRecording)
                    {
                        if (Globals.recordTrackmap)
                        {
                            trackMapRecording = true;
                        }
                    }


                    // The following lap change ends the recording. The points are written as XML
                    // with root coords_list to the per-track path, and trackName is set to
                    // "reload". Any write error is swallowed and the points are then kept.
                    if (trackMapRecordingRunning && mVehicle.mLapNumber != currentLap)
                    {
                        trackMapRecording = false;
                        trackMapRecordingRunning = false;
                        Globals.recordTrackmap = false;
                        _simData.trackMapRecording = false;
                        try
                        {
                            using (StreamWriter writer = new StreamWriter(resourceName))
                            {
                                XmlSerializer serializer = new XmlSerializer(typeof(List<Coords>), new XmlRootAttribute("coords_list"));
                                serializer.Serialize(writer, trackcoordinates);
                            }
                            trackcoordinates.Clear();
                            _simData.trackName = "reload";
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // One rounded point is added per frame while recording. Clearing
                    // Globals.recordTrackmap mid-lap abandons the points and stops recording
                    // without writing anything.
                    if (trackMapRecording)
                    {
                        _simData.trackMapRecording = true;
                        trackcoordinates.Add(new Coords(Convert.ToInt32(telemetry.mVehicles[playerID].mPos.x), (Convert.ToInt32(telemetry.mVehicles[playerID].mPos.z) * -1)));
                        trackMapRecordingRunning = true;
                        if (!Globals.recordTrackmap)
                        {
                            trackMapRecording = false;
                            trackMapRecordingRunning = false;
                            Globals.recordTrackmap = false;
                            _simData.trackMapRecording = false;
                            trackcoordinates.Clear();
                            Logging.Info($"Recording trackmap cancelled.");
                        }
                    }
                    // Updated only after every lap-change test above has compared against the
                    // previous lap number.
                    currentLap = mVehicle.mLapNumber;


                    // playerID is reused from here on as a scoring index. Without a break, the
                    // last slot marked as the player wins, and 0 is used if none is marked.
                    playerID = 0;

                    for (int i = 0; i < scoring.mScoringInfo.mNumVehicles; i++)
                    {
                        if (scoring.mVehicles[i].mIsPlayer == 1)
                        {
                            playerID = i;
                        }
                    }
                    // The code treats an mFlag of 6 as a blue flag and game phase 5 as green.
                    bool blueFlag = scoring.mVehicles[playerID].mFlag == 6;
                    bool greenFlag = scoring.mScoringInfo.mGamePhase == 5;
                    bool pit = false;
                    bool trueGreen = false;
                    // Green shows only for the first 498 frames of the green phase: greenCount
                    // reaches 499 on frame 499 and then stops at 500.
                    if (greenFlag && greenCount < 500)
                    {
                        greenCount++;
                    }
                    if (!greenFlag)
                    {
                        greenCount = 0;
                    }
                    if (greenFlag && greenCount < 499)
                    {
                        trueGreen = true;
                    }
                    else
                    {
                        trueGreen = false;
                    }
                    bool inYellow = false;
                    // Sector flag 0 is paired with mSector 1, flag 1 with mSector 2 and flag 2
                    // with mSector 0. The yellow shows only when the player's current sector has a
                    // flag value of 1.
                    if ((scoring.mScoringInfo.mSectorFlag[0] == 1 && scoring.mVehicles[playerID].mSector == 1) || (scoring.mScoringInfo.mSectorFlag[1] == 1 && scoring.mVehicles[playerID].mSector == 2) || (scoring.mScoringInfo.mSectorFlag[2] == 1 && scoring.mVehicles[playerID].mSector == 0))
                    {
                        inYellow = true;
                    }
                    else
                    {
                        inYellow = false;
                    }
                    bool pitLimiter = mVehicle.mSpeedLimiter == 1;
                    bool lowRPM = _simData.rpmPercentage > 80;
                    // Compared against the fuel level stored earlier this frame, in the same units
                    // as mFuel.
                    bool lowFuel = _simData.fuelLevel < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount;
                    _simData.lowFuelWarning = lowFuel;
                    _simData.pitLimiterActive = pitLimiter;
                    _simData.rpmPercentage = (float)RPMPerc;
                    _simData.yellowActive = inYellow;
                    _simData.greenActive = trueGreen;
                    _simData.blueActive = blueFlag;
                    // True when at least one car fell inside the side window in the loop above.
                    _simData.carLeftActive = numCarsLeft > 0;
                    _simData.carRightActive = numCarsRight > 0;
                    // This handler always clears these four flags; it never sets them.
                    _simData.checkeredActive = false;
                    _simData.whiteActive = false;
                    _simData.redActive = false;
                    _simData.blackActive = false;

                    // While the test modal is open the live snapshot is not published, so the
                    // modal's own data is not overwritten.
                    if (!SimConnectorManager.IsTestModalOpen)
                    {
                        SimConnectorManager.SimDataStruct = _simData;
                    }
                }

            }
        }

        #region old crap
        private bool isCarNextToMe(rF2Vec3 myCar, rF2Vec3 otherCar)
        {
            double dist = Haversine(myCar.x, myCar.z, otherCar.x, otherCar.z);
            double bearing = CalculateBearing(myCar.x, myCar.z, otherCar.x, otherCar.z);
            return false;
        }

        /// <summary>
        /// Classic haversine great-circle distance. The inputs are converted from degrees, and with
        /// a radius of 6371 the result is in kilometres.
        /// </summary>
        public static double Haversine(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) * Math.Pow(Math.Sin(dLon / 2), 2);
            double b = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            int d = 6371;
            return d * b;
        }

        /// <summary>
        /// The trig functions are applied to the inputs without a degree conversion, so they are
        /// taken as radians; only the result is converted to degrees.
        /// </summary>
        public static double CalculateBearing(double lat1, double lon1, double lat2, double lon2)
        {
            double dLon = lon2 - lon1;
            double x = Math.Sin(dLon) * Math.Cos(lat2);
            double y = (Math.Cos(lat1) * Math.Sin(lat2)) - (Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dLon));
            double bearing = (Math.Atan2(x, y) * 180.0) / Math.PI;
            // Ensure bearing is in the range [0, 360]
            return (bearing + 360) % 360;
        }
        /// <summary>
        /// Re-reads the settings, then inspects the message for single-letter markers. The A and G
        /// branches parse everything after the first character as an integer, and parse failures
        /// are ignored.
        /// </summary>
        public void handleData(string data)
        {
            SettingsManager.Read();
            if (data.Contains("A"))
            {
                try
                {
                    int isOnTrack_i = int.Parse(data.Substring(1));
                    isOnTrack = isOnTrack_i == 1;
                }
                catch { }
            }
            if (data.Contains("G"))
            {
                try
                {
                    gear = int.Parse(data.Substring(1));
                }
                catch { }
            }
            if (data.Contains("a"))
            {
                int aIndex = data.IndexOf("a");
                int bIndex = data.IndexOf("b");
                int cIndex = data.IndexOf("c");
                int dIndex = data.IndexOf("d");
                // A segment counts as on when the next marker follows within two characters. The
                // digit right after "d" then picks which segment's state sets yellowActive. A
                // missing marker or digit makes Substring or Parse throw, and nothing in this
                // branch catches that.
                bool aIsOn = bIndex - aIndex < 3;
                bool bIsOn = cIndex - bIndex < 3;
                bool cIsOn = dIndex - cIndex < 3;
                int flagInt = int.Parse(data.Substring(dIndex + 1, 1));
                if ((flagInt == 1 && aIsOn) || (flagInt == 2 && bIsOn) || (flagInt == 0 && cIsOn))
                {
                    yellowActive = true;
                }
                else { yellowActive = false; }
            }
            if (data.Contains("e"))
            {
                int eIndex = data.IndexOf("e");
                // The single character after "e" must be a digit; "1" sets checkeredActive and any
                // other digit clears it.
                int isCheckered = int.Parse(data.Substring(eIndex + 1, 1));
                checkeredActive = isCheckered == 1 ? true : false;
            }
        }
        public void downloadPlugin(bool update)
        {
            try
            {
                // The Steam install folder comes from the current user's registry.
                // libraryfolders.vdf there lists every library folder, which is searched for the
                // game.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Valve\\Steam"))
                {
                    if (key != null)
                    {
                        string pluginsFolderRFEngines = null;
                        object steamPath = key.GetValue("SteamPath");
                        Logging.Info($"Steam path detected: {steamPath}");
                        string[] vdfContent = File.ReadAllLines(steamPath + "/steamapps/libraryfolders.vdf");

                        foreach (string line in vdfContent)
                        {
                            if (line.Contains("\\"))
                            {
                                // The library path is the text between the third and fourth quotes
                                // on a line containing a backslash; for example, in "path"
                                // followed by "D:\\Games" the second quoted value is taken.
                                // Escaped double backslashes are collapsed and then turned into
                                // forward slashes.
                                int[] quoteIndex = new int[4];
                                int quotesFound = 0;
                                int currentIndex = line.IndexOf('"');

                                while (currentIndex != -1)
                                {
                                    quoteIndex[quotesFound] = currentIndex;
                                    quotesFound++;
                                    currentIndex = line.IndexOf('"', currentIndex + 1);
                                }

                                string libPath = line.Substring(quoteIndex[2] + 1, quoteIndex[3] - quoteIndex[2] - 1);
                                libPath = libPath.Replace("\\\\", "\\");
                                libPath = libPath.Replace("\\", "/");

                                string testGamePath = libPath + "/steamapps/common/Le Mans Ultimate";
                                if (Directory.Exists(testGamePath))
                                {
                                    string pluginsPath = testGamePath + "/Plugins/";
                                    if (!Directory.Exists(pluginsPath))
                                    {
                                        Directory.CreateDirectory(pluginsPath);
                                    }
                                    // There is no break, so the last library holding the game
                                    // wins. EnsurePluginEnabled stops at the first match instead.
                                    pluginsFolderRFEngines = pluginsPath;
                                }
                            }
                        }
                        if (pluginsFolderRFEngines != null)
                        {
                            // Both plugins go to the same folder. An exception while handling the
                            // first plugin reaches the outer catch and skips the second.
                            DownloadOrCopyPlugin(pluginsFolderRFEngines, "SRDRF264.dll", update);
                            DownloadOrCopyPlugin(pluginsFolderRFEngines, "LMU_RD_Plugin64.dll", update);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error(ex.ToString());
            }
        }
        /// <summary>
        /// With update set, the installed copy is deleted first so it is replaced. Otherwise an
        /// existing non-empty file is left alone.
        /// </summary>
        private void DownloadOrCopyPlugin(string pluginsPath, string pluginName, bool update)
        {
            string destinationPath = pluginsPath + pluginName;
            string sourcePath = AppDomain.CurrentDomain.BaseDirectory + pluginName;
            if (update)
            {
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }
            }

            // Remove an empty file left by an earlier failed download.
            if (File.Exists(destinationPath) && new FileInfo(destinationPath).Length == 0)
            {
                Logging.Warn(pluginName + " at destination is 0 bytes (earlier failed download) — removing");
                File.Delete(destinationPath);
            }

            if (!File.Exists(destinationPath))
            {
                // A non-empty copy in the application folder is preferred; otherwise the file is
                // downloaded.
                if (File.Exists(sourcePath) && new FileInfo(sourcePath).Length > 0)
                {
                    Logging.Info("Copying " + pluginName + " from app directory to: " + destinationPath);
                    File.Copy(sourcePath, destinationPath);
                }
                else
                {
                    Logging.Info("Downloading " + pluginName + " to: " + destinationPath);
                    string source = "https://plugins.example/srd/" + pluginName;
                    // Downloading into a ".download" file and then moving it means a broken
                    // transfer never leaves a file at the final name. The finally block removes
                    // the leftover temporary file, and the exception still propagates to
                    // downloadPlugin.
                    string tempDest = destinationPath + ".download";
                    try
                    {
                        using (WebClient client = new WebClient())
                        {
                            client.DownloadFile(source, tempDest);
                        }
                        File.Move(tempDest, destinationPath);
                        // The fresh download is also copied back into the application folder so
                        // later installs can copy it. A failure here is only a warning.
                        try { File.Copy(destinationPath, sourcePath, overwrite: true); }
                        catch (Exception cacheEx) { Logging.Warn(pluginName + ": local cache copy failed: " + cacheEx.Message); }
                    }
                    finally
                    {
                        if (File.Exists(tempDest)) File.Delete(tempDest);
                    }
                }
            }
            else
            {
                Logging.Info(pluginName + " detected, download not necessary");
            }
        }

        /// <summary>
        /// Finds the first Steam library holding the game and loads
        /// UserData/player/CustomPluginVariables.JSON, creating the player folder if the file is
        /// missing. The file is rewritten only when BuildPluginConfig reports a change. Any
        /// exception is logged and construction continues.
        /// </summary>
        private void EnsurePluginEnabled()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Valve\\Steam"))
                {
                    if (key != null)
                    {
                        object steamPath = key.GetValue("SteamPath");
                        string[] vdfContent = File.ReadAllLines(steamPath + "/steamapps/libraryfolders.vdf");
                        string gamePath = null;

                        foreach (string line in vdfContent)
                        {
                            if (line.Contains("\\"))
                            {
                                int[] quoteIndex = new int[4];
                                int quotesFound = 0;
                                int currentIndex = line.IndexOf('"');

                                while (currentIndex != -1)
                                {
                                    quoteIndex[quotesFound] = currentIndex;
                                    quotesFound++;
                                    currentIndex = line.IndexOf('"', currentIndex + 1);
                                }

                                string libPath = line.Substring(quoteIndex[2] + 1, quoteIndex[3] - quoteIndex[2] - 1);
                                libPath = libPath.Replace("\\\\", "\\");
                                libPath = libPath.Replace("\\", "/");

                                if (Directory.Exists(libPath + "/steamapps/common/Le Mans Ultimate"))
                                {
                                    gamePath = libPath + "/steamapps/common/Le Mans Ultimate";
                                    break;
                                }
                            }
                        }

                        if (gamePath != null)
                        {
                            string pluginConfigPath = gamePath + "/UserData/player/CustomPluginVariables.JSON";
                            string configContent = null;
                            if (File.Exists(pluginConfigPath))
                            {
                                configContent = File.ReadAllText(pluginConfigPath);
                            }
                            else
                            {
                                string playerDir = gamePath + "/UserData/player";
                                if (!Directory.Exists(playerDir))
                                {
                                    Directory.CreateDirectory(playerDir);
                                }
                            }
                            string newContent = BuildPluginConfig(configContent, out string parseError);
                            if (parseError != null)
                            {
                                // An unparseable file is never overwritten, so settings there for
                                // other plugins are not lost.
                                Logging.Warn("LeMansUltimate: cannot parse the LMU plugin settings file \"" + Path.GetFullPath(pluginConfigPath) + "\" (" + parseError + ") File left unchanged; the RaceDirector plugins were not enabled in it.");
                            }
                            else if (newContent != null)
                            {
                                File.WriteAllText(pluginConfigPath, newContent);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("LeMansUltimate EnsurePluginEnabled error: " + ex.ToString());
            }
        }

        /// <summary>
        /// Blank input starts from an empty object. Input that is not a JSON object fails with a
        /// parse message and returns null. Otherwise both plugin sections are forced to the listed
        /// values, and the result is indented JSON, or null when nothing had to change, which tells
        /// the caller to skip the write.
        /// </summary>
        internal static string BuildPluginConfig(string existingContent, out string parseError)
        {
            parseError = null;
            JObject config;
            if (string.IsNullOrWhiteSpace(existingContent))
            {
                config = new JObject();
            }
            else
            {
                try
                {
                    config = JObject.Parse(existingContent);
                }
                catch (JsonReaderException ex)
                {
                    parseError = ex.Message;
                    return null;
                }
            }
            bool changed = false;
            // The |= operator does not short-circuit, so the second plugin section is still
            // processed after the first reports a change.
            changed |= EnsurePluginConfig(config, "SRDRF264.dll", new Dictionary<string, int>
            {
                { " Enabled", 1 },
                { "DebugISIInternals", 0 },
                { "DebugOutputLevel", 0 },
                { "DebugOutputSource", 1 },
                { "DedicatedServerMapGlobally", 0 },
                { "EnableDirectMemoryAccess", 1 },
                { "EnableHWControlInput", 1 },
                { "EnableRulesControlInput", 0 },
                { "EnableWeatherControlInput", 0 },
                { "UnsubscribedBuffersMask", 160 },
            });
            changed |= EnsurePluginConfig(config, "LMU_RD_Plugin64.dll", new Dictionary<string, int>
            {
                { " Enabled", 1 },
                { "DebugISIInternals", 0 },
                { "DebugOutputLevel", 0 },
                { "DebugOutputSource", 0 },
                { "DedicatedServerMapGlobally", 0 },
                { "EnableDirectMemoryAccess", 1 },
                { "EnableHWControlInput", 1 },
                { "EnableRulesControlInput", 0 },
                { "EnableWeatherControlInput", 0 },
                { "UnsubscribedBuffersMask", 160 },
            });
            return changed ? config.ToString(Newtonsoft.Json.Formatting.Indented) : null;
        }

        // Sets the plugin's section in CustomPluginVariables to the given values; true when anything changed.
        private static bool EnsurePluginConfig(JObject config, string dll, Dictionary<string, int> settings)
        {
            // A section that is missing or not a JSON object is replaced with a new object. Keys
            // not listed in settings are left as they are.
            if (!(config[dll] is JObject plugin))
            {
                plugin = new JObject();
                config[dll] = plugin;
            }
            bool changed = false;
            foreach (var setting in settings)
            {
                // A key counts as correct only when it already holds an integer JValue with the
                // same value. For example a string "1" or a float 1.0 is rewritten as the integer
                // 1 and marks the file as changed.
                if (plugin[setting.Key] is JValue value && value.Type == JTokenType.Integer && value.Value<int>() == setting.Value)
                    continue;
                plugin[setting.Key] = setting.Value;
                changed = true;
            }
            return changed;
        }
        #endregion

        /// <summary>
        /// Clears the detector and also the aid values already published in _simData, so the dashes
        /// do not keep showing ABS or TC activity after data stops.
        /// </summary>
        private void ResetDriverAids()
        {
            _aids.Reset();
            _simData.absLeft = _simData.absRight = 0;
            _simData.TCActive = false;
        }

        /// <summary>
        /// Stop followed by Start restarts the countdown, so a burst of changes keeps the screen up
        /// until the full duration has passed since the last one.
        /// </summary>
        private void setSpecialScreen(string text, string value)
        {
            _simData.specialScreenText = text;
            _simData.specialScreenValue = value;
            _simData.specialScreenActive = true;
            specialScreenTimer.Stop();
            specialScreenTimer.Start();
        }
        /// <summary>
        /// Runs when the one-shot timer elapses, which System.Timers.Timer raises on a thread-pool
        /// thread, and clears both special-screen flags.
        /// </summary>
        private void OnTimedEventSpecialScreen(Object source, ElapsedEventArgs e)
        {
            _simData.specialScreenActive = false;
            _simData.specialScreen2Active = false;
        }

        // Fixed-width char arrays can carry stale bytes past the first NUL; stop at the
        // first 0x00 and fall back to the default code page when the bytes are not valid UTF-8.
        private static readonly Encoding Utf8Strict = new UTF8Encoding(false, true);

        /// <summary>
        /// For example, bytes for "ABC" followed by 0 and then old bytes decode as "ABC". An array
        /// with no 0 byte is decoded in full, and null gives "".
        /// </summary>
        private static string GetStringFromBytes(byte[] bytes)
        {
            if (bytes == null) return "";
            int nul = Array.IndexOf(bytes, (byte)0);
            int length = nul >= 0 ? nul : bytes.Length;
            try { return Utf8Strict.GetString(bytes, 0, length); }
            catch (DecoderFallbackException) { return Encoding.Default.GetString(bytes, 0, length); }
        }
        /// <summary>
        /// The loop moves firstSpace to each space in turn, so it ends on the last space, or -1
        /// when the name has none. Up to three characters after that space are returned; for
        /// example "Foo Barbaz" gives "Bar", "Ab" gives "Ab", and an empty name or one ending in a
        /// space gives "".
        /// </summary>
        public string getInitials(string name)
        {
            int start = 0;
            int end = name.Length;
            int lastIndex = 0;
            int firstSpace = 0;
            while (start <= end && lastIndex > -1)
            {
                int substringLength = end - start;
                lastIndex = name.IndexOf(" ", start, substringLength);
                if (lastIndex == -1)
                {
                    if (start == 0) firstSpace = -1;
                    break;
                }
                else
                {
                    firstSpace = lastIndex;
                }
                start = lastIndex + 1;
            }
            if (name.Length - (firstSpace + 1) > 2)            {
                return name.Substring(firstSpace + 1, 3);            }
            else
            {
                return name.Substring(firstSpace + 1);

            }
        }

        /// <summary>
        /// Returns the signed gap in lap-time units going the shorter way round the lap; positive
        /// means the opponent is ahead. For example, with a 100 s lap, player at 10 and opponent at
        /// 95, the forward gap 85 is longer than 15, so the result is -15. With the player at 50
        /// and the opponent at 60, the result is 10.
        /// </summary>
        public float calculateRelative(float playerRelative, float opponentRelative, float estLapTime)
        {
           
            if (opponentRelative > playerRelative)
            {

                float rel = opponentRelative - playerRelative;
                float rel2 = estLapTime - opponentRelative + playerRelative;
                if (rel < rel2)
                {
                    return rel;
                }
                else
                {
                    return rel2 * -1;
                }


            }
            else
            {
                float rel = playerRelative - opponentRelative;
                float rel2 = estLapTime - playerRelative + opponentRelative;
                if (rel < rel2)
                {
                    return rel * -1;
                }
                else
                {
                    return rel2;
                }
            }
        }
        /// <summary>
        /// Walks the polygon's edges, wrapping the last point to the first with the modulo. It
        /// projects the point onto each edge and returns false when the projection falls before the
        /// start or past the end of that edge. The Y array is expected to match the X array in
        /// length.
        /// </summary>
        public static bool IsInsideRectangle(double x, double y, double[] rectPointsX, double[] rectPointsY)
        {
            double[] testx = rectPointsX;
            double[] testy = rectPointsY;

            for (int i = 0; i < testx.Length; i++)
            {
                double xi = testx[i], yi = testy[i];
                double xj = testx[(i + 1) % testx.Length], yj = testy[(i + 1) % testy.Length];
                double xd = xj - xi, yd = yj - yi;
                double xp = x - xi, yp = y - yi;
                double dot = xp * xd + yp * yd;
                double squareLength = xd * xd + yd * yd;
                if (dot < 0 || dot > squareLength || squareLength * yp - yp * squareLength > 0)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Translates the opponent into an offset from the player, then rotates it by the heading
        /// so the result is in the player's frame; with a heading of 0 the offset comes back
        /// unchanged. Index 0 of the result is the lateral value and index 1 the value along the
        /// car, as the side check in rfTelemetryUpdated reads them.
        /// </summary>
        public float[] getAlignedXZCoordinates(float playerRotationInRadians, float playerX, float playerZ, float opponentX, float opponentZ)
        {
            // Calculate the relative coordinates of the opponent with respect to the player
            float relativeX = opponentX - playerX;
            float relativeZ = opponentZ - playerZ;

            // Rotate the relative coordinates to align with the player's rotation
            float newPlayerX = (float)(Math.Cos(playerRotationInRadians) * relativeX + Math.Sin(playerRotationInRadians) * relativeZ);
            float newPlayerZ = (float)(Math.Cos(playerRotationInRadians) * relativeZ - Math.Sin(playerRotationInRadians) * relativeX);

            return new float[] { newPlayerX, newPlayerZ };
        }
    }
}
