/*
 * Reads a racing sim's shared memory through a static ACR reader. Its static-info, graphics and
 * physics events feed one dashboard record and a force-feedback processor. Static info arrives
 * rarely and supplies reference values such as max RPM and tyre radius, while each graphics frame
 * is cached in a field. Each physics frame drives force feedback directly and then hands the
 * dashboard work to a background task. That task reads the cached graphics frame, so no physics
 * frame is processed until a graphics frame has arrived. It derives gear text, fuel averages,
 * pit-stop timing, spotter sides and short special screens, then publishes the record to
 * SimConnectorManager.
 */
using System;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Timers;
using System.Threading.Tasks;
using Microsoft.Win32;
using ACRSharedMemory;
using System.Linq;
using System.Windows;
using System.Linq.Expressions;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Extends SimConnector with sim-specific handling; ApplyFlags and ComputeSpotter are static
    /// and take plain values, so they can be called without an instance.
    /// </summary>
    class AssettoCorsaCompetizione : SimConnector
    {
        /// <summary>
        /// Static, so every instance shares this one reader: each construction adds its handlers to
        /// it, and Connect and Disconnect start and stop it.
        /// </summary>
        public static ACR acc = new ACR();

        public override string Banner => "/Assets/simulator_banners/ACC.png";
        public override string Name { get; protected set; } = "Assetto Corsa Competizione";
        protected override string[] ProcessNames => new string[] { "AssettoCorsa", "acs", "acc" };

        /// <summary>
        /// Latest static-info frame; the physics task reads MaxRpm from it, so it holds default
        /// values until the first static-info event.
        /// </summary>
        private StaticInfo s;

        public string flag = "";

        private Physics physicsData;

        public int gear = 0;

        /// <summary>
        /// Latest graphics frame; the physics path reads status, laps, pit state and session values
        /// from it, and _graphicsInitialized keeps that path from running before it is set.
        /// </summary>
        private Graphics g;

        private static System.Timers.Timer gearSyncTimer;
        /// <summary>
        /// Progress of the gear sweep in the physics task: states 0 to 8 count gears reached above
        /// 10000 RPM in order, and 9 is set by the gear-sync timer, after which no case matches.
        /// </summary>
        private int gearSync;
        /// <summary>
        /// Max RPM from static info, used as the divisor for the published RPM percentage; it stays
        /// 0 until static info arrives.
        /// </summary>
        private float maxRevs = 0;
        private float rpmPerc = 0;
        
        private bool _graphicsInitialized = false;
        /// <summary>
        /// Serializes the background tasks queued per physics frame so lap, fuel, pit and
        /// special-screen fields are not updated by two tasks at once.
        /// </summary>
        private readonly object _physicsLock = new object();

        // custom fuel usage calculation
        private int currentLap = 0;
        /// <summary>
        /// Fuel level at the last lap change; 0 means no baseline, so the next lap change starts a
        /// fresh baseline and clears the history.
        /// </summary>
        private double fuelInCar = 0;
        /// <summary>
        /// Fuel used per lap, newest first, trimmed to the configured number of laps.
        /// </summary>
        private List<double> fuelUsage = new List<double>();
        private double avgFuelUsage = 0;

        // map render stuff
        private string numDrivers = "0";
        private bool trackMapRecording = false;
        private bool trackMapRecordingRunning = false;
        private List<Coords> trackcoordinates = new List<Coords>();
        public class Coords
        {
            public double x;
            public double y;
            public Coords()
            {
            }
            public Coords(double x, double y)
            {
                this.x = x;
                this.y = y;
            }
        }
        private float estLapTime = 0;
        private int amountDriversInWorld = 0;

        // Pit timer
        private long pitStopStart = 0;

        // special screen test
        private int firstFrame = 0;

        /// <summary>
        /// Whether the car was in the pit box on the previous processed frame, so a stop can be
        /// timed from its first frame.
        /// </summary>
        private bool inPitStallPreviousFrame = false;

        private System.Timers.Timer specialScreenTimer;

        /// <summary>
        /// Dashboard record built up across frames; fields not set on a frame keep their previous
        /// values, and it is published at the end of each physics task.
        /// </summary>
        private SimDataStruct.DataStruct _simData = new SimDataStruct.DataStruct();
        private readonly AcFfbProcessor _ffb = new AcFfbProcessor("ACC");

        /// <summary>
        /// Installs the helper plugin, reads settings and treats any interval of 0 as unset before
        /// wiring the three reader events; the reader itself is only started later by Connect.
        /// </summary>
        public AssettoCorsaCompetizione()
        {
            SettingsManager.Read();
            // run this to trigger plugin download/update
            downloadPlugin(false);

            // Defaults applied for unset intervals: 5000 for static info and 16 for the others, in
            // the reader's interval units.
            if (SettingsManager.ActiveSettings.AC_StaticInfoInterval == 0)
            {
                SettingsManager.ActiveSettings.AC_StaticInfoInterval = 5000;
            }
            if (SettingsManager.ActiveSettings.AC_PhysicsInfoInterval == 0)
            {
                SettingsManager.ActiveSettings.AC_PhysicsInfoInterval = 16;
            }
            if (SettingsManager.ActiveSettings.AC_GraphicsInfoInterval == 0)
            {
                SettingsManager.ActiveSettings.AC_GraphicsInfoInterval = 16;
            }
            if (SettingsManager.ActiveSettings.AC_CarInfoInterval == 0)
            {
                SettingsManager.ActiveSettings.AC_CarInfoInterval = 16;
            }

            acc.StaticInfoInterval = SettingsManager.ActiveSettings.AC_StaticInfoInterval;
            // The physics interval is kept short so the force feedback follows the sim closely.
            acc.PhysicsInterval = 3;
            acc.GraphicsInterval = SettingsManager.ActiveSettings.AC_GraphicsInfoInterval;

            // Handlers are attached on every construction of this class, all to the one static
            // reader.
            acc.StaticInfoUpdated += acc_StaticInfoUpdated;
            acc.PhysicsUpdated += acc_PhysicsInfoUpdated;
            acc.GraphicsUpdated += acc_GraphicsInfoUpdated;
        }

        /// <summary>
        /// Starts the shared reader and reports success at once; frames then arrive through the
        /// event handlers.
        /// </summary>
        internal override Task<bool> Connect()
        {
            acc.Start();

            Logging.Info("Assetto Corsa Competizione: Connector loaded");

            return Task.FromResult(true);
        }

        /// <summary>
        /// Stops exit polling and the reader, then resets force feedback so no force stays applied;
        /// the returned task carries whether the reader is no longer running.
        /// </summary>
        internal override Task Disconnect()
        {
                        StopExitPolling();
acc.Stop();
            _ffb.Reset();

            Logging.Info("Assetto Corsa Competizione: Connector disconnected");

            return Task.FromResult(!acc.IsRunning);
        }

        /// <summary>
        /// Builds the one-shot timer that hides the special screen: a duration setting in seconds
        /// becomes milliseconds, so 2 gives 2000, while 0 keeps the 3000 default. The timer stays
        /// disabled until setSpecialScreen starts it.
        /// </summary>
        public void InitSpecialScreenTimer()
        {
            
            //Special screen timeout
            int specialScreenTimeout = 3000; // Initial value

            if (SettingsManager.ActiveSettings.specialScreenTimerDuration == 0)
            {
                // Special screen is disabled
            } else
            {
                specialScreenTimeout = SettingsManager.ActiveSettings.specialScreenTimerDuration * 1000;
            }

            // With AutoReset false the timer fires once per start, so each change shows the screen
            // for exactly one duration.
            specialScreenTimer = new System.Timers.Timer(specialScreenTimeout);
            specialScreenTimer.Elapsed += OnTimedEventSpecialScreen;
            specialScreenTimer.AutoReset = false;
            specialScreenTimer.Enabled = false;
        }

        /// <summary>
        /// Caches the frame for the physics path and marks graphics as available, which lets
        /// physics processing begin.
        /// </summary>
        private void acc_GraphicsInfoUpdated(object sender, GraphicsEventArgs e)
        {
            g = e.Graphics;
            _graphicsInitialized = true;
            flag = e.Graphics.Flag.ToString();
        }

        /// <summary>
        /// Stores static info and passes max RPM, suspension travel and tyre radius to the
        /// force-feedback processor as reference values for later physics frames.
        /// </summary>
        private void acc_StaticInfoUpdated(object sender, StaticInfoEventArgs e)
        {
            maxRevs = e.StaticInfo.MaxRpm;
            s = e.StaticInfo;

            // FFB reference values from the infrequent static info frame.
            _simData.carId = e.StaticInfo.CarModel;
            _simData.trackName = e.StaticInfo.Track;
            _ffb.MaxRpm = e.StaticInfo.MaxRpm;
            _ffb.SuspensionMaxTravel = e.StaticInfo.SuspensionMaxTravel;
            _ffb.TyreRadius = e.StaticInfo.TyreRadius;
        }

        /// <summary>
        /// Runs force feedback and the assist channels synchronously on each physics frame, then
        /// queues the slower dashboard work on a background task that takes the lock, so the
        /// feedback path does not wait on it.
        /// </summary>
        private void acc_PhysicsInfoUpdated(object sender, PhysicsEventArgs e)
        {
            // g is not set until the first graphics event, so physics frames before that are
            // dropped.
            if (!_graphicsInitialized)
                return;

            // Not driving: clear the force-feedback and assist channels.
            if (g.Status == AC_STATUS.AC_OFF)
            {
                // Off: feedback is reset and both assist channels are cleared so no stale ABS or
                // TC activity remains.
                _ffb.Reset();
                _simData.absLeft = _simData.absRight = 0;
                _simData.TCActive = false;
            }
            else
            {
                // Driving: force feedback and ABS / TC activity only while live.
                if (g.Status == AC_STATUS.AC_LIVE)
                    _ffb.Process(e.Physics);
                else
                    _ffb.Reset();
                // ABS percentage and TC activity are only taken while live; in any other non-off
                // status they are forced to 0 and false.
                _simData.absLeft = _simData.absRight =
                    g.Status == AC_STATUS.AC_LIVE
                        ? SimConnector.AbsPercent(e.Physics.AbsInAction != 0, e.Physics.Abs)
                        : 0f;
                _simData.TCActive = g.Status == AC_STATUS.AC_LIVE && e.Physics.TcInAction != 0;

                // Scales the sim's own feedback value by the output range of FFBManager.
                _simData.ingameFFB = e.Physics.FinalFF * FFBManager.OutputRange;

                // The lambda captures e, so each task reads the physics frame it was queued for,
                // while g is read when the task runs and may already hold a newer graphics frame.
                Task.Run(() =>
                {
                    lock (_physicsLock)
                    try
                    {
                        this.gear = e.Physics.Gear;
                        // Display
                        string gearDisplay;
                        // Maps the raw gear index to text: 0 gives R, 1 gives N, and higher values
                        // shift down by one, so a raw 4 shows 3.
                        switch (e.Physics.Gear)
                        {
                            case (0):
                                gearDisplay = "R";
                                break;
                            case (1):
                                gearDisplay = "N";
                                break;
                            default:
                                gearDisplay = (e.Physics.Gear - 1).ToString();
                                break;
                        }
                        string gear = gearDisplay;

                        // Skipped until static info has delivered a positive max RPM, which avoids
                        // dividing by zero; for example 6000 of 8000 gives 75.
                        if (s.MaxRpm > 0)
                        {
                            int maxRpm = s.MaxRpm;
                            this.rpmPerc = ((float)e.Physics.Rpms / maxRpm) * 100;
                            _simData.rpmPercentage = (int)this.rpmPerc;
                        }

                        // Runs when the completed-lap count differs from the one last seen, which
                        // is once per finished lap.
                        if (g.CompletedLaps != currentLap)
                        {

                            // calculate fuel usage
                            if (fuelInCar != 0)
                            {
                                // Example: a baseline of 50.0 and 47.5 now gives 2.5 used,
                                // inserted at index 0 so the list stays newest first.
                                double lastLapFuelUsage = fuelInCar - e.Physics.Fuel;

                                _simData.LastLapFuleUsage = lastLapFuelUsage;

                                fuelUsage.Insert(0, lastLapFuelUsage);
                                fuelInCar = e.Physics.Fuel;

                            }
                            else
                            {
                                // No baseline yet, as on the first lap or after a pit stop: the
                                // current level becomes the baseline and older laps are dropped.
                                fuelInCar = e.Physics.Fuel;
                                fuelUsage.Clear();
                            }

                            // calculate avg
                            double all = 0.0;
                            int count = fuelUsage.Count();

                            // Removes one element per lap, the oldest at the end; with a limit of
                            // 3 and four entries, the fourth is dropped before averaging.
                            if (count > SettingsManager.ActiveSettings.DashSettings.AvgFuelCalcLapAmount)
                            {
                                fuelUsage.RemoveRange(count - 1, 1);
                                count--;
                            }

                            foreach (double value in fuelUsage)
                            {
                                all += value;
                            }

                            // With an empty list count is 0 and 0.0 / 0 gives NaN, which is turned
                            // into 0 before publishing.
                            avgFuelUsage = all / count;

                            currentLap = g.CompletedLaps;

                            _simData.fuelLapTargetDelta = _simData.lastLapFuelUsage - SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                            _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                        }

                        // Being in the pit box clears the baseline, so the lap after a stop starts
                        // fresh and fuel added in the stop is not counted as usage.
                        if (g.IsInPit == 1)
                        {
                            fuelInCar = 0;
                        }

                        // Each state waits for the next raw gear above 10000 RPM, so the gears
                        // must be reached one after another. At state 8 a repeating 3000 ms timer
                        // is created, and its handler sets the state to 9.
                        switch (gearSync)
                        {
                            case (0):
                                if (e.Physics.Gear == 1 && e.Physics.Rpms > 10000) gearSync = 1;
                                break;
                            case (1):
                                if (e.Physics.Gear == 2 && e.Physics.Rpms > 10000) gearSync = 2;
                                break;
                            case (2):
                                if (e.Physics.Gear == 3 && e.Physics.Rpms > 10000) gearSync = 3;
                                break;
                            case (3):
                                if (e.Physics.Gear == 4 && e.Physics.Rpms > 10000) gearSync = 4;
                                break;
                            case (4):
                                if (e.Physics.Gear == 5 && e.Physics.Rpms > 10000) gearSync = 5;
                                break;
                            case (5):
                                if (e.Physics.Gear == 6 && e.Physics.Rpms > 10000) gearSync = 6;
                                break;
                            case (6):
                                if (e.Physics.Gear == 7 && e.Physics.Rpms > 10000) gearSync = 7;
                                break;
                            case (7):
                                if (e.Physics.Gear == 8 && e.Physics.Rpms > 10000) gearSync = 8;
                                break;
                            case (8):
                                gearSyncTimer = new System.Timers.Timer(3000);
                                gearSyncTimer.Elapsed += new ElapsedEventHandler(OnTimedEventGearSync);
                                gearSyncTimer.AutoReset = true;
                                gearSyncTimer.Enabled = true;
                                break;
                        }
                        // gear sync finish

                        _simData.runningSim = "AC";

                        _simData.gear = gear;
                        // 0.62137 converts km/h to mph when the metric setting is off.
                        _simData.speed = SettingsManager.ActiveSettings.DashSettings.metric ? e.Physics.SpeedKmh : e.Physics.SpeedKmh * 0.62137;
                        _simData.RPM = e.Physics.Rpms;
                        // Captured before tc is overwritten on the next line so the
                        // traction-control special screen below can still see the change.
                        var previousTc = _simData.tc;
                        _simData.tc = g.TC;
                        _simData.tc2 = g.TCCut;
                        _simData.fuelMix = g.EngineMap;
                        _simData.fuelLevel = e.Physics.Fuel;

                        _simData.lastLapTime = g.iLastTime;
                        _simData.currentLap = g.CompletedLaps;
                        _simData.waterTemp = g.WaterTemp;
                        _simData.lapsCompleted = g.CompletedLaps;

                        _simData.position = g.Position;
                        _simData.remainingTime = g.DriverStintTotalTimeLeft;
                        _simData.bestLapDelta = g.iDeltaLapTime;
                        _simData.currentLapTime = g.iCurrentTime;
                        _simData.throttle = e.Physics.Gas;
                        _simData.brake = e.Physics.Brake;
                        _simData.airTemp = e.Physics.AirTemp;
                        _simData.lapDistPerc = g.NormalizedCarPosition;
                        _simData.wind = g.WindSpeed;
                        // 57.2957... is 180 divided by pi, converting the wind direction from
                        // radians to degrees.
                        _simData.windDir = 57.29577951308232 * g.WindDirection;
                        _simData.trackTemp = e.Physics.RoadTemp;
                        // G-vector index 0 is published as lateral and index 2 as longitudinal
                        // acceleration.
                        _simData.latAcc = e.Physics.AccG[0];
                        _simData.longAcc = e.Physics.AccG[2];
                        _simData.onPitRoad = g.IsInPitLane == 1 ? true : false;
                        _simData.DRSActive = e.Physics.DrsEnabled;
                        // Wheel arrays are read as front-left, front-right, rear-left, rear-right
                        // at indices 0 to 3.
                        _simData.RFPressure = e.Physics.WheelsPressure[1];
                        _simData.LFPressure = e.Physics.WheelsPressure[0];
                        _simData.RRPressure = e.Physics.WheelsPressure[3];
                        _simData.LRPressure = e.Physics.WheelsPressure[2];
                        _simData.clutchPos = e.Physics.Clutch;

                        try
                        {
                            // Each tyre gets inner, middle and outer temperatures; if an array is
                            // too short the exception is swallowed, and any tyre not yet assigned
                            // keeps its previous values.
                            _simData.LFtemp = new double[3] { e.Physics.TyreTempI[0], e.Physics.TyreTempM[0], e.Physics.TyreTempO[0] };
                            _simData.RFtemp = new double[3] { e.Physics.TyreTempI[1], e.Physics.TyreTempM[1], e.Physics.TyreTempO[1] };
                            _simData.LRtemp = new double[3] { e.Physics.TyreTempI[2], e.Physics.TyreTempM[2], e.Physics.TyreTempO[2] };
                            _simData.RRtemp = new double[3] { e.Physics.TyreTempI[3], e.Physics.TyreTempM[3], e.Physics.TyreTempO[3] };
                        }
                        catch (Exception)
                        {
                        }

                        _simData.RFwear = e.Physics.TyreWear[1];
                        _simData.LFwear = e.Physics.TyreWear[0];
                        _simData.RRwear = e.Physics.TyreWear[3];
                        _simData.LRwear = e.Physics.TyreWear[2];
                        _simData.limiter = e.Physics.PitLimiterOn == 1;

                        // Flag
                        ApplyFlags(ref _simData, (int)g.Flag, g.GlobalRed);

                        bool carLeft = false;
                        bool carRight = false;
                        // The spotter only runs while live and off the pit lane; otherwise both
                        // sides stay false.
                        if (g.Status == AC_STATUS.AC_LIVE && g.IsInPitLane == 0)
                        {
                            ComputeSpotter(
                                g.CarCoordinates, g.CarID, g.ActiveCars, g.PlayerCarID,
                                e.Physics.Heading, out carLeft, out carRight);
                        }

                        _simData.pitLimiterActive = e.Physics.PitLimiterOn == 1;

                        float rpmPerc = e.Physics.Rpms;
                        // Overwrites the percentage set earlier, this time dividing by maxRevs;
                        // while maxRevs is still 0, float division gives infinity, or NaN when RPM
                        // is also 0.
                        _simData.rpmPercentage = (rpmPerc / maxRevs) * 100;

                        // The warning is set when fuel is below the configured low amount, e.g.
                        // 4.9 against 5.
                        bool lowFuelWarning = _simData.fuelLevel < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount ? true : false;
                        _simData.lowFuelWarning = lowFuelWarning;

                        _simData.carLeftActive = carLeft;
                        _simData.carRightActive = carRight;

                        if (double.IsNaN(avgFuelUsage))
                        {
                            avgFuelUsage = 0;
                        }
                        _simData.averageFuelUsage = avgFuelUsage;

                        // Rising edge of being in the box: the start time is taken only on the
                        // first frame of a stop.
                        if (g.IsInPit == 1 && !inPitStallPreviousFrame)
                        {
                            // Just came to a stop
                            pitStopStart = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds();
                        }

                        // Example: a stop starting at 1,000,000 ms and read at 1,012,500 ms shows
                        // 12500; leaving the box resets both values to 0.
                        if (g.IsInPit == 1)
                        {
                            long now = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds();
                            _simData.pitTimer = now - pitStopStart;
                        }
                        else
                        {
                            _simData.pitTimer = 0;
                            pitStopStart = 0;
                        }

                        inPitStallPreviousFrame = g.IsInPit == 1;

                        // special screens start

                        //ABS
                        if (_simData.abs != g.ABS)
                        {
                            _simData.abs = g.ABS;
                            // firstFrame is 0 until the first task finishes, so the values first
                            // read from the sim fill the fields without showing a screen; a
                            // duration of 0 disables all screens.
                            if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                            {
                                setSpecialScreen("ABS", _simData.abs.ToString());
                            }
                        }

                        // TCS
                        else if (previousTc != g.TC)
                        {
                            // As an else branch, an ABS and a TC change in the same frame show
                            // only ABS; the TC change is not shown later either, because tc was
                            // already updated and previousTc will then match.
                            _simData.tc = g.TC;
                            if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                            {
                                setSpecialScreen("Traction Control", _simData.tc.ToString());
                            }
                        }

                        // Brake Bias
                        float newBrakeBias = e.Physics.BrakeBias > 0
                            ? (e.Physics.BrakeBias * 100) - 14
                            : 0;
                        // The raw bias is scaled by 100 and has 14 subtracted, and a raw 0 stays
                        // 0, so 0.64 gives 50. This check is independent of ABS and TC, so it can
                        // replace their screen in the same frame.
                        if (_simData.brakeBias != newBrakeBias)
                        {
                            _simData.brakeBias = newBrakeBias;
                            if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                            {
                                setSpecialScreen("Brake Bias", _simData.brakeBias.ToString("0.0") + "%");
                            }
                        }

                        // Marks the first values as seen, which enables special screens from the
                        // next frame on.
                        firstFrame = 1;

                        // While the test modal is open the connector keeps computing but does not
                        // publish, so the record in SimConnectorManager is left untouched.
                        if (!SimConnectorManager.IsTestModalOpen)
                        {
                            SimConnectorManager.SimDataStruct = _simData;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Error(String.Format("ACC physics handler error: {0}",ex));
                    }
                });
            }
        }

        /// <summary>
        /// Finds the sim's python apps folder in the Steam libraries and installs four plugin files
        /// into an SRD folder there. With update true, existing files are deleted first so they are
        /// fetched again. Any exception from the registry, the library file or a download is logged
        /// and swallowed.
        /// </summary>
        public void downloadPlugin(bool update)
        {
            try
            {
                // The Steam path is read from the current user's registry; if the key is absent,
                // nothing is done.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Valve\\Steam"))
                {
                    if (key != null)
                    {
                        string dir = null;
                        Object o = key.GetValue("SteamPath");
                        Logging.Info(String.Format("Steam path detected: {0}", o));

                        // Get steam library 
                        string[] lines = File.ReadAllLines(o + "/steamapps/libraryfolders.vdf");

                        foreach (string line in lines)
                        {
                            // Lines with a backslash are treated as library entries, and the value
                            // is taken between the third and fourth quote; for a line of the form
                            // "path" "D:\\Lib", that is D:\\Lib.
                            if (line.Contains("\\"))
                            {
                                int index = 0;
                                int[] indexes = new int[4];
                                int i = line.IndexOf('"');

                                while (i != -1)
                                {
                                    indexes[index] = i;
                                    index++;
                                    i = line.IndexOf('"', i + 1);
                                }

                                string path = line.Substring((indexes[2] + 1), (indexes[3] - indexes[2] - 1));
                                // Doubled backslashes from the file are collapsed to one, and the
                                // result is turned into forward slashes, so D:\Lib becomes D:/Lib.
                                path = path.Replace("\\\\", "\\");
                                path = path.Replace("\\", "/");

                                // If several libraries contain the folder, the last one listed
                                // wins.
                                if (Directory.Exists(path + "/steamapps/common/assettocorsa/apps/python/"))
                                {
                                    dir = path + "/steamapps/common/assettocorsa/apps/python/";
                                }
                            }
                        }

                        if (dir != null)
                        {
                            // Create directories
                            if (!Directory.Exists(dir + "/SRD"))
                            {
                                Directory.CreateDirectory(dir + "/SRD");
                            }
                            if (!Directory.Exists(dir + "/SRD/stdlib"))
                            {
                                Directory.CreateDirectory(dir + "/SRD/stdlib");
                            }
                            if (!Directory.Exists(dir + "/SRD/stdlib64"))
                            {
                                Directory.CreateDirectory(dir + "/SRD/stdlib64");
                            }

                            // Update
                            if (update)
                            {
                                if (File.Exists(dir + "/SRD/SRD.py"))
                                {
                                    File.Delete(dir + "/SRD/SRD.py");
                                }
                                if (File.Exists(dir + "/SRD/SRD_shared_mem.py"))
                                {
                                    File.Delete(dir + "/SRD/SRD_shared_mem.py");
                                }
                                if (File.Exists(dir + "/SRD/stdlib/_ctypes.pyd"))
                                {
                                    File.Delete(dir + "/SRD/stdlib64/_ctypes.pyd");
                                }

                            }

                            // Only the presence of SRD.py decides whether to download; if it
                            // exists, the other three files are not checked.
                            if (!File.Exists(dir + "/SRD/SRD.py"))
                            {
                                Logging.Info("Assetto Corsa plugin downloading to: " + dir + "/SRD/");

                                string urlPy = @"https://plugins.example/srd/Plugins/AC/SRD.py";
                                string pathPy = dir + "/SRD/SRD.py";
                                // Each file uses a new WebClient; a failed download throws into
                                // the outer catch, so files after it are not fetched.
                                using (WebClient wc = new WebClient())
                                {
                                    wc.DownloadFile(urlPy, pathPy);
                                }

                                string urlShm = @"https://plugins.example/srd/Plugins/AC/SRD_shared_mem.py";
                                string pathShm = dir + "/SRD/SRD_shared_mem.py";
                                using (WebClient wc = new WebClient())
                                {
                                    wc.DownloadFile(urlShm, pathShm);
                                }

                                string url32 = @"https://plugins.example/srd/Plugins/AC/stdlib/_ctypes.pyd";
                                string path32 = dir + "/SRD/stdlib/_ctypes.pyd";
                                using (WebClient wc = new WebClient())
                                {
                                    wc.DownloadFile(url32, path32);
                                }

                                string url64 = @"https://plugins.example/srd/Plugins/AC/stdlib64/_ctypes.pyd";
                                string path64 = dir + "/SRD/stdlib64/_ctypes.pyd";
                                using (WebClient wc = new WebClient())
                                {
                                    wc.DownloadFile(url64, path64);
                                }
                            }
                            else
                            {
                                Logging.Info("Assetto Corsa plugin detected, download not necessary");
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

        // Static helpers used by the physics handler.

        internal static void ApplyFlags(ref SimDataStruct.DataStruct data, int flag, int globalRed)
        {
            // Each data field is set by comparing the same flag value; black and penalty both set
            // blackActive, and red comes only from globalRed. For example, a penalty flag with
            // globalRed 1 sets blackActive and redActive, and the other comparisons give false.
            AC_FLAG_TYPE flagType = (AC_FLAG_TYPE)flag;

            data.greenActive = flagType == AC_FLAG_TYPE.AC_GREEN_FLAG;
            data.yellowActive = flagType == AC_FLAG_TYPE.AC_YELLOW_FLAG;
            data.blueActive = flagType == AC_FLAG_TYPE.AC_BLUE_FLAG;
            data.whiteActive = flagType == AC_FLAG_TYPE.AC_WHITE_FLAG;
            data.checkeredActive = flagType == AC_FLAG_TYPE.AC_CHECKERED_FLAG;
            data.blackActive = flagType == AC_FLAG_TYPE.AC_BLACK_FLAG
                            || flagType == AC_FLAG_TYPE.AC_PENALTY_FLAG;
            data.meatballActive = flagType == AC_FLAG_TYPE.AC_ORANGE_FLAG;
            data.redActive = globalRed != 0;
        }

        /// <summary>
        /// Spotter-car detection straight from the game's CarCoordinates
        /// array (x / height / z floats per car). Cars within a ±20m ×
        /// ±6m window around the player's car are considered alongside.
        /// </summary>
        internal static void ComputeSpotter(float[] carCoordinates, int[] carIds, int activeCars,
                                            int playerCarId, float heading,
                                            out bool carLeft, out bool carRight)
        {
            // Both sides start false so that every early return reports no car alongside.
            carLeft = false;
            carRight = false;
            if (carCoordinates == null || carIds == null)
                return;

            // Keeps every index inside both arrays: 30 active cars, 60 ids and 180 coordinates
            // give 30, while 100 coordinates would cap the count at 33.
            int count = Math.Min(activeCars,
                Math.Min(carIds.Length, carCoordinates.Length / 3));

            // Locate our own car in the entry list by its id.
            int self = -1;
            // If the player id is not among the first count entries, the method returns with both
            // sides false.
            for (int i = 0; i < count; i++)
            {
                if (carIds[i] == playerCarId)
                {
                    self = i;
                    break;
                }
            }
            if (self < 0)
                return;

            // Each car takes three floats; the middle one, height, is skipped, so only x and z are
            // used.
            float px = carCoordinates[self * 3];
            float pz = carCoordinates[self * 3 + 2];

            // Rotate the world-space delta into the car's frame.
            float cos = (float)Math.Cos(-heading);
            float sin = (float)Math.Sin(-heading);

            for (int i = 0; i < count; i++)
            {
                if (i == self)
                    continue;

                float dx = carCoordinates[i * 3] - px;
                float dz = carCoordinates[i * 3 + 2] - pz;

                // Rotation by minus the heading: with heading 0, longitudinal equals dx and
                // lateral equals dz; a car at dx -5 and dz 1 is inside the window and, being below
                // -2.5, sets carRight.
                float longitudinal = cos * dx + sin * dz;
                float lateral = cos * dz - sin * dx;

                // Cars 20 or more away along the car's axis, or 6 or more across it, are ignored.
                if (Math.Abs(longitudinal) >= 20f || Math.Abs(lateral) >= 6f)
                    continue;

                // The side is chosen from the longitudinal offset; offsets from -2.5 to 2.5 set
                // neither side.
                if (longitudinal < -2.5f)
                    carRight = true;
                else if (longitudinal > 2.5f)
                    carLeft = true;
            }
        }

        /// <summary>
        /// Writes the screen text into the record and restarts the one-shot timer, creating it on
        /// first use; calling Stop before Start resets the countdown, so each new change gets a
        /// full duration.
        /// </summary>
        private void setSpecialScreen(string text, string value)
        {
            _simData.specialScreenText = text;
            _simData.specialScreenValue = value;
            _simData.specialScreenActive = true;

            if (specialScreenTimer == null) InitSpecialScreenTimer();
            specialScreenTimer.Stop();
            specialScreenTimer.Start();
        }

        //////////////// TIMERS ////////////////
        // Special screen timer
        private void OnTimedEventSpecialScreen(Object source, ElapsedEventArgs e)
        {
            // Only stop the special screen
            _simData.specialScreenActive = false;
        }


        // Gear sync timer
        private void OnTimedEventGearSync(Object source, ElapsedEventArgs e)
        {
            // State 9 has no case in the sweep switch, so the sweep stops advancing; the timer
            // keeps firing because AutoReset is true, setting the same value again.
            gearSync = 9;
        }
    }
}
