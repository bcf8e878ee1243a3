/*
 * Reads rFactor 2 telemetry and scoring through the rfWrapper and turns each update into the dash
 * data structure, then publishes it to SimConnectorManager. Connect subscribes rfTelemetryUpdated
 * to the wrapper's static event. Each call finds the player in both the scoring and telemetry
 * arrays, then derives lap timing, live delta, fuel averages, relative and timing tables, track
 * positions, proximity warnings, flags and driver-aid pop-ups. Instance fields carry state between
 * updates, and currentLap keeps the previous update's lap number until near the end of the
 * handler, so every lap-change check compares against it. The constructor seeds a default track
 * map file and installs the game plugin, while handleData separately parses a short letter-coded
 * string into flag and gear fields.
 */
using Microsoft.Win32;
using RaceDirector.Classes.devices.SimDash;
using RaceDirector.Classes.devices.SimDash.dashes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.DDUs;
using rfWrapper;
using SimDataStruct;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Serialization;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Connector for rFactor 2. Its work happens in the wrapper callback rfTelemetryUpdated, which
    /// rebuilds _simData on every telemetry update.
    /// </summary>
    class Rfactor2 : SimConnector
    {
        /// <summary>
        /// Static, so every instance reads the same wrapper. Connect creates it and Disconnect
        /// stops and clears it.
        /// </summary>
        public static rfWrapper.wrapper rfData;
        /// <summary>
        /// Written only by handleData from a "G" message. The gear string sent to the dash is built
        /// from telemetry instead.
        /// </summary>
        public int


            gear;

        public bool
blueActive;
        public bool
          greenActive;
        public bool
          whiteActive;

        /// <summary>
        /// Written by handleData from the sector fields of an "a" message. The dash yellow state in
        /// _simData comes from scoring data instead.
        /// </summary>
        public bool
          yellowActive;
        /// <summary>
        /// Written by handleData from the digit after "e".
        /// </summary>
        public bool
          checkeredActive;

        /// <summary>
        /// Set by handleData from an "A" message. While it is true, each update resets gearSync to
        /// 0 before the shift check.
        /// </summary>
        public bool isOnTrack = true;



        public override string Banner { get => "/Assets/simulator_banners/rF2.png"; }

        /// <summary>
        /// A new array is built on every read of this property.
        /// </summary>
        protected override string[] ProcessNames
        {
            get { return new[] { "rFactor2", "rFactor2_dx11" }; }
        }

        /// <summary>
        /// Counts consecutive updates in the green phase, capped at 500, and drops back to 0 when
        /// the phase changes. It controls how long the green light stays on.
        /// </summary>
        public int greenCount = 0;

        /// <summary>
        /// Lap number seen on the previous update. It is updated only after all lap-change checks
        /// in rfTelemetryUpdated have run.
        /// </summary>
        private int currentLap = 0;

        /// <summary>
        /// Fuel level at the last lap change. A value of 0 means "not seeded", which makes the next
        /// lap change reseed it and clear the history.
        /// </summary>
        private double fuelInCar = 0;
        /// <summary>
        /// Per-lap fuel use with the newest lap at index 0. It is trimmed at the tail to the
        /// configured averaging lap count.
        /// </summary>
        private List<double> fuelUsage = new List<double>();
        private double avgFuelUsage = 0;

        /// <summary>
        /// Player positions collected during one recorded lap, later serialized as a track map.
        /// </summary>
        private List<Coords> trackcoordinates = new List<Coords>();

        /// <summary>
        /// Samples of lap fraction against current lap time in ms for the lap in progress. The list
        /// is static, so it is shared by all instances.
        /// </summary>
        public static List<DeltaTimes> deltaTimes = new List<DeltaTimes>();
        /// <summary>
        /// Copy of the samples from the last lap that matched the player's best lap. Live delta
        /// looks up the nearest sample in this list.
        /// </summary>
        public static List<BestDeltaTimes> bestDeltaTimes = new List<BestDeltaTimes>();
        public static System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();

        public bool busy = false;

        private string numDrivers = "0";

        private static System.Timers.Timer lapTimer;
        private float bestLapTime = 0;
        public static float currentLaptime = 0;

        private bool inPit = false;

        private bool newLapStarted = false;

        private bool readyForTiming = false;

        /// <summary>
        /// Last lap fraction for which a delta sample was recorded, so repeated identical positions
        /// are not added twice.
        /// </summary>
        private double prevDistPercDelta = 0;
        /// <summary>
        /// One track map point. Public fields and a parameterless constructor let XmlSerializer
        /// read and write lists of it under the "coords_list" root.
        /// </summary>
        public class Coords
        {
            public double x;

            public double y;

            public Coords() { }
            public Coords(double x, double y)
            {
                this.x = x;
                this.y = y;
            }
        }

        /// <summary>
        /// True from the lap change that starts a requested recording until it is saved or
        /// cancelled.
        /// </summary>
        private bool trackMapRecording = false;
        /// <summary>
        /// Becomes true once the first point has been recorded. The next lap change then saves the
        /// lap instead of starting a new recording.
        /// </summary>
        private bool trackMapRecordingRunning = false;

    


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
        /// Telemetry elapsed time taken as the start of the current lap. currentLapTime is measured
        /// from this value.
        /// </summary>
        private float elapsedTimeAtLapStart = 0;
        /// <summary>
        /// Armed while the session is in a pre-green phase, so the first green update re-anchors
        /// the lap start exactly once.
        /// </summary>
        private bool formationLap = true;
        /// <summary>
        /// Stays 0 until the first update finishes. This stops the ABS, TC and brake bias pop-ups
        /// from firing when their values are first copied in.
        /// </summary>
        private int firstFrame = 0;

        /// <summary>
        /// Allocates the fixed dash arrays, makes sure the track map folder exists with a default
        /// map, and installs the game plugin.
        /// </summary>
        public Rfactor2()
        {
            // With update set to true, an existing plugin file is deleted first, so each
            // construction downloads it again whenever an rFactor 2 library is found.
            downloadPlugin(true);


            // 64 entries match the 64 scoring slots walked on every update. driverInfo_DDU10 is
            // indexed directly by scoring slot.
            _simData.driverInfo_DDU10 = new SimDataStruct.DriverInfo[64];

            _simData.relativeInfo_DDU10 = new SimDataStruct.Relative[15];
            _simData.standingsInfo_DDU10 = new SimDataStruct.Standings[15];





            // Seeding runs only when the folder is missing. If the folder exists but default.xml
            // does not, no default is written.
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\Tracks\\RF2\\"))
            {
                DirectoryInfo di = Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\Tracks\\RF2\\");
                try
                {
                    List<Coords> xmlcords;
                    System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    // Reads the default map embedded in the assembly with the same serializer
                    // settings later used to save recorded maps.
                    using (Stream stream = assembly.GetManifestResourceStream("Alnonor_Race_Director.Assets.dash.tracks.default.default.xml"))
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<Coords>),
                             new XmlRootAttribute("coords_list"));
                        xmlcords = (List<Coords>)xmlSerializer.Deserialize(sr);
                    }

                    // Writes the default map that rfTelemetryUpdated falls back to when no file
                    // exists for the current track. Any failure here is caught and ignored without
                    // logging.
                    using (StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\Tracks\\RF2\\default.xml"))
                    {
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<Coords>),
                             new XmlRootAttribute("coords_list"));
                        xmlSerializer.Serialize(sw, xmlcords);
                    }

                }
                catch (Exception e)
                {

                }
            }




        }




        /// <summary>
        /// The output record rebuilt by every telemetry update and copied to SimConnectorManager at
        /// the end of it. Timer callbacks also write its special-screen fields.
        /// </summary>
        private SimDataStruct.DataStruct _simData = new SimDataStruct.DataStruct();

        /// <summary>
        /// Force-feedback processor. It is fed only while the player is driving in real time and
        /// reset otherwise.
        /// </summary>
        private readonly Rf2FfbProcessor _ffb = new Rf2FfbProcessor("RF2");
        /// <summary>
        /// Detects ABS and traction control activity from telemetry. Its results are copied into
        /// absLeft, absRight and TCActive on every update.
        /// </summary>
        private readonly Rf2AidDetector  _aids = new Rf2AidDetector();

        private SimDataStruct.DataStruct getSimData()
        {

            return _simData;
        }






        /// <summary>
        /// Starts data flow by creating the wrapper and hooking the update event. Only the update
        /// handler reads the data afterwards.
        /// </summary>
        internal override Task<bool> Connect()
        {
            // initialize our data stream object
            rfData = new wrapper();

            // subscribe to telemetryUpdated wrapper event
            wrapper.telemetryUpdated += new wrapper.Notify(rfTelemetryUpdated);

            // always return true since wrapper always updates data
            return Task.FromResult(true);
        }

        /// <summary>
        /// Undoes Connect in reverse: it unhooks the event before stopping the wrapper, so no
        /// update runs against a null rfData. It then clears the FFB and aid state so stale values
        /// are not shown.
        /// </summary>
        internal override Task Disconnect()
        {
            StopExitPolling();
            // Removing a freshly built delegate works because delegate equality compares the
            // target method and instance.
            rfWrapper.wrapper.telemetryUpdated -= new rfWrapper.wrapper.Notify(rfTelemetryUpdated);
            rfData?.Stop();
            rfData = null;
            _ffb.Reset();
            _aids.Reset();
            // The aid outputs are cleared by hand because the handler that normally writes them no
            // longer runs.
            _simData.absLeft = 0f; _simData.absRight = 0f; _simData.TCActive = false;
            return Task.CompletedTask;
        }



        public override string Name { get; protected set; } = "rFactor 2";


        /// <summary>
        /// Builds the one-shot timer that hides a special screen. It is called lazily from
        /// setSpecialScreen the first time a pop-up is shown.
        /// </summary>
        public void InitSpecialScreenTimer()
        {
            int timerDuration = 3000; //3 sec

            // A setting of 0 keeps the 3000 ms default. Otherwise the setting is in seconds, so 5
            // gives 5000 ms.
            if (SettingsManager.ActiveSettings.specialScreenTimerDuration == 0)
            {
                // default value
            }
            else
            {
                timerDuration = SettingsManager.ActiveSettings.specialScreenTimerDuration * 1000;
            }

            specialScreenTimer = new System.Timers.Timer(timerDuration);

            // Hook up the Elapsed event for the timer. 
            specialScreenTimer.Elapsed += OnTimedEventSpecialScreen;

            // Fire the event only once per start
            specialScreenTimer.AutoReset = false;

            // Keep the timer stopped until a special screen is shown
            specialScreenTimer.Enabled = false;
        }

        private System.Timers.Timer specialScreenTimer;
        /// <summary>
        /// Rebuilds _simData from one wrapper update. The order matters: the player indexes are
        /// found first, every lap-change check compares against currentLap before it is advanced,
        /// and the finished record is published last.
        /// </summary>
        public void rfTelemetryUpdated()
        {
            // If no vehicle is flagged as the player, both indexes stay 0 and the first slot is
            // read as the player. If several are flagged, the last one wins.
            int playerID = 0;
            int scoringPlayerID = 0;
            // Scoring and telemetry keep separate vehicle arrays. The scoring slot is found here,
            // and its mID is used below to find the matching telemetry slot.
            for (int i = 0; i < rfData.scoring.mScoringInfo.mNumVehicles; i++)
            {
                if (rfData.scoring.mVehicles[i].mIsPlayer == 1)
                {
                    playerID = rfData.scoring.mVehicles[i].mID;
                    scoringPlayerID = i;

                    // Vehicle names are fixed-size byte buffers, decoded up to the first zero
                    // byte.
                    _simData.carId = GetStringFromBytes(rfData.scoring.mVehicles[i].mVehicleName);
                }
            }
            // Stays 0 when no telemetry entry carries the player's mID.
            int playerIDTelemetry = 0;
            for (int i = 0; i < rfData.telemetry.mNumVehicles; i++)
            {
                if (rfData.telemetry.mVehicles[i].mID == playerID)
                {
                    playerIDTelemetry = i;
                }
            }

            // FFB + wheel aids — gated to active driving (real-time + player in control)
            {
                // FFB and aid detection count as active only in real time with mControl equal to
                // 0. Outside that, the FFB state is reset so nothing carries over from menus or
                // replays.
                bool rtActive = (rfData.scoring.mScoringInfo.mInRealtime != 0)
                                && (rfData.scoring.mVehicles[scoringPlayerID].mControl == 0);
                if (rtActive) _ffb.Process(ref rfData.telemetry.mVehicles[playerIDTelemetry]);
                else          _ffb.Reset();
                // The detector is fed on every update, together with the active flag, so it can
                // clear its own state when driving stops.
                Rf2AidDetectorFeed.Feed(_aids, ref rfData.telemetry.mVehicles[playerIDTelemetry], rtActive);
                _simData.absLeft = _aids.AbsLeftPercent;
                _simData.absRight = _aids.AbsRightPercent;
                _simData.TCActive = _aids.TcActive;
            }
            // Raw steering shaft torque, passed through without scaling.
            _simData.ingameFFB = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mSteeringShaftTorque;

            // Speed is the magnitude of the local velocity vector in m/s. Later it is multiplied
            // by 3.6 for km/h, or also by 0.62137 for mph.
            double speedMS = Math.Sqrt(
                rfData.telemetry.mVehicles[playerIDTelemetry].mLocalVel.x * rfData.telemetry.mVehicles[playerIDTelemetry].mLocalVel.x +
                rfData.telemetry.mVehicles[playerIDTelemetry].mLocalVel.y * rfData.telemetry.mVehicles[playerIDTelemetry].mLocalVel.y +
                rfData.telemetry.mVehicles[playerIDTelemetry].mLocalVel.z * rfData.telemetry.mVehicles[playerIDTelemetry].mLocalVel.z);

            // Wind strength is the length of the wind vector. The direction is discarded.
            double wind = Math.Sqrt(rfData.scoring.mScoringInfo.mWind.x * rfData.scoring.mScoringInfo.mWind.x +
                rfData.scoring.mScoringInfo.mWind.y * rfData.scoring.mScoringInfo.mWind.y +
                rfData.scoring.mScoringInfo.mWind.z * rfData.scoring.mScoringInfo.mWind.z);

            // RPM as a percentage of the maximum. For example, 6000 of 8000 gives 75.
            double revPerc = rfData.telemetry.mVehicles[playerIDTelemetry].mEngineRPM / rfData.telemetry.mVehicles[playerIDTelemetry].mEngineMaxRPM * 100;

            // Session time left in seconds, computed as end time minus current time.
            double remainingTime = rfData.scoring.mScoringInfo.mEndET - rfData.scoring.mScoringInfo.mCurrentET;



            // In these phases the lap start is pinned to the current elapsed time on every update,
            // so the current lap time reads 0 until the race goes green.
            if (rfData.scoring.mScoringInfo.mGamePhase == 2 || rfData.scoring.mScoringInfo.mGamePhase == 3 || rfData.scoring.mScoringInfo.mGamePhase == 4 || rfData.scoring.mScoringInfo.mGamePhase == 9) // sessionstage reset so we have to keep setting the elapsedTimeAtLapStart var to the current lap time so our current lap time is 0
            {
                elapsedTimeAtLapStart = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mElapsedTime;
                formationLap = true;
            }

            // The first update in phase 5 after a pre-green phase re-anchors the lap start once
            // and disarms formationLap, so later phase-5 updates do not reset the timer.
            if (rfData.scoring.mScoringInfo.mGamePhase == 5 && formationLap == true)
            {
                elapsedTimeAtLapStart = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mElapsedTime;
                formationLap = false;
            }
            // Current lap time in ms. For example, elapsed 125.4 s with a lap start of 100.0 s
            // gives 25400.
            _simData.currentLapTime = ((float)rfData.telemetry.mVehicles[playerIDTelemetry].mElapsedTime - elapsedTimeAtLapStart) * 1000;

            double trackLength = rfData.scoring.mScoringInfo.mLapDist;

            double distFromStartLine = rfData.scoring.mVehicles[scoringPlayerID].mLapDist;


            // A negative lap distance is wrapped onto the lap. For example, -50 m on a 4000 m
            // track becomes 3950 m, which is a fraction of 0.9875.
            if (distFromStartLine < 0)
            {
                distFromStartLine = trackLength + distFromStartLine;
            }

            double distPercDelta = distFromStartLine / trackLength;

            // A delta sample is stored only when the lap fraction differs from the last recorded
            // one.
            if (prevDistPercDelta != distPercDelta)
            {
                deltaTimes.Add(new DeltaTimes(distPercDelta, _simData.currentLapTime));

                if (bestDeltaTimes.Count > 0)
                {
                    // Linear scan for the best-lap sample whose lap fraction is closest to the
                    // current one. The cost grows with the number of samples in the best lap.
                    BestDeltaTimes closestBestDelta = bestDeltaTimes.Aggregate((x, y) => Math.Abs(x.trackLocation - distPercDelta) < Math.Abs(y.trackLocation - distPercDelta) ? x : y);

                    // Samples with time 0 are skipped, so the start of a lap does not produce a
                    // delta against a zero reference.
                    if (closestBestDelta.time > 0)
                    {
                        float delta = _simData.currentLapTime - closestBestDelta.time;

                        _simData.bestLapDelta = delta;
                    }

                    prevDistPercDelta = distPercDelta;
                }

            }

            // Lap change: the lap timer is re-anchored, and the finished lap's samples become the
            // new reference if its time equals the best lap time.
            if (rfData.telemetry.mVehicles[playerIDTelemetry].mLapNumber != currentLap)
            {
                Logging.Info("New lap started");

                elapsedTimeAtLapStart = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mElapsedTime;

                Logging.Info($"Last lap: {rfData.scoring.mVehicles[scoringPlayerID].mLastLapTime}, Fastest: {rfData.scoring.mVehicles[scoringPlayerID].mBestLapTime}");

                // The reference is replaced only when the last lap time equals the best lap time
                // exactly, which scoring reports when the lap just finished is the new best.
                if (rfData.scoring.mVehicles[scoringPlayerID].mLastLapTime == rfData.scoring.mVehicles[scoringPlayerID].mBestLapTime)
                {
                    Logging.Info($"Best lap set: {rfData.scoring.mVehicles[scoringPlayerID].mBestLapTime}");
                    bestDeltaTimes.Clear();
                    foreach (DeltaTimes deltaTime in deltaTimes)
                    {
                        bestDeltaTimes.Add(new BestDeltaTimes(deltaTime.trackLocation, deltaTime.time));
                    }
                }

                // Samples are always cleared at a lap change, so each reference holds exactly one
                // lap.
                deltaTimes.Clear();
            }

            if (rfData.telemetry.mVehicles[playerIDTelemetry].mLapNumber != currentLap)
            {
                // The fuel used over the lap is the level at the previous lap change minus the
                // current level.
                if (fuelInCar != 0)
                {
                    double lastLapfuelUsage = fuelInCar - rfData.telemetry.mVehicles[playerIDTelemetry].mFuel;
                    // The newest lap goes in front, so trimming from the end drops the oldest lap.
                    fuelUsage.Insert(0, lastLapfuelUsage);

                    _simData.LastLapFuleUsage = lastLapfuelUsage;

                    fuelInCar = rfData.telemetry.mVehicles[playerIDTelemetry].mFuel;
                }
                else
                {
                    // First lap change after startup or after a pit reset: the level is only
                    // seeded and the history is cleared, so no partial lap is counted.
                    fuelInCar = rfData.telemetry.mVehicles[playerIDTelemetry].mFuel;
                    fuelUsage.Clear();
                }


                double fuelUsageCount = 0;
                int fuelUsageLapCount = fuelUsage.Count();
                // Only one entry is removed per lap change. If the configured lap count is lowered
                // by more than one, the list shrinks one lap at a time.
                if (fuelUsageLapCount > SettingsManager.ActiveSettings.DashSettings.AvgFuelCalcLapAmount)
                {
                    fuelUsage.RemoveRange(fuelUsageLapCount - 1, 1);
                    fuelUsageLapCount--;
                }


                foreach (double fuelUsageamound in fuelUsage)
                {
                    fuelUsageCount += fuelUsageamound;
                }

                // Plain mean of the stored laps. For example, 2.5, 2.7 and 2.6 give 2.6. An empty
                // list gives 0/0, which is NaN, and the next check turns it into 0.
                avgFuelUsage = fuelUsageCount / fuelUsageLapCount;
                if (double.IsNaN(avgFuelUsage))
                {
                    avgFuelUsage = 0;
                }

                _simData.fuelLapTargetDelta = (_simData.lastLapFuelUsage * -1) - SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
            }

            // In pit state 4, the fuel baseline is cleared so the next lap change reseeds instead
            // of measuring across the stop. The lap timer is also held at zero.
            if (rfData.scoring.mVehicles[scoringPlayerID].mPitState == 4)
            {
                fuelInCar = 0;
                elapsedTimeAtLapStart = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mElapsedTime;

            }

            // The track name is read from telemetry slot 0, not the player's slot.
            _simData.trackName = GetStringFromBytes(rfData.telemetry.mVehicles[0].mTrackName);

            // Each track has its own map file named after the track. When none has been recorded
            // yet, the dash is pointed at default.xml.
            String trackName = AppDomain.CurrentDomain.BaseDirectory + "Settings\\Tracks\\RF2\\" + _simData.trackName + ".xml";

            if (!System.IO.File.Exists(trackName))
            {
                _simData.resourceName = AppDomain.CurrentDomain.BaseDirectory + "Settings\\Tracks\\RF2\\default.xml";
            }
            else
            {
                _simData.resourceName = trackName;
            }



            // trackMap is a shared static holder used by the dashes, so it is emptied and refilled
            // on every update.
            trackMap.trackLocation.Clear();

            // All 64 scoring slots are walked whatever mNumVehicles says. Unused slots are told
            // apart below by mID and mIsPlayer.
            for (int i = 0; i < 64; i++)
            {
                bool scorePit = true;
                // Only the values 0 and 1 change the pit flag. Any other value keeps the default
                // of true.
                if (rfData.scoring.mVehicles[i].mInPits == 0)
                {
                    scorePit = false;
                }
                else if (rfData.scoring.mVehicles[i].mInPits == 1)
                {
                    scorePit = true;
                }

                double trackLength2 = rfData.scoring.mScoringInfo.mLapDist;

                double distFromStartLine2 = rfData.scoring.mVehicles[i].mLapDist;


                if (distFromStartLine2 < 0)
                {
                    distFromStartLine2 = trackLength2 + distFromStartLine2;
                }

                // Each car's lap fraction in [0,1), using the same wrap for negative lap distance
                // as above.
                double trackLoc = distFromStartLine2 / trackLength2;

                // The map label is the first three letters of the last word in the driver name.
                String initials = getInitials(GetStringFromBytes(rfData.scoring.mVehicles[i].mDriverName));

                trackMap.trackLocation.Add(new RaceDirector.Classes.devices.SimDash.dashes.TrackLocation(i,
                       (float)trackLoc, initials, scorePit));


                // A slot counts as a car when it has a non-zero mID or is the player. Otherwise it
                // gets the placeholder values id -1, an empty label, in pit and location 0.
                if (rfData.scoring.mVehicles[i].mID != 0 || rfData.scoring.mVehicles[i].mIsPlayer != 0)
                {
                    _simData.driverInfo_DDU10[i].id = i;




                    _simData.driverInfo_DDU10[i].initials = initials;
                    _simData.driverInfo_DDU10[i].onPitRoad = scorePit;
                    _simData.driverInfo_DDU10[i].trackLocation = (float)trackLoc;
                }
                else
                {
                    _simData.driverInfo_DDU10[i].id = -1;
                    _simData.driverInfo_DDU10[i].initials = "";
                    _simData.driverInfo_DDU10[i].onPitRoad = true;
                    _simData.driverInfo_DDU10[i].trackLocation = 0;
                }



            }
            // Session codes are mapped in groups: 0 is test day, 1 to 4 practice, 5 to 8
            // qualifying, 9 warmup and 10 to 13 race. Anything else is shown as Unknown.
            if (rfData.scoring.mScoringInfo.mSession == 0)
            {
                _simData.sessionType = ("Testday");
            }
            else if (rfData.scoring.mScoringInfo.mSession == 1 || rfData.scoring.mScoringInfo.mSession == 2 ||
                rfData.scoring.mScoringInfo.mSession == 3 || rfData.scoring.mScoringInfo.mSession == 4)
            {
                _simData.sessionType = ("practice");
            }
            else if (rfData.scoring.mScoringInfo.mSession == 5 || rfData.scoring.mScoringInfo.mSession == 6 ||
                rfData.scoring.mScoringInfo.mSession == 7 || rfData.scoring.mScoringInfo.mSession == 8)
            {
                _simData.sessionType = ("qualify");
            }
            else if (rfData.scoring.mScoringInfo.mSession == 9)
            {
                _simData.sessionType = ("Warmup");
            }
            else if (rfData.scoring.mScoringInfo.mSession == 10 || rfData.scoring.mScoringInfo.mSession == 11 ||
                rfData.scoring.mScoringInfo.mSession == 12 || rfData.scoring.mScoringInfo.mSession == 13)
            {
                _simData.sessionType = ("Race");
            }
            else
            {
                _simData.sessionType = ("Unknown");
            }


            // Values other than 0 and 1 leave inPit as it was on the previous update.
            if (rfData.scoring.mVehicles[scoringPlayerID].mInPits == 0)
            {
                inPit = false;
            }
            else if (rfData.scoring.mVehicles[scoringPlayerID].mInPits == 1)
            {
                inPit = true;
            }
            // Builds the relative list: time gaps to nearby running cars, sorted ahead to behind
            // and cut to a window around the player.
            try
            {

                if (rfData.scoring.mScoringInfo.mNumVehicles > 0)
                {


                    trackMap.relative.Clear();
                    trackMap_ddu10.relative.Clear();
                    for (int i = 0; i < 64; i++)
                    {

                        // Names are cut to 15 characters for the relative display.
                        string fullDriverName = GetStringFromBytes(rfData.scoring.mVehicles[i].mDriverName);
                        String driverName = "";
                        if (fullDriverName.Length > 15)
                        {
                            driverName = fullDriverName.Substring(0, 15);
                        }
                        else
                        {
                            driverName = fullDriverName;
                        }






                        // Only cars out of the pits with a running engine are listed. The
                        // telemetry array is read with the scoring slot index here.
                        if (rfData.scoring.mVehicles[i].mInPits == 0 && rfData.telemetry.mVehicles[i].mEngineRPM > 0)
                        {

                            float relative = calculateRelative((float)rfData.scoring.mVehicles[scoringPlayerID].mTimeIntoLap,
                                (float)rfData.scoring.mVehicles[i].mTimeIntoLap, (float)rfData.scoring.mVehicles[scoringPlayerID].mEstimatedLapTime);

                            trackMap.relative.Add(new RaceDirector.Classes.devices.SimDash.dashes.Relative(i, relative, driverName, rfData.scoring.mVehicles[i].mPlace));
                            trackMap_ddu10.relative.Add(new RaceDirector.Classes.devices.SimDash.dashes.Relative_ddu10(i, relative, driverName, rfData.scoring.mVehicles[i].mPlace));
                        }
                        else
                        {
                            // The player is always listed, even in the pits, with a gap of 0
                            // against themself, so the window below can find them.
                            if (i == scoringPlayerID)
                            {
                                float relative = calculateRelative((float)rfData.scoring.mVehicles[scoringPlayerID].mTimeIntoLap,
         (float)rfData.scoring.mVehicles[scoringPlayerID].mTimeIntoLap, (float)rfData.scoring.mVehicles[scoringPlayerID].mEstimatedLapTime);
                                trackMap.relative.Add(new RaceDirector.Classes.devices.SimDash.dashes.Relative(i, relative, driverName, rfData.scoring.mVehicles[i].mPlace));
                                trackMap_ddu10.relative.Add(new RaceDirector.Classes.devices.SimDash.dashes.Relative_ddu10(i, relative, driverName, rfData.scoring.mVehicles[i].mPlace));
                            }

                        }
                    }

                    // The DDU10 list is sorted by its own method, and only when that hardware is
                    // enabled.
                    if (Hardware.HardwareManager.IsHardwareEnabled(typeof(DDU10)))
                    {
                        trackMap_ddu10.sortRelative();
                    }

                    // Sorted by gap in descending order: cars ahead (positive gap) come first and
                    // cars behind (negative) last.
                    trackMap.relative.Sort((x, y) => y.relative.CompareTo(x.relative));

                    int index = trackMap.relative.FindIndex(a => a.id == scoringPlayerID);

                    // Lists of up to 5 entries are kept whole. Longer lists are trimmed to a few
                    // rows around the player's position.
                    if (RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.Count > 5)
                    {
                        // Middle case. For example, with 10 rows and the player at 5, the first 3
                        // rows are removed, putting the player at 2. Rows from 5 onward are then
                        // removed, leaving two ahead, the player and two behind.
                        if (index > 2 && index < RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.Count - 2)
                        {
                            RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.RemoveRange(0, index - 2);
                            index = RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.FindIndex(a => a.id == scoringPlayerID);
                            RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.RemoveRange(index + 3,
    RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.Count - (index + 3));
                        }
                        else if (index == 2)
                        {
                            RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.RemoveRange(index + 3,
                                RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.Count - (index + 3));
                        }
                        else if (index == 1)
                        {
                            RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.RemoveRange(index + 4,
                                RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.Count - (index + 4));
                        }
                        else if (index == RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.Count - 2)
                        {
                            RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.RemoveRange(0, index - 2);
                        }
                        else if (index == RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.Count - 1)
                        {
                            RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.RemoveRange(0, index - 3);
                        }
                        else if (index == RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.Count)
                        {
                            RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.RemoveRange(0, index - 4);
                        }
                        else if (index == 0)
                        {
                            // The player is first in the list: the first 5 rows are kept.
                            RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.RemoveRange(5,
        RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.Count - 5);
                        }
                        else if (index == -1)
                        {
                            // The player is not found: the first 5 rows are kept.
                            RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.RemoveRange(5,
    RaceDirector.Classes.devices.SimDash.dashes.trackMap.relative.Count - 5);
                        }
                    }



                }
            }
            catch (Exception e)
            {
                // A failure while building the relative list is logged, and the rest of the update
                // still runs.
                Logging.Error(e.ToString());
            }


            try
            {

                // Builds the timing table: cars with a best lap, sorted fastest first, shown as
                // the leader's time plus gaps.
                if (rfData.scoring.mScoringInfo.mNumVehicles > 0)
                {
                    trackMap.timeTable.Clear();
                    trackMap_ddu10.timeTable.Clear();

                    for (int i = 0; i < rfData.scoring.mScoringInfo.mNumVehicles; i++)
                    {
                        // Cars without a valid best lap are left out of the table.
                        if (rfData.scoring.mVehicles[i].mBestLapTime > 0)
                        {
                            string fullDriverName = "";
                            // Names are cut to 13 characters for the timing table.
                            if (GetStringFromBytes(rfData.scoring.mVehicles[i].mDriverName).Length > 13)
                            {
                                fullDriverName = GetStringFromBytes(rfData.scoring.mVehicles[i].mDriverName).Substring(0, 13);
                            }
                            else
                            {
                                fullDriverName = GetStringFromBytes(rfData.scoring.mVehicles[i].mDriverName);
                            }

                            trackMap.timeTable.Add(new TimeTable(fullDriverName,
                                (float)rfData.scoring.mVehicles[i].mBestLapTime,
                                i, rfData.scoring.mVehicles[i].mPlace));
                            trackMap_ddu10.timeTable.Add(new TimeTable_ddu10(fullDriverName,
                                (float)rfData.scoring.mVehicles[i].mBestLapTime,
                                i, rfData.scoring.mVehicles[i].mPlace));
                        }

                    }

                    // As with the relative list, the DDU10 table is sorted only when that hardware
                    // is enabled.
                    if (Hardware.HardwareManager.IsHardwareEnabled(typeof(DDU10)))
                    {
                        trackMap_ddu10.sortTimeTable();
                    }

                    trackMap.timeTable.Sort((x, y) => x.time.CompareTo(y.time));
                    // Every row after the first becomes a gap to the leader. Row 0 keeps its
                    // absolute time, so each subtraction reads an unchanged value. For example,
                    // 90.0 and 90.8 become 90.0 and 0.8.
                    for (int i = 1; i < trackMap.timeTable.Count; i++)
                    {
                        trackMap.timeTable[i].time = trackMap.timeTable[i].time - trackMap.timeTable[0].time;
                    }



                    int index = trackMap.timeTable.FindIndex(a => a.id == scoringPlayerID);
                    // With the player absent or leading, the table is cut to the first 6 rows.
                    if ((index == -1 || index == 0) && trackMap.timeTable.Count > 6)
                    {
                        trackMap.timeTable.RemoveRange(6, trackMap.timeTable.Count - 6);
                    }
                    if (trackMap.timeTable.Count > 6)
                    {
                        // Row 0, the leader, is always kept. For example, with 12 rows and the
                        // player at 6, rows 1 to 3 are removed, moving the player to 3. Everything
                        // from row 6 on is then removed, leaving the leader, two rows ahead, the
                        // player and two rows behind.
                        if (index > 2 && index < trackMap.timeTable.Count - 2)
                        {
                            trackMap.timeTable.RemoveRange(1, index - 3);
                            index = trackMap.timeTable.FindIndex(a => a.id == scoringPlayerID);
                            trackMap.timeTable.RemoveRange(index
                                + 3, trackMap.timeTable.Count - (index + 3));
                        }
                        else if (index == 2)
                        {
                            trackMap.timeTable.RemoveRange(index
                                + 3, trackMap.timeTable.Count - (index + 3));
                        }
                        else if (index == 1)
                        {
                            trackMap.timeTable.RemoveRange(index
                                + 4, trackMap.timeTable.Count - (index + 4));
                        }
                        else if (index == trackMap.timeTable.Count - 2)
                        {
                            trackMap.timeTable.RemoveRange(0, index - 3);
                        }
                        else if (index == trackMap.timeTable.Count - 1)
                        {
                            trackMap.timeTable.RemoveRange(0, index - 4);
                        }
                    }



                }
            }
            catch (Exception e)
            {
                Logging.Error(e.ToString());
            }






            string numLaps;
            // A maximum lap count above 1000 is shown as "unlimited".
            if (rfData.scoring.mScoringInfo.mMaxLaps > 1000)
            {
                numLaps = "unlimited";
            }
            else
            {
                numLaps = rfData.scoring.mScoringInfo.mMaxLaps.ToString();
            }



            double trackLength3 = rfData.scoring.mScoringInfo.mLapDist;

            double distFromStartLine3 = rfData.scoring.mVehicles[scoringPlayerID].mLapDist;


            // The player's lap distance is wrapped again for lapDistPerc.
            if (distFromStartLine3 < 0)
            {
                distFromStartLine3 = trackLength + distFromStartLine3;
            }

            String gear;

            int mGear = rfData.telemetry.mVehicles[playerIDTelemetry].mGear;

            // Gear -1 is shown as R and 0 as N. Any other value is shown as its number.
            switch (mGear)
            {
                case -1:
                    gear = "R";
                    break;
                case 0:
                    gear = "N";
                    break;
                default:
                    gear = rfData.telemetry.mVehicles[playerIDTelemetry].mGear.ToString();
                    break;
            }


            _simData.runningSim = "rFactor2";
            // For example, 50 m/s is 180 km/h in metric mode, and about 111.8 in imperial mode.
            _simData.speed = SettingsManager.ActiveSettings.DashSettings.metric ? speedMS * 3.6 : speedMS * 3.6 * 0.62137;
            _simData.RPM = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mEngineRPM;
            _simData.revPerc = (int)revPerc;
            _simData.gear = gear;
            _simData.fuelLevel = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mFuel;
            // Scoring lap times are in seconds. They are multiplied by 1000 to match
            // currentLapTime in ms.
            _simData.lastLapTime = (float)rfData.scoring.mVehicles[scoringPlayerID].mLastLapTime * 1000;
            _simData.bestLapTime = (float)rfData.scoring.mVehicles[scoringPlayerID].mBestLapTime * 1000;
            _simData.waterTemp = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mEngineWaterTemp;
            _simData.oilTemp = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mEngineOilTemp;
            _simData.currentLap = rfData.telemetry.mVehicles[playerIDTelemetry].mLapNumber;
            _simData.lapsCompleted = rfData.telemetry.mVehicles[playerIDTelemetry].mLapNumber;
            _simData.lapAmount = numLaps;
            _simData.position = rfData.scoring.mVehicles[scoringPlayerID].mPlace;
            _simData.remainingTime = remainingTime;
            _simData.bestLapDelta = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mDeltaBest;
            _simData.throttle = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mUnfilteredThrottle;
            _simData.airTemp = (float)rfData.scoring.mScoringInfo.mAmbientTemp;
            _simData.averageFuelUsage = avgFuelUsage;
            _simData.lapDistPerc = (float)(distFromStartLine3 / trackLength3);
            _simData.numDrivers = rfData.scoring.mScoringInfo.mNumVehicles;

            _simData.visibility = (float)rfData.scoring.mScoringInfo.mRaining;

            _simData.trackTemp = (float)rfData.scoring.mScoringInfo.mTrackTemp;


            _simData.wind = wind;




            // Wheel order is 0 left front, 1 right front, 2 left rear and 3 right rear. Wear is
            // multiplied by 100.
            _simData.LFwear = rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[0].mWear * 100;
            _simData.LFPressure = rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[0].mPressure;

            _simData.RFwear = rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[1].mWear * 100;
            _simData.RFPressure = rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[1].mPressure;

            _simData.LRwear = rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[2].mWear * 100;
            _simData.LRPressure = rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[2].mPressure;

            _simData.RRwear = rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[3].mWear * 100;
            _simData.RRPressure = rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[3].mPressure;


            // The z axis is negated for longitudinal acceleration. Lateral acceleration uses x as
            // it is.
            _simData.longAcc = ((float)rfData.telemetry.mVehicles[playerIDTelemetry].mLocalAccel.z) * -1;
            _simData.latAcc = ((float)rfData.telemetry.mVehicles[playerIDTelemetry].mLocalAccel.x);

            _simData.onPitRoad = inPit;

            _simData.playerID = scoringPlayerID;

            // Predicted lap time is best lap plus live delta, in ms. For example, 92.0 s with a
            // delta of -0.35 gives 91650.
            _simData.predictedLapTime = ((float)rfData.scoring.mVehicles[scoringPlayerID].mBestLapTime +
                (float)rfData.telemetry.mVehicles[playerIDTelemetry].mDeltaBest) * 1000;

            // DRS: 3 while the flap is open. Otherwise the legal status value is passed through.
            if (rfData.telemetry.mVehicles[playerIDTelemetry].mRearFlapActivated == 1)
            {
                _simData.drs = 3;
            }
            else
            {
                _simData.drs = rfData.telemetry.mVehicles[playerIDTelemetry].mRearFlapLegalStatus;
            }






            // While isOnTrack is true, gearSync restarts at 0 on every update before the shift
            // check below.
            if (isOnTrack)
            {
                _simData.gearSync = 0;
            }
            // gearSync advances by one when the current gear is exactly one above it, the throttle
            // is over 40, RPM is over 10000 and the clutch is below 1.
            if (rfData.telemetry.mVehicles[playerIDTelemetry].mGear == _simData.gearSync + 1 && _simData.throttle > 40
                  && _simData.RPM > 10000 && _simData.clutchPos < 1)
            {
                _simData.gearSync = _simData.gearSync + 1;
            }

            // The player's heading is taken from the third orientation row. It is used to rotate
            // other cars' positions into the player's frame.
            float playerRotationInRadians = (float)Math.Atan2(rfData.telemetry.mVehicles[playerIDTelemetry].mOri[2].x,
                    rfData.telemetry.mVehicles[playerIDTelemetry].mOri[2].z);
            float playerX = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mPos.x;
            float playerZ = (float)rfData.telemetry.mVehicles[playerIDTelemetry].mPos.z;

            int carLeft = 0;
            int carRight = 0;

            // A car counts as alongside when, in the player's frame, the first coordinate is
            // between 2.5 and 20 in size and the second is under 6 in size. The sign of the first
            // coordinate picks the side.
            float xDistance = 6;
            float zDistance = 20;

            // Cars are skipped when the player or that car is in the pits. Scoring data is read
            // with the telemetry index i here.
            for (int i = 0; i < rfData.telemetry.mNumVehicles; i++)
            {
                if (i != playerIDTelemetry && rfData.scoring.mVehicles[scoringPlayerID].mInPits == 0 && rfData.scoring.mVehicles[i].mInPits == 0)
                {
                    float[] coordinates = getAlignedXZCoordinates(playerRotationInRadians, playerX, playerZ,
                        (float)rfData.telemetry.mVehicles[i].mPos.x, (float)rfData.telemetry.mVehicles[i].mPos.z);

                    // For example, with heading 0 a car 3 m along +x and 1 m along +z gives (3,
                    // 1). That passes the limits with a positive first value, so it counts on the
                    // left.
                    if (coordinates[0] < -2.5 && Math.Abs(coordinates[0]) < zDistance && Math.Abs(coordinates[1]) < xDistance)
                    {
                        carRight++;
                    }
                    if (coordinates[0] > 2.5 && Math.Abs(coordinates[0]) < zDistance && Math.Abs(coordinates[1]) < xDistance)
                    {
                        carLeft++;
                    }
                }
            }

            // Tyre carcass readings are in Kelvin, and subtracting 273.15 gives Celsius. Each
            // wheel has three readings.
            double tempDelta = 273.15;


            double[] lftemp = {rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[0].mTemperature[0] - tempDelta,
                  rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[0].mTemperature[1] - tempDelta,
                  rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[0].mTemperature[2] - tempDelta };

            double[] rftemp = { rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[1].mTemperature[0] - tempDelta,
                rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[1].mTemperature[1] - tempDelta,
                rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[1].mTemperature[2] - tempDelta };

            double[] lrtemp = { rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[2].mTemperature[0] - tempDelta,
                rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[2].mTemperature[1] - tempDelta,
                rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[2].mTemperature[2] - tempDelta };

            double[] rrtemp = {rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[3].mTemperature[0] - tempDelta,
                rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[3].mTemperature[1] - tempDelta,
                rfData.telemetry.mVehicles[playerIDTelemetry].mWheels[3].mTemperature[2] - tempDelta };




            _simData.LFtemp = lftemp;
            _simData.RFtemp = rftemp;
            _simData.LRtemp = lrtemp;
            _simData.RRtemp = rrtemp;


            // In the pits, current and last lap times are sent as 0 after all the timing work
            // above.
            if (rfData.scoring.mVehicles[scoringPlayerID].mInPits == 1)
            {
                _simData.currentLapTime = 0;
                _simData.lastLapTime = 0;
            }



            _simData.headLights = (rfData.telemetry.mVehicles[playerIDTelemetry].mHeadlights == 1);
            // The overheating flag is shown with the warning text "EngineStalled".
            _simData.engineWarnings = (rfData.telemetry.mVehicles[playerIDTelemetry].mOverheating == 1) ? "EngineStalled" : "";

            // else-if chain: at most one of ABS, TC and brake bias is handled per update. A second
            // change shows on a later update.
            if (_simData.abs != rfData.extended.mPhysics.mAntiLockBrakes)
            {
                _simData.abs = rfData.extended.mPhysics.mAntiLockBrakes;
                // No pop-up is shown on the first update, which only seeds the stored value, or
                // when the timer duration setting is 0.
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0) setSpecialScreen("ABS", _simData.abs.ToString());
            }
            else if (_simData.tc != rfData.extended.mPhysics.mTractionControl)
            {
                _simData.tc = rfData.extended.mPhysics.mTractionControl;
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0) setSpecialScreen("Traction Control", _simData.tc.ToString());
            }
            else if (Math.Abs(_simData.brakeBias - (100 - (float)rfData.telemetry.mVehicles[playerIDTelemetry].mRearBrakeBias * 100)) > 0.01f)
            {
                _simData.brakeBias = 100 - (float)rfData.telemetry.mVehicles[playerIDTelemetry].mRearBrakeBias * 100;
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0) setSpecialScreen("Brake Bias", _simData.brakeBias.ToString("0.00"));
            }
            // From here on, later changes are allowed to show pop-ups.
            firstFrame = 1;

            // A requested recording starts only at a lap change, so it covers one lap from line to
            // line.
            if (rfData.telemetry.mVehicles[playerIDTelemetry].mLapNumber != currentLap && !trackMapRecording)
            {
                if (Globals.recordTrackmap)
                {
                    trackMapRecording = true;
                }
            }

            // The lap change after recording began ends it. The points are written to this track's
            // map file, replacing any existing one.
            if (trackMapRecordingRunning && rfData.telemetry.mVehicles[playerIDTelemetry].mLapNumber != currentLap)
            {
                {
                    trackMapRecording = false;
                    trackMapRecordingRunning = false;
                    Globals.recordTrackmap = false;
                    _simData.trackMapRecording = false;
                    try
                    {
                        // trackName here is the per-track file path built above, not the track
                        // name string.
                        using (StreamWriter sw = new StreamWriter(trackName))
                        {
                            XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<Coords>),
                                 new XmlRootAttribute("coords_list"));
                            xmlSerializer.Serialize(sw, trackcoordinates);
                        }
                        trackcoordinates.Clear();

                        // After a save, trackName is replaced with the value "reload" for this
                        // update only. The next update sets the real name again.
                        _simData.trackName = "reload";
                    }
                    catch (Exception e)
                    {
                    }
                }
            }

            // While recording, the position on each update is added as (x, -z), with each value
            // converted by Convert.ToInt32. That rounds to the nearest integer, with halves going
            // to the even neighbour.
            if (trackMapRecording)
            {
                _simData.trackMapRecording = true;
                trackcoordinates.Add(new Coords(Convert.ToInt32(rfData.telemetry.mVehicles[playerIDTelemetry].mPos.x),
                    Convert.ToInt32(rfData.telemetry.mVehicles[playerIDTelemetry].mPos.z) * -1));

                trackMapRecordingRunning = true;

                // Clearing Globals.recordTrackmap during a recording discards the collected points
                // without saving.
                if (!Globals.recordTrackmap)
                {
                    trackMapRecording = false;
                    trackMapRecordingRunning = false;
                    Globals.recordTrackmap = false;
                    _simData.trackMapRecording = false;
                    trackcoordinates.Clear();
                    Logging.Info("Recording trackmap cancelled.");
                }
            }



            // Advanced only after every lap-change check above has compared against the old value.
            currentLap = rfData.telemetry.mVehicles[playerIDTelemetry].mLapNumber;



            // playerID is reused here as the player's scoring slot, found the same way as
            // scoringPlayerID.
            playerID = 0;

            for (int i = 0; i < rfData.scoring.mScoringInfo.mNumVehicles; i++)
            {
                if (rfData.scoring.mVehicles[i].mIsPlayer == 1)
                {
                    playerID = i;
                }
            }

            // An mFlag value of 6 is treated as a blue flag, and game phase 5 as green.
            bool blueFlag = (rfData.scoring.mVehicles[playerID].mFlag == 6) ? true : false;
            bool greenFlag = (rfData.scoring.mScoringInfo.mGamePhase == 5) ? true : false;
            bool greenOn = false;

            // The counter stops at 500. greenOn is true only while the count is below 499, so the
            // green light stays on for the first 498 green updates and then turns off.
            if (greenFlag && greenCount < 500)
            {
                greenCount++;
            }

            if (!greenFlag) { greenCount = 0; }


            if (greenFlag && greenCount < 499) { greenOn = true; } else { greenOn = false; }


            bool isSectorYellow = false;

            // A sector's yellow applies only when the player is in the matching sector: flag 0
            // with mSector 1, flag 1 with mSector 2, and flag 2 with mSector 0.
            if (rfData.scoring.mScoringInfo.mSectorFlag[0] == 1 && rfData.scoring.mVehicles[playerID].mSector == 1 ||
                rfData.scoring.mScoringInfo.mSectorFlag[1] == 1 && rfData.scoring.mVehicles[playerID].mSector == 2 ||
                rfData.scoring.mScoringInfo.mSectorFlag[2] == 1 && rfData.scoring.mVehicles[playerID].mSector == 0)
            { isSectorYellow = true; }
            else
            { isSectorYellow = false; }

            bool pitlimiter = (rfData.telemetry.mVehicles[playerIDTelemetry].mSpeedLimiter == 1) ? true : false;
            // Low fuel means the current level is below the configured amount.
            bool lowFuel = (_simData.fuelLevel < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount) ? true : false;

            _simData.lowFuelWarning = lowFuel;
            _simData.pitLimiterActive = pitlimiter;

            _simData.rpmPercentage = (float)revPerc;

            _simData.yellowActive = isSectorYellow;
            _simData.greenActive = greenOn;
            _simData.blueActive = blueFlag;
            _simData.carLeftActive = carLeft > 0;
            _simData.carRightActive = carRight > 0;


            // Publishing is skipped while the test modal is open, so this update does not replace
            // the data shown there.
            if (!SimConnectorManager.IsTestModalOpen)
                SimConnectorManager.SimDataStruct = _simData;





        }

        /// <summary>
        /// Great-circle distance in km between two points given in degrees, using an Earth radius
        /// of 6371 km. For example, (0,0) to (0,1) gives about 111.2.
        /// </summary>
        public static double Haversine(double lat1, double lon1, double lat2, double lon2)
        {
            var dlat = (lat2 - lat1) * Math.PI / 180;
            var dlon = (lon2 - lon1) * Math.PI / 180;

            var a = Math.Pow(Math.Sin(dlat / 2), 2)
                + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Pow(
                  Math.Sin(dlon / 2), 2);

            var angle = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            var R = 6371;

            return R * angle;
        }

        /// <summary>
        /// Initial bearing in degrees, normalized to [0, 360). The inputs go straight into Sin and
        /// Cos, so they must be in radians. For example, (0,0) to (0,π/2) gives 90.
        /// </summary>
        public static double CalculateBearing(double lat1, double lon1, double lat2, double lon2)
        {


            var Δλ = ((lon2) - (lon1));

            var y = Math.Sin(Δλ) * Math.Cos(lat2);
            var x = Math.Cos(lat1) * Math.Sin(lat2) -
                    Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(Δλ);

            var radiansBearing = Math.Atan2(y, x);
            double brng = (radiansBearing) * (180 / Math.PI);
            return (brng + 360.0) % 360.0;
        }

        /// <summary>
        /// Parses a letter-coded message into the public flag and gear fields. Settings are
        /// reloaded on every call. Markers are found anywhere in the string and are case-sensitive,
        /// so "A" and "a" are handled separately.
        /// </summary>
        public void handleData(string data)
        {
            SettingsManager.Read();
            if (data.Contains("A"))
            {
                try
                {
                    // Everything after the first character is parsed, so "A1" sets isOnTrack to
                    // true. A parse failure is ignored and leaves the field unchanged.
                    int isOnTrackInt = Int32.Parse(data.Substring(1));
                    this.isOnTrack = isOnTrackInt == 1 ? true : false;
                }
                catch
                {
                }
            }


            if (data.Contains("G"))
            {
                try
                {
                    // "G3" sets gear to 3. As with "A", parsing starts at the second character and
                    // failures are ignored.
                    this.gear = Int32.Parse(data.Substring(1));
                }
                catch
                {
                }
            }

            if (data.Contains("a"))
            {
                int aindex = data.IndexOf("a");
                int bindex = data.IndexOf("b");
                int cindex = data.IndexOf("c");
                int dindex = data.IndexOf("d");
                // Each sector is yellow-capable when the next marker follows within two positions.
                // For example, in "a1b12c1d1", a and c are true and b is false.
                bool a = (bindex - aindex < 3) ? true : false;
                bool b = (cindex - bindex < 3) ? true : false;
                bool c = (dindex - cindex < 3) ? true : false;
                // The digit after "d" picks the sector that is checked. This block has no try, so
                // a non-digit makes Int32.Parse throw out of the method.
                int sectorFlag = Int32.Parse(data.Substring(dindex + 1, 1));
                if ((sectorFlag == 1 && a) ||
                    (sectorFlag == 2 && b) ||
                    sectorFlag == 0 && c)
                {
                    this.yellowActive = true;
                }
                else
                {
                    this.yellowActive = false;
                }
            }

            if (data.Contains("e"))
            {
                int eindex = data.IndexOf("e");
                // The digit after "e" sets the checkered flag, where 1 means active. A non-digit
                // throws, as above.
                int checkeredFlag = Int32.Parse(data.Substring(eindex + 1, 1));
                this.checkeredActive = (checkeredFlag == 1) ? true : false;
            }



        }

        /// <summary>
        /// Finds rFactor 2 in the Steam libraries and downloads the plugin DLL into its Plugins
        /// folder, with a copy in the app folder. Any error is logged and otherwise ignored.
        /// </summary>
        public void downloadPlugin(bool update)
        {
            try
            {

                // Steam's install path is read from the current user's registry. Without the key,
                // nothing happens.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Valve\\Steam"))
                {
                    if (key != null)
                    {
                        string foundDirectory = null;
                        Object o = key.GetValue("SteamPath");
                        Logging.Info($"Steam path detected: {o}");

                        // libraryfolders.vdf lists the Steam library folders. Lines containing a
                        // backslash are treated as path lines.
                        String[] lines = System.IO.File.ReadAllLines(o + "/steamapps/libraryfolders.vdf");
                        foreach (String line in lines)
                        {

                            if (line.Contains("\\"))
                            {
                                // Records the positions of up to four double quotes on the line. A
                                // line with more quotes overruns the array, and the outer catch
                                // then ends the whole scan.
                                int[] occuracies = new int[4];
                                int j = 0;
                                int i = line.IndexOf('"');
                                while (i != -1)
                                {
                                    occuracies[j] = i;
                                    j++;
                                    i = line.IndexOf('"', i + 1);
                                }

                                // The path is the text between the third and fourth quotes. For
                                // example, "path" "C:\\Games" becomes C:\Games and then C:/Games.
                                String path = line.Substring(occuracies[2] + 1, occuracies[3] - occuracies[2] - 1);
                                path = path.Replace(@"\\", @"\");
                                path = path.Replace(@"\", @"/");

                                // Only libraries that contain the rFactor 2 Plugins folder are
                                // taken. If several match, the last one listed wins.
                                if (System.IO.Directory.Exists(path + "/steamapps/common/rFactor 2/Bin64/Plugins/"))
                                {
                                    foundDirectory = path + "/steamapps/common/rFactor 2/Bin64/Plugins/SRDRF264.dll";
                                }

                            }

                        }



                        if (foundDirectory != null)
                        {

                            // With update set, an existing DLL is deleted so the download below
                            // always runs.
                            if (update)
                            {
                                if (System.IO.File.Exists(foundDirectory))
                                {
                                    System.IO.File.Delete(foundDirectory);
                                }
                            }

                            if (!System.IO.File.Exists(foundDirectory))
                            {
                                Logging.Info("rFactor2 plugin downloading to: " + foundDirectory);

                                string file = "https://downloads.example/srd/SRDRF264.dll";
                                using (WebClient client = new WebClient())
                                {

                                    // The same file is downloaded twice: into the game's Plugins
                                    // folder and into the app's base directory.
                                    client.DownloadFile(file, @foundDirectory);
                                    client.DownloadFile(file, @AppDomain.CurrentDomain.BaseDirectory +
                                        "//SRDRF264.dll");
                                }
                            }
                            else
                            {
                                Logging.Info("rFactor2 plugin detected, download not necessary");
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logging.Error(e.ToString());
            }


        }

        /// <summary>
        /// Shows a pop-up with a label and value, then restarts the hide timer. Stopping before
        /// starting means each new change gets the full display time again.
        /// </summary>
        void setSpecialScreen(String text, String value)
        {
            _simData.specialScreenText = text;
            _simData.specialScreenValue = value;
            _simData.specialScreenActive = true;

            if (specialScreenTimer == null) InitSpecialScreenTimer();
            specialScreenTimer.Stop();
            specialScreenTimer.Start();
        }

        /// <summary>
        /// Runs when the one-shot timer expires and hides the pop-up. System.Timers.Timer raises
        /// this event on a thread-pool thread.
        /// </summary>
        void OnTimedEventSpecialScreen(Object source, ElapsedEventArgs e)
        {
            _simData.specialScreenActive = false;
        }

        /// <summary>
        /// Decodes a fixed-size game byte buffer up to the first zero byte, or the whole buffer if
        /// there is none. It returns "" for null.
        /// </summary>
        static string GetStringFromBytes(byte[] bytes)
        {
            if (bytes == null) return "";
            int nullIdx = Array.IndexOf<byte>(bytes, 0);
            return nullIdx < 0
                ? Encoding.Default.GetString(bytes)           // fall back to whole buffer
                : Encoding.Default.GetString(bytes, 0, nullIdx);
        }


        /// <summary>
        /// Returns up to three characters after the last space in the name. For example, "John
        /// Smith" gives "Smi", "Bo" gives "Bo", and "" or a name ending in a space gives "".
        /// </summary>
        public String getInitials(String name)
        {
            int pos = 0;
            int arrayLength = name.Length;
            int newpos = 0;
            int newpos2 = 0;

            // Walks from space to space. newpos2 keeps the last space found, or becomes -1 when
            // there is none, so the Substring below starts at 0.
            while (pos <= arrayLength && newpos > -1)
            {
                int len = arrayLength - pos;
                newpos = name.IndexOf(" ", pos, len);
                if (newpos == -1)
                {
                    if (pos == 0) newpos2 = -1;
                    break;
                }
                else
                {
                    newpos2 = newpos;
                }
                pos = newpos + 1;

            }

            if (name.Length - (newpos2 + 1) > 2)
            {
                return name.Substring(newpos2 + 1, 3);
            }
            else
            {
                return name.Substring(newpos2 + 1);
            }
        }

        /// <summary>
        /// Signed time gap along the lap, taking the shorter way around. For example, with an
        /// estimated lap of 100, player 10 and opponent 15 give 5 (ahead), and player 10 and
        /// opponent 95 give -15 (behind).
        /// </summary>
        public float calculateRelative(float playerRelative, float opponentRelative, float estLapTime)
        {


            // The opponent is further into the lap: compare the gap forward with the gap going the
            // other way around the lap, and return the smaller one.
            if (opponentRelative > playerRelative)
            {
                float opp = opponentRelative - playerRelative;

                float player = estLapTime - opponentRelative + playerRelative;

                if (opp < player)
                {
                    return opp;
                }
                else
                {
                    return player * -1;
                }


            }
            else
            {
                // The opponent is not ahead in lap time. For example, player 50 and opponent 40
                // give -10. Equal times give 0.
                float player = playerRelative - opponentRelative;
                float opp = estLapTime - playerRelative + opponentRelative;

                if (player < opp)
                {
                    return player * -1;
                }
                else
                {
                    return opp;
                }


            }
        }



        /// <summary>
        /// Checks a point against a polygon given as parallel X and Y arrays, with the last point
        /// joined back to the first. For each edge, the point's projection must fall between the
        /// edge's start and end.
        /// </summary>
        public static bool IsInsideRectangle(double x, double y, double[] rectPointsX, double[] rectPointsY)
        {
            double[] edgePointsX = rectPointsX;
            double[] edgePointsY = rectPointsY;

            for (int i = 0; i < edgePointsX.Length; i++)
            {
                double px1 = edgePointsX[i];
                double py1 = edgePointsY[i];
                double px2 = edgePointsX[(i + 1) % edgePointsX.Length];
                double py2 = edgePointsY[(i + 1) % edgePointsY.Length];

                double dx = px2 - px1;
                double dy = py2 - py1;
                double dpx = x - px1;
                double dpy = y - py1;

                double dot = dpx * dx + dpy * dy;
                double lenSq = dx * dx + dy * dy;

                // dot is the projection of the point onto the edge, scaled by the edge length. For
                // the unit square and the point (0.5, 0.5), the first edge gives a dot of 0.5
                // against a squared length of 1, so it passes.
                if (dot < 0 || dot > lenSq || lenSq < 0 || (dot * dot) > lenSq * lenSq)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Moves the opponent into the player's frame by subtracting the player's position and
        /// rotating by the heading. Element 0 is the sideways offset the caller uses for left and
        /// right, and element 1 is the other axis.
        /// </summary>
        public float[] getAlignedXZCoordinates(float playerRotationInRadians, float playerX, float playerZ, float opponentX, float opponentZ)
        {
            float opponentX_player_relative = opponentX - playerX;
            float opponentZ_player_relative = opponentZ - playerZ;
            float opponentZ_aligned = (float)(Math.Cos(playerRotationInRadians) * opponentX_player_relative + Math.Sin(playerRotationInRadians) * opponentZ_player_relative);
            float opponentX_aligned = (float)(Math.Cos(playerRotationInRadians) * opponentZ_player_relative - Math.Sin(playerRotationInRadians) * opponentX_player_relative);

            return new float[] { opponentZ_aligned, opponentX_aligned };
        }

        /// <summary>
        /// One sample of the lap in progress: lap fraction and current lap time in ms.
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
        /// Same shape as DeltaTimes, holding samples copied from the best lap to serve as the live
        /// delta reference.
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
    }
}
