/*
 * Turns F1 23 UDP telemetry into the dashboard's shared data record. The constructor subscribes
 * one handler per packet type on the F23 connector, and Connect/Disconnect start and stop that
 * connector. Each handler copies the player's entries into _simData, and also keeps the latest
 * packet of some types so other handlers can combine them. Lap data drives live delta to the best
 * lap, fuel-per-lap tracking and new-lap detection. Status and setup changes raise a timed
 * "special screen" overlay. TelemetryUpdated is the only place that hands _simData to
 * SimConnectorManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using F23;
using System.Timers;
using RaceDirector.Classes;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Connector for F1 23. It receives packets as events from F23Connector rather than polling
    /// shared memory. Packets arrive independently, so handlers that read another packet type (lap
    /// data, status, telemetry, session) use whatever copy arrived last.
    /// </summary>
    class F1_23 : SimConnector
    {
        /// <summary>
        /// Owns the UDP listener. The handlers are attached in the constructor, and the listener is
        /// started in F1_23Start on the port from settings.
        /// </summary>
        public F23.F23Connector f23 = new F23.F23Connector();
        /// <summary>
        /// The most recent packets of each type, kept so that other handlers can read them. Each
        /// stays null until its first packet arrives, and every handler that reads them from
        /// another packet's handler checks that first.
        /// </summary>
        private CarTelemetryPacket? _telemetry;
        private LapDataPacket? _lapData;
        private F23.SessionPacket? _session;
        private F23.CarStatusPacket? _carStatus;
        /// <summary>
        /// Hides the special-screen overlay once the configured duration has passed since the last
        /// change.
        /// </summary>
        System.Timers.Timer specialScreenTimer;
        /// <summary>
        /// Clears newLapStarted once the configured duration has passed since a lap change.
        /// </summary>
        System.Timers.Timer newLapTimer;
        /// <summary>
        /// Lifts _blockSpecialScreen 10 s after it is started, so overlays stay suppressed right
        /// after the session start or the pit exit.
        /// </summary>
        System.Timers.Timer blockSpecialScreenAfterStart;
        /// <summary>
        /// While true, ABS, TC, brake bias, diff and ERS changes update _simData but raise no
        /// overlay. It is set while the player's driver status is 0 or the pit limiter is on, and
        /// cleared only by the block timer.
        /// </summary>
        bool _blockSpecialScreen = false;
        /// <summary>
        /// Guards against restarting the block timer on every status packet while it is already
        /// counting down.
        /// </summary>
        bool _blockTimerRunning = false;
        /// <summary>
        /// Fuel in tank at the start of the current lap. Zero means "not yet known", and the next
        /// lap change then only records the level without computing usage.
        /// </summary>
        float _fuelAmountPreviousLap = 0;
        /// <summary>
        /// Driver status seen on the previous lap-data packet. LapDataUpdated compares against it
        /// to detect leaving the out lap.
        /// </summary>
        int _previousDriverStatus;
        /// <summary>
        /// Track fraction of the last sample taken while a best lap exists, so repeated packets at
        /// the same spot are not added twice.
        /// </summary>
        double prevDistPercDelta = 0;
        public int bestLapTime = 0;
        public override string Banner => "/Assets/simulator_banners/iRacing.png";
        public override string Name { get; protected set; } = "F1 23";
        public override bool HasCarSelection => false;


        /// <summary>
        /// Stays 0 until the first car-status packet has been processed. Until then, differences
        /// from the default values in _simData are not treated as driver changes, so no overlay is
        /// raised.
        /// </summary>
        int firstFrame = 0;
        float _fuelLastLap = 0;
        protected override string[] ProcessNames => new string[] { "F1_23" };

        /// <summary>
        /// The record the dashboard reads. It is filled piece by piece by the packet handlers
        /// below.
        /// </summary>
        private SimDataStruct.DataStruct _simData = new SimDataStruct.DataStruct();
        

        /// <summary>
        /// Handlers are attached before the connector starts, so no packet arrives unhandled. The
        /// driver array has room for 64 entries, and the relative and standings arrays for 15 each.
        /// The timers are created last, so their handlers can change _simData from the start.
        /// </summary>
        public F1_23()
        {
            f23.TelemetryUpdated += new F23.F23Connector.TelemetryUpdatedHandler(TelemetryUpdated);
            f23.SessionUpdated += new F23.F23Connector.SessionUpdatedHandler(SessionUpdated);
            f23.CarStatusUpdated += new F23.F23Connector.CarStatusUpdatedHandler(CarStatusUpdated);
            f23.CarDamageUpdated += new F23.F23Connector.CarDamageUpdatedHandler(CarDamageUpdated);
            f23.MotionUpdated += new F23.F23Connector.MotionUpdatedHandler(MotionUpdated);
            f23.MotionExUpdated += new F23.F23Connector.MotionExUpdatedHandler(MotionExUpdated);
            f23.LapDataUpdated += new F23.F23Connector.LapDataUpdatedHandler(LapDataUpdated);
            f23.CarSetupUpdated += new F23.F23Connector.CarSetupUpdatedHandler(CarSetupUpdated);
            f23.SessionHistoryUpdated += new F23.F23Connector.SessionHistoryUpdatedHandler(SessionHistoryUpdated);
            f23.TyreSetUpdated += new F23.F23Connector.TyreSetUpdatedHandler(TyreSetUpdated);
            f23.EventDataUpdated += new F23.F23Connector.EventDataUpdatedHandler(EventUpdated);

            _simData.driverInfo_DDU10 = new SimDataStruct.DriverInfo[64];
            _simData.relativeInfo_DDU10 = new SimDataStruct.Relative[15];
            _simData.standingsInfo_DDU10 = new SimDataStruct.Standings[15];

            InitSpecialScreenTimer();
        }

        /// <summary>
        /// Always reports success. A port that is already bound is logged inside F1_23Start instead
        /// of failing the connect.
        /// </summary>
        internal override Task<bool> Connect()
        {
            F1_23Start();
            return Task.FromResult(true);
        }

        /// <summary>
        /// StopExitPolling is inherited from SimConnector. The UDP listener is stopped after it.
        /// </summary>
        internal override Task Disconnect()
        {
            StopExitPolling();
            F1_23Stop();
            return Task.FromResult(true);
        }
        /// <summary>
        /// StartConnector can throw SocketException when the configured port is taken. That case is
        /// logged with the port number, and no listener runs until the connector is restarted.
        /// </summary>
        public void F1_23Start()
        {
            try
            {
                f23.StartConnector(SettingsManager.ActiveSettings.f1Udp);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Logging.Error($"F1 23 UDP port {SettingsManager.ActiveSettings.f1Udp} is already in use. Please close other telemetry applications (SimHub, CrewChief, etc.) or change the port in settings. Error: {ex.Message}");
            }
        }
        public void F1_23Stop()
        {
            f23.StopConnector();
        }
        /// <summary>
        /// One sample of the lap in progress: track fraction (0..1) and current lap time in
        /// milliseconds.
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
        /// One sample copied from the fastest lap so far. Same units as DeltaTimes, used as the
        /// reference for the live delta.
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
        /// Static, so the samples are shared by every F1_23 instance. deltaTimes fills during the
        /// current lap and is cleared at each lap change. bestDeltaTimes is replaced only when a
        /// lap sets a new best time.
        /// </summary>
        public static List<DeltaTimes> deltaTimes = new List<DeltaTimes>();
        public static List<BestDeltaTimes> bestDeltaTimes = new List<BestDeltaTimes>();

        /// <summary>
        /// A setting of 0 keeps the 3000 ms default; otherwise the setting counts seconds, so 4
        /// gives 4000 ms. All three timers are one-shot (AutoReset false). The new-lap and block
        /// timers are enabled here, so each fires once about their duration after construction.
        /// </summary>
        public void InitSpecialScreenTimer()
        {
            int timerDuration = 3000;
            if (SettingsManager.ActiveSettings.specialScreenTimerDuration != 0) timerDuration = SettingsManager.ActiveSettings.specialScreenTimerDuration * 1000;


            specialScreenTimer = new System.Timers.Timer(timerDuration);
            specialScreenTimer.Elapsed += new ElapsedEventHandler(OnTimedEventSpecialScreen);
            specialScreenTimer.AutoReset = false;
            specialScreenTimer.Enabled = false;


            newLapTimer = new System.Timers.Timer(timerDuration);
            newLapTimer.Elapsed += new ElapsedEventHandler(OnTimedEventNewLap);
            newLapTimer.AutoReset = false;
            newLapTimer.Enabled = true;

            blockSpecialScreenAfterStart = new System.Timers.Timer(10000);
            blockSpecialScreenAfterStart.Elapsed += new ElapsedEventHandler(OnTimedEventblockSpecialScreen);
            blockSpecialScreenAfterStart.AutoReset = false;
            blockSpecialScreenAfterStart.Enabled = true;
        }

        /// <summary>
        /// Event packets carry a four-character ASCII code, which is compared here as a UTF-8
        /// string. More than one branch can match the same packet.
        /// </summary>
        public void EventUpdated(object sender, EventPacket eventPacket)
        {
            int playerCarIndex = eventPacket.EventData.m_header.m_playerCarIndex;
            // Resets the per-session values: the live delta, the upshift counter and fuel deltas,
            // and both sample lists. The fuel target is reloaded from settings, and the post-start
            // overlay block timer is started.
            if (Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "SSTA")
            {
                blockSpecialScreenAfterStart.Start();
                _simData.bestLapDelta = 0;
                _simData.gearSync = 0;
                _simData.fuelLapTargetDelta = 0;
                _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                _simData.fuelLapTargetDeltaTotal = 0;
                bestDeltaTimes.Clear();
                deltaTimes.Clear();
            }

            if (Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "RDFL")
            {
                _simData.redActive = true;
            }

            // Reloads the fuel target and records the player's current fuel as the starting amount
            // for the first lap's usage. This only happens if a car-status packet has already
            // arrived.
            if (Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "LGOT")
            {
                _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                if (_carStatus != null)
                {
                    _fuelAmountPreviousLap = _carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelInTank;
                    Logging.Info("Set start fuel: " + _carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelInTank);
                }
            }

            // The red-flag state is cleared only by an STLG event whose light count is 1, and only
            // while it is set.
            if (_simData.redActive && Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "STLG" && eventPacket.EventData.m_eventDetails.startLights.numLights == 1)
            {
                _simData.redActive = false;
            }

            // This check does not test the event code. While redActive is set, any packet whose
            // startLights.numLights field reads 2 resets the same values as SSTA.
            if (_simData.redActive && eventPacket.EventData.m_eventDetails.startLights.numLights == 2)
            {
                _simData.bestLapDelta = 0;
                _simData.gearSync = 0;
                _simData.fuelLapTargetDelta = 0;
                _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                _simData.fuelLapTargetDeltaTotal = 0;
                bestDeltaTimes.Clear();
                deltaTimes.Clear();
            }
        }

        /// <summary>
        /// Stores the packet for LapDataUpdated, which needs m_trackLength. It also copies the time
        /// left, temperatures and safety-car status, and turns the numeric track and session ids
        /// into display strings.
        /// </summary>
        public void SessionUpdated(object sender, F23.SessionPacket session)
        {
            _session = session;
            int playerCarIndex = session.Session.m_header.m_playerCarIndex;

            _simData.remainingTime = session.Session.m_sessionTimeLeft;
            _simData.trackTemp = session.Session.m_trackTemperature;
            _simData.airTemp = session.Session.m_airTemperature;

            _simData.safetycarStatus = session.Session.m_safetyCarStatus;

            // Ids outside 0..32 give an empty track name.
            switch (session.Session.m_trackId)
            {
                case 0: _simData.trackName = "Melbourne"; break;
                case 1: _simData.trackName = "Paul Ricard"; break;
                case 2: _simData.trackName = "Shanghai"; break;
                case 3: _simData.trackName = "Sakhir (Bahrain)"; break;
                case 4: _simData.trackName = "Catalunya"; break;
                case 5: _simData.trackName = "Monaco"; break;
                case 6: _simData.trackName = "Montreal"; break;
                case 7: _simData.trackName = "Silverstone"; break;
                case 8: _simData.trackName = "Hockenheim"; break;
                case 9: _simData.trackName = "Hungaroring"; break;
                case 10: _simData.trackName = "Spa"; break;
                case 11: _simData.trackName = "Monza"; break;
                case 12: _simData.trackName = "Singapore"; break;
                case 13: _simData.trackName = "Suzuka"; break;
                case 14: _simData.trackName = "Abu Dhabi"; break;
                case 15: _simData.trackName = "Texas"; break;
                case 16: _simData.trackName = "Brazil"; break;
                case 17: _simData.trackName = "Austria"; break;
                case 18: _simData.trackName = "Sochi"; break;
                case 19: _simData.trackName = "Mexico"; break;
                case 20: _simData.trackName = "Baku (Azerbaijan)"; break;
                case 21: _simData.trackName = "Sakhir short"; break;
                case 22: _simData.trackName = "Silverstone short"; break;
                case 23: _simData.trackName = "Texas short"; break;
                case 24: _simData.trackName = "Suzuka short"; break;
                case 25: _simData.trackName = "Hanoi"; break;
                case 26: _simData.trackName = "Zandvoort"; break;
                case 27: _simData.trackName = "Imola"; break;
                case 28: _simData.trackName = "Portimao"; break;
                case 29: _simData.trackName = "Jeddah"; break;
                case 30: _simData.trackName = "Miami"; break;
                case 31: _simData.trackName = "Las Vegas"; break;
                case 32: _simData.trackName = "Losail"; break;
                default: _simData.trackName = ""; break;
            }

            // Ids outside 0..13 fall back to "Unknown", the same text as id 0.
            switch (session.Session.m_sessionType)
            {
                case 0: _simData.sessionType = "Unknown"; break;
                case 1: _simData.sessionType = "FP1"; break;
                case 2: _simData.sessionType = "FP2"; break;
                case 3: _simData.sessionType = "FP3"; break;
                case 4: _simData.sessionType = "Short P"; break;
                case 5: _simData.sessionType = "Q1"; break;
                case 6: _simData.sessionType = "Q2"; break;
                case 7: _simData.sessionType = "Q3"; break;
                case 8: _simData.sessionType = "Short Q"; break;
                case 9: _simData.sessionType = "OSQ"; break;
                case 10: _simData.sessionType = "Race"; break;
                case 11: _simData.sessionType = "Race 2"; break;
                case 12: _simData.sessionType = "Race 3"; break;
                case 13: _simData.sessionType = "Time trial"; break;
                default: _simData.sessionType = "Unknown"; break;
            }
        }

        /// <summary>
        /// Scans the first 20 tyre sets for the one flagged as fitted and writes its wear to all
        /// four wheel fields. The predicted lap time is recomputed here as the best lap in seconds
        /// plus the current live delta. For example, 90.5 + 0.4 gives 90.9.
        /// </summary>
        public void TyreSetUpdated(object sender, F23.TyreSetPacket tyreSet)
        {
            int playerCarIndex = tyreSet.TyreSetsData.m_header.m_playerCarIndex;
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
                        _simData.predictedLapTime = _simData.bestLapTime + _simData.bestLapDelta;
                    }
                    catch (Exception e) { }
                }
            }
        }

        /// <summary>
        /// Runs on every lap-data packet. It updates position and times, computes the live delta to
        /// the best lap, detects lap changes to refresh best-lap samples and fuel usage, and resets
        /// fuel tracking when the out lap ends. It reads _session for the track length and
        /// _carStatus for fuel.
        /// </summary>
        public void LapDataUpdated(object sender, LapDataPacket lapData)
        {
            _lapData = lapData;
            int playerCarIndex = lapData.LapData.m_header.m_playerCarIndex;
            // Last lap is converted to seconds. currentLapTime below stays in milliseconds, the
            // same unit as the delta samples.
            _simData.lastLapTime = lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS / 1000.000f;

            // Track position
            _simData.position = lapData.LapData.m_lapData[playerCarIndex].m_carPosition;

            _simData.currentLapTime = lapData.LapData.m_lapData[playerCarIndex].m_currentLapTimeInMS;

            _simData.safetycarDelta = lapData.LapData.m_lapData[playerCarIndex].m_safetyCarDelta;

            // Track Distance
            if (_session != null)
            {
                // Before the first crossing of the line, the distance is negative and is wrapped
                // onto the lap. For example, with a track length of 5000 and a distance of -120,
                // the result is 4880, so lapDistPerc is 0.976.
                var trackLength = _session.Session.m_trackLength;
                var lapDistance = lapData.LapData.m_lapData[playerCarIndex].m_lapDistance;

                // m_lapDistance can be negative until the start/finish line
                if (lapDistance < 0)
                {
                    lapDistance = trackLength + lapDistance;
                }
                _simData.lapDistPerc = lapDistance / trackLength;
            }

            // The same fraction is computed again as a double and used as the key for the delta
            // samples.
            if (_session != null)
            {
                var trackLength = _session.Session.m_trackLength;
                double lapDistance = lapData.LapData.m_lapData[playerCarIndex].m_lapDistance;

                // m_lapDistance can be negative until the start/finish line
                if (lapDistance < 0)
                {
                    lapDistance = trackLength + lapDistance;
                }

                var distPercDelta = lapDistance / trackLength;
                // A sample is added whenever the fraction moved since prevDistPercDelta. That
                // field only advances while a best lap exists, so before the first best lap every
                // packet whose fraction differs from the stale value adds a sample.
                if (prevDistPercDelta != distPercDelta)
                {
                    deltaTimes.Add(new DeltaTimes(distPercDelta, _simData.currentLapTime));

                    if (bestDeltaTimes.Count > 0)
                    {
                        // Linear scan for the best-lap sample whose track fraction is nearest to
                        // the current one. Aggregate without a seed throws on an empty list, which
                        // the Count check above prevents.
                        var closestBestLap = bestDeltaTimes.Aggregate((x, y) => Math.Abs(x.trackLocation - distPercDelta) < Math.Abs(y.trackLocation - distPercDelta) ? x : y);

                        // Driver status 3 is treated as the out lap, so no delta is shown there.
                        if (_lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 3)
                        {
                            _simData.bestLapDelta = 0; //out lap
                        }
                        else if (closestBestLap.time > 0)
                        {
                            // Both times are in milliseconds. For example, 45200 - 44800 = 400, so
                            // bestLapDelta becomes 0.4 s, meaning slower than the best lap at this
                            // point of the track.
                            var delta = _simData.currentLapTime - closestBestLap.time;
                            _simData.bestLapDelta = delta / 1000;
                        }

                        prevDistPercDelta = distPercDelta;
                    }
                }
            }

            //FUEL
            if (_lapData != null)
            {
                // bestLapDelta values stay as they are, but the running fuel total restarts while
                // no lap number has been seen yet.
                if (_simData.currentLap == 0) _simData.fuelLapTargetDeltaTotal = 0; // reset on start
                // A lap change is any difference between the stored and the reported lap number.
                // The first packet of a session, which moves from 0 to 1, also counts. At that
                // point the last lap time is 0, so the best-lap and usage branches are skipped.
                if (_simData.currentLap != _lapData.LapData.m_lapData[playerCarIndex].m_currentLapNum)
                {
                    _simData.newLapStarted = true;
                    // Restarts the one-shot timer that later clears newLapStarted, so the flag
                    // stays visible for the configured duration.
                    newLapTimer.Start(); // timer for liveUpdate New Lap bool

                    Logging.Info($"new lap started last lap {_simData.currentLap}: {_lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS} fastes: {_simData.bestLapTime}");
                    _simData.currentLap = _lapData.LapData.m_lapData[playerCarIndex].m_currentLapNum;
                    Logging.Info($"lastlaptimeinms {_lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS} bestlapdelatpreviouslap: {_simData.bestLapDeltaPreviousLap} bestlaptime {_simData.bestLapTime}");

                    if (_lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS != 0 && _simData.bestLapTime != 0)
                    {
                        // Difference between the lap just finished and the best lap before it, in
                        // seconds. For example, 91234 ms against a best of 90.5 s gives 0.734. It
                        // is computed before the best lap is updated, so a new best gives a
                        // negative value.
                        _simData.bestLapDeltaPreviousLap = _lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS / 1000.0000f - _simData.bestLapTime;
                    }

                    // A lap becomes the reference when it has a time and either beats bestLapTime
                    // or no best exists yet. Its samples are then copied into bestDeltaTimes. This
                    // must happen before deltaTimes is cleared below.
                    if (_lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS != 0 && (_lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS / 1000.000f < _simData.bestLapTime || _simData.bestLapTime == 0))
                    {
                        _simData.bestLapTime = _lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS / 1000.000f;
                        Logging.Info($"Lap was fastest: {_simData.bestLapTime} {deltaTimes.Count} records in deltatimes and {bestDeltaTimes.Count} recorrds in best delta");
                        bestDeltaTimes.Clear();
                        foreach (var item in deltaTimes)
                        {
                            bestDeltaTimes.Add(new BestDeltaTimes(item.trackLocation, item.time));
                        }
                    }
                    deltaTimes.Clear();

                    //fuel usage last lap
                    if (_fuelAmountPreviousLap == 0)
                    {
                        // With no starting amount known, this lap change only records the level.
                        // The usage from the previous lap is kept as it was.
                        _fuelAmountPreviousLap = _simData.fuelLevel;
                    }
                    else
                    {
                        Logging.Info($"Start fuel calc prev lap amount {_fuelAmountPreviousLap} current level {_simData.fuelLevel}");

                        // For example, 30.0 at the last change and 28.2 now give a usage of 1.8.
                        // With a target of 1.7, fuelLapTargetDelta is 0.1, and that is added to
                        // the running total below.
                        _simData.lastLapFuelUsage = _fuelAmountPreviousLap - _simData.fuelLevel;
                        _fuelAmountPreviousLap = _simData.fuelLevel;
                    }

                    _simData.fuelLapTargetDelta = _simData.lastLapFuelUsage - _simData.fuelLapTarget;
                    Logging.Info($"Fuel consumed this lap {_simData.lastLapFuelUsage} delta {_simData.fuelLapTargetDelta} {_simData.fuelLevel}");

                    _simData.fuelLapTargetDeltaTotal += _simData.fuelLapTargetDelta;
                }

                // When the status goes from 3 (out lap) to 1 or 4, fuel tracking restarts from the
                // fuel in tank at that moment. This reads the latest car-status packet.
                if (_lapData.LapData.m_lapData[playerCarIndex].m_driverStatus != _previousDriverStatus)
                {
                    if ((_lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 1 || _lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 4) && _previousDriverStatus == 3)
                    {
                        Logging.Info($"lap was outlap");
                        _simData.fuelLapTargetDeltaTotal = 0;
                        _fuelAmountPreviousLap = _carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelInTank;
                        _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                    }

                    _previousDriverStatus = (int)_lapData.LapData.m_lapData[playerCarIndex].m_driverStatus;
                }
            }
        }

        public void CarSetupUpdated(object sender, F23.CarSetupPacket setup)
        {
            // Current player index
            int playerCarIndex = setup.CarSetupData.m_header.m_playerCarIndex;
            // Only a change of the on-throttle diff value is acted on. The overlay is also
            // suppressed while the red flag is set and before the first status packet.
            if (_simData.diff != setup.CarSetupData.m_carSetups[playerCarIndex].m_onThrottle)
            {
                _simData.diff = setup.CarSetupData.m_carSetups[playerCarIndex].m_onThrottle;
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen && !_simData.redActive)
                {
                    // Formatted with no decimals. Any comma is replaced with a dot, so the text
                    // does not depend on the culture's decimal separator.
                    setSpecialScreen("Diff Hspd", setup.CarSetupData.m_carSetups[playerCarIndex].m_onThrottle.ToString("0").Replace(",", "."), "#0000FF", "#FFFFFF");
                }
            }
        }

        /// <summary>
        /// Sets the left and right proximity flags by turning every other car's position into the
        /// player's frame of reference. It also copies lateral and longitudinal g-forces. The
        /// proximity check is skipped until lap data has arrived, and then both flags are false.
        /// </summary>
        public void MotionUpdated(object sender, F23.CarMotionPacket motion)
        {
            // Current player index
            int playerCarIndex = motion.Motion.m_header.m_playerCarIndex;

            var left = 0;
            var right = 0;
            var maxLateralDelta = 5;
            var maxLongitudinalDelta = 10;

            if (_lapData != null)
            {
                // Covers car slots 0..21. A car counts only when both it and the player have a pit
                // status of 0.
                for (int i = 0; i < 22; i++)
                {
                    if (i != playerCarIndex && _lapData.LapData.m_lapData[playerCarIndex].m_pitStatus == 0 && _lapData.LapData.m_lapData[i].m_pitStatus == 0)
                    {
                        var points = getAlignedXZCoordinates(motion.Motion.m_carMotionData[playerCarIndex].m_yaw, motion.Motion.m_carMotionData[playerCarIndex].m_worldPositionX, motion.Motion.m_carMotionData[playerCarIndex].m_worldPositionZ, motion.Motion.m_carMotionData[i].m_worldPositionX, motion.Motion.m_carMotionData[i].m_worldPositionZ);
                        // A car is near when points[0] is within 10 and points[1] is within 5,
                        // both in absolute value. A negative points[0] counts toward right and a
                        // positive one toward left. A car at exactly 0 on the first axis counts
                        // toward neither.
                        if (points[0] < 0 && Math.Abs(points[0]) < maxLongitudinalDelta && (Math.Abs(points[1])) < 5)
                        {
                            right++;
                        }
                        if (points[0] > 0 && Math.Abs(points[0]) < maxLongitudinalDelta && (Math.Abs(points[1])) < 5)
                        {
                            left++;
                        }
                    }
                }
            }
            _simData.carLeftActive = left > 0 ? true : false;
            _simData.carRightActive = right > 0 ? true : false;

            _simData.latAcc = motion.Motion.m_carMotionData[playerCarIndex].m_gForceLateral;
            _simData.longAcc = motion.Motion.m_carMotionData[playerCarIndex].m_gForceLongitudinal;
        }

        /// <summary>
        /// Reads the player index only; the extended motion data is not used.
        /// </summary>
        public void MotionExUpdated(object sender, F23.ExMotionPacket exMotion)
        {
            // Current player index
            int playerCarIndex = exMotion.MotionExData.m_header.m_playerCarIndex;
        }

        /// <summary>
        /// The warning is raised when the player's m_engineDamage is above 10. The warning text is
        /// cleared on every packet.
        /// </summary>
        public void CarDamageUpdated(object sender, F23.CarDamagePacket carDamage)
        {
            // Current player index
            int playerCarIndex = carDamage.CarDamageData.m_header.m_playerCarIndex;

            _simData.engineWarnings = "";
            _simData.engineWarningActive = carDamage.CarDamageData.m_carDamageData[playerCarIndex].m_engineDamage > 10 ? true : false;
        }

        /// <summary>
        /// Stores the packet for LapDataUpdated and EventUpdated. From the player's entry it sets
        /// flags, pit limiter, DRS state, fuel, ERS and battery, and it raises an overlay when ABS,
        /// TC, brake bias or ERS mode changes. firstFrame is set at the end, so the first packet
        /// only loads the starting values.
        /// </summary>
        public void CarStatusUpdated(object sender, F23.CarStatusPacket carStatus)
        {
            // Current player index
            int playerCarIndex = carStatus.CarStatusData.m_header.m_playerCarIndex;

            _carStatus = carStatus;

            // Each value of m_vehicleFiaFlags maps to one flag, so at most one of green, blue and
            // yellow is true. Other values clear all three.
            _simData.greenActive = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_vehicleFiaFlags == 1 ? true : false;
            _simData.blueActive = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_vehicleFiaFlags == 2 ? true : false;
            _simData.yellowActive = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_vehicleFiaFlags == 3 ? true : false;
            _simData.pitLimiterActive = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_pitLimiterStatus == 1 ? true : false;

            _simData.pitLimiterActive = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_pitLimiterStatus == 1 ? true : false;

            // DRS uses four levels, checked in order of priority. It is 3 when open in the last
            // telemetry packet, 2 when allowed, 1 when an activation distance is reported, and 0
            // otherwise.
            if (_telemetry != null && _telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_drs == 1)
            {
                _simData.drs = 3;
                _simData.DRSActive = 3;
            }
            else if (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_drsAllowed == 1)
            {
                _simData.drs = 2;
                _simData.DRSActive = 2;
            }
            else if (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_drsActivationDistance > 0)
            {
                _simData.drs = 1;
                _simData.DRSActive = 1;
            }
            else
            {
                _simData.drs = 0;
                _simData.DRSActive = 0;

            }

            _simData.lowFuelWarning = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelInTank < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount ? true : false;


            //block pit launch
            if (_lapData != null && _lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 0 || _simData.pitLimiterActive) _blockSpecialScreen = true;


            // The block is lifted with a delay. Once the player is on the out lap (status 3) with
            // the limiter off, the 10 s timer starts, and _blockTimerRunning keeps it from being
            // restarted on each packet.
            if (_blockSpecialScreen && _blockTimerRunning == false)
            {
                if (_lapData != null && _lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 3 && _simData.pitLimiterActive == false)
                {
                    _blockTimerRunning = true;
                    blockSpecialScreenAfterStart.Start();
                }
            }

            // This is an else-if chain, so at most one of ABS, TC and brake bias is updated and
            // announced per packet. A second value that changed in the same packet is picked up on
            // the next one.
            if (_simData.abs != carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_antiLockBrakes)
            {
                _simData.abs = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_antiLockBrakes;
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen)
                {
                    setSpecialScreen("ABS", _simData.abs.ToString().Replace(",", "."), "#000000", "#FEFF4F");
                }
            }
            else if (_simData.tc != carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_tractionControl)
            {
                _simData.tc = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_tractionControl;
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen)
                {
                    setSpecialScreen("Traction Control", _simData.tc.ToString().Replace(",", "."), "#0000FF", "#FFFFFF");
                }
            }
            else if (_simData.brakeBias != carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_frontBrakeBias)
            {
                _simData.brakeBias = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_frontBrakeBias;
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen)
                {
                    // Brake bias goes to the second overlay layout, which has no label, and is
                    // formatted with one decimal place.
                    setSpecialScreen2(_simData.brakeBias.ToString("0.0").Replace(",", "."), "#000000", "#FAFB65");
                }
            }

            _simData.fuelMix = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelMix;
            _simData.fuelLevel = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelInTank;
            _simData.fuelLapsLeft = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelRemainingLaps;

            // Each ERS mode 0..3 is stored as a numbered label and announced only when the label
            // actually changes. Other mode values leave deployMode as it was.
            if (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_ersDeployMode == 0)
            {
                if (_simData.deployMode != "1 NONE")
                {
                    _simData.deployMode = "1 NONE";
                    if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen)
                    {
                        setSpecialScreen("None", "1", "#0000FF", "#FFFFFF");
                    }
                }
            }
            else if (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_ersDeployMode == 1)
            {
                if (_simData.deployMode != "2 MED")
                {
                    _simData.deployMode = "2 MED";
                    if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen)
                    {
                        setSpecialScreen("Medium", "2", "#0000FF", "#FFFFFF");
                    }
                }
            }
            else if (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_ersDeployMode == 2)
            {
                if (_simData.deployMode != "3 HOTLP")
                {
                    _simData.deployMode = "3 HOTLP";
                    if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen)
                    {
                        setSpecialScreen("Hotlap", "3", "#0000FF", "#FFFFFF");
                    }
                }
            }
            else if (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_ersDeployMode == 3)
            {
                if (_simData.deployMode != "4 OVRTK")
                {
                    _simData.deployMode = "4 OVRTK";
                    if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen)
                    {
                        setSpecialScreen("Overtake", "4", "#0000FF", "#FFFFFF");
                    }
                }
            }

            _simData.MGUKDeployMode = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_ersDeployMode;
            _simData.overtake = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_ersDeployMode == 3;
            _simData.MGUKDeployMode = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_ersDeployMode;
            // Stored energy is shown as a percentage of 4,000,000 J. For example, 2,000,000 J
            // gives 50.
            _simData.battery = ((carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_ersStoreEnergy / 4000000.0f) * 100); // 4000000 joules
            if (firstFrame == 0)
            {
                firstFrame = 1;
            }

        }

        /// <summary>
        /// Copies speed, pedals, temperatures, rev lights and gear for the player. It keeps the
        /// upshift counter and is the only handler that publishes _simData to SimConnectorManager,
        /// which it skips while the test modal is open.
        /// </summary>
        public void TelemetryUpdated(object sender, F23.CarTelemetryPacket telemetry)
        {
            _telemetry = telemetry;
            int playerCarIndex = telemetry.Telemetry.m_header.m_playerCarIndex;
            _simData.runningSim = "F1 2023";
            _simData.speed = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_speed;
            _simData.RPM = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_engineRPM;
            _simData.throttle = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_throttle;
            _simData.brake = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_brake;

            // Source index 2 goes to LF, 3 to RF, 0 to LR and 1 to RR. The tyre temperatures below
            // use the same order.
            _simData.LFBrakeTemp = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_brakesTemperature[2];
            _simData.RFBrakeTemp = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_brakesTemperature[3];
            _simData.LRBrakeTemp = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_brakesTemperature[0];
            _simData.RRBrakeTemp = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_brakesTemperature[1];

            _simData.clutchPos = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_clutch;

            // Each wheel's three-value array holds the same surface temperature in every slot.
            double[] LFtemp = { telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[2], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[2], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[2] };
            double[] RFtemp = { telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[3], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[3], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[3] };
            double[] LRtemp = { telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[0], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[0], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[0] };
            double[] RRtemp = { telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[1], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[1], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[1] };

            _simData.LFtemp = LFtemp;
            _simData.RFtemp = RFtemp;
            _simData.LRtemp = LRtemp;
            _simData.RRtemp = RRtemp;

            _simData.f1RevLeds = _telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_revLightsBitValue;

            // Driver status 0 resets the upshift counter and the fuel deltas.
            if (_lapData != null && _lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 0)
            {
                _simData.gearSync = 0;
                _simData.fuelLapTargetDelta = 0;
                _simData.fuelLapTargetDeltaTotal = 0;
            }
            // gearSync counts upshifts. It advances by one only when the reported gear is exactly
            // the next one, with full throttle, more than 10000 RPM and no clutch. For example,
            // with gearSync at 2, third gear under those conditions moves it to 3.
            if (telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_gear == _simData.gearSync + 1 && _simData.throttle >= 1.00f && _simData.RPM > 10000 && _simData.clutchPos == 0) // for upshift indicator
            {
                _simData.gearSync++;
            }

            // Reverse (-1) is shown as "R" and neutral (0) as "N". Any other gear is shown as its
            // number.
            _simData.gear = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_gear switch
            {
                -1 => "R",
                0 => "N",
                _ => telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_gear.ToString()
            };
            _simData.rpmPercentage = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_revLightsPercent;

            if (!SimConnectorManager.IsTestModalOpen)
            {
                SimConnectorManager.SimDataStruct = _simData;
            }
        }
        // special screen functions
        private void OnTimedEventSpecialScreen(Object source, ElapsedEventArgs e)
        {
            // Runs on a timer thread when specialScreenTimer fires. It hides both overlay layouts.
            _simData.specialScreenActive = false;
            _simData.specialScreen2Active = false;
        }

        private void OnTimedEventNewLap(Object source, ElapsedEventArgs e)
        {
            _simData.newLapStarted = false;
        }

        /// <summary>
        /// Ends the block started by EventUpdated or CarStatusUpdated and allows a later block to
        /// start the timer again.
        /// </summary>
        private void OnTimedEventblockSpecialScreen(Object source, ElapsedEventArgs e)
        {
            _blockSpecialScreen = false;
            _blockTimerRunning = false;
        }

        /// <summary>
        /// Shows the labelled overlay. Stopping and then starting the timer restarts its countdown,
        /// so the overlay stays for the full duration after the latest change, even when changes
        /// come quickly.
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
        /// Second overlay layout: a value only, with no label text. It shares the one timer, so
        /// showing either layout restarts the countdown for both.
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

        /// <summary>
        /// Session-history packets cover one car each. Only the player's packet updates
        /// lapsCompleted, which is set to one less than m_numLaps.
        /// </summary>
        public void SessionHistoryUpdated(object sender, F23.SessionHistoryPacket sessionHistory)
        {
            // Current player index
            int playerCarIndex = sessionHistory.SessionHistoryData.m_header.m_playerCarIndex;

            if (sessionHistory.SessionHistoryData.m_carIdx == playerCarIndex)
            {
                _simData.lapsCompleted = sessionHistory.SessionHistoryData.m_numLaps - 1;
            }
        }
        /// <summary>
        /// Returns the opponent's offset from the player rotated by the yaw angle in radians. Index
        /// 0 is cos·dx + sin·dz and index 1 is cos·dz − sin·dx. For example, with yaw 0 the offset
        /// (2, 3) stays (2, 3). With yaw π/2 it becomes (3, −2).
        /// </summary>
        public float[] getAlignedXZCoordinates(float playerRotationInRadians, float playerX, float playerZ, float opponentX, float opponentZ)
        {

            var deltaX = opponentX - playerX;
            var deltaZ = opponentZ - playerZ;

            // Rotate the opponent's coordinates so they are aligned in axis with the player's rotation.
            // The X value is then the adjacent (so laterally placed) and the Z value is the opposite (so longitudinally places)
            float newX = (float)(Math.Cos(playerRotationInRadians) * deltaX + Math.Sin(playerRotationInRadians) * deltaZ);
            float newZ = (float)(Math.Cos(playerRotationInRadians) * deltaZ - Math.Sin(playerRotationInRadians) * deltaX);
            return new float[] { newX, newZ };
        }
    }
}
