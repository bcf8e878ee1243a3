/*
 * Turns the game's UDP telemetry packets into the shared dashboard snapshot. The connector raises
 * one event per packet type, and each handler copies the player car's slice, found through the
 * packet header's player car index, into _simData. Handlers depend on each other through the
 * cached packets (_session, _lapData, _carStatus, _telemetry), so lap fraction, DRS state and the
 * outlap fuel reset only appear once the matching packet has arrived. Lap data drives a live
 * best-lap delta, built by sampling lap time against track fraction and comparing with the best
 * lap's samples, and it also drives per-lap fuel accounting. Status and setup changes raise a
 * timed special-screen popup, which is suppressed in the garage, on the pit limiter and for ten
 * seconds after leaving. Only the telemetry handler publishes _simData to SimConnectorManager, so
 * changes made by the other handlers reach the dashboard with the next telemetry packet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using F24;

using RaceDirector;
using RaceDirector.Classes;




namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Overrides Name, Banner, HasCarSelection and ProcessNames from SimConnector. All other
    /// behaviour is driven by the connector events wired in the constructor.
    /// </summary>
    internal class F1_24 : SimConnector
    {
        public override string Name { get; protected set; } = "F1 24";

        /// <summary>
        /// The events on this instance are subscribed once in the constructor. Replacing the public
        /// field after construction would leave the handlers attached to the old instance.
        /// </summary>
        public F24.F24Connector f24 = new F24.F24Connector();

        /// <summary>
        /// Last packet of each kind, kept so that handlers for other packet types can read across
        /// packets. Each stays null until its first packet arrives.
        /// </summary>
        private F24.CarTelemetryPacket _telemetry;
        private F24.LapDataPacket _lapData;
        private F24.SessionPacket _session;
        private F24.CarStatusPacket _carStatus;
        /// <summary>
        /// Popup lifetime timer. setSpecialScreen and setSpecialScreen2 restart it, and its Elapsed
        /// handler hides both popup styles.
        /// </summary>
        private System.Timers.Timer specialScreenTimer;
        /// <summary>
        /// Clears newLapStarted once the popup duration has passed after a lap change.
        /// </summary>
        private System.Timers.Timer newLapTimer;
        /// <summary>
        /// Ten-second one-shot timer that lifts the special-screen block after the car leaves the
        /// garage or the pit limiter.
        /// </summary>
        private System.Timers.Timer blockSpecialScreenAfterStart;
        /// <summary>
        /// True while popups must be suppressed. It is set in CarStatusUpdated and cleared only by
        /// the Elapsed handler of blockSpecialScreenAfterStart.
        /// </summary>
        private bool _blockSpecialScreen = false;
        /// <summary>
        /// Stops the ten-second timer from being restarted on every status packet while it is
        /// already counting.
        /// </summary>
        private bool _blockTimerRunning = false;
        /// <summary>
        /// Fuel in the tank at the start of the current lap. Zero means the value is not yet
        /// seeded, so the next lap change only records the level and computes no usage.
        /// </summary>
        private float _fuelAmountPreviousLap;

        /// <summary>
        /// Samples of track fraction and current lap time in milliseconds for the lap in progress.
        /// The list is static, so every instance of this class shares it.
        /// </summary>
        public static List<DeltaTimes> deltaTimes = new List<DeltaTimes>();
        /// <summary>
        /// Samples from the fastest lap so far, used as the reference for bestLapDelta. The list is
        /// replaced as a whole when a faster lap completes, and it is cleared on the SSTA and LGOT
        /// events.
        /// </summary>
        public static List<BestDeltaTimes> bestDeltaTimes = new List<BestDeltaTimes>();


        /// <summary>
        /// Track fraction of the last sample compared against the reference lap. It is only updated
        /// once a reference lap exists.
        /// </summary>
        double prevDistPercDelta = 0;


        public int bestLapTime = 0;

        /// <summary>
        /// Zero until the first CarStatus packet has been processed. Popups require a non-zero
        /// value, so the first status packet only seeds abs, tc, brake bias and deploy mode without
        /// announcing them.
        /// </summary>
        int firstFrame = 0;



        private float _fuelLastLap = 0;



        /// <summary>
        /// Driver status from the previous LapData packet, used to detect the change from outlap to
        /// track. It starts at zero.
        /// </summary>
        private int _previousDriverStatus;



        public override string Banner => "/Assets/simulator_banners/iRacing.png";
        public override bool HasCarSelection => false;
        protected override string[] ProcessNames => new string[] { "F1_24" };




        /// <summary>
        /// Dashboard snapshot written by every packet handler and by the timer callbacks.
        /// System.Timers.Timer raises those callbacks on thread-pool threads.
        /// </summary>
        SimDataStruct.DataStruct _simData = new SimDataStruct.DataStruct();



   



        /// <summary>
        /// One sample of the lap in progress: the track fraction and the lap time in milliseconds
        /// at that point.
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
        /// Same shape as DeltaTimes, kept as a separate type for the stored reference lap.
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







        /// <summary>
        /// Subscribes every packet handler before any data is received and sizes the driver,
        /// relative and standings arrays to 64, 15 and 15 entries. It then creates the timers, so
        /// the new-lap and post-start timers begin counting from construction.
        /// </summary>
        public F1_24()
        {
            f24.TelemetryUpdated += TelemetryUpdated;
            f24.SessionUpdated += SessionUpdated;
            f24.CarStatusUpdated += CarStatusUpdated;
            f24.CarDamageUpdated += CarDamageUpdated;
            f24.MotionUpdated += MotionUpdated;
            f24.MotionExUpdated += MotionExUpdated;
            f24.LapDataUpdated += LapDataUpdated;
            f24.CarSetupUpdated += CarSetupUpdated;
            f24.SessionHistoryUpdated += SessionHistoryUpdated;
            f24.TyreSetUpdated += TyreSetUpdated;
            f24.EventDataUpdated += EventUpdated;

            _simData.driverInfo_DDU10 = new SimDataStruct.DriverInfo[64];
            _simData.relativeInfo_DDU10 = new SimDataStruct.Relative[15];
            _simData.standingsInfo_DDU10 = new SimDataStruct.Standings[15];

            InitSpecialScreenTimer();
        }

        /// <summary>
        /// Reports success even when the UDP port could not be bound, because F1_24Start logs the
        /// socket error instead of rethrowing it.
        /// </summary>
        internal override Task<bool> Connect()
        {
            F1_24Start();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Stops the base class's exit polling before closing the UDP connector.
        /// </summary>
        internal override Task Disconnect()
        {
            StopExitPolling();
            F1_24Stop();
            return Task.FromResult(true);
        }

        public void F1_24Start()
        {
            try
            {
                // Binds to the port from the active settings. Only a SocketException is caught
                // here; any other exception propagates out through Connect.
                f24.StartConnector(SettingsManager.ActiveSettings.f1Udp);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Logging.Error($"F1 24 UDP port {SettingsManager.ActiveSettings.f1Udp} is already in use. Please close other telemetry applications (SimHub, CrewChief, etc.) or change the port in settings. Error: {ex.Message}");
            }
        }


        public void F1_24Stop()
        {
            f24.StopConnector();
        }

        /// <summary>
        /// Reads the popup duration from settings in seconds, where zero means the default of 3000
        /// ms. A setting of 5 gives 5000 ms. The same duration also controls how long the new-lap
        /// flag stays set.
        /// </summary>
        public void InitSpecialScreenTimer()
        {

            int specialScreenTimerDuration = 3000;

            if (SettingsManager.ActiveSettings.specialScreenTimerDuration != 0)
                specialScreenTimerDuration = SettingsManager.ActiveSettings.specialScreenTimerDuration * 1000;

            // Create the special screen timer, SpecialScreenTimer Duration is in seconds
            specialScreenTimer = new System.Timers.Timer(specialScreenTimerDuration);
            // Hook up the Elapsed event for the timer. 
            specialScreenTimer.Elapsed += OnTimedEventSpecialScreen;
            // One-shot timer: each popup hides a fixed time after the most recent setSpecialScreen
            // call, not periodically.
            specialScreenTimer.AutoReset = false;
            specialScreenTimer.Enabled = false;

            newLapTimer = new System.Timers.Timer(specialScreenTimerDuration);
            newLapTimer.Elapsed += OnTimedEventNewLap;
            newLapTimer.AutoReset = false;
            // Enabled here, so it fires once after construction and clears newLapStarted. Later
            // lap changes restart it with Start.
            newLapTimer.Enabled = true;

            // Timer for after the start
            blockSpecialScreenAfterStart = new System.Timers.Timer(10000);
            blockSpecialScreenAfterStart.Elapsed += OnTimedEventblockSpecialScreen;
            blockSpecialScreenAfterStart.AutoReset = false;
            // Also runs once right after construction and clears the block flags, which are
            // already false at that point.
            blockSpecialScreenAfterStart.Enabled = true;

        }

        /// <summary>
        /// Reacts to four event codes read as UTF-8 text from the event packet. Any other code
        /// leaves the state unchanged.
        /// </summary>
        public void EventUpdated(object sender, F24.EventPacket eventPacket)
        {
            int playerIndex = eventPacket.EventData.m_header.m_playerCarIndex;

            // Resets delta, gear-sync and fuel-target state and drops both sample lists, so the
            // next best lap is built from scratch.
            if (Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "SSTA")
            {
                _simData.bestLapDelta = 0;
                _simData.gearSync = 0;
                _simData.fuelLapTargetDelta = 0;
                _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                _simData.fuelLapTargetDeltaTotal = 0;
                bestDeltaTimes.Clear();
                deltaTimes.Clear();
            }

            // Sets the red-flag state. While it is set, the ABS, TC, brake bias and differential
            // popups are suppressed, and the garage reset in TelemetryUpdated does not run.
            if (Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "RDFL")
            {
                _simData.redActive = true ;
            }

            // The fuel target is refreshed even without car status. The rest of the reset needs
            // _carStatus, because it seeds the starting fuel for the per-lap usage calculation.
            if (Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "LGOT")
            {
                _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                if (_carStatus != null)
                {

                    // Start fuel for the per-lap usage calculation comes from the last cached car
                    // status packet.
                    _fuelAmountPreviousLap = _carStatus.CarStatusData.m_carStatusData[playerIndex].m_fuelInTank;
                    
                    Logging.Info("Set start fuel: " + _carStatus.CarStatusData.m_carStatusData[playerIndex].m_fuelInTank.ToString());
                    
                    _simData.bestLapDelta = 0;
                    _simData.gearSync = 0;
                    _simData.fuelLapTargetDelta = 0;
                    _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                    _simData.fuelLapTargetDeltaTotal = 0;
                    bestDeltaTimes.Clear();
                    deltaTimes.Clear();
                }

            }

            // if red active and only one light is shown remove red flag
            if (_simData.redActive && Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "STLG" && eventPacket.EventData.m_eventDetails.startLights.numLights == 1)
            {
                // The red flag is cleared only when a start-lights event reports exactly one light
                // while the red flag is active.
                _simData.redActive = false ;
            }
            
        }


        /// <summary>
        /// Caches the session for the lap-fraction math in LapDataUpdated and copies time left,
        /// temperatures and safety car status. Track and session ids are then mapped to display
        /// names.
        /// </summary>
        public void SessionUpdated(object sender, F24.SessionPacket session)
        {
            _session = session;
            int playerIndex = session.Session.m_header.m_playerCarIndex;

            _simData.remainingTime = session.Session.m_sessionTimeLeft;
            _simData.trackTemp = session.Session.m_trackTemperature;
            _simData.airTemp = session.Session.m_airTemperature;
            _simData.safetycarStatus = session.Session.m_safetyCarStatus;

            // Track ids outside 0 to 32 give an empty track name.
            switch (session.Session.m_trackId)
            {
                case 0:
                    {
                        _simData.trackName = "Melbourne";
                        break;
                    }
                case 1:
                    {
                        _simData.trackName = "Paul Ricard";
                        break;
                    }
                case 2:
                    {
                        _simData.trackName = "Shanghai";
                        break;
                    }
                case 3:
                    {
                        _simData.trackName = "Sakhir (Bahrain)";
                        break;
                    }
                case 4:
                    {
                        _simData.trackName = "Catalunya";
                        break;
                    }
                case 5:
                    {
                        _simData.trackName = "Monaco";
                        break;
                    }
                case 6:
                    {
                        _simData.trackName = "Montreal";
                        break;
                    }
                case 7:
                    {
                        _simData.trackName = "Silverstone";
                        break;
                    }
                case 8:
                    {
                        _simData.trackName = "Hockenheim";
                        break;
                    }
                case 9:
                    {
                        _simData.trackName = "Hungaroring";
                        break;
                    }
                case 10:
                    {
                        _simData.trackName = "Spa";
                        break;
                    }
                case 11:
                    {
                        _simData.trackName = "Monza";
                        break;
                    }
                case 12:
                    {
                        _simData.trackName = "Singapore";
                        break;
                    }
                case 13:
                    {
                        _simData.trackName = "Suzuka";
                        break;
                    }
                case 14:
                    {
                        _simData.trackName = "Abu Dhabi";
                        break;
                    }
                case 15:
                    {
                        _simData.trackName = "Texas";
                        break;
                    }
                case 16:
                    {
                        _simData.trackName = "Brazil";
                        break;
                    }
                case 17:
                    {
                        _simData.trackName = "Austria";
                        break;
                    }
                case 18:
                    {
                        _simData.trackName = "Sochi";
                        break;
                    }
                case 19:
                    {
                        _simData.trackName = "Mexico";
                        break;
                    }
                case 20:
                    {
                        _simData.trackName = "Baku (Azerbaijan)";
                        break;
                    }
                case 21:
                    {
                        _simData.trackName = "Sakhir short";
                        break;
                    }
                case 22:
                    {
                        _simData.trackName = "Silverstone short";
                        break;
                    }
                case 23:
                    {
                        _simData.trackName = "Texas short";
                        break;
                    }
                case 24:
                    {
                        _simData.trackName = "Suzuka short";
                        break;
                    }
                case 25:
                    {
                        _simData.trackName = "Hanoi";
                        break;
                    }
                case 26:
                    {
                        _simData.trackName = "Zandvoort";
                        break;
                    }
                case 27:
                    {
                        _simData.trackName = "Imola";
                        break;
                    }
                case 28:
                    {
                        _simData.trackName = "Portimao";
                        break;
                    }
                case 29:
                    {
                        _simData.trackName = "Jeddah";
                        break;
                    }
                case 30:
                    {
                        _simData.trackName = "Miami";
                        break;
                    }
                case 31:
                    {
                        _simData.trackName = "Las Vegas";
                        break;
                    }
                case 32:
                    {
                        _simData.trackName = "Losail";
                        break;
                    }
                default:
                    {
                        _simData.trackName = "";
                        break;
                    }
            }

                // Id 0 and any id above 18 both display as Unknown.
                switch (session.Session.m_sessionType)
                {
                    case 0:
                        {
                            _simData.sessionType = "Unknown";
                            break;
                        }
                    case 1:
                        {
                            _simData.sessionType = "FP1";
                            break;
                        }
                    case 2:
                        {
                            _simData.sessionType = "FP2";
                            break;
                        }
                    case 3:
                        {
                            _simData.sessionType = "FP3";
                            break;
                        }
                    case 4:
                        {
                            _simData.sessionType = "Short P";
                            break;
                        }
                    case 5:
                        {
                            _simData.sessionType = "Q1";
                            break;
                        }
                    case 6:
                        {
                            _simData.sessionType = "Q2";
                            break;
                        }
                    case 7:
                        {
                            _simData.sessionType = "Q3";
                            break;
                        }
                    case 8:
                        {
                            _simData.sessionType = "Short Q";
                            break;
                        }
                    case 9:
                        {
                            _simData.sessionType = "OSQ";
                            break;
                        }
                    case 10:
                        {
                            _simData.sessionType = "Sprint Shootout 1";
                            break;
                        }
                    case 11:
                        {
                            _simData.sessionType = "Sprint Shootout 2";
                            break;
                        }
                    case 12:
                        {
                            _simData.sessionType = "Sprint Shootout 3";
                            break;
                        }
                    case 13:
                        {
                            _simData.sessionType = "Short Sprint Shootout";
                            break;
                        }
                    case 14:
                        {
                            _simData.sessionType = "One shot Sprint Shootout";
                            break;
                        }
                    case 15:
                        {
                            _simData.sessionType = "Race";
                            break;
                        }
                    case 16:
                        {
                            _simData.sessionType = "Race 2";
                            break;
                        }
                    case 17:
                        {
                            _simData.sessionType = "Race 3";
                            break;
                        }
                    case 18:
                        {
                            _simData.sessionType = "Time Trial";
                            break;
                        }
                    default:
                        {
                            _simData.sessionType = "Unknown";
                            break;
                        }
                }


        }
        /// <summary>
        /// Takes the wear of the set marked as fitted among the first 20 entries and applies that
        /// one value to all four corners. If several sets are marked fitted, the last one in the
        /// array wins, and any exception is swallowed.
        /// </summary>
        public void TyreSetUpdated(object sender, F24.TyreSetPacket tyreSet)
        {
            int playerIndex = tyreSet.TyreSetsData.m_header.m_playerCarIndex;

            for (int i = 0; i < 20; i++)
            {
                if (tyreSet.TyreSetsData.m_tyreSetData[i].m_fitted == 1)
                {
                    try
                    {
                        _simData.LFwear = tyreSet.TyreSetsData.m_tyreSetData[i].m_wear;
                        _simData.RFwear = tyreSet.TyreSetsData.m_tyreSetData[i].m_wear;
                        _simData.LRwear = tyreSet.TyreSetsData.m_tyreSetData[i].m_wear;
                        _simData.RRwear = tyreSet.TyreSetsData.m_tyreSetData[i].m_wear;

                        // The prediction adds the best lap and the live delta, both in seconds: a
                        // 90.5 s best with a +0.43 s delta gives 90.93 s. It only refreshes when
                        // tyre set packets arrive.
                        _simData.predictedLapTime = _simData.bestLapTime + _simData.bestLapDelta;
                    }
                    catch (Exception)
                    {
                        //Ignored
                    }
                }
            }
        }

        /// <summary>
        /// Main lap bookkeeping. It updates position and times, computes the live best-lap delta
        /// from the sampled reference lap, handles lap changes (best lap and per-lap fuel use) and
        /// resets fuel after the outlap.
        /// </summary>
        public void LapDataUpdated(object sender, F24.LapDataPacket lapData)
        {
            _lapData = lapData;
            int playerIndex = lapData.LapData.m_header.m_playerCarIndex;

            // The last lap time is converted to seconds, while currentLapTime stays in
            // milliseconds. The delta code below relies on the millisecond value.
            _simData.lastLapTime = lapData.LapData.m_lapData[playerIndex].m_lastLapTimeInMS / 1000f;
            _simData.position = lapData.LapData.m_lapData[playerIndex].m_carPosition;
            _simData.currentLapTime = lapData.LapData.m_lapData[playerIndex].m_currentLapTimeInMS;
            _simData.safetycarDelta = lapData.LapData.m_lapData[playerIndex].m_safetyCarDelta;

            if (_session != null)
            {
                ushort lapDistance = _session.Session.m_trackLength;

                 float realLapDistance = lapData.LapData.m_lapData[playerIndex].m_lapDistance;
                // A negative distance is wrapped by adding the track length: with length 5000 and
                // distance -120 the result is 4880, a fraction of 0.976. A track length of zero
                // makes this float division give infinity or NaN rather than throw.
                if (realLapDistance < 0)
                    realLapDistance = lapDistance + realLapDistance;

                _simData.lapDistPerc = realLapDistance / lapDistance;

            }

            


            // Repeats the fraction calculation in double precision for the delta samples.
            if (_session != null)
            {


                ushort lapDistance = _session.Session.m_trackLength;

                double realLapDistance = lapData.LapData.m_lapData[playerIndex].m_lapDistance;
                if (realLapDistance < 0)
                    realLapDistance = lapDistance + realLapDistance;

                double distPercDelta = realLapDistance / lapDistance;

                // A sample is taken only when the fraction differs from the one last compared.
                // Once a reference lap exists, packets at the same position add nothing.
                if (prevDistPercDelta != distPercDelta)
                {
                    deltaTimes.Add(new DeltaTimes(distPercDelta, _simData.currentLapTime));

                    if (bestDeltaTimes.Count > 0)
                    {
                        // Linear scan for the reference sample closest in track fraction. On a tie
                        // the later element wins, because the comparison is strict.
                        BestDeltaTimes ClosestDeltaTime = bestDeltaTimes.Aggregate((x, y) =>
                        Math.Abs(x.trackLocation - distPercDelta) < Math.Abs(y.trackLocation - distPercDelta) ? x : y);

                        // On an outlap the delta is held at zero instead of being compared with
                        // the reference.
                        if (_lapData.LapData.m_lapData[playerIndex].m_driverStatus == (int)F24.DriverStatus.OutLap)
                        {
                            _simData.bestLapDelta = 0;
                        }
                        else if (ClosestDeltaTime.time > 0)
                        {
                            // Current lap time minus the reference time at the same position,
                            // converted to seconds. For example, 45230 ms now against 44800 ms on
                            // the best lap gives +0.43; a positive value means slower.
                            float delta = (_simData.currentLapTime - ClosestDeltaTime.time);


                            _simData.bestLapDelta = delta / 1000;
                        }

                        // This is updated only inside the reference-lap branch. Before the first
                        // best lap exists, every packet with a non-zero fraction therefore appends
                        // a sample.
                        prevDistPercDelta = distPercDelta;
                    }
                }
            }

         



            // _lapData was assigned from this packet at the top, so this check passes whenever
            // execution reaches it.
            if (_lapData != null)
            {
                // The accumulated fuel delta is held at zero until the first lap number is known.
                if (_simData.currentLap == 0)
                    _simData.fuelLapTargetDeltaTotal = 0;

                if (_simData.currentLap != _lapData.LapData.m_lapData[playerIndex].m_currentLapNum)
                {
                    // The first lap number seen is only adopted; it is not treated as a completed
                    // lap.
                    if (_simData.currentLap == 0)
                    {
                        _simData.currentLap = _lapData.LapData.m_lapData[playerIndex].m_currentLapNum;
                    }
                    else
                    {
                        
                        
                        // Flag for the dashboard, cleared by newLapTimer after the popup duration.
                        _simData.newLapStarted = true;
                        newLapTimer.Start();

                        Logging.Info(String.Format("new lap started last lap {0}: {1} fastes: {2}", _simData.currentLap, _lapData.LapData.m_lapData[playerIndex].m_lastLapTimeInMS, _simData.bestLapTime));



                        // The new lap number is stored first. The best-lap and fuel steps that
                        // follow read the last-lap time from the packet, not from currentLap.
                        _simData.currentLap = _lapData.LapData.m_lapData[playerIndex].m_currentLapNum;
                       
                        Logging.Info(String.Format("lastlaptimeinms {0} bestlapdelatpreviouslap: {1} bestlaptime {2}",
                            _lapData.LapData.m_lapData[playerIndex].m_lastLapTimeInMS, _simData.bestLapDeltaPreviousLap, _simData.bestLapTime));

                       
                        // if lastlaptimeinms are 0s under very strange  conditions that prevented an exception 
                        if (_lapData.LapData.m_lapData[playerIndex].m_lastLapTimeInMS != 0 && _simData.bestLapTime != 0)
                        {
                            // Compares the previous lap with the best lap before the best lap may
                            // be replaced. A last lap of 91234 ms against a best of 90.5 s gives
                            // +0.734 s.
                            _simData.bestLapDeltaPreviousLap = ((float) _lapData.LapData.m_lapData[playerIndex].m_lastLapTimeInMS /1000) - _simData.bestLapTime;
                        }
                        
                        // A zero last-lap time never becomes the best lap. Otherwise the lap
                        // becomes the best if it is faster or if no best exists yet, and its
                        // samples become the new reference.
                        if (_lapData.LapData.m_lapData[playerIndex].m_lastLapTimeInMS != 0 && ((((float)_lapData.LapData.m_lapData[playerIndex].m_lastLapTimeInMS/1000)) < _simData.bestLapTime || _simData.bestLapTime == 0))
                        {
                            _simData.bestLapTime = ((float)_lapData.LapData.m_lapData[playerIndex].m_lastLapTimeInMS/1000);
                            
                            Logging.Info(String.Format("Lap was fastest: {0} {1} records in deltatimes and {2} recorrds in best delta", _simData.bestLapTime, deltaTimes.Count, bestDeltaTimes.Count));
                            bestDeltaTimes.Clear();
                            foreach (DeltaTimes dt in deltaTimes)
                            {
                                bestDeltaTimes.Add(new BestDeltaTimes(dt.trackLocation, dt.time));
                            }


                        }

                        // Starts collecting the next lap's samples. This runs whether or not the
                        // finished lap became the reference.
                        deltaTimes.Clear();




                        //Count Fuel
                        if (_fuelAmountPreviousLap == 0)
                        {
                            // The first lap change after a reset only seeds the start level.
                            // lastLapFuelUsage keeps its previous value, and the target delta
                            // below is still computed from it.
                            _fuelAmountPreviousLap = _simData.fuelLevel;
                        }
                        else
                        {
                            Logging.Info(String.Format("Start fuel calc prev lap amount {0} current level {1}", _fuelAmountPreviousLap, _simData.fuelLevel));
                            
                            // Usage is the level at the start of the lap minus the level from the
                            // latest CarStatus packet: 50.0 then 47.6 gives 2.4.
                            _simData.lastLapFuelUsage = _fuelAmountPreviousLap - _simData.fuelLevel;
                            _fuelAmountPreviousLap = _simData.fuelLevel;
                        }

                        // A positive value means more fuel was used than the target. With usage
                        // 2.4 and target 2.5 the delta is -0.1, which is added to the running
                        // total.
                        _simData.fuelLapTargetDelta = _simData.lastLapFuelUsage - _simData.fuelLapTarget;
                        Logging.Info(String.Format("Fuel consumed this lap {0} delta {1} {2}", _simData.lastLapFuelUsage, _simData.fuelLapTargetDelta, _simData.fuelLevel));

                        _simData.fuelLapTargetDeltaTotal += _simData.fuelLapTargetDelta;


                    }
                }
                


                // Transition handling runs only when the status changes, and the stored status is
                // updated afterwards.
                if (_lapData.LapData.m_lapData[playerIndex].m_driverStatus != _previousDriverStatus)
                {
                    // if the previous status was outlap and the car is now on track -> reset fuel delta

                    if ((_lapData.LapData.m_lapData[playerIndex].m_driverStatus == (int)F24.DriverStatus.FlyingLap || _lapData.LapData.m_lapData[playerIndex].m_driverStatus == (int)F24.DriverStatus.OnTrack) && _previousDriverStatus == (int)F24.DriverStatus.OutLap)
                    {
                        // Moving from an outlap onto a flying lap or onto track restarts fuel
                        // accounting from the current tank level. This step requires a CarStatus
                        // packet to have been received already.
                        Logging.Info("lap was outlap");
                        _simData.fuelLapTargetDeltaTotal = 0;
                        _fuelAmountPreviousLap = _carStatus.CarStatusData.m_carStatusData[playerIndex].m_fuelInTank;
                        _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;

                    }

                    _previousDriverStatus = (int)_lapData.LapData.m_lapData[playerIndex].m_driverStatus;
                }


            }
        }

        /// <summary>
        /// Tracks the player's on-throttle differential setting. A change is announced only after
        /// the first CarStatus packet has set firstFrame, and not while popups are blocked or a red
        /// flag is active.
        /// </summary>
        public void CarSetupUpdated(object sender, F24.CarSetupPacket setup)
        {
            int playerIndex = setup.CarSetupData.m_header.m_playerCarIndex;

            if (_simData.diff != setup.CarSetupData.m_carSetups[playerIndex].m_onThrottle)
            {
                _simData.diff = setup.CarSetupData.m_carSetups[playerIndex].m_onThrottle;
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && _blockSpecialScreen == false && !_simData.redActive)
                {
                    // The value is shown as a whole number, with any comma separator replaced by a
                    // dot.
                    setSpecialScreen("Diff Hspd", setup.CarSetupData.m_carSetups[playerIndex].m_onThrottle.ToString("0").Replace(",", "."), "#0000FF", "#FFFFFF");
                }
            }

        }

        /// <summary>
        /// Flags cars alongside the player by rotating each other car's offset into the player's
        /// frame using the player's yaw. Both cars must be out of the pits, and no car is counted
        /// until lap data has arrived.
        /// </summary>
        public void MotionUpdated(object sender, F24.CarMotionPacket motion)
        {
            int playerIndex = motion.Motion.m_header.m_playerCarIndex;
            int leftCarCount = 0;
            int rightCarCount = 0;

            // Side distance limit along the rotated x axis. The rotated z value must also be
            // within 5.
            int distanceSideB = 10;


            if (_lapData != null)
            {
            // Iterates over 22 car slots, however many cars are in the session.
            for (int i = 0; i < 22; i++)
            {
                if (i != playerIndex && _lapData.LapData.m_lapData[playerIndex].m_pitStatus == (int)F24.PitStatus.None && _lapData.LapData.m_lapData[i].m_pitStatus == (int)F24.PitStatus.None)
                {
                    float[] relativeCoords = getAlignedXZCoordinates(motion.Motion.m_carMotionData[playerIndex].m_yaw, motion.Motion.m_carMotionData[playerIndex].m_worldPositionX, motion.Motion.m_carMotionData[playerIndex].m_worldPositionZ,
                        motion.Motion.m_carMotionData[i].m_worldPositionX, motion.Motion.m_carMotionData[i].m_worldPositionZ);

                    // A negative rotated x counts as right and a positive one as left; a car at
                    // exactly x = 0 counts as neither. For example, with yaw 0, the player at
                    // (0,0) and another car at (3,2), x = 3 and z = 2, so that car counts as left.
                    if (relativeCoords[0] < 0 && Math.Abs(relativeCoords[0]) < distanceSideB && Math.Abs(relativeCoords[1]) < 5)
                    {
                        rightCarCount++;
                    }

                    if (relativeCoords[0] > 0 && Math.Abs(relativeCoords[0]) < distanceSideB && Math.Abs(relativeCoords[1]) < 5)
                    {
                        leftCarCount++;
                    }
                }
            }
            }


            // The counts are rebuilt on every motion packet, so the flags drop as soon as no car
            // is in range.
            _simData.carLeftActive = leftCarCount > 0 ? true : false;
            _simData.carRightActive = rightCarCount > 0 ? true : false;

            _simData.latAcc = motion.Motion.m_carMotionData[playerIndex].m_gForceLateral;
            _simData.longAcc = motion.Motion.m_carMotionData[playerIndex].m_gForceLongitudinal;
        }

        /// <summary>
        /// Only reads the player index; no other data from this packet is used.
        /// </summary>
        public void MotionExUpdated(object sender, F24.ExMotionPacket exMotion)
        {
            int playerIndex = exMotion.MotionExData.m_header.m_playerCarIndex;
        }

        



        /// <summary>
        /// Engine damage above 10 raises the warning. The engineWarnings text is cleared on every
        /// packet.
        /// </summary>
        public void CarDamageUpdated(object sender, F24.CarDamagePacket carDamage)
        {
            int playerIndex = carDamage.CarDamageData.m_header.m_playerCarIndex;
            _simData.engineWarnings = "";

            if (carDamage.CarDamageData.m_carDamageData[playerIndex].m_engineDamage > 10)
            {
                _simData.engineWarningActive = true ;
            }
            else
            {
                _simData.engineWarningActive = false;
            }
        }

        /// <summary>
        /// Copies flags, pit limiter, DRS, driver aids, fuel and ERS state. It also maintains the
        /// special-screen block and raises popups when ABS, TC, brake bias or deploy mode change.
        /// </summary>
        public void CarStatusUpdated(object sender, F24.CarStatusPacket carStatus)
        {
            int playerIndex = carStatus.CarStatusData.m_header.m_playerCarIndex;
            _carStatus = carStatus;
            // Each flag is an exact match on the FIA flag value, so at most one of green, blue and
            // yellow is true.
            _simData.greenActive = carStatus.CarStatusData.m_carStatusData[playerIndex].m_vehicleFiaFlags == (int)F24.FiaFlags.Green ? true : false;
            _simData.blueActive = carStatus.CarStatusData.m_carStatusData[playerIndex].m_vehicleFiaFlags == (int)F24.FiaFlags.Blue ? true : false;
            _simData.yellowActive = carStatus.CarStatusData.m_carStatusData[playerIndex].m_vehicleFiaFlags == (int)F24.FiaFlags.Yellow ? true : false;

            _simData.pitLimiterActive = carStatus.CarStatusData.m_carStatusData[playerIndex].m_pitLimiterStatus == (int)F24.PitLimiterStatus.On ? true : false;
            
            _simData.pitLimiterActive = carStatus.CarStatusData.m_carStatusData[playerIndex].m_pitLimiterStatus == (int)F24.PitLimiterStatus.On ? true : false;

            // DRS level by priority: 3 when telemetry reports DRS open, 2 when DRS is allowed, 1
            // when an activation distance is reported, and 0 otherwise. The open check reads the
            // cached telemetry packet, which stays null until the first telemetry packet arrives.
            if (_telemetry != null && _telemetry.Telemetry.m_carTelemetryData[playerIndex].m_drs == 1)
            {
                _simData.drs = 3;
                _simData.DRSActive = 3;
            }
            else if (carStatus.CarStatusData.m_carStatusData[playerIndex].m_drsAllowed == 1)
            {
                _simData.drs = 2;
                _simData.DRSActive = 2;
            }
            else if (carStatus.CarStatusData.m_carStatusData[playerIndex].m_drsActivationDistance > 0)
            {
                _simData.drs = 1;
                _simData.DRSActive = 1;
            }
            else
            {
                _simData.drs = 0;
                _simData.DRSActive = 0;
            }


            // Being in the garage or on the pit limiter blocks popups. The block is not cleared
            // here.
            if ((_lapData != null && _lapData.LapData.m_lapData[playerIndex].m_driverStatus == (int)F24.DriverStatus.InGarage) || _simData.pitLimiterActive)
            {
                _blockSpecialScreen = true;
            }

            // Once blocked, leaving on an outlap with the limiter off starts the ten-second timer
            // once and resets gearSync to zero. The timer's Elapsed handler then lifts the block.
            if (_blockSpecialScreen && _blockTimerRunning == false)
            {
                if (_lapData != null && _lapData.LapData.m_lapData[playerIndex].m_driverStatus == (int)F24.DriverStatus.OutLap && _simData.pitLimiterActive == false)
                {
                    _blockTimerRunning = true;
                    blockSpecialScreenAfterStart.Start();
                    _simData.gearSync = 0;
                }
            }


            // ABS and TC share one else-if. A TC change that arrives in the same packet as an ABS
            // change is therefore picked up on the next packet.
            if (_simData.abs != carStatus.CarStatusData.m_carStatusData[playerIndex].m_antiLockBrakes)
            {
                _simData.abs = carStatus.CarStatusData.m_carStatusData[playerIndex].m_antiLockBrakes;
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && _blockSpecialScreen == false && !_simData.redActive)
                {
                    setSpecialScreen("ABS", _simData.abs.ToString().Replace(",", "."), "#0000FF", "#FFFFFF");
                }
            }
            else if (_simData.tc != carStatus.CarStatusData.m_carStatusData[playerIndex].m_tractionControl)
            {
                _simData.tc = carStatus.CarStatusData.m_carStatusData[playerIndex].m_tractionControl;
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && _blockSpecialScreen == false && !_simData.redActive)
                {
                    setSpecialScreen("Traction Control", _simData.tc.ToString().Replace(",", "."), "#0000FF", "#FFFFFF");
                }
            }


            if (_simData.brakeBias != carStatus.CarStatusData.m_carStatusData[playerIndex].m_frontBrakeBias)
            {
                _simData.brakeBias = carStatus.CarStatusData.m_carStatusData[playerIndex].m_frontBrakeBias;
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && _blockSpecialScreen == false && !_simData.redActive)
                {
                    // Brake bias uses the second popup style and shows one decimal place.
                    setSpecialScreen2(_simData.brakeBias.ToString("0.0").Replace(",", "."), "#000000", "#FAFB65");
                }
            }
            _simData.fuelMix = carStatus.CarStatusData.m_carStatusData[playerIndex].m_fuelMix;

            _simData.fuelLevel = carStatus.CarStatusData.m_carStatusData[playerIndex].m_fuelInTank;
            _simData.fuelLapsLeft = carStatus.CarStatusData.m_carStatusData[playerIndex].m_fuelRemainingLaps;
            _simData.maxFuel = carStatus.CarStatusData.m_carStatusData[playerIndex].m_fuelCapacity;
            // The fuel level is compared against the low-fuel amount from the dash settings on
            // every packet.
            _simData.lowFuelWarning = _simData.fuelLevel < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount ? true : false;



            // work around to detect if button is pressed
            _simData.overtake = carStatus.CarStatusData.m_carStatusData[playerIndex].m_ersDeployMode == (int)F24.ERSDeployMode.Overtake ? true : false;

            // Each deploy mode is stored as a label and announced when it changes. Unlike the ABS,
            // TC and brake bias popups, these do not check the red flag.
            if (carStatus.CarStatusData.m_carStatusData[playerIndex].m_ersDeployMode == (int)F24.ERSDeployMode.None)
                {
                if (_simData.deployMode != "1 NONE")
                {
                    _simData.deployMode = "1 NONE";
                    if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && _blockSpecialScreen == false)
                    {
                        setSpecialScreen("None", "1", "#0000FF", "#FFFFFF");
                    }
                }
                
            }
                else if (carStatus.CarStatusData.m_carStatusData[playerIndex].m_ersDeployMode == (int)F24.ERSDeployMode.Medium)
                {
                    if (_simData.deployMode != "2 MED")
                    {
                        _simData.deployMode = "2 MED";
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && _blockSpecialScreen == false)
                        {
                            setSpecialScreen("Medium", "2", "#0000FF", "#FFFFFF");
                        }
                    }
                }
                else if (carStatus.CarStatusData.m_carStatusData[playerIndex].m_ersDeployMode == (int)F24.ERSDeployMode.Hotlap)
                {
                    if (_simData.deployMode != "3 HOTLP")
                    {
                        _simData.deployMode = "3 HOTLP";
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && _blockSpecialScreen == false)
                        {
                            setSpecialScreen("Hotlap", "3", "#0000FF", "#FFFFFF");
                        }
                    }
                }
                else if (carStatus.CarStatusData.m_carStatusData[playerIndex].m_ersDeployMode == (int)F24.ERSDeployMode.Overtake)
                {
                    if (_simData.deployMode != "4 OVRTK")
                    {
                        _simData.deployMode = "4 OVRTK";
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && _blockSpecialScreen == false)
                        {
                            setSpecialScreen("Overtake", "4", "#0000FF", "#FFFFFF");
                        }
                    }
                }

            _simData.MGUKDeployMode = carStatus.CarStatusData.m_carStatusData[playerIndex].m_ersDeployMode;
            _simData.overtake = carStatus.CarStatusData.m_carStatusData[playerIndex].m_ersDeployMode == (int)F24.ERSDeployMode.Overtake;

            _simData.battery = carStatus.CarStatusData.m_carStatusData[playerIndex].m_ersStoreEnergy / 4000000 * 100;

            // Set after the first packet has seeded all tracked values, which enables popups from
            // the next change on.
            if (firstFrame == 0)
            {
                firstFrame = 1;
            }
        }

        /// <summary>
        /// Copies driving inputs, temperatures, rev lights and gear, updates the gear-sync counter
        /// and publishes _simData. This is the only handler that publishes.
        /// </summary>
        public void TelemetryUpdated(object sender, F24.CarTelemetryPacket telemetry)
        {
            _telemetry = telemetry;
            int playerIndex = telemetry.Telemetry.m_header.m_playerCarIndex;
            
            
            
            _simData.runningSim = "F1 2024";
            _simData.runningSimNumber = 5;


            _simData.speed = telemetry.Telemetry.m_carTelemetryData[playerIndex].m_speed;
            _simData.RPM = telemetry.Telemetry.m_carTelemetryData[playerIndex].m_engineRPM;

            _simData.throttle = telemetry.Telemetry.m_carTelemetryData[playerIndex].m_throttle;
            _simData.brake = telemetry.Telemetry.m_carTelemetryData[playerIndex].m_brake;

            // The packet arrays are mapped by index: 0 to left rear, 1 to right rear, 2 to left
            // front and 3 to right front.
            _simData.LFBrakeTemp = (float)telemetry.Telemetry.m_carTelemetryData[playerIndex].m_brakesTemperature[2];
            _simData.RFBrakeTemp = (float)telemetry.Telemetry.m_carTelemetryData[playerIndex].m_brakesTemperature[3];
            _simData.LRBrakeTemp = (float)telemetry.Telemetry.m_carTelemetryData[playerIndex].m_brakesTemperature[0];
            _simData.RRBrakeTemp = (float)telemetry.Telemetry.m_carTelemetryData[playerIndex].m_brakesTemperature[1];

            _simData.clutchPos = (float)telemetry.Telemetry.m_carTelemetryData[playerIndex].m_clutch;

            // Each corner's array holds its single surface temperature three times.
            double[] temps1LF = { telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[2], telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[2], telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[2] };
            double[] temps1RF = { telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[3], telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[3], telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[3] };
            double[] temps1LR = { telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[0], telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[0], telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[0] };
            double[] temps1RR = { telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[1], telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[1], telemetry.Telemetry.m_carTelemetryData[playerIndex].m_tyresSurfaceTemperature[1] };

            _simData.LFtemp = temps1LF;
            _simData.RFtemp = temps1RF;
            _simData.LRtemp = temps1LR;
            _simData.RRtemp = temps1RR;

            _simData.f1RevLeds = _telemetry.Telemetry.m_carTelemetryData[playerIndex].m_revLightsBitValue;

            // In the garage, and outside a red flag, gear sync and the fuel deltas are zeroed.
            if (_lapData != null && _lapData.LapData.m_lapData[playerIndex].m_driverStatus == (int)F24.DriverStatus.InGarage && !_simData.redActive)
            {
                _simData.gearSync = 0;
                _simData.fuelLapTargetDelta = 0;
                _simData.fuelLapTargetDeltaTotal = 0;
            }

            // gearSync advances by one when the car is in the next gear with throttle above 0.4,
            // RPM above 9000 and clutch below 5. At gearSync 2, with gear 3, throttle 0.5, 9500
            // RPM and clutch 0, it becomes 3. A skipped gear stops it advancing until it is reset.
            if (telemetry.Telemetry.m_carTelemetryData[playerIndex].m_gear == _simData.gearSync + 1  && _simData.throttle > 0.4 && _simData.RPM > 9000 && _simData.clutchPos < 5)
            {
                _simData.gearSync += 1;
            }

            // Reverse and neutral become R and N; other gears use their number.
            _simData.gear = telemetry.Telemetry.m_carTelemetryData[playerIndex].m_gear switch
            {
                -1 => "R",
                0 => "N",
                _ => telemetry.Telemetry.m_carTelemetryData[playerIndex].m_gear.ToString()
            };
            _simData.rpmPercentage = telemetry.Telemetry.m_carTelemetryData[playerIndex].m_revLightsPercent;

                    // This will not be executed in Test Mode
            if (!SimConnectorManager.IsTestModalOpen)
                SimConnectorManager.SimDataStruct = _simData;
            
        }

        /// <summary>
        /// Hides both popup styles together, whichever one was shown.
        /// </summary>
        private void OnTimedEventSpecialScreen(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Special screen is now inactive
            
            _simData.specialScreenActive = false;
            _simData.specialScreen2Active = false;
        }

        private void OnTimedEventNewLap(Object source, System.Timers.ElapsedEventArgs e)
        {
            _simData.newLapStarted = false;
        }

        /// <summary>
        /// Ends the post-garage suppression and allows the timer to be started again.
        /// </summary>
        private void OnTimedEventblockSpecialScreen(Object source, System.Timers.ElapsedEventArgs e)
        {
            _blockSpecialScreen = false;
            _blockTimerRunning = false;
        }

        /// <summary>
        /// Shows a titled popup and restarts its timer. A change during an active popup replaces it
        /// and extends its life by the full duration.
        /// </summary>
        private void setSpecialScreen(string text, string value, string bgcolor, string textColor)
        {
            _simData.specialScreenText = text;
            _simData.specialScreenValue = value;
            _simData.specialScreenBackgroundColor = bgcolor;
            _simData.specialScreenTextColor = textColor;
            _simData.specialScreenActive = true;


            specialScreenTimer.Stop();
            specialScreenTimer.Start();
        }

        /// <summary>
        /// Value-only popup. It shares the colour fields and the timer with setSpecialScreen, so
        /// whichever was called last decides when both are hidden.
        /// </summary>
        private void setSpecialScreen2(string value, string bgcolor, string textColor)
        {
            _simData.specialScreenValue = value;
            _simData.specialScreen2Active = true;
            _simData.specialScreenBackgroundColor = bgcolor;
            _simData.specialScreenTextColor = textColor;
            specialScreenTimer.Stop();
            specialScreenTimer.Start();

        }


        public void SessionHistoryUpdated(object sender, F24.SessionHistoryPacket sessionHistory)
        {
            int playerIndex = sessionHistory.SessionHistoryData.m_header.m_playerCarIndex;
            
            // Only history for the player car is used. Laps completed is the history's lap count
            // minus one, so 6 gives 5.
            if (sessionHistory.SessionHistoryData.m_carIdx == playerIndex)
            {
                _simData.lapsCompleted = sessionHistory.SessionHistoryData.m_numLaps - 1;
            }
            
        }

        // Get aligned coordinates
        public float[] getAlignedXZCoordinates (float playerRotationInRadians, float  playerX, float playerZ, float opponentX, float opponentZ)
        {
            // Rotates the offset by the yaw. With yaw π/2 and an offset of (0, 4), x = 4 and z =
            // 0, so MotionUpdated treats that car as beside the player on the left.
            double deltaX = opponentX - playerX;
            double deltaZ = opponentZ - playerZ;
            var x = (float)(Math.Cos(playerRotationInRadians) * deltaX + Math.Sin(playerRotationInRadians) * deltaZ);
            var z = (float)(Math.Cos(playerRotationInRadians) * deltaZ - Math.Sin(playerRotationInRadians) * deltaX);
            return new[] { x, z };
        }

    }
}
