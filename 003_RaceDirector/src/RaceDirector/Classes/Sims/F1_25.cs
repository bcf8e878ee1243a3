/*
 * Connects the dashboard to F1 25 style UDP telemetry. A UdpClient on the configured port receives
 * each datagram, and its first two bytes choose the F1 26 parser or the F1 25 parser; the F1 25
 * parser raises one event per packet type, handled below. Each handler reads the player's slot
 * through the header's player car index and writes into the one shared _simData, and some keep
 * their latest packet so other handlers can read it across packet types. Only TelemetryUpdated
 * hands _simData to SimConnectorManager, so values set elsewhere reach the display with the next
 * telemetry packet. Lap changes drive best-lap delta sampling and per-lap fuel use, and setting
 * changes raise short special screens that one-shot timers clear.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using System.Windows;
using SimDataStruct;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RaceDirector;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Keeps the last packet of four kinds because lap, session, car status and telemetry data
    /// arrive separately, and several handlers combine them.
    /// </summary>
    class F1_25 : SimConnector
    {
        /// <summary>
        /// Created by F1_25Start and set to null by F1_25Stop. Each pending receive carries its own
        /// reference through AsyncState.
        /// </summary>
        private UdpClient _udpClient;
        /// <summary>
        /// Gates ReceiveCallback: once false, a completed receive is not processed and no new
        /// receive is queued.
        /// </summary>
        private bool _socketRunning = false;
        /// <summary>
        /// Parser for non-2026 packets. Its events are wired to the handlers in the constructor.
        /// </summary>
        public F25.F25Connector f25 = new F25.F25Connector();
        /// <summary>
        /// Receives every packet whose format field is 2026. Nothing in this class reads its
        /// output.
        /// </summary>
        private readonly F1_26 _f1_26 = new F1_26();
        /// <summary>
        /// Format of the last logged packet. 0 means nothing has been logged, so the first packet
        /// after a start or stop always logs its format.
        /// </summary>
        private ushort _lastLoggedFormat = 0;

        /// <summary>
        /// Latest packet of each kind. Each stays null until the first packet of that kind arrives.
        /// </summary>
        private F25.CarTelemetryPacket _telemetry;
        private F25.LapDataPacket _lapData;
        private F25.SessionPacket _session;
        private F25.CarStatusPacket _carStatus;

        /// <summary>
        /// One-shot timer that clears both special screen flags. It is restarted on every new
        /// screen, so the latest change gets the full duration.
        /// </summary>
        private System.Timers.Timer specialScreenTimer;
        /// <summary>
        /// One-shot timer that clears newLapStarted after a lap change.
        /// </summary>
        private System.Timers.Timer newLapTimer;
        /// <summary>
        /// Ten-second one-shot timer that lifts _blockSpecialScreen.
        /// </summary>
        private System.Timers.Timer blockSpecialScreenAfterStart;
        /// <summary>
        /// While true, setting changes update values but raise no special screen. Set in
        /// CarStatusUpdated and cleared only by the block timer.
        /// </summary>
        bool _blockSpecialScreen = false;
        /// <summary>
        /// Keeps the block timer from being restarted while it is already counting down.
        /// </summary>
        bool _blockTimerRunning = false;
        /// <summary>
        /// Track fraction of the last delta sample. New samples are taken only when the fraction
        /// differs from this value.
        /// </summary>
        double prevDistPercDelta = 0;

        /// <summary>
        /// Fuel in the tank at the start of the current lap. 0 means not seeded yet.
        /// </summary>
        float _fuelAmountPreviousLap = 0;

        /// <summary>
        /// Driver status from the previous lap data packet, used to detect status transitions.
        /// </summary>
        int previousDriverStatus = 0;

        /// <summary>
        /// Single record that every handler writes into and TelemetryUpdated publishes.
        /// </summary>
        private SimDataStruct.DataStruct _simData = new DataStruct();

        public override string Banner
        {
            get => "/Assets/simulator_banners/iRacing.png";
        }

        public override bool HasCarSelection => false;

        protected override string[] ProcessNames => new[] { "F1_25", "F1_2025_VS2022_win64_steam_profile_dx12_clang_unity" };

        public override string Name
        {
            get;
            protected set;
        } = "F1 25";

        /// <summary>
        /// Static, so shared by every instance. deltaTimes holds (track fraction, lap time in ms)
        /// samples for the lap in progress, and bestDeltaTimes holds a copy of the samples from the
        /// fastest lap.
        /// </summary>
        public static List<DeltaTimes> deltaTimes = new List<DeltaTimes>();
        public static List<BestDeltaTimes> bestDeltaTimes = new List<BestDeltaTimes>();



        /// <summary>
        /// Subscribes the handlers to the parser's events and creates the timers. Timers that start
        /// enabled begin counting from construction.
        /// </summary>
        public F1_25()
        {
            f25.TelemetryUpdated += TelemetryUpdated;
            f25.SessionUpdated += SessionUpdated;

            f25.CarStatusUpdated += CarStatusUpdated;
            f25.CarDamageUpdated += CarDamageUpdated;
            f25.MotionUpdated += MotionUpdated;
            f25.MotionExUpdated += MotionExUpdated;
            f25.LapDataUpdated += LapDataUpdated;
            f25.CarSetupUpdated += CarSetupUpdated;
            f25.SessionHistoryUpdated += SessionHistoryUpdated;
            f25.TyreSetUpdated += TyreSetUpdated;
            f25.EventDataUpdated += EventUpdated;

            _simData.driverInfo_DDU10 = new DriverInfo[64];
            _simData.relativeInfo_DDU10 = new Relative[15];
            _simData.standingsInfo_DDU10 = new Standings[15];

            InitSpecialScreenTimer();
        }

        /// <summary>
        /// Opens the socket and reports true. The result does not depend on whether the bind
        /// succeeded; a bind failure only shows up in the log.
        /// </summary>
        internal override Task<bool> Connect()
        {
            F1_25Start();

            return Task.FromResult(true);
        }

        /// <summary>
        /// Clears _socketRunning before closing the socket, so a receive that completes during
        /// shutdown is dropped instead of re-armed.
        /// </summary>
        internal override Task Disconnect()
        {
            StopExitPolling();
            F1_25Stop();

            return Task.FromResult(true);
        }
        /// <summary>
        /// Binds a UdpClient to the port in the active settings and queues the first asynchronous
        /// receive. Each callback then queues the next one.
        /// </summary>
        public void F1_25Start()
        {
            int port = SettingsManager.ActiveSettings.f1Udp;

            try
            {
                // Throws SocketException if another program holds the port. In that case
                // _socketRunning stays false and no receive is queued.
                _udpClient = new System.Net.Sockets.UdpClient(port);
                _socketRunning = true;
                _udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), _udpClient);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                Logging.Error($"F1 25/26 UDP port {port} is already in use. Please close other telemetry applications (SimHub, CrewChief, etc.) or change the port in settings. Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets _lastLoggedFormat so a later start logs the detected format again.
        /// </summary>
        public void F1_25Stop()
        {
            _socketRunning = false;
            _lastLoggedFormat = 0;
            // Close or dispose errors are ignored so that shutdown always reaches the null
            // assignment.
            try { _udpClient?.Close(); _udpClient?.Dispose(); } catch { }
            _udpClient = null;
        }


        /// <summary>
        /// Runs on a thread-pool thread for each completed receive. It processes the datagram, then
        /// queues the next receive for as long as _socketRunning is true.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar)
        {
            UdpClient receiveSocket = (UdpClient)ar.AsyncState;
            IPEndPoint endPoint = null;
            Byte[] receiveBytes = null;

            if (_socketRunning)
            {
                try
                {
                    receiveBytes = receiveSocket.EndReceive(ar, ref endPoint);

                    // Datagrams shorter than two bytes are skipped, because the format field needs
                    // two bytes.
                    if (receiveBytes != null && receiveBytes.Length >= 2)
                    {
                        // BitConverter reads the two bytes in the machine's byte order. The format
                        // is logged only when it changes, so a steady stream logs once.
                        ushort format = BitConverter.ToUInt16(receiveBytes, 0);
                        if (format != _lastLoggedFormat)
                        {
                            _lastLoggedFormat = format;
                            Logging.Info($"F1 telemetry format detected: {format} (using {(format == 2026 ? "F1 26" : "F1 25")} parser)");
                        }
                        // Only 2026 goes to the F1 26 parser. Every other value, including
                        // unrecognised ones, is handed to the F1 25 parser.
                        if (format == 2026)
                            _f1_26.ProcessPacket(receiveBytes);
                        else
                            f25.ProcessPacket(receiveBytes);
                    }
                }
                catch (SocketException)
                {
                    // Socket closed during shutdown — expected, not an error
                }
                catch (ObjectDisposedException)
                {
                    // Socket already disposed — expected during shutdown
                }
                // Queued after both success and a swallowed socket error. If the socket is already
                // closed, the throw ends the receive chain.
                try { receiveSocket.BeginReceive(new AsyncCallback(ReceiveCallback), receiveSocket); }
                catch { /* Socket was closed — stop polling */ }
            }
        }

        /// <summary>
        /// Creates three one-shot timers. The special-screen and new-lap timers share one duration
        /// taken from settings in seconds.
        /// </summary>
        public void InitSpecialScreenTimer()
        {
            int timerDuration = 3000;

            // A setting of 0 keeps the 3000 ms default. A setting of 5 gives 5 × 1000 = 5000 ms.
            if (SettingsManager.ActiveSettings.specialScreenTimerDuration != 0)
                timerDuration = SettingsManager.ActiveSettings.specialScreenTimerDuration * 1000;

            specialScreenTimer = new System.Timers.Timer(timerDuration);
            specialScreenTimer.Elapsed += OnTimedEventSpecialScreen;
            // With AutoReset false, Elapsed fires once per Start. A restart always measures the
            // full duration again.
            specialScreenTimer.AutoReset = false;
            specialScreenTimer.Enabled = false;

            newLapTimer = new System.Timers.Timer(timerDuration);
            newLapTimer.Elapsed += OnTimedEventNewLap;
            newLapTimer.AutoReset = false;
            // Enabled at construction, so it fires once that long after creation even if no lap
            // has changed.
            newLapTimer.Enabled = true;

            blockSpecialScreenAfterStart = new System.Timers.Timer(10000);
            blockSpecialScreenAfterStart.Elapsed += OnTimedEventblockSpecialScreen;
            blockSpecialScreenAfterStart.AutoReset = false;
            blockSpecialScreenAfterStart.Enabled = true;
        }


        /// <summary>
        /// Reacts to event packets by comparing their code, decoded as UTF-8, with four fixed
        /// codes. A match needs the byte array to decode to exactly those four characters.
        /// </summary>
        public void EventUpdated(System.Object sender, F25.EventPacket eventPacket)
        {
            int playerCarIndex = eventPacket.EventData.m_header.m_playerCarIndex;

            if (Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "SSTA")
            {
                // On SSTA, clears the delta, gear sync and fuel-target state. The sample lists are
                // cleared too, so the best-lap delta starts empty.
                _simData.bestLapDelta = 0;
                _simData.gearSync = 0;
                _simData.fuelLapTargetDelta = 0.00;
                _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                _simData.fuelLapTargetDeltaTotal = 0.00;
                bestDeltaTimes.Clear();
                deltaTimes.Clear();
            }

            if (Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "RDFL")
            {
                _simData.redActive = true;
            }
            // On LGOT, the fuel target is reloaded. The remaining reset runs only if a car status
            // packet has already been stored, because start fuel is read from it.
            if (Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "LGOT")
            {
                _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                if (_carStatus != null)
                {
                    // The event header's player index is used to index the stored car status
                    // array. The captured fuel becomes the base for the next lap's usage.
                    _fuelAmountPreviousLap = _carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelInTank;
                    Logging.Info("Set start fuel: " + _carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelInTank);
                    _simData.bestLapDelta = 0;
                    _simData.gearSync = 0;
                    _simData.fuelLapTargetDelta = 0.00;
                    _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                    _simData.fuelLapTargetDeltaTotal = 0.00;
                    bestDeltaTimes.Clear();
                    deltaTimes.Clear();
                }
            }
            // Clears the red flag only while it is set and when an STLG event reports one light.
            if (_simData.redActive && Encoding.UTF8.GetString(eventPacket.EventData.m_eventStringCode) == "STLG" && eventPacket.EventData.m_eventDetails.startLights.numLights == 1)
            {
                _simData.redActive = false;
            }
        }
        /// <summary>
        /// Stores the packet because LapDataUpdated needs its track length. Also maps numeric ids
        /// to display names.
        /// </summary>
        public void SessionUpdated(System.Object sender, F25.SessionPacket session)
        {
            _session = session;
            int playerCarIndex = session.Session.m_header.m_playerCarIndex;
            _simData.remainingTime = session.Session.m_sessionTimeLeft;
            _simData.trackTemp = session.Session.m_trackTemperature;
            _simData.airTemp = session.Session.m_airTemperature;
            _simData.safetycarStatus = session.Session.m_safetyCarStatus;

            // Track ids 0 to 32 map to names. Any other id leaves an empty track name.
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
            // Session types 1 to 18 map to labels. Both 0 and any unlisted value give "Unknown".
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
                case 10: _simData.sessionType = "Sprint Shootout 1"; break;
                case 11: _simData.sessionType = "Sprint Shootout 2"; break;
                case 12: _simData.sessionType = "Sprint Shootout 3"; break;
                case 13: _simData.sessionType = "Short Sprint Shootout"; break;
                case 14: _simData.sessionType = "One shot Sprint Shootout"; break;
                case 15: _simData.sessionType = "Race"; break;
                case 16: _simData.sessionType = "Race 2"; break;
                case 17: _simData.sessionType = "Race 3"; break;
                case 18: _simData.sessionType = "Time Trial"; break;
                default: _simData.sessionType = "Unknown"; break;
            }
        }

        /// <summary>
        /// Scans the first 20 tyre sets. The wear of a set marked fitted is copied to all four
        /// corners, and if several are marked fitted, the last one wins.
        /// </summary>
        public void TyreSetUpdated(System.Object sender, F25.TyreSetPacket tyreSet)
        {
            int playerCarIndex = tyreSet.TyreSetsData.m_header.m_playerCarIndex;

            for (int j = 0; j < 20; j++)
            {
                if (tyreSet.TyreSetsData.m_tyreSetData[j].m_fitted == 1)
                {
                    try
                    {
                        _simData.LFwear = tyreSet.TyreSetsData.m_tyreSetData[j].m_wear;
                        _simData.RFwear = tyreSet.TyreSetsData.m_tyreSetData[j].m_wear;
                        _simData.LRwear = tyreSet.TyreSetsData.m_tyreSetData[j].m_wear;
                        _simData.RRwear = tyreSet.TyreSetsData.m_tyreSetData[j].m_wear;
                        // Predicted lap time refreshes only with tyre set packets. A best of 90.2
                        // s with a delta of +0.3 s gives 90.5 s.
                        _simData.predictedLapTime = _simData.bestLapTime + _simData.bestLapDelta;
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        public int bestLapTime = 0;
        /// <summary>
        /// Updates lap timing, lap-distance fraction and the live best-lap delta. It also detects
        /// lap changes to run best-lap and fuel bookkeeping, and watches driver status transitions.
        /// </summary>
        public void LapDataUpdated(System.Object sender, F25.LapDataPacket lapData)
        {
            _lapData = lapData;
            int playerCarIndex = lapData.LapData.m_header.m_playerCarIndex;
            // Last lap is converted from ms to seconds: 91234 ms becomes 91.234. currentLapTime
            // stays in ms, and the delta math below relies on that.
            _simData.lastLapTime = lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS / 1000.0f;
            _simData.position = lapData.LapData.m_lapData[playerCarIndex].m_carPosition;
            _simData.currentLapTime = lapData.LapData.m_lapData[playerCarIndex].m_currentLapTimeInMS;
            _simData.safetycarDelta = lapData.LapData.m_lapData[playerCarIndex].m_safetyCarDelta;

            // No fraction can be computed before the first session packet supplies the track
            // length, so lapDistPerc keeps its previous value until then.
            if (_session != null)
            {
                ushort trackLength = _session.Session.m_trackLength;
                float currentDist = lapData.LapData.m_lapData[playerCarIndex].m_lapDistance;
                if (currentDist < 0)
                {
                    // A negative distance is wrapped onto the lap. With a track length of 5000 and
                    // a distance of -20, the result is 4980, a fraction of 0.996.
                    currentDist = trackLength + currentDist;
                }
                _simData.lapDistPerc = (currentDist / trackLength);
            }
            //LAP TIME DELTA
            if (_session != null)
            {
                // Same fraction again, in double precision, as the key for delta samples.
                double trackLength = _session.Session.m_trackLength;
                double currentDist = lapData.LapData.m_lapData[playerCarIndex].m_lapDistance;
                if (currentDist < 0)
                {
                    currentDist = trackLength + currentDist;
                }
                double distPercDelta = (currentDist / trackLength);

                // Every packet with a new fraction adds a sample. Until a best lap exists,
                // prevDistPercDelta is not updated, so on that lap each packet appends a sample.
                if (prevDistPercDelta != distPercDelta)
                {
                    deltaTimes.Add(new DeltaTimes(distPercDelta, _simData.currentLapTime));
                    if (bestDeltaTimes.Count > 0)
                    {
                        // A linear scan picks the best-lap sample whose track fraction is nearest
                        // the current one. Its cost grows with the number of stored samples.
                        BestDeltaTimes closest = bestDeltaTimes.Aggregate((x, y) => Math.Abs(x.trackLocation - distPercDelta) < Math.Abs(y.trackLocation - distPercDelta) ? x : y);
                        // Driver status 3 forces the delta to zero instead of comparing against
                        // the best lap.
                        if (_lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 3)
                        {
                            _simData.bestLapDelta = 0;
                        }
                        else if (closest.time > 0)
                        {
                            // Both values are in ms. At 45300 ms against a best sample of 44800
                            // ms, the delta is +0.5 s.
                            var currentDelta = _simData.currentLapTime - closest.time;
                            _simData.bestLapDelta = currentDelta / 1000.0f;
                        }
                        prevDistPercDelta = distPercDelta;
                    }
                }
            }

            if (_lapData != null)
            {
                // A currentLap of 0 means no lap has been seen yet, so the running fuel delta
                // total is kept at zero.
                if (_simData.currentLap == 0)
                {
                    _simData.fuelLapTargetDeltaTotal = 0.00;
                }
                if (_simData.currentLap != _lapData.LapData.m_lapData[playerCarIndex].m_currentLapNum)
                {
                    // The first lap number seen is adopted without any lap-end processing.
                    // Otherwise joining mid-session would count a spurious lap.
                    if (_simData.currentLap == 0)
                    {
                        _simData.currentLap = _lapData.LapData.m_lapData[playerCarIndex].m_currentLapNum;
                    }
                    else
                    {
                        // Raises the new-lap flag for one timer period. The dashboard sees it
                        // until OnTimedEventNewLap clears it.
                        _simData.newLapStarted = true;
                        newLapTimer.Start();
                        Logging.Info("new lap started last lap " + _simData.currentLap + ": " + _lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS + " fastes: " + _simData.bestLapTime);
                        _simData.currentLap = _lapData.LapData.m_lapData[playerCarIndex].m_currentLapNum;
                        Logging.Info("lastlaptimeinms " + _lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS +  " bestlapdelatpreviouslap: " + _simData.bestLapDeltaPreviousLap + " bestlaptime " + _simData.bestLapTime);
                        // Computed before bestLapTime can change, so the lap is compared with the
                        // previous best. 92.345 s against 91.900 s gives +0.445.
                        if (_lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS != 0 && _simData.bestLapTime != 0)
                        {
                            _simData.bestLapDeltaPreviousLap = (_lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS / 1000.0f) - _simData.bestLapTime;
                        }
                        // A lap counts as the new best if it has a time and either beats the
                        // stored best or no best exists. Its samples then become the reference for
                        // the next lap's delta.
                        if (_lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS != 0 && ((_lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS / 1000.0f) < _simData.bestLapTime || _simData.bestLapTime == 0))
                        {
                            _simData.bestLapTime = _lapData.LapData.m_lapData[playerCarIndex].m_lastLapTimeInMS / 1000.0f;
                            Logging.Info($"Lap was fastest: {_simData.bestLapTime} {deltaTimes.Count} records in deltatimes and {bestDeltaTimes.Count} recorrds in best delta");
                            bestDeltaTimes.Clear();
                            foreach (DeltaTimes dt in deltaTimes)
                            {
                                bestDeltaTimes.Add(new BestDeltaTimes(dt.trackLocation, dt.time));
                            }
                        }
                        // Cleared on every lap change, so each lap's samples start empty.
                        deltaTimes.Clear();
                        // The first lap change with no seeded fuel only records the level. Usage
                        // is measured from the next lap on.
                        if (_fuelAmountPreviousLap == 0)
                        {
                            _fuelAmountPreviousLap = _simData.fuelLevel;
                        }
                        else
                        {
                            Logging.Info($"Start fuel calc prev lap amount {_fuelAmountPreviousLap} current level {_simData.fuelLevel}");
                            // Fuel used is the start level minus the current level: 100.0 − 98.2 =
                            // 1.8. Against a target of 1.7, the delta is +0.1, which is added to
                            // the running total.
                            _simData.lastLapFuelUsage = _fuelAmountPreviousLap - _simData.fuelLevel;
                            _fuelAmountPreviousLap = _simData.fuelLevel;
                        }
                        _simData.fuelLapTargetDelta = _simData.lastLapFuelUsage - _simData.fuelLapTarget;
                        Logging.Info($"Fuel consumed this lap {_simData.lastLapFuelUsage} delta {_simData.fuelLapTargetDelta} {_simData.fuelLevel}"); 
                        _simData.fuelLapTargetDeltaTotal = _simData.fuelLapTargetDeltaTotal + _simData.fuelLapTargetDelta;
                    }
                }

                // Acts only on a change of driver status. A change from 3 to 1 or 4 is logged as
                // an out lap, and the fuel total, start fuel and target are reset.
                if (_lapData.LapData.m_lapData[playerCarIndex].m_driverStatus != previousDriverStatus)
                {
                    if ((_lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 1 || _lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 4) && previousDriverStatus == 3)
                    {
                        Logging.Info("lap was outlap");
                        _simData.fuelLapTargetDeltaTotal = 0.00;
                        // Start fuel is reseeded from the latest stored car status packet.
                        _fuelAmountPreviousLap = _carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelInTank;
                        _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                    }
                    previousDriverStatus = _lapData.LapData.m_lapData[playerCarIndex].m_driverStatus;
                }
            }
        }

        /// <summary>
        /// Tracks the player's on-throttle differential setting and shows it as a special screen
        /// when it changes.
        /// </summary>
        public void CarSetupUpdated(System.Object sender, F25.CarSetupPacket setup)
        {
            int playerCarIndex = setup.CarSetupData.m_header.m_playerCarIndex;
            if (_simData.diff != setup.CarSetupData.m_carSetups[playerCarIndex].m_onThrottle)
            {
                _simData.diff = setup.CarSetupData.m_carSetups[playerCarIndex].m_onThrottle;
                // Screens require at least one car status packet processed (firstFrame), a
                // non-zero screen duration, no active block and no red flag. All setting screens
                // share this check.
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen && !_simData.redActive)
                {
                    // The "0" format rounds to a whole number, and any comma is replaced with a
                    // dot for display.
                    setSpecialScreen("Diff Hspd", setup.CarSetupData.m_carSetups[playerCarIndex].m_onThrottle.ToString("0").Replace(",","."), "#0000FF", "#FFFFFF");
                }
            }
        }

        /// <summary>
        /// Sets the left/right proximity flags by counting nearby cars in the player's rotated
        /// frame. Also copies lateral and longitudinal g-forces.
        /// </summary>
        public void MotionUpdated(System.Object sender, F25.CarMotionPacket motion)
        {
            int playerCarIndex = motion.Motion.m_header.m_playerCarIndex;
            int driversLeftOfPlayer = 0;
            int driversRightOfPlayer = 0;
            float trackWidth = 5.0f;
            float maxDistanceToConsiderCars = 10.0f;

            if (_lapData != null)
            {
                // Scans 22 car slots. A car is considered only if it and the player both have a
                // pit status of 0; before any lap data arrives, both flags end up false.
                for (int j = 0; j < 22; j++)
                {
                    if (j != playerCarIndex && _lapData.LapData.m_lapData[playerCarIndex].m_pitStatus == 0 && _lapData.LapData.m_lapData[j].m_pitStatus == 0)
                    {
                        // Rotates the opponent's offset by the player's yaw. The first component
                        // then decides the side, and the second is bounded by trackWidth.
                        float[] xzAligned = getAlignedXZCoordinates(motion.Motion.m_carMotionData[playerCarIndex].m_yaw, motion.Motion.m_carMotionData[playerCarIndex].m_worldPositionX, motion.Motion.m_carMotionData[playerCarIndex].m_worldPositionZ, motion.Motion.m_carMotionData[j].m_worldPositionX, motion.Motion.m_carMotionData[j].m_worldPositionZ);
                        // A negative first component counts as right and a positive one as left.
                        // Both need a magnitude under 10 in the first component and under 5 in the
                        // second.
                        if (xzAligned[0] < 0.0 && Math.Abs(xzAligned[0]) < maxDistanceToConsiderCars && Math.Abs(xzAligned[1]) < trackWidth)
                        {
                            driversRightOfPlayer++;
                        }
                        if (xzAligned[0] > 0.0 && Math.Abs(xzAligned[0]) < maxDistanceToConsiderCars && Math.Abs(xzAligned[1]) < trackWidth)
                        {
                            driversLeftOfPlayer++;
                        }
                    }
                }
            }
            _simData.carLeftActive = (driversLeftOfPlayer > 0);
            _simData.carRightActive = (driversRightOfPlayer > 0);
            _simData.latAcc = motion.Motion.m_carMotionData[playerCarIndex].m_gForceLateral;
            _simData.longAcc = motion.Motion.m_carMotionData[playerCarIndex].m_gForceLongitudinal;
        }

        public void MotionExUpdated(System.Object sender, F25.ExMotionPacket exMotion)
        {
            int playerCarIndex = exMotion.MotionExData.m_header.m_playerCarIndex;
            
        }

        /// <summary>
        /// The warning text is cleared on every packet. The warning flag is on only while engine
        /// damage exceeds 10.
        /// </summary>
        public void CarDamageUpdated(System.Object sender, F25.CarDamagePacket carDamage)
        {
            int playerCarIndex = carDamage.CarDamageData.m_header.m_playerCarIndex;
            _simData.engineWarnings = "";
            _simData.engineWarningActive = (carDamage.CarDamageData.m_carDamageData[playerCarIndex].m_engineDamage > 10);
        }
        /// <summary>
        /// Stores the packet for other handlers and maps flags, DRS, fuel and ERS values. It
        /// manages the special-screen block and raises screens when ABS, TC, brake bias or ERS mode
        /// change.
        /// </summary>
        public void CarStatusUpdated(System.Object sender, F25.CarStatusPacket carStatus)
        {
            int playerCarIndex = carStatus.CarStatusData.m_header.m_playerCarIndex;
            _carStatus = carStatus;
            // Flag values 1, 2 and 3 each set one flag. Any other value leaves all three false.
            _simData.greenActive = (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_vehicleFiaFlags == 1);
            _simData.blueActive = (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_vehicleFiaFlags == 2);
            _simData.yellowActive = (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_vehicleFiaFlags == 3);
            _simData.pitLimiterActive = (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_pitLimiterStatus == 1);

            _simData.pitLimiterActive = (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_pitLimiterStatus == 1);

            
            // DRS state is chosen by priority: open in telemetry gives 3, allowed gives 2, a
            // positive activation distance gives 1, and otherwise 0. Before the first telemetry
            // packet, state 3 cannot occur.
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

            // Driver status 0 or an active pit limiter turns the block on. It stays on until the
            // block timer clears it.
            if ((_lapData != null && _lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 0) || _simData.pitLimiterActive)
            {
                    _blockSpecialScreen = true;
            }

            // The 10 s release starts only once the driver status is 3 with the limiter off. The
            // running flag keeps further packets from restarting it.
            if (_blockSpecialScreen && !_blockTimerRunning)
            {
                if (_lapData != null && _lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 3 && !_simData.pitLimiterActive)
                {
                    _blockTimerRunning = true;
                    blockSpecialScreenAfterStart.Start();
                    _simData.gearSync = 0;
                }
            }

            // Because this is else-if, a TC change on the same packet as an ABS change is picked
            // up on the next packet.
            if (_simData.abs != carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_antiLockBrakes)
            {
                _simData.abs = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_antiLockBrakes;
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen && !_simData.redActive)
                {
                    setSpecialScreen("ABS", _simData.abs.ToString().Replace(",", "."), "#0000FF", "#FFFFFF");
                }
            }
            else if (_simData.tc != carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_tractionControl)
            {
                _simData.tc = (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_tractionControl);
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen && !_simData.redActive)
                {
                    setSpecialScreen("Traction Control", _simData.tc.ToString().Replace(",", "."), "#0000FF", "#FFFFFF");
                }
            }

            // Brake bias uses the second screen style, which shows only a value formatted to one
            // decimal.
            if (_simData.brakeBias != carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_frontBrakeBias)
            {
                _simData.brakeBias = (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_frontBrakeBias);
                if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0 && !_blockSpecialScreen && !_simData.redActive)
                {
                    setSpecialScreen2(_simData.brakeBias.ToString("0.0").Replace(",", "."), "#000000", "#FAFB65");
                }
            }
              

            _simData.fuelMix = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelMix;
            _simData.fuelLevel = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelInTank;
            _simData.fuelLapsLeft = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelRemainingLaps;
            _simData.maxFuel = carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_fuelCapacity;
            // Low fuel is set whenever the level is below the configured amount, so it also turns
            // off again after refuelling.
            _simData.lowFuelWarning = (_simData.fuelLevel < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount);
            _simData.overtake = (carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_ersDeployMode == 3);
            // ERS modes 0 to 3 each have a label and a screen. Unlike the other setting screens,
            // these do not check the red flag.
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
            // Stored energy is scaled to a percentage by dividing by 4,000,000: 2,000,000 gives
            // 50.
            _simData.battery = ((carStatus.CarStatusData.m_carStatusData[playerCarIndex].m_ersStoreEnergy) / 4000000.0f) * 100;
            // Set only after the handler's first run. That run syncs every value from its default
            // without raising screens for those first changes.
            if (firstFrame == 0)
            {
                firstFrame = 1;
            }
        }

        /// <summary>
        /// 0 until the first car status packet has been handled. CarSetupUpdated checks it too.
        /// </summary>
        private int firstFrame = 0;
        private float _fuelLastLap = 0.0f;
        
        /// <summary>
        /// Copies driving inputs, temperatures, gear and rev lights, updates gear sync, then
        /// publishes _simData. Values written by other handlers reach the display on this step.
        /// </summary>
        public void TelemetryUpdated(System.Object sender, F25.CarTelemetryPacket telemetry)
        {
            _telemetry = telemetry;
            int playerCarIndex = telemetry.Telemetry.m_header.m_playerCarIndex;
            _simData.runningSim = "F1 2025";
            _simData.runningSimNumber = 7;
            _simData.speed = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_speed;
            _simData.RPM = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_engineRPM;
            _simData.throttle = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_throttle;
            _simData.brake = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_brake;
            // Array indices 2, 3, 0 and 1 are read as LF, RF, LR and RR.
            _simData.LFBrakeTemp = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_brakesTemperature[2];
            _simData.RFBrakeTemp = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_brakesTemperature[3];
            _simData.LRBrakeTemp = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_brakesTemperature[0];
            _simData.RRBrakeTemp = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_brakesTemperature[1];
            _simData.clutchPos = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_clutch;
            // Each corner's array repeats one surface temperature three times.
            double[] LFtemp = new double[3] { telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[2], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[2], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[2] };
            double[] RFtemp = new double[3] { telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[3], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[3], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[3] };
            double[] LRtemp = new double[3] { telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[0], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[0], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[0] };
            double[] RRtemp = new double[3] { telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[1], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[1], telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_tyresSurfaceTemperature[1] };
            _simData.LFtemp = LFtemp;
            _simData.RFtemp = RFtemp;
            _simData.LRtemp = LRtemp;
            _simData.RRtemp = RRtemp;
            _simData.f1RevLeds = _telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_revLightsBitValue;
            // Driver status 0 without a red flag resets gear sync and the fuel delta values on
            // every packet.
            if (_lapData != null && _lapData.LapData.m_lapData[playerCarIndex].m_driverStatus == 0 && !_simData.redActive)
            {
                _simData.gearSync = 0;
                _simData.fuelLapTargetDelta = 0.00;
                _simData.fuelLapTargetDeltaTotal = 0.00;
            }
            
            // Gear sync rises by one each time the car reaches the next gear above it with
            // throttle over 0.4, RPM over 9000 and clutch under 5. From 2, third gear at 0.8
            // throttle, 11000 RPM and clutch 0 moves it to 3.
            if (telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_gear == _simData.gearSync + 1 && _simData.throttle > 0.4 && _simData.RPM > 9000 && _simData.clutchPos < 5.0f)
            {
                _simData.gearSync = _simData.gearSync + 1;
            }
                

            // -1 shows as "R" and 0 as "N". Other gears show their number.
            _simData.gear = (telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_gear == -1) ? "R" :
                                (telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_gear == 0) ? "N" :
                                (telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_gear).ToString();

            _simData.rpmPercentage = telemetry.Telemetry.m_carTelemetryData[playerCarIndex].m_revLightsPercent;

            // Skipped while the test modal is open, so the values it shows are not overwritten.
            if (!SimConnectorManager.IsTestModalOpen)
                SimConnectorManager.SimDataStruct = _simData;
        }


        /// <summary>
        /// Runs on a timer thread and clears both screen styles, whichever one was raised.
        /// </summary>
        private void OnTimedEventSpecialScreen(Object source, ElapsedEventArgs e)
        {
            _simData.specialScreenActive = false;
            _simData.specialScreen2Active = false;
        }
        private void OnTimedEventNewLap(Object source, ElapsedEventArgs e)
        {
            _simData.newLapStarted = false;
        }

        /// <summary>
        /// Lifts the block and allows the block timer to start again later.
        /// </summary>
        private void OnTimedEventblockSpecialScreen(Object source, ElapsedEventArgs e)
        {
            _blockSpecialScreen = false;
            _blockTimerRunning = false;
        }

        /// <summary>
        /// Fills in all screen fields and restarts the timer. A change during an active screen
        /// replaces it and extends its time.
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
        /// Sets only value and colours, and leaves the text from any earlier screen in place.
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
        /// Only the history of the player's own car is used. The completed count is one less than
        /// the reported lap count.
        /// </summary>
        public void SessionHistoryUpdated(System.Object sender, F25.SessionHistoryPacket sessionHistory)
        {
            int playerCarIndex = sessionHistory.SessionHistoryData.m_header.m_playerCarIndex;
            if (sessionHistory.SessionHistoryData.m_carIdx == playerCarIndex)
            {
                _simData.lapsCompleted = sessionHistory.SessionHistoryData.m_numLaps - 1;
            }
            

        }

        /// <summary>
        /// Sample for the lap in progress: track fraction from 0 to 1 and current lap time in ms.
        /// </summary>
        public class DeltaTimes
        {
            public double trackLocation;
            public float time;
            public DeltaTimes(double trackLocation, Single time)
            {
                this.trackLocation = trackLocation;
                this.time = time;
            }
        }

        /// <summary>
        /// Sample from the fastest lap, copied from DeltaTimes when a new best is set.
        /// </summary>
        public class BestDeltaTimes
        {
            public double trackLocation;
            public float time;
            public BestDeltaTimes(double trackLocation, Single time)
            {
                this.trackLocation = trackLocation;
                this.time = time;
            }
        }

        /// <summary>
        /// Rotates the opponent's offset from the player by the player's yaw. With yaw 0, the
        /// result is (dx, dz); with yaw π/2, it is (dz, −dx).
        /// </summary>
        public float[] getAlignedXZCoordinates(float playerRotationInRadians, float playerX, float playerZ, float opponentX, float opponentZ)
        {
            float deltaX = opponentX - playerX;
            float deltaZ = opponentZ - playerZ;

            float outOpponentXZARound0 = (float)((Math.Cos(playerRotationInRadians) * deltaX) + (Math.Sin(playerRotationInRadians) * deltaZ));
            float outOpponentXZARound90 = (float)((Math.Cos(playerRotationInRadians) * deltaZ) - (Math.Sin(playerRotationInRadians) * deltaX));

            return new float[] { outOpponentXZARound0, outOpponentXZARound90 };
        }
    }
}
