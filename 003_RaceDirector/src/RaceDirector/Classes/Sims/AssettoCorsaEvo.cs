/*
 * Connects the dashboard to Assetto Corsa EVO through a shared-memory reader. The constructor sets
 * polling intervals and subscribes to static, graphics and physics events, and Connect and
 * Disconnect start and stop the reader. Static and graphics events only cache the latest
 * snapshots. The physics event does the work: it checks that graphics data has arrived and the
 * session is live, feeds force feedback synchronously, then queues a thread-pool task. That task
 * runs under a lock, fills one telemetry record with gear text, fuel per lap, pit timing and tyre
 * data, and publishes it. Changes to ABS, traction control or brake bias briefly raise a special
 * screen that a one-shot timer clears.
 */
using ACRSharedMemory;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace RaceDirector.Classes.Sims
{
    internal class AssettoCorsaEvo : SimConnector
    {
        public override string Banner => "/Assets/simulator_banners/ACE.png";
        public override bool HasCarSelection => false;
        protected override string[] ProcessNames => new string[] { "AssettoCorsaEVO" };

        #region ACEVO GLOBALS
        /// <summary>
        /// Static, so every instance shares one reader, and each constructor call adds that
        /// instance's handlers to the reader's events.
        /// </summary>
        public static ACRSharedMemory.ACEvo ace = new ACRSharedMemory.ACEvo();

        private StaticInfoEvo s;
        private PhysicsEvo physicsData;
        /// <summary>
        /// Latest graphics snapshot, read by every physics frame; its contents are only meaningful
        /// once _graphicsInitialized is true.
        /// </summary>
        private GraphicsEvo g;
        #endregion
        #region OUR GLOBALS
        public string flag = "";
        public int gear = 0;
        private float maxRevs = 0f;
        private float rpmPerc = 0f;

        /// <summary>
        /// Set by the first graphics event; until then physics events are dropped, so g is never
        /// read before it holds game data.
        /// </summary>
        private bool _graphicsInitialized = false;

        /// <summary>
        /// Last TotalLapCount seen; a different value on a physics frame marks a lap boundary.
        /// </summary>
        private int currentLap = 0;
        /// <summary>
        /// Fuel at the start of the current lap; 0 means no baseline yet, so the next boundary only
        /// records a baseline and clears the history.
        /// </summary>
        private double fuelInCar = 0;
        /// <summary>
        /// Per-lap fuel use, newest first, because each lap is inserted at index 0.
        /// </summary>
        private List<double> fuelUsage = new List<double>();
        private double avgFuelUsage = 0;

        private string numDrivers = "0";

        //Track coordinates
        private bool trackMapRecording = false;
        private bool trackMapRecordingRunning = false;

        private List<Coords> trackcoordinates = new List<Coords>();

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

        private float estLapTime = 0f; // what pc thinks about lap time

        private int amountDriversInWorld = 0;

        /// <summary>
        /// Unix milliseconds when the car entered the pit box, or 0 while it is elsewhere.
        /// </summary>
        private long pitStopStart = 0;

        /// <summary>
        /// Stays 0 until one physics frame finishes, so the first values read for ABS, TC and brake
        /// bias never raise a special screen.
        /// </summary>
        private int firstFrame = 0;

        /// <summary>
        /// Pit-box state from the previous frame, used to detect the frame on which the car enters
        /// the box.
        /// </summary>
        private bool inPitStallPreviousFrame;

        private System.Timers.Timer specialScreenTimer;

        /// <summary>
        /// Serializes the queued physics tasks, which Task.Run may otherwise run concurrently when
        /// events arrive faster than they finish.
        /// </summary>
        private readonly object _physicsLock = new object();

        #endregion

        public override string Name { get; protected set; } = "Assetto Corsa EVO";

        /// <summary>
        /// A zero interval setting is treated as unset, and the default is written back into the
        /// active settings. Physics polling is fixed at 3 ms, whatever AC_PhysicsInfoInterval
        /// holds.
        /// </summary>
        public AssettoCorsaEvo()
        {
            SettingsManager.Read();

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

            AssettoCorsaEvo.ace.StaticInfoInterval = SettingsManager.ActiveSettings.AC_StaticInfoInterval;
            AssettoCorsaEvo.ace.StaticInfoUpdated += acc_StaticInfoUpdated;

            AssettoCorsaEvo.ace.PhysicsInterval = 3;
            AssettoCorsaEvo.ace.PhysicsUpdated += acc_PhysicsInfoUpdated;

            AssettoCorsaEvo.ace.GraphicsInterval = SettingsManager.ActiveSettings.AC_GraphicsInfoInterval;
            AssettoCorsaEvo.ace.GraphicsUpdated += acc_GraphicsInfoUpdated;
        }

        /// <summary>
        /// Reports success as soon as the reader is started; it does not wait for the game to be
        /// running.
        /// </summary>
        internal override Task<bool> Connect()
        {
            ace.Start();
            Logging.Info($"Assetto Corsa EVO: Connector loaded");

            return Task.FromResult(true);
        }

        /// <summary>
        /// The result is true only when the reader says it is no longer running after Stop.
        /// </summary>
        internal override Task Disconnect()
        {
            StopExitPolling();

            ace.Stop();
            _ffb.Reset(); // loslassen falls waehrend eines Spiels getrennt wird
            Logging.Info($"Assetto Corsa EVO: Connector disconnected");

            return Task.FromResult(ace.IsRunning == false);
        }

        /// <summary>
        /// Fed on the event thread for every live physics frame and reset whenever the car is not
        /// live or the connector disconnects.
        /// </summary>
        private readonly AcEvoFfbProcessor _ffb = new AcEvoFfbProcessor();

        /// <summary>
        /// Telemetry record written by the physics task and the special-screen methods, and
        /// assigned to SimConnectorManager.SimDataStruct at the end of each frame.
        /// </summary>
        SimDataStruct.DataStruct _simData = new SimDataStruct.DataStruct();

        /// <summary>
        /// The interval is the configured seconds times 1000, e.g. 2 gives 2000 ms; a setting of 0
        /// keeps 3000 ms.
        /// </summary>
        public void InitSpecialScreenTimer()
        {
            int interval = 3000;
            if (SettingsManager.ActiveSettings.specialScreenTimerDuration != 0)
            {
                interval = SettingsManager.ActiveSettings.specialScreenTimerDuration * 1000;
            }

            // create timers with default(startup) properties
            specialScreenTimer = new System.Timers.Timer(interval);
            // subscribe to timer event
            specialScreenTimer.Elapsed += OnTimedEventSpecialScreen;
            // One-shot: it fires once per Start, so restarting it pushes back the moment the
            // screen is hidden.
            specialScreenTimer.AutoReset = false;
            specialScreenTimer.Enabled = false;
        }

        /// <summary>
        /// Caches the graphics snapshot that physics frames read, and passes the limiter state
        /// straight to force feedback.
        /// </summary>
        private void acc_GraphicsInfoUpdated(object sender, GraphicsEvoEventArgs e)
        {
            g = e.Graphics;

            _graphicsInitialized = true;
            _ffb.RpmLimiterOn = e.Graphics.IsRpmLimiterOn;
        }

        /// <summary>
        /// Keeps the static snapshot and copies the track name into the telemetry record.
        /// </summary>
        private void acc_StaticInfoUpdated(object sender, StaticInfoEvoEventArgs e)
        {
            s = e.StaticInfo;
            _simData.trackName = e.StaticInfo.Track;
        }

        private void acc_PhysicsInfoUpdated(object sender, PhysicsEvoEventArgs e)
        {
            // capturing args by reference to lambda
            PhysicsEvoEventArgs args = e;

            if (!_graphicsInitialized) return; // wait until the first graphics event arrives

            // Outside a live session, force feedback is released and ABS/TC indicators are cleared
            // so they don't stay lit.
            if (g.Status != ACEVO_STATUS.ACEVO_LIVE)
            {
                _ffb.Reset();
                _simData.absLeft = _simData.absRight = 0;
                _simData.TCActive = false;
                return;
            }

            // All-zero RPM, speed and fuel is taken as no car loaded, and is handled like a
            // non-live session.
            if (args.Physics.Rpms == 0 && args.Physics.SpeedKmh == 0f && args.Physics.Fuel == 0f)
            {
                _ffb.Reset();
                _simData.absLeft = _simData.absRight = 0;
                _simData.TCActive = false;
                return;
            }

            _ffb.Process(args.Physics);

            // Vibration above 0.05 counts as ABS working and is passed to AbsPercent; at or below
            // it the strength passed is 0.
            const float absVibrationActiveVel = 0.05f;

            bool vibrationPresent = args.Physics.AbsVibrations > absVibrationActiveVel;
            _simData.absRight = _simData.absLeft =
                AbsPercent(args.Physics.AbsInAction != 0 || vibrationPresent || g.AbsActive,
                    vibrationPresent ? args.Physics.AbsVibrations : 0f);
            _simData.TCActive = args.Physics.TcInAction != 0 || g.TcActive;
            // Half the wheel's lock-to-lock range is converted to radians, so SteerAngle is read
            // as radians. E.g. 900 degrees gives 7.854 rad, and a SteerAngle of 3.927 submits 0.5.
            if (_graphicsInitialized && g.SteerDegrees > 0)
                FFBManager.SubmitGameWheelPosition(
                    args.Physics.SteerAngle / (g.SteerDegrees * 0.5 * Math.PI / 180.0));
            _simData.ingameFFB = args.Physics.FinalFF * FFBManager.OutputRange;

            // Everything below runs off the event thread; the handler returns at once, and tasks
            // queued this way may finish in any order.
            _ = Task.Run(() =>
            {
                lock (_physicsLock)
                try
                {
                    gear = args.Physics.Gear;

                    int currentMaxRpm = args.Physics.CurrentMaxRpm;
                    if (currentMaxRpm > 0)
                    {
                        rpmPerc = (float)args.Physics.Rpms / currentMaxRpm * 100f;
                        _simData.rpmPercentage = (int)rpmPerc;
                    }
                    // Lap boundary: fuel at the previous boundary minus fuel now is the last lap's
                    // use. E.g. 50.0 then 47.5 records 2.5 and makes 47.5 the new baseline.
                    if (g.TotalLapCount != currentLap)
                    {
                        // Compute used fuel for current lap
                        if (fuelInCar != 0)
                        {
                            double usedFuelLastLap = fuelInCar - args.Physics.Fuel;
                            _simData.LastLapFuleUsage = usedFuelLastLap;
                            fuelUsage.Insert(0, usedFuelLastLap);
                            fuelInCar = args.Physics.Fuel;
                        }
                        else
                        {
                            fuelInCar = args.Physics.Fuel;
                            fuelUsage.Clear();
                        }

                        // Compute average fuel usage
                        double sum = 0;
                        int count = fuelUsage.Count();
                        // Only one entry is trimmed per boundary, the oldest at the end of the
                        // list, since each boundary adds at most one.
                        if (count > SettingsManager.ActiveSettings.DashSettings.AvgFuelCalcLapAmount)
                        {
                            fuelUsage.RemoveRange(count - 1, 1);
                            count -= 1;
                        }
                        foreach (var num in fuelUsage)
                        {
                            sum += num;
                        }

                        // With an empty history this is 0/0, which yields NaN; NaN is replaced by
                        // 0 before it is published.
                        avgFuelUsage = sum / count;
                        currentLap = g.TotalLapCount;

                        _simData.fuelLapTargetDelta = _simData.lastLapFuelUsage - SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                        _simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
                    }

                    // In the pit box the baseline is cleared, so after refuelling the next
                    // boundary starts a fresh history instead of counting added fuel as negative
                    // use.
                    if (g.CarLocation == ACEVO_CAR_LOCATION.ACEVO_PIT_BOX)
                    {
                        fuelInCar = 0;
                    }

                    // gearSync rises by one each time the next gear in order (game values 1 to 8)
                    // is reached above 10000 RPM. At 8 a timer is created that sets it to 9 after
                    // 3 s.
                    if (gearSync < 8)
                    {
                        if (args.Physics.Gear == gearSync + 1 && args.Physics.Rpms > 10000)
                            gearSync++;
                    }
                    else if (gearSync == 8)
                    {
                        InitGearSyncTimer();
                    }

                    string gearString = "";
                    // Game gear 0 is reverse and 1 is neutral, so displayed gears are offset by
                    // one, e.g. game 4 shows "3".
                    switch (args.Physics.Gear)
                    {
                        case 0:
                            gearString = "R";
                            break;
                        case 1:
                            gearString = "N";
                            break;
                        default:
                            gearString = (args.Physics.Gear - 1).ToString();
                            break;
                    }
                    _simData.runningSim = "AC";

                    _simData.gear = gearString;
                    // 0.62137 converts km/h to mph when the dash is not set to metric.
                    _simData.speed = SettingsManager.ActiveSettings.DashSettings.metric ? args.Physics.SpeedKmh : args.Physics.SpeedKmh * 0.62137;
                    _simData.RPM = args.Physics.Rpms;
                    _simData.tc2 = 0;
                    _simData.fuelMix = 0;
                    _simData.fuelLevel = g.FuelLiterCurrentQuantity;
                    _simData.waterTemp = args.Physics.WaterTemp;
                    _simData.position = (int)g.CurrentPos;
                    _simData.remainingTime = 0;
                    _simData.bestLapDelta = g.DeltaTimeMs;
                    _simData.currentLapTime = g.CurrentLapTimeMs;
                    _simData.throttle = args.Physics.Gas;
                    _simData.brake = args.Physics.Brake;
                    _simData.airTemp = args.Physics.AirTemp;
                    _simData.lapDistPerc = g.Npos; //ratio
                    _simData.wind = 0;
                    _simData.windDir = 0;
                    _simData.trackTemp = args.Physics.RoadTemp;
                    // AccG index 0 is read as lateral and index 2 as longitudinal.
                    _simData.latAcc = args.Physics.AccG[0];
                    _simData.longAcc = args.Physics.AccG[2];
                    _simData.onPitRoad = g.CarLocation == ACEVO_CAR_LOCATION.ACEVO_PIT_LANE || g.CarLocation == ACEVO_CAR_LOCATION.ACEVO_PIT_BOX;
                    _simData.DRSActive = args.Physics.DrsEnabled;
                    // Wheel arrays are ordered left front, right front, left rear, right rear,
                    // hence the crossed indices for the right side.
                    _simData.RFPressure = args.Physics.WheelsPressure[1];
                    _simData.LFPressure = args.Physics.WheelsPressure[0];
                    _simData.RRPressure = args.Physics.WheelsPressure[3];
                    _simData.LRPressure = args.Physics.WheelsPressure[2];
                    _simData.clutchPos = args.Physics.Clutch;
                    // Any exception from the tyre temperature arrays is swallowed, so the rest of
                    // the frame still runs and the previous temperatures stay in the record.
                    try
                    {
                        _simData.LFtemp = new double[3] { args.Physics.TyreTempI[0], args.Physics.TyreTempM[0], args.Physics.TyreTempO[0] };
                        _simData.RFtemp = new double[3] { args.Physics.TyreTempI[1], args.Physics.TyreTempM[1], args.Physics.TyreTempO[1] };
                        _simData.LRtemp = new double[3] { args.Physics.TyreTempI[2], args.Physics.TyreTempM[2], args.Physics.TyreTempO[2] };
                        _simData.RRtemp = new double[3] { args.Physics.TyreTempI[3], args.Physics.TyreTempM[3], args.Physics.TyreTempO[3] };
                    }
                    catch (Exception)
                    {
                    }
                    _simData.RFwear = args.Physics.TyreWear[1];
                    _simData.LFwear = args.Physics.TyreWear[0];
                    _simData.RRwear = args.Physics.TyreWear[3];
                    _simData.LRwear = args.Physics.TyreWear[2];
                    _simData.limiter = args.Physics.PitLimiterOn == 1;

                    bool driverLeft = false;
                    bool driverRight = false;
                    _simData.pitLimiterActive = args.Physics.PitLimiterOn == 1;

                    float rpm = args.Physics.Rpms;
                    // Overwrites the integer percentage above with the unrounded value, e.g. 7200
                    // of 8000 RPM gives 90.
                    if (currentMaxRpm > 0) _simData.rpmPercentage = rpm / currentMaxRpm * 100f;
                    bool lowFuel = _simData.fuelLevel < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount;
                    _simData.lowFuelWarning = lowFuel;
                    _simData.carLeftActive = driverLeft;
                    _simData.carRightActive = driverRight;
                    if (double.IsNaN(avgFuelUsage))
                    {
                        avgFuelUsage = 0;
                    }
                    _simData.averageFuelUsage = avgFuelUsage;

                    // Entry edge: the start time is set only on the first frame in the box, so the
                    // timer is not restarted while the car stays there.
                    if (g.CarLocation == ACEVO_CAR_LOCATION.ACEVO_PIT_BOX && inPitStallPreviousFrame == false)
                    {
                        DateTimeOffset now = DateTimeOffset.UtcNow;
                        pitStopStart = now.ToUnixTimeMilliseconds();
                    }

                    // pitTimer counts elapsed milliseconds since entering the box; leaving it
                    // zeroes both the timer and the start time.
                    if (g.CarLocation == ACEVO_CAR_LOCATION.ACEVO_PIT_BOX)
                    {
                        DateTimeOffset now = DateTimeOffset.UtcNow;

                        _simData.pitTimer = now.ToUnixTimeMilliseconds() - pitStopStart;
                    }
                    else
                    {
                        _simData.pitTimer = 0;
                        pitStopStart = 0;
                    }

                    inPitStallPreviousFrame = g.CarLocation == ACEVO_CAR_LOCATION.ACEVO_PIT_BOX;

                    // ABS, TC and brake bias raise a special screen only when the value changes,
                    // after the first frame, and while a display duration is configured.
                    int abs = g.AbsActive ? 1 : 0;
                    if (_simData.abs != abs)
                    {
                        _simData.abs = abs;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("ABS", _simData.abs.ToString());
                        }
                    }

                    int tc = g.TcActive ? 1 : 0;
                    if (_simData.tc != tc)
                    {
                        _simData.tc = tc;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("Traction Control", _simData.tc.ToString());
                        }
                    }

                    // Bias is scaled from a fraction to a percentage, e.g. 0.565 shows "56.5%".
                    float brakeBias = args.Physics.BrakeBias * 100;
                    if (_simData.brakeBias != brakeBias)
                    {
                        _simData.brakeBias = brakeBias;
                        if (firstFrame > 0 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
                        {
                            setSpecialScreen("Brake Bias", _simData.brakeBias.ToString("0.0") + "%");
                        }
                    }

                    firstFrame = 1;

                    // While the test modal is open, the frame is computed but not published.
                    if (!SimConnectorManager.IsTestModalOpen)
                    {
                        SimConnectorManager.SimDataStruct = _simData;
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error($"AC Evo physics handler error: {ex}");
                }
            });

            // Repeating 3 s timer; its only effect is to move gearSync from 8 to 9, which stops
            // further timer creation.
            void InitGearSyncTimer()
            {
                gearSyncTimer = new System.Timers.Timer(3000);
                gearSyncTimer.Elapsed += GearSyn;
                gearSyncTimer.AutoReset = true;
                gearSyncTimer.Enabled = true;
            }

            void GearSyn(object source, ElapsedEventArgs v)
            {
                gearSync = 9;
            }
        }

        /// <summary>
        /// Shows a label and value, creating the timer on first use. Stop then Start restarts the
        /// countdown, so rapid changes keep the screen up until one interval after the last change.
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

        /// <summary>
        /// Only hides the screen; the text and value stay in the record until the next change
        /// replaces them.
        /// </summary>
        private void OnTimedEventSpecialScreen(object source, ElapsedEventArgs e)
        {
            _simData.specialScreenActive = false;
        }

        /// <summary>
        /// Static, so all instances share a single slot, while gearSync is per instance.
        /// </summary>
        private static System.Timers.Timer gearSyncTimer;
        private int gearSync = 0;
    }
}
