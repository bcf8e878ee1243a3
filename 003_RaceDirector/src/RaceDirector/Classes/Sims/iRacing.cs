/*
 * Connects to the iRacing SDK and turns each telemetry callback into the shared DataStruct that
 * dashboards, LEDs and force feedback read. Connect subscribes to the wrapper's events and then
 * starts it. OnSessionInfoUpdated caches the session data in `s` and derives the rev limit, lap
 * count, fuel capacity, estimated lap time and car name, which later telemetry frames depend on.
 * OnTelemetryUpdated runs FFB and ABS on the callback thread, then passes the bulk of the mapping
 * to a background task behind a try-lock: flags, warnings, fuel averages, control-change pop-ups,
 * relative and standings lists and track positions. Three one-shot timers drive the pop-up timeout
 * and the new-lap LED pulse. At the end of each callback, _simData is published to
 * SimConnectorManager unless the test modal is open.
 */
using iRacingSdkWrapper;
using iRacingSdkWrapper.Bitfields;
using RaceDirector.Classes.devices.SimDash.dashes;
using RaceDirector.Hardware;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using static iRacingSdkWrapper.SdkWrapper;
using RaceDirector.Hardware.DDUs;
using SimDataStruct;
using System.Threading.Tasks;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Simulator connector for iRacing; one instance keeps the per-session fuel, lap and timer
    /// state, while the SDK wrapper and var-table re-check flags are static because the static
    /// connect handler touches them.
    /// </summary>
    class iRacing : SimConnector
    {
        public override string Name { get; protected set; } = "iRacing";
        public override string Banner => "/Assets/simulator_banners/iRacing.png";
        /// <summary>
        /// Static so the static Connected/Disconnected handlers can reach it; Connect replaces it
        /// with a fresh wrapper each time it is called.
        /// </summary>
        private static SdkWrapper _wrapper;
        /// <summary>
        /// Any one of these process names counts as iRacing running.
        /// </summary>
        protected override string[] ProcessNames => new[] { "iRacingSim64", "iRacingSim", "iRacingSim64DX11" };
        /// <summary>
        /// Fuel used per completed lap, newest at index 0; trimmed to AvgFuelCalcLapAmount on lap
        /// change and cleared whenever there is no fuel baseline.
        /// </summary>
        private List<double> fuelUsage = new List<double>();
        /// <summary>
        /// Integer part of DriverCarSLBlinkRPM from session info; stays 0 until the first session
        /// update, and while it is 0 the float division for rpmPercentage gives infinity or NaN.
        /// </summary>
        private int maxRevs;
        /// <summary>
        /// Session number taken from the latest processed telemetry frame; used to pick the
        /// matching entry under SessionInfo Sessions.
        /// </summary>
        private int sessionNr;
        /// <summary>
        /// Lap number at the end of the last fully processed frame; a different Lap value in a new
        /// frame triggers the new-lap block.
        /// </summary>
        private int currentLap;
        /// <summary>
        /// Fuel level at the start of the current lap; 0 means no baseline, so the next lap change
        /// records a new baseline and clears the usage history instead of computing usage.
        /// </summary>
        private double fuelInCar;
        private double avgFuelUsage;
        /// <summary>
        /// DriverCarEstLapTime in seconds, used as the full-lap length when CalculateRelative wraps
        /// gaps around the start/finish line.
        /// </summary>
        private float estLapTime;
        private string numDrivers = "0";
        private DataStruct _simData = new DataStruct();
        /// <summary>
        /// One-shot timer that clears both pop-up screen flags when it elapses.
        /// </summary>
        private System.Timers.Timer specialScreenTimer;
        /// <summary>
        /// One-shot 500 ms timer that turns newLapStarted on after a lap change.
        /// </summary>
        private System.Timers.Timer newLapTimerDelay;
        /// <summary>
        /// One-shot timer that turns newLapStarted off; it starts together with the delay timer, so
        /// the LED flag is on from 0.5 s until the timer duration.
        /// </summary>
        private System.Timers.Timer newLapTimer;
        /// <summary>
        /// 0 until the first telemetry callback has queued its task; pop-up screens are only raised
        /// once it is non-zero, so the initial load of control values does not show pop-ups.
        /// </summary>
        private int firstFrame = 0;
        private string _previousGear = "";
        /// <summary>
        /// Computes force-feedback torque from raw telemetry each frame; reset on disconnect.
        /// </summary>
        private readonly IRacingFfbProcessor _ffb = new IRacingFfbProcessor();
        /// <summary>
        /// Delay before the second var-table read after a connect.
        /// </summary>
        private const int VarTableRecheckDelayMs = 5000;
        /// <summary>
        /// Set by the static connect handler and cleared by the first telemetry frame past the
        /// deadline.
        /// </summary>
        private static bool _varTableRecheckPending = false;
        /// <summary>
        /// Environment.TickCount value at which the deferred var-table refresh becomes due.
        /// </summary>
        private static int _varTableRecheckAtTick = 0;

        // Telemetry rate monitoring
        private System.Diagnostics.Stopwatch _telemetryRateTimer = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Reset to zero on disconnect along with the rate and log counter below.
        /// </summary>
        private int _telemetryPacketCount = 0;
        private double _currentTelemetryRate = 0.0;
        private int _telemetryRateLogCounter = 0;

        /// <summary>
        /// Latest session info; null until the first SessionInfoUpdated, and every block that reads
        /// driver names, results or track data is skipped while it is null.
        /// </summary>
        private SdkWrapper.SessionInfoUpdatedEventArgs s = null;
        /// <summary>
        /// Last flag diagnostic line written, so the same line is logged only once.
        /// </summary>
        private string _lastFlagDiag = "";
        /// <summary>
        /// Taken with TryEnter by each background task; a frame whose task cannot get it is dropped
        /// rather than queued.
        /// </summary>
        private readonly object _telemetryLock = new object();

        /// <summary>
        /// Allocates 64 driver slots, one per car index scanned in the telemetry loops, plus 15
        /// relative and 15 standings slots, then creates the timers.
        /// </summary>
        public iRacing()
        {
            _simData.driverInfo_DDU10 = new SimDataStruct.DriverInfo[64];
            _simData.relativeInfo_DDU10 = new SimDataStruct.Relative[15];
            _simData.standingsInfo_DDU10 = new SimDataStruct.Standings[15];

            // Reads SettingsManager.ActiveSettings as it stands at construction, before Connect
            // calls SettingsManager.Read, so the timer duration comes from whatever settings are
            // already loaded.
            InitSpecialScreenTimer();
        }

        /// <summary>
        /// Returns true right after starting the wrapper, without waiting for the sim to be
        /// running; data arrives later through the event handlers.
        /// </summary>
        internal override Task<bool> Connect()
        {
            // Load settings from file
            SettingsManager.Read();

            // Handlers are attached before Start so no Connected or first telemetry event is
            // raised without a subscriber.
            _wrapper = new SdkWrapper();
            _wrapper.TelemetryUpdated += OnTelemetryUpdated;
            _wrapper.SessionInfoUpdated += OnSessionInfoUpdated;
            _wrapper.Connected += OnSimulatorConnected;
            _wrapper.Disconnected += OnSimulatorDisconnected;
            // Request high frequency updates for FFB - iRacing default is 60Hz, we want 360Hz for smooth FFB
            _wrapper.TelemetryUpdateFrequency = 360;
            // Start begins the wrapper's own polling; from here the four handlers can fire on
            // wrapper threads.
            _wrapper.Start();
            Logging.Info($"iRacing: Connector loaded");

            _wrapper.PrintAllTelemetryVariables();

            return Task.FromResult(true);
        }

        /// <summary>
        /// Stops exit polling and the wrapper, clears rate counters and FFB state, and reports
        /// success as the wrapper no longer being connected.
        /// </summary>
        internal override Task Disconnect()
        {
            StopExitPolling();
            _wrapper.Stop();

            // Stop telemetry rate monitoring
            if (_telemetryRateTimer.IsRunning)
            {
                _telemetryRateTimer.Stop();
                Logging.Info($"iRacing: Telemetry rate monitoring stopped. Final rate: {_currentTelemetryRate:F1} Hz");
            }
            _telemetryPacketCount = 0;
            _currentTelemetryRate = 0.0;
            _telemetryRateLogCounter = 0;

            // Clear FFB state so a stale torque doesn't linger after disconnect.
            _ffb.Reset();
            // Runs after the processor reset, so any effect still playing on the wheel is stopped
            // as well as the stored torque.
            FFBManager.StopAllEffects();

            Logging.Info($"iRacing: Connector disconnected");
            // The result reflects IsConnected as read right after Stop.
            return Task.FromResult(!_wrapper.IsConnected);
        }

        /// <summary>
        /// Function gets called when connected to a sim.
        /// </summary>
        static void OnSimulatorConnected(object sender, EventArgs e)
        {
            // Only logs whether the sim is running; the wrapper state is read through the static
            // field.
            Logging.Info(_wrapper.IsRunning
                    ? $"iRacing: Connected and running"
                    : $"iRacing: Connecting and not running");

            // Try right away — if telemetry is already
            // live (e.g. user re-selected an already-running iRacing from the
            // dropdown manually) the read succeeds and we skip the timer.
            IRacingVarTable.Refresh(_wrapper, "connect", logUnchanged: true);
            // Schedules a second var-table read 5 s later, checked by OnTelemetryUpdated; the
            // deadline is compared by subtraction so it survives TickCount wrapping past
            // int.MaxValue.
            _varTableRecheckAtTick = Environment.TickCount + VarTableRecheckDelayMs;
            _varTableRecheckPending = true;
        }

        /// <summary>
        /// Logging only; no connector state is cleared here.
        /// </summary>
        static void OnSimulatorDisconnected(object sender, EventArgs e)
        {
            Logging.Info(_wrapper.IsRunning
                    ? $"iRacing: Disconnected, waiting for simulator"
                    : $"iRacing: Disconnected and not running");
        }

        /// <summary>
        /// Special Screen is to create a timer that triggers on any function that we defined somewhere above.
        /// This way we can at any time start a timer and subsequently inform the display class.
        /// </summary>
        private void InitSpecialScreenTimer()
        {
            // Default of 3000 ms; a non-zero specialScreenTimerDuration is taken as seconds, so a
            // setting of 2 gives 2000 ms for both the pop-up and the new-lap timer.
            int timerDuration = 3000;

            if (SettingsManager.ActiveSettings.specialScreenTimerDuration != 0)
                timerDuration = SettingsManager.ActiveSettings.specialScreenTimerDuration * 1000;

            specialScreenTimer = new System.Timers.Timer(timerDuration);
            specialScreenTimer.Elapsed += new ElapsedEventHandler(OnTimedEventSpecialScreen);
            specialScreenTimer.AutoReset = false;
            specialScreenTimer.Enabled = false;

            // Enabled at creation, so this timer and newLapTimer fire once after construction as
            // well as after each later lap change.
            newLapTimerDelay = new System.Timers.Timer(500);
            newLapTimerDelay.Elapsed += new ElapsedEventHandler(OnTimedEventNewLapDelay);
            newLapTimerDelay.AutoReset = false;
            newLapTimerDelay.Enabled = true;

            // Shares the pop-up duration, so with the default the new-lap flag goes off 3 s after
            // the lap change.
            newLapTimer = new System.Timers.Timer(timerDuration);
            newLapTimer.Elapsed += new ElapsedEventHandler(OnTimedEventNewLap);
            newLapTimer.AutoReset = false;
            newLapTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on the wrapper thread for each telemetry sample; the parts before and after
        /// Task.Run are written every frame, while the background part may be skipped when the
        /// previous frame is still running.
        /// </summary>
        private void OnTelemetryUpdated(object sender, TelemetryUpdatedEventArgs e)
        {
            // Deferred var-table re-check: ~5 s after each connect,
            // re-populate the catalogue if the initial read came back empty.
            // Self-clears once it's set (regardless of whether the retry
            // succeeded), so a genuinely-unavailable table doesn't re-trigger
            // forever.
            if (_varTableRecheckPending &&
                unchecked(Environment.TickCount - _varTableRecheckAtTick) >= 0)
            {
                // Cleared before the refresh, so the re-check runs once per connect whether or not
                // the refresh finds the table.
                _varTableRecheckPending = false;
                IRacingVarTable.Refresh(_wrapper, "5 s after connect", logUnchanged: true);
            }

            // FFB from raw signals — see IRacingFfbProcessor.
            try { _ffb.Process(_wrapper, e); } catch { }
            // Read on the callback thread before the task is queued, so ingameFFB below gets this
            // frame's torque even when the task is dropped.
            var gt3Torque = _ffb.BaseTorque;

            // ABS Percent from BrakeABSactive
            _simData.absLeft = _simData.absRight = SimConnector.AbsPercent(
                _wrapper.GetTelemetryValue<bool>("BrakeABSactive")?.Value == true);

            // Run UI and processing in a separate thread to completely isolate from telemetry timing
            Task.Run(() => { if (!System.Threading.Monitor.TryEnter(_telemetryLock)) return; try
            {
                // Any exception in the mapping is logged and ends the rest of this frame,
                // including the currentLap update at the end.
                try
                {

                    //get telemetry and read them into variables
                    string currentGear = ((e.TelemetryInfo.Gear.Value == -1) ? "R" : ((e.TelemetryInfo.Gear.Value == 0) ? "N" : (e.TelemetryInfo.Gear.Value).ToString()));

                    // Runs before lastLapTime and bestLapTime are overwritten below; the stored
                    // best lap is in milliseconds, so dividing by 1000 makes the delta seconds
                    // minus seconds.
                    if (e.TelemetryInfo.LapLastLapTime.Value != _simData.lastLapTime)
                        _simData.bestLapDeltaPreviousLap = e.TelemetryInfo.LapLastLapTime.Value - _simData.bestLapTime / 1000;

                    _simData.runningSim = Name;
                    _simData.gear = currentGear;
                    _previousGear = currentGear;
                    // m/s times 3.6 gives km/h, times 0.62137 gives mph; 50 m/s is 180 km/h or
                    // about 111.8 mph.
                    _simData.speed = SettingsManager.ActiveSettings.DashSettings.metric ? ((e.TelemetryInfo.Speed.Value * 3.6)) : ((e.TelemetryInfo.Speed.Value * 3.6) * 0.62137);
                    _simData.RPM = e.TelemetryInfo.RPM.Value;
                    _simData.fuelMix = e.TelemetryInfo.dcFuelMixture.Value;
                    // Battery fraction 0 to 1 stored as a percentage.
                    _simData.battery = e.TelemetryInfo.EnergyERSBatteryPct.Value * 100;
                    _simData.fuelLevel = e.TelemetryInfo.FuelLevel.Value;
                    // Lap times are stored in milliseconds while the SDK delivers seconds; 92.5 s
                    // becomes 92500.
                    _simData.lastLapTime = e.TelemetryInfo.LapLastLapTime.Value * 1000;
                    _simData.bestLapTime = e.TelemetryInfo.LapBestLapTime.Value * 1000;
                    _simData.waterTemp = e.TelemetryInfo.WaterTemp.Value;
                    _simData.waterPressure = e.TelemetryInfo.WaterLevel.Value / 14.503774f;
                    _simData.oilPressure = e.TelemetryInfo.OilPress.Value;
                    _simData.fuelPressure = e.TelemetryInfo.FuelPress.Value;
                    _simData.currentLap = e.TelemetryInfo.Lap.Value;
                    _simData.lapsCompleted = e.TelemetryInfo.LapCompleted.Value;
                    _simData.position = e.TelemetryInfo.PlayerCarPosition.Value;
                    _simData.remainingTime = e.TelemetryInfo.SessionTimeRemain.Value;
                    // Placeholder only; the warning chain further down always replaces this text
                    // in the same frame.
                    _simData.engineWarnings = e.TelemetryInfo.EngineWarnings.Value.ToString();
                    _simData.bestLapDelta = e.TelemetryInfo.LapDeltaToSessionBestLap.Value;
                    _simData.lastLapDelta = e.TelemetryInfo.LapDeltaToSessionLastlLap.Value;
                    _simData.currentLapTime = e.TelemetryInfo.LapCurrentLapTime.Value * 1000;
                    _simData.fuelHour = e.TelemetryInfo.FuelUsePerHour.Value;
                    _simData.oilTemp = e.TelemetryInfo.OilTemp.Value;
                    _simData.throttle = e.TelemetryInfo.Throttle.Value * 100;
                    _simData.brake = e.TelemetryInfo.Brake.Value * 100;
                    _simData.airTemp = e.TelemetryInfo.AirTemp.Value;
                    _simData.lapDistPerc = e.TelemetryInfo.LapDistPct.Value;
                    _simData.otherLapDistPerc = e.TelemetryInfo.CarIdxLapDistPct.Value;
                    _simData.brakeBiasFine = e.TelemetryInfo.dcBrakeBiasFine.Value;
                    _simData.wind = (e.TelemetryInfo.WindVel.Value / 3.6);
                    _simData.windDir = (57.29577951308232 * e.TelemetryInfo.WindDir.Value);
                    // Fog level 0 to 1 turned into visibility percent; fog 0.25 gives 75.
                    _simData.visibility = (100f - (e.TelemetryInfo.FogLevel.Value * 100));
                    _simData.humidity = (e.TelemetryInfo.RelativeHumidity.Value * 100);
                    _simData.trackTemp = e.TelemetryInfo.TrackTempCrew.Value;
                    _simData.latAcc = e.TelemetryInfo.LatAccel.Value;
                    _simData.longAcc = e.TelemetryInfo.LongAccel.Value;
                    _simData.onPitRoad = e.TelemetryInfo.OnPitRoad.Value;
                    _simData.otherOnPitRoad = e.TelemetryInfo.CarIdxOnPitRoad.Value;
                    _simData.DRSActive = e.TelemetryInfo.DrsStatus.Value;
                    _simData.MGUKDeployMode = e.TelemetryInfo.dcMGUKDeployMode.Value;
                    _simData.EnergyERSBatteryPct = e.TelemetryInfo.EnergyERSBatteryPct.Value;
                    _simData.voltage = e.TelemetryInfo.Voltage.Value;
                    _simData.powerSteer = e.TelemetryInfo.dpPowerSteering.Value;
                    _simData.RFBrakePressure = e.TelemetryInfo.RFbrakeLinePress.Value;
                    _simData.LFBrakePressure = e.TelemetryInfo.LFbrakeLinePress.Value;
                    _simData.RRBrakePressure = e.TelemetryInfo.RRbrakeLinePress.Value;
                    _simData.LRBrakePressure = e.TelemetryInfo.LRbrakeLinePress.Value;
                    _simData.RFPressure = e.TelemetryInfo.RFPressure.Value;
                    _simData.LFPressure = e.TelemetryInfo.LFPressure.Value;
                    _simData.RRPressure = e.TelemetryInfo.RRPressure.Value;
                    _simData.LRPressure = e.TelemetryInfo.LRPressure.Value;
                    _simData.clutchPos = e.TelemetryInfo.Clutch.Value;
                    _simData.incidents = e.TelemetryInfo.PlayerCarDriverIncidentCount.Value;
                    _simData.drs = e.TelemetryInfo.DrsStatus.Value;
                    // Percent of the blink RPM; 7200 RPM with maxRevs 8000 gives 90.
                    _simData.rpmPercentage = (e.TelemetryInfo.RPM.Value / maxRevs) * 100;

                    SessionFlag sessionFlags = e.TelemetryInfo.SessionFlags.Value;
                    EngineWarning engineWarning = e.TelemetryInfo.EngineWarnings.Value;

                    // CarLeftRight is read by name from the wrapper rather than through
                    // TelemetryInfo.
                    TelemetryValue<int> carLeftRight = _wrapper.GetTelemetryValue<int>("CarLeftRight");
                    int sideFlagVal = carLeftRight.Value;

                    // Green counts only when neither the one-lap-to-green nor the green-held bit
                    // is set alongside it.
                    _simData.greenActive = sessionFlags.Contains(SessionFlags.Green) && !sessionFlags.Contains(SessionFlags.OneLapToGreen) && !sessionFlags.Contains(SessionFlags.GreenHeld);
                    // Either the steady or the waving yellow bit lights the yellow flag.
                    _simData.yellowActive = sessionFlags.Contains(SessionFlags.Yellow) || sessionFlags.Contains(SessionFlags.YellowWaving);
                    _simData.checkeredActive = sessionFlags.Contains(SessionFlags.Checkered);

                    // [SIMPRES] Log flag transitions with raw session-flag value, session state
                    // and in-garage flag so we can see exactly what the Checkered bit is doing
                    // on a finish line. Only logs when the line changes (avoids spam).
                    try
                    {
                        // Raw values are read separately for the log line; a failure here is
                        // logged and does not affect the flag values.
                        int flagsRaw = _wrapper.GetTelemetryValue<int>("SessionFlags").Value;
                        int sessionState = _wrapper.GetTelemetryValue<int>("SessionState").Value;
                        bool inGarage = _wrapper.GetTelemetryValue<bool>("IsInGarage").Value;
                        bool isReplay = _wrapper.GetTelemetryValue<bool>("IsReplayPlaying").Value;
                        string diag =
                            $"flags=0x{flagsRaw:X8} [{sessionFlags}] checkered={_simData.checkeredActive} sessionState={sessionState} " +
                            $"sessionNum={e.TelemetryInfo.SessionNum.Value} onTrack={e.TelemetryInfo.IsOnTrack.Value} garage={inGarage} replay={isReplay}";
                        // The string holds every logged field, so any change in them writes one
                        // new line and repeated frames write nothing.
                        if (diag != _lastFlagDiag)
                        {
                            _lastFlagDiag = diag;
                            Logging.Info($"[SIMPRES-IR] {DateTime.Now:HH:mm:ss.fff} {diag}");
                        }
                    }
                    catch (Exception dex)
                    {
                        Logging.Info($"[SIMPRES-IR] diag failed: {dex.Message}");
                    }
                    _simData.blueActive = sessionFlags.Contains(SessionFlags.Blue);
                    _simData.whiteActive = sessionFlags.Contains(SessionFlags.White);
                    _simData.meatballActive = sessionFlags.Contains(SessionFlags.Repair);

                    // Only the side values 2, 4 and 5 light the left indicator and 3, 4 and 6 the
                    // right one; 4 lights both.
                    _simData.carLeftActive = sideFlagVal == 2 || sideFlagVal == 4 || sideFlagVal == 5;
                    _simData.carRightActive = sideFlagVal == 3 || sideFlagVal == 4 || sideFlagVal == 6;

                    _simData.pitLimiterActive = engineWarning.Contains(EngineWarnings.PitSpeedLimiter);
                    // Best lap plus the live delta to it, in ms; 90.0 s plus 0.5 s gives 90500.
                    _simData.predictedLapTime = (e.TelemetryInfo.LapBestLapTime.Value + e.TelemetryInfo.LapDeltaToSessionBestLap.Value) * 1000;

                    _simData.ewEngineStalled = engineWarning.Contains(EngineWarnings.EngineStalled);
                    _simData.ewFuelPressure = engineWarning.Contains(EngineWarnings.FuelPressureWarning);
                    _simData.ewOilPressure = engineWarning.Contains(EngineWarnings.OilPressureWarning);
                    _simData.ewWaterTemp = engineWarning.Contains(EngineWarnings.WaterTemperatureWarning);
                    _simData.ewRevLimiterActive = engineWarning.Contains(EngineWarnings.RevLimiterActive);

                    // Only the first matching warning is shown, in the order stalled, fuel
                    // pressure, oil pressure, water temperature; the rev limiter gets a flag but
                    // no text.
                    if (engineWarning.Contains(EngineWarnings.EngineStalled))
                    {
                        _simData.engineWarnings = "STALLED";
                    }
                    else if (engineWarning.Contains(EngineWarnings.FuelPressureWarning))
                    {
                        _simData.engineWarnings = "FUEL PRESSURE";
                    }
                    else if (engineWarning.Contains(EngineWarnings.OilPressureWarning))
                    {
                        _simData.engineWarnings = "OIL PRESSURE";
                    }
                    else if (engineWarning.Contains(EngineWarnings.WaterTemperatureWarning))
                    {
                        _simData.engineWarnings = "WATER TEMP";
                    }
                    else
                    {
                        _simData.engineWarnings = "";
                    }

                    //iRacing gives deployMode in float value, we have to check it and convert it to string
                    if (e.TelemetryInfo.dcMGUKDeployMode.Value == 5)
                    {
                        if (_simData.deployMode != "1 NODLY")
                        {
                            _simData.deployMode = "1 NODLY";
                            if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                            {
                                setSpecialScreen("No Deploy", "1", "#0000FF", "#FFFFFF");
                            }
                        }
                    }
                    else if (e.TelemetryInfo.dcMGUKDeployMode.Value == 0)
                    {
                        if (_simData.deployMode != "2 QUAL")
                        {
                            _simData.deployMode = "2 QUAL";
                            if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                            {
                                setSpecialScreen("Qualifying", "2", "#0000FF", "#FFFFFF");
                            }
                        }
                    }
                    else if (e.TelemetryInfo.dcMGUKDeployMode.Value == 1)
                    {
                        if (_simData.deployMode != "3 ATTCK")
                        {
                            _simData.deployMode = "3 ATTCK";
                            if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                            {
                                setSpecialScreen("Attack", "3", "#0000FF", "#FFFFFF");
                            }
                        }
                    }
                    else if (e.TelemetryInfo.dcMGUKDeployMode.Value == 2)
                    {
                        if (_simData.deployMode != "4 BALCD")
                        {
                            _simData.deployMode = "4 BALCD";
                            if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                            {
                                setSpecialScreen("Balanced", "4", "#0000FF", "#FFFFFF");
                            }
                        }
                    }
                    else if (e.TelemetryInfo.dcMGUKDeployMode.Value == 3)
                    {
                        if (_simData.deployMode != "5 BUILD")
                        {
                            _simData.deployMode = "5 BUILD";
                            if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                            {
                                setSpecialScreen("Build", "5", "#0000FF", "#FFFFFF");
                            }
                        }
                    }

                    var tempsLF = new double[3];
                    tempsLF[0] = e.TelemetryInfo.LFtempM.Value;
                    tempsLF[1] = e.TelemetryInfo.LFtempM.Value;
                    tempsLF[2] = e.TelemetryInfo.LFtempM.Value;

                    var tempsRF = new double[3];
                    tempsRF[0] = e.TelemetryInfo.RFtempM.Value;
                    tempsRF[1] = e.TelemetryInfo.RFtempM.Value;
                    tempsRF[2] = e.TelemetryInfo.RFtempM.Value;

                    var tempsLR = new double[3];
                    tempsLR[0] = e.TelemetryInfo.LRtempM.Value;
                    tempsLR[1] = e.TelemetryInfo.LRtempM.Value;
                    tempsLR[2] = e.TelemetryInfo.LRtempM.Value;

                    var tempsRR = new double[3];
                    tempsRR[0] = e.TelemetryInfo.RRtempM.Value;
                    tempsRR[1] = e.TelemetryInfo.RRtempM.Value;
                    tempsRR[2] = e.TelemetryInfo.RRtempM.Value;

                    // Leaving the track resets the gear counter and both fuel-target deltas, so
                    // the running total restarts on the next stint.
                    if(!e.TelemetryInfo.IsOnTrack.Value)
                    {
                        _simData.gearSync = 0;
                        _simData.fuelLapTargetDeltaTotal = 0;
                        _simData.fuelLapTargetDelta = 0;
                    }
                    
                    // Counts upshifts made at over 40 % throttle, over 10000 RPM and with clutch
                    // at 1, one gear at a time; with gearSync 2, selecting gear 3 under those
                    // conditions makes it 3.
                    if (e.TelemetryInfo.Gear.Value == (_simData.gearSync + 1) && _simData.throttle > 40 && _simData.RPM > 10000.0 && _simData.clutchPos == 1)
                    {
                        _simData.gearSync++;
                    }

                    bool rpmWarningActive = _simData.rpmPercentage > 95;
                    bool lowFuelWarningActive = _simData.fuelLevel < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount;

                    _simData.lowFuelWarning = lowFuelWarningActive;
                    _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;

                    // Lap change against the last processed frame: restarts the LED timers and
                    // updates fuel figures.
                    if (e.TelemetryInfo.Lap.Value != currentLap)
                    {
                        // Both timers start together; the delay turns the flag on at 500 ms and
                        // the other turns it off at the timer duration.
                        newLapTimerDelay.Start();
                        newLapTimer.Start();

                        if (fuelInCar != 0)
                        {
                            // Usage is fuel at lap start minus fuel now; 50.0 L at the start and
                            // 47.5 L now inserts 2.5 at the front.
                            double tmpFuelUsage = fuelInCar - e.TelemetryInfo.FuelLevel.Value;
                            _simData.LastLapFuleUsage = tmpFuelUsage;
                            fuelUsage.Insert(0, tmpFuelUsage);
                            _simData.lastLapFuelUsage = tmpFuelUsage;
                            fuelInCar = e.TelemetryInfo.FuelLevel.Value;
                        }
                        else
                        {
                            // No baseline yet (first lap or after pit road): record the level and
                            // drop the old history so stale laps do not mix in.
                            fuelInCar = e.TelemetryInfo.FuelLevel.Value;
                            fuelUsage.Clear();
                        }

                        var tempCount = fuelUsage.Count();
                        // Removes the last, oldest entry, one per lap; with a cap of 5 and 6
                        // entries index 5 is dropped.
                        if (tempCount > SettingsManager.ActiveSettings.DashSettings.AvgFuelCalcLapAmount)
                        {
                            fuelUsage.RemoveRange(tempCount - 1, 1);
                            tempCount = tempCount - 1;
                        }

                        double total = fuelUsage.Sum();
                        // Mean of the stored laps; [2.5, 2.4, 2.6] gives 2.5. With an empty list
                        // this is 0/0 and stores NaN, while fuelLapsLeft is only updated when
                        // there is at least one lap.
                        avgFuelUsage = total / tempCount;
                        _simData.averageFuelUsage = avgFuelUsage;
                        if (tempCount > 0)
                            _simData.fuelLapsLeft = fuelInCar / avgFuelUsage;
                        // Last lap's usage minus the configured target, added to a running total
                        // that is reset only when the car is off track.
                        _simData.fuelLapTargetDelta = _simData.lastLapFuelUsage - SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                        _simData.fuelLapTargetDeltaTotal = _simData.fuelLapTargetDeltaTotal + _simData.fuelLapTargetDelta;
                    }

                    // Pit road clears the baseline, which keeps a refuel from entering the average
                    // as negative usage; the next lap change starts a new baseline.
                    if (e.TelemetryInfo.OnPitRoad.Value == true)
                    {
                        fuelInCar = 0;
                    }

                    sessionNr = e.TelemetryInfo.SessionNum.Value;

                    // else-if chain: at most one control change is stored and shown per frame; any
                    // other changed control still differs from its stored value and is picked up
                    // on a following frame.
                    if (_simData.abs != e.TelemetryInfo.dcABS.Value)
                    {
                        _simData.abs = e.TelemetryInfo.dcABS.Value;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            // Commas are replaced so values formatted in decimal-comma cultures
                            // show a dot.
                            setSpecialScreen("ABS", _simData.abs.ToString().Replace(",", "."), "#0000FF", "#FFFFFF");
                        }
                    }
                    else if (_simData.tc != e.TelemetryInfo.dcTractionControl.Value)
                    {
                        _simData.tc = e.TelemetryInfo.dcTractionControl.Value;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("Traction Control", _simData.tc.ToString(), "#0000FF", "#FFFFFF");
                        }
                    }
                    else if (_simData.tc2 != e.TelemetryInfo.dcTractionControl2.Value)
                    {
                        _simData.tc2 = e.TelemetryInfo.dcTractionControl2.Value;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("Traction Control 2", _simData.tc2.ToString(), "#0000FF", "#FFFFFF");
                        }
                    }
                    else if (_simData.brakeBias != e.TelemetryInfo.dcBrakeBias.Value)
                    {
                        _simData.brakeBias = e.TelemetryInfo.dcBrakeBias.Value;
                        _simData.brakeBiasFine = e.TelemetryInfo.dcBrakeBiasFine.Value;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            // Shows coarse plus fine bias with one decimal; the second call also
                            // sets the secondary screen, overwriting the colours just set.
                            setSpecialScreen("Brake Bias", (_simData.brakeBias + _simData.brakeBiasFine).ToString("0.0").Replace(",", "."), "#0000FF", "#FFFFFF");
                            setSpecialScreen2((_simData.brakeBias + _simData.brakeBiasFine).ToString("0.0").Replace(",", "."), "#000000", "#FAFB65");
                        }
                    }
                    else if (_simData.throttleShape != e.TelemetryInfo.dcThrottleShape.Value)
                    {
                        _simData.throttleShape = e.TelemetryInfo.dcThrottleShape.Value;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("Throttle shape", _simData.throttleShape.ToString(), "#0000FF", "#FFFFFF");
                        }
                    }
                    else if (_simData.diffEntry != e.TelemetryInfo.dcDiffEntry.Value)
                    {
                        _simData.diffEntry = e.TelemetryInfo.dcDiffEntry.Value;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("Entry", _simData.diffEntry.ToString().Replace(",", "."), "#FF0000", "#FFFFFF");
                        }
                    }
                    else if (_simData.diffMiddle != e.TelemetryInfo.dcDiffMiddle.Value)
                    {
                        _simData.diffMiddle = e.TelemetryInfo.dcDiffMiddle.Value;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("Diff Mid", _simData.diffMiddle.ToString().Replace(",", "."), "#7878FF", "#000000");
                        }
                    }
                    else if (_simData.diffExit != e.TelemetryInfo.dcDiffExit.Value)
                    {
                        _simData.diffExit = e.TelemetryInfo.dcDiffExit.Value;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("Diff Hspd", _simData.diffExit.ToString().Replace(",", "."), "#0000FF", "#FFFFFF");
                        }
                    }
                    else if (_simData.engineBrake != e.TelemetryInfo.dcEngineBraking.Value)
                    {
                        _simData.engineBrake = e.TelemetryInfo.dcEngineBraking.Value;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("EB", _simData.engineBrake.ToString().Replace(",", "."), "#0000FF", "#FFFFFF");
                        }

                    }

                    // Both counters advance on every iteration below, so they always end at 64 and
                    // pos[x] is either x or 999.
                    int relativeValue = 0;
                    int c2 = 0;

                    // pos marks cars in the world, posTable cars with a positive F2Time; 999 marks
                    // a skipped slot in both.
                    var pos = new int[64];
                    var posTable = new int[64];
                    for (int x = 0; x < 64; x++)
                    {
                        if (e.TelemetryInfo.CarIdxTrackSurface.Value[x] != TrackSurfaces.NotInWorld)
                        {
                            pos[relativeValue] = x;
                            relativeValue++;
                        }
                        else
                        {
                            pos[relativeValue] = 999;
                            relativeValue++;
                        }

                        //idxF2time to set leader and positions
                        if (e.TelemetryInfo.CarIdxF2Time.Value[x] > 0.0)
                        {
                            posTable[c2] = x;
                            c2++;
                        }
                        else
                        {
                            posTable[c2] = 999;
                            c2++;
                        };
                    }

                    try
                    {
                        // Needs session info for names and is skipped while the relative list is
                        // locked elsewhere.
                        if (relativeValue > 0 && s != null && !Globals.relativeLockList)
                        {
                            // The player's car index, used to read the player's estimated time and
                            // to find the player in the list.
                            int playerID = int.Parse(s.SessionInfo["DriverInfo"]["DriverCarIdx"].Value);

                            trackMap.relative.Clear();
                            trackMap_ddu10.relative.Clear();
                            for (int i = 0; i < 64; i++)
                            {
                                if (pos[i] != 999)
                                {
                                    string opponentShortName;
                                    string opponentFName;
                                    // Names are cut to 15 characters for the small relative view
                                    // and 24 for the DDU10 view.
                                    if (s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", pos[i]]["UserName"].Value.Length > 15)
                                    {
                                        opponentShortName = s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", pos[i]]["UserName"].Value.Substring(0, 15);
                                    }
                                    else
                                    {
                                        opponentShortName = s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", pos[i]]["UserName"].Value;
                                    }

                                    if (s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", pos[i]]["UserName"].Value.Length > 24)
                                    {
                                        opponentFName = s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", pos[i]]["UserName"].Value.Substring(0, 24);
                                    }
                                    else
                                    { 
                                        opponentFName = s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", pos[i]]["UserName"].Value; 
                                    }

                                    // Opponents are listed only off pit road and with RPM above
                                    // zero; the player is added by the next branch even when in
                                    // the pits.
                                    if (e.TelemetryInfo.CarIdxOnPitRoad.Value[pos[i]] == false && e.TelemetryInfo.CarIdxRPM.Value[pos[i]] > 0.0)
                                    {
                                        // Signed gap in seconds from the player; positive means
                                        // the opponent is ahead on track.
                                        float relative = CalculateRelative(e.TelemetryInfo.CarIdxEstTime.Value[playerID], e.TelemetryInfo.CarIdxEstTime.Value[pos[i]], estLapTime);

                                        trackMap.relative.Add(new devices.SimDash.dashes.Relative(pos[i], relative, opponentShortName, e.TelemetryInfo.CarIdxClassPosition.Value[pos[i]]));
                                        trackMap_ddu10.relative.Add(new devices.SimDash.dashes.Relative_ddu10(pos[i], relative, opponentFName, e.TelemetryInfo.CarIdxClassPosition.Value[pos[i]]));
                                    }
                                    else if (pos[i] == playerID)
                                    {
                                        float relative = CalculateRelative(e.TelemetryInfo.CarIdxEstTime.Value[playerID], e.TelemetryInfo.CarIdxEstTime.Value[pos[i]], estLapTime);
                                        trackMap.relative.Add(new devices.SimDash.dashes.Relative(pos[i], relative, s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", pos[i]]["UserName"].Value,
                                            e.TelemetryInfo.CarIdxClassPosition.Value[pos[i]]));
                                        trackMap_ddu10.relative.Add(new devices.SimDash.dashes.Relative_ddu10(pos[i], relative, s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", pos[i]]["UserName"].Value,
                                            e.TelemetryInfo.CarIdxClassPosition.Value[pos[i]]));
                                    }
                                }
                            }

                            // The DDU10 list is only sorted when that hardware is enabled.
                            if (HardwareManager.IsHardwareEnabled(typeof(DDU10)))
                            {
                                trackMap_ddu10.sortRelative();
                            }

                            // Sorted by relative, largest first, so cars ahead come before the
                            // player and cars behind after.
                            trackMap.relative.Sort((x, y) => y.relative.CompareTo(x.relative));

                            // Neighbours come from the sorted list: the entry before the player
                            // has the larger relative and fills the car-ahead fields, the entry
                            // after fills the car-behind fields.
                            var index = trackMap.relative.FindIndex(a => a.id == playerID);
                            float playerRelative = e.TelemetryInfo.CarIdxEstTime.Value[playerID];

                            if (index != -1 && trackMap.relative.Count > 1)
                            {
                                var indexBehind = index > 0 ? index - 1 : -1;
                                var indexInFront = index < trackMap.relative.Count - 1 ? index + 1 : -1;

                                if (indexBehind >= 0)
                                {
                                    int opponentID = trackMap.relative[indexBehind].id;
                                    int opponentPosition = trackMap.relative[indexBehind].position;
                                    float opponentRelative = e.TelemetryInfo.CarIdxEstTime.Value[opponentID];

                                    _simData.carAheadDelta = CalculateRelative(playerRelative, opponentRelative, estLapTime);
                                    try
                                    {
                                        // Looks up the results entry by the relative entry's class
                                        // position in the current session; a missing entry or
                                        // parse failure is ignored and the previous lap times
                                        // stay.
                                        _simData.carAheadBestLaptime = (float.Parse(s.SessionInfo["SessionInfo"]["Sessions"]["SessionNum", sessionNr]["ResultsPositions"]["Position", opponentPosition]["FastestTime"].Value, System.Globalization.CultureInfo.InvariantCulture)) * 1000;
                                        _simData.carAheadLastLaptime = (float.Parse(s.SessionInfo["SessionInfo"]["Sessions"]["SessionNum", sessionNr]["ResultsPositions"]["Position", opponentPosition]["LastTime"].Value, System.Globalization.CultureInfo.InvariantCulture)) * 1000;
                                    }
                                    catch { }
                                }

                                if (indexInFront >= 0)
                                {
                                    int opponentID = trackMap.relative[indexInFront].id;
                                    int opponentPosition = trackMap.relative[indexInFront].position;
                                    float opponentRelative = e.TelemetryInfo.CarIdxEstTime.Value[opponentID];

                                    _simData.carBehindDelta = CalculateRelative(playerRelative, opponentRelative, estLapTime);
                                    try
                                    {
                                        _simData.carBehindBestLaptime = (float.Parse(s.SessionInfo["SessionInfo"]["Sessions"]["SessionNum", sessionNr]["ResultsPositions"]["Position", opponentPosition]["FastestTime"].Value, System.Globalization.CultureInfo.InvariantCulture)) * 1000;
                                        _simData.carBehindLastLaptime = (float.Parse(s.SessionInfo["SessionInfo"]["Sessions"]["SessionNum", sessionNr]["ResultsPositions"]["Position", opponentPosition]["LastTime"].Value, System.Globalization.CultureInfo.InvariantCulture)) * 1000;
                                    }
                                    catch { }
                                }
                            }

                            // Cuts the sorted list to a window around the player; with 10 entries
                            // and the player at index 5, the first 3 are removed, the player moves
                            // to index 2 and the list keeps 5 entries. With the player at index 0,
                            // only the first 5 stay.
                            if (index != -1 && trackMap.relative.Count > 5)
                            {
                                switch (index)
                                {
                                    case 1:
                                        trackMap.relative.RemoveRange(index + 4, trackMap.relative.Count - (index + 4));
                                        break;
                                    case 2:
                                        trackMap.relative.RemoveRange(index + 3, trackMap.relative.Count - (index + 3));
                                        break;
                                    default:
                                        if (index > 2 && index < trackMap.relative.Count - 2)
                                        {
                                            trackMap.relative.RemoveRange(0, index - 2);
                                            index = trackMap.relative.FindIndex(a => a.id == playerID);
                                            trackMap.relative.RemoveRange(index + 3, trackMap.relative.Count - (index + 3));
                                        }
                                        else if (index == trackMap.relative.Count - 2)
                                        {
                                            trackMap.relative.RemoveRange(0, index - 2);
                                        }
                                        else if (index == trackMap.relative.Count - 1)
                                        {
                                            trackMap.relative.RemoveRange(0, index - 3);
                                        }
                                        else if (index == trackMap.relative.Count)
                                        {
                                            trackMap.relative.RemoveRange(0, index - 4);
                                        }
                                        else if (index == 0)
                                        {
                                            trackMap.relative.RemoveRange(5, trackMap.relative.Count - 5);
                                        }
                                        else if (index == -1)
                                        {
                                            trackMap.relative.RemoveRange(5, trackMap.relative.Count - 5);
                                        }
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Error(ex.ToString());
                    }


                    // Standings for the DDU10: every car with a non-zero F2Time, listed with its
                    // overall position.
                    try
                    {
                        if (c2 > 0 && s != null)
                        {
                            // Cleared only when there is data to rebuild from; otherwise the
                            // previous table stays.
                            trackMap_ddu10.timeTable.Clear();
                            for (int i = 0; i < 64; i++)
                            {
                                if (posTable[i] != 999)
                                {
                                    if (e.TelemetryInfo.CarIdxF2Time.Value[posTable[i]] != 0.0)
                                    {
                                        string sName = "";

                                        if (s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", posTable[i]]["UserName"].Value.Length > 13)
                                        {
                                            sName = s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", posTable[i]]["UserName"].Value.Substring(0, 13);
                                        }
                                        else
                                        {
                                            sName = s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", posTable[i]]["UserName"].Value;
                                        }

                                        string opponentFName = "";
                                        if (s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", posTable[i]]["UserName"].Value.Length > 24)
                                        {
                                            opponentFName = s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", posTable[i]]["UserName"].Value.Substring(0, 24);
                                        }
                                        else
                                        {
                                            opponentFName = s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", posTable[i]]["UserName"].Value;
                                        }

                                        trackMap_ddu10.timeTable.Add(new devices.SimDash.dashes.TimeTable_ddu10(opponentFName,
                                            e.TelemetryInfo.CarIdxF2Time.Value[posTable[i]], posTable[i], e.TelemetryInfo.CarIdxPosition.Value[posTable[i]]));
                                    }
                                }
                            }
                        }

                        if (HardwareManager.IsHardwareEnabled(typeof(DDU10)))
                        {
                            trackMap_ddu10.sortTimeTable();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Error(ex.ToString());
                    }

                    // Track-wide values and map positions; needs session info and is skipped while
                    // the location list is locked elsewhere.
                    if (s != null && !Globals.trackLocationLockList)
                    {
                        //get pitspeedlimit
                        string PitSpeedLimit = s.SessionInfo["WeekendInfo"]["TrackPitSpeedLimit"].Value;
                        // Takes the two characters just before the first dot, so a limit written
                        // as 72.00 gives 72; text with fewer than two characters before the dot
                        // throws and ends this frame through the outer catch.
                        int index = PitSpeedLimit.IndexOf(".");
                        var PitSpeedLimit2 = float.Parse(PitSpeedLimit.Substring(index - 2, 2));
                        _simData.pitSpeedLimit = PitSpeedLimit2;

                        trackMap.trackLocation.Clear();
                        trackMap_ddu10.trackLocation.Clear();

                        _simData.playerID = int.Parse(s.SessionInfo["DriverInfo"]["DriverCarIdx"].Value);
                        _simData.trackName = s.SessionInfo["WeekendInfo"]["TrackName"].Value;

                        // A per-track XML named after TrackName is used when present, otherwise
                        // default.xml from the same folder.
                        string trackResourceFile = AppDomain.CurrentDomain.BaseDirectory + @"Settings\Tracks\iRacing\" + _simData.trackName + ".xml";
                        if (!File.Exists(trackResourceFile))
                        {
                            _simData.resourceName = AppDomain.CurrentDomain.BaseDirectory + @"Settings\Tracks\iRacing\default.xml";
                        }
                        else
                        {
                            _simData.resourceName = trackResourceFile;
                        }

                        numDrivers = s.SessionInfo["WeekendInfo"]["WeekendOptions"]["NumStarters"].Value;
                        _simData.numDrivers = int.Parse(numDrivers);

                        _simData.sessionType = s.SessionInfo["SessionInfo"]["Sessions"]["SessionNum", sessionNr]["SessionType"].Value;

                        // Offline testing forces the driver count to 1 whatever NumStarters says.
                        if (_simData.sessionType == "Offline Testing")
                        {
                            relativeValue = 1;
                            _simData.numDrivers = 1;
                        }

                        // Rebuilds the track map; slots for cars not in the world are cleared to
                        // id -1, while in-world cars with no UserName entry keep whatever the slot
                        // held before.
                        for (int x = 0; x < 64; x++)
                        {
                            if (pos[x] != 999)
                            {
                                // Check if opponent info is available.
                                var driverTmp = s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", pos[x]]["UserName"];
                                if (driverTmp.TryGetValue(out string opponentName))
                                {
                                    int opponentCarID = Int32.Parse(s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", pos[x]]["CarIdx"].Value);
                                    string opponentCode = GetInitials(s.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", pos[x]]["UserName"].Value);
                                    float opponentLocation = e.TelemetryInfo.CarIdxLapDistPct.Value[pos[x]];
                                    bool opponentOnPitRoad = e.TelemetryInfo.CarIdxOnPitRoad.Value[pos[x]];

                                    trackMap.trackLocation.Add(new devices.SimDash.dashes.TrackLocation(opponentCarID, opponentLocation,
                                        opponentName, opponentOnPitRoad));

                                    // The DDU10 slot index is the car index, so slot x always
                                    // describes car x.
                                    _simData.driverInfo_DDU10[x].id = x;
                                    _simData.driverInfo_DDU10[x].initials = GetInitials(opponentName);
                                    _simData.driverInfo_DDU10[x].onPitRoad = opponentOnPitRoad;
                                    _simData.driverInfo_DDU10[x].trackLocation = opponentLocation;
                                }
                            }
                            else
                            {
                                _simData.driverInfo_DDU10[x].id = -1;
                                _simData.driverInfo_DDU10[x].initials = "";
                                _simData.driverInfo_DDU10[x].onPitRoad = true;
                                _simData.driverInfo_DDU10[x].trackLocation = 0;
                            }
                        }
                    }

                    // Written last, so a frame that throws earlier repeats the lap-change handling
                    // on the next frame.
                    currentLap = e.TelemetryInfo.Lap.Value;
                }
                catch (Exception ex)
                {
                    Logging.Error(ex.ToString());
                }
            } finally { System.Threading.Monitor.Exit(_telemetryLock); } });

            // Set on the callback thread after the task is queued, so the first frame's task may
            // see either value.
            if (firstFrame == 0)
            {
                firstFrame = 1;
            }

            // Written on the callback thread every frame, so FFB-related fields stay current even
            // when the background task is dropped.
            _simData.ingameFFB = gt3Torque;

            _simData.steeringWheelAngle = e.TelemetryInfo.SteeringWheelAngle.Value;
            _simData.yawRate = e.TelemetryInfo.YawRate.Value;
            _simData.lateralAccel = e.TelemetryInfo.LatAccel.Value; // For FFB lookahead

            // A new array each frame, ordered LF, RF, LR, RR.
            _simData.rumblePitch = new float[] {
                e.TelemetryInfo.TireLF_RumblePitch.Value,
                e.TelemetryInfo.TireRF_RumblePitch.Value,
                e.TelemetryInfo.TireLR_RumblePitch.Value,
                e.TelemetryInfo.TireRR_RumblePitch.Value
            };

            // Publishing is held back while the test modal is open, so the published data is not
            // replaced by live telemetry meanwhile.
            if (!SimConnectorManager.IsTestModalOpen)
            {
                SimConnectorManager.SimDataStruct = _simData;
            }
        }

        /// <summary>
        /// read sessioninfo to give us a few values for calculating
        /// </summary>
        private void OnSessionInfoUpdated(object sender, SdkWrapper.SessionInfoUpdatedEventArgs e)
        {
            IRacingVarTable.Refresh(_wrapper, "session info update");

            // Stored before parsing, so the telemetry task gets the new session info even if a
            // parse below fails; any failure in this body is swallowed and the fields keep their
            // earlier values.
            s = e;
            try
            {
                //get maximum RPM of given car to calculate the light percentages 
                string blinkRpm = e.SessionInfo["DriverInfo"]["DriverCarSLBlinkRPM"].Value;

                // Keeps the text before the first dot; 7250.000 gives 7250.
                string[] blinkRpmParts = blinkRpm.Split('.');

                maxRevs = int.Parse(blinkRpmParts[0]);

                //with the session number we dynamically get the amount of laps in a race
                var lapAmount = e.SessionInfo["SessionInfo"]["Sessions"]["SessionNum", sessionNr]["SessionLaps"];
                // sessionNr comes from the latest telemetry frame; an unlimited session shows the
                // infinity sign.
                _simData.lapAmount = lapAmount.Value == "unlimited" ? "∞" : lapAmount.Value;

                //max fuel in liters
                string maxFuel = e.SessionInfo["DriverInfo"]["DriverCarFuelMaxLtr"].Value;
                _simData.maxFuel = float.Parse(maxFuel, System.Globalization.CultureInfo.InvariantCulture);

                //estimated laptime used for the relative view
                string estLap = s.SessionInfo["DriverInfo"]["DriverCarEstLapTime"].Value;
                // Parsed with the invariant culture, so the dot separator works under any local
                // culture.
                estLapTime = float.Parse(estLap, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture);

                // Extract car name from session info for the player's car
                try
                {
                    // The car is only re-identified when its screen name changes, so the
                    // shift-point warning is checked once per new car; a failure here is logged as
                    // a warning and the rest still applies.
                    int playerCarIdx = int.Parse(e.SessionInfo["DriverInfo"]["DriverCarIdx"].Value);
                    string carScreenName = e.SessionInfo["DriverInfo"]["Drivers"]["CarIdx", playerCarIdx]["CarScreenName"].Value;
                    if (!string.IsNullOrEmpty(carScreenName) && _simData.carId != carScreenName)
                    {
                        _simData.carId = carScreenName;
                        Logging.Info($"iRacing: Car identified as '{carScreenName}'");

                        // Check if car has shift point data
                        if (!CarShiftPointDatabase.HasCarData(carScreenName))
                        {
                            ShiftLightWarningManager.NotifyUnknownCar(carScreenName);
                        }
                        else
                        {
                            ShiftLightWarningManager.ClearWarning();
                        }
                    }
                }
                catch (Exception carEx)
                {
                    Logging.Warn($"iRacing: Could not extract car name: {carEx.Message}");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Activate special screen that needs a mandatory first parameter "text".
        /// </summary>
        private void setSpecialScreen(string text, string value)
        {
            _simData.specialScreenText = text;
            _simData.specialScreenValue = value;
            _simData.specialScreenActive = true;

            // Stop then Start restarts the countdown, so a newer pop-up gets the full duration
            // instead of ending with the previous one.
            specialScreenTimer.Stop();
            specialScreenTimer.Start();
        }

        /// <summary>
        /// Activate special screen that overloads the function with text, background and textcolor options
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
        /// Activate special screen that only needs values and background and textcolor options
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
        /// Switch off the special screen after timer has elapsed, or new screen took it over.
        /// Switch off special screen2 after timer has elapsed, or new screen took it over.
        /// </summary>
        private void OnTimedEventSpecialScreen(Object source, ElapsedEventArgs e)
        {
            _simData.specialScreenActive = false;
            _simData.specialScreen2Active = false;
        }

        /// <summary>
        /// Function is used for the blinking NEWLAP LED
        /// </summary>
        private void OnTimedEventNewLapDelay(Object source, ElapsedEventArgs e)
        {
            _simData.newLapStarted = true;
        }

        /// <summary>
        /// Function is used for the blinking NEWLAP LED
        /// </summary>
        private void OnTimedEventNewLap(Object source, ElapsedEventArgs e)
        {
            _simData.newLapStarted = false;
        }

        /// <summary>
        /// Function to calculate relative field
        /// </summary>
        private static float CalculateRelative(float playerRelative, float opponentRelative, float estLapTime)
        {
            if (opponentRelative > playerRelative)
            {
                float direct = opponentRelative - playerRelative;
                float wrap = (estLapTime - opponentRelative + playerRelative);

                if (direct < wrap)
                {
                    return direct;
                }
                else
                {
                    return wrap * -1;
                }
            }
            else
            {
                float direct = playerRelative - opponentRelative;
                float wrap = (estLapTime - playerRelative + opponentRelative);

                if (direct < wrap)
                {
                    return direct * -1;
                }
                else
                {
                    return wrap;
                }
            }
        }

        /// <summary>
        /// Function to get only initials out of fullname
        /// </summary>
        private static string GetInitials(string name)
        {
            int start = 0;
            int length = name.Length;
            int foundPos = 0;
            int lastFoundPos = 0;
            // Walks every space to remember the last one; a trailing space makes count 0, IndexOf
            // returns -1 and the loop ends.
            while (start <= length)
            {
                int count = length - start;
                foundPos = name.IndexOf(" ", start, count);
                if (foundPos == -1)
                {
                    break;
                }
                lastFoundPos = foundPos;
                start = foundPos + 1;
            }
            return name.Length - (lastFoundPos + 1) > 2 ? name.Substring(lastFoundPos + 1, 3) : name.Substring(lastFoundPos + 1);
        }
    }
}
