/*
 * Reads the rally sim's telemetry from shared memory through one static ACR reader and turns it
 * into the dashboard's shared DataStruct and force-feedback input. The constructor registers three
 * update handlers: static info supplies max RPM, FFB car parameters, car and track; graphics
 * updates keep the latest frame in g; physics updates drive everything else. Each physics frame
 * feeds the FFB processor, ABS and TC on the event thread. It then fills gear, fuel averages, pit
 * timer, tyres, flags and aid changes on a background task under a lock, and publishes _simData to
 * SimConnectorManager. A one-shot timer hides the special screen after a settings-controlled
 * delay.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SimDataStruct;
using System.Linq;
using System.Threading;
using ACRSharedMemory;
using System.Timers;
using Timer = System.Timers.Timer;

namespace RaceDirector.Classes.Sims
{
    class AssettoCorsaRally : SimConnector
    {
        /// <summary>
        /// Latest graphics flag as text, overwritten on every graphics update.
        /// </summary>
        public string flag = "";
        /// <summary>
        /// Raw physics gear, where 0 is reverse and 1 is neutral; the dash text is derived
        /// separately.
        /// </summary>
        public int gear = 0;
        /// <summary>
        /// Max RPM from static info; while above zero it drives the final rpmPercentage written on
        /// each physics frame.
        /// </summary>
        private float maxRevs = 0f;
        
        private float rpmPerc = 0f;

        // Fuel data
        private int currentLap = 0;
        /// <summary>
        /// Fuel level at the start of the current lap; 0 means there is no baseline, so the next
        /// lap change only records a level and starts a new history.
        /// </summary>
        private double fuelInCar = 0;
        /// <summary>
        /// Per-lap fuel usage with the newest lap at index 0.
        /// </summary>
        private List<double> fuelUsage = new List<double>();
        private double avgFuelUsage = 0;
        
        // Pitstop
        private long pitStopStart = 0;
        /// <summary>
        /// In-pit state of the previous frame, used to detect the frame the car enters the pit
        /// stall.
        /// </summary>
        private bool inPitStallPreviousFrame;
        /// <summary>
        /// Static, so the one reader and its event subscriptions are shared by every instance of
        /// this connector.
        /// </summary>
        public static ACR acr = new ACR();
        public override string Banner => @"/Assets/simulator_banners/ACR.png";

        protected override string[] ProcessNames => new string[] { "acr" };

        private int firstFrame = 0;  // First run after pitting does not count - timers and counters are sometimes set incorrectly after pits
        
        public override string Name { get; protected set; } = "Assetto Corsa Rally";

        /// <summary>
        /// Mutated by the physics task, the static handler and the special-screen timer thread,
        /// then assigned to SimConnectorManager.SimDataStruct.
        /// </summary>
        private SimDataStruct.DataStruct _simData = new SimDataStruct.DataStruct();
        private readonly AcFfbProcessor _ffb = new AcFfbProcessor("ACR");

        /// <summary>
        /// Static and replaced by HandleGearSync; Disconnect stops and disposes whichever timer it
        /// holds.
        /// </summary>
        private static Timer gearSyncTimer;
        /// <summary>
        /// Stage of the gear sync sequence, from 0 up to 9.
        /// </summary>
        private int gearSync = 0;

        private Timer specialScreenTimer;
        /// <summary>
        /// Serializes the physics tasks so two frames never update the fuel history or _simData at
        /// the same time.
        /// </summary>
        private readonly object _physicsLock = new object();

        /// <summary>
        /// Zero intervals in settings are replaced with defaults (5000 ms static, 16 ms graphics)
        /// and written back to the active settings. The physics interval is fixed at 3. Handlers
        /// are attached here, before Connect starts the reader.
        /// </summary>
        public AssettoCorsaRally()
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

            acr.StaticInfoInterval = SettingsManager.ActiveSettings.AC_StaticInfoInterval;
            acr.StaticInfoUpdated += new System.EventHandler<StaticInfoEventArgs>(acr_StaticInfoUpdated);

            acr.PhysicsInterval = 3;
            acr.PhysicsUpdated += new System.EventHandler<PhysicsEventArgs>(acr_PhysicsInfoUpdated);

            acr.GraphicsInterval = SettingsManager.ActiveSettings.AC_GraphicsInfoInterval;
            acr.GraphicsUpdated += new System.EventHandler<GraphicsEventArgs>(acr_GraphicsInfoUpdated);
        }

        /// <summary>
        /// Starts the reader and builds the special-screen timer; the returned result is always
        /// true.
        /// </summary>
        internal override Task<bool> Connect()
        {
            acr.Start();

            InitSpecialScreenTimer();
            Logging.Info("Assetto Corsa Rally: Connector loaded");

            return Task.FromResult(true);
        }

        /// <summary>
        /// Result is true only once the reader reports it is no longer running.
        /// </summary>
        internal override Task Disconnect()
        {
            StopExitPolling();

            acr.Stop();
            
            _ffb.Reset();
            
            specialScreenTimer?.Stop();
            specialScreenTimer?.Dispose();

            gearSyncTimer?.Stop();
            gearSyncTimer?.Dispose();

            Logging.Info("Assetto Corsa Rally: Connector disconnected");
            
            return Task.FromResult(!acr.IsRunning);
        }

        /// <summary>
        /// Last event arguments received; g stays null until the first graphics update, and physics
        /// frames are dropped until then.
        /// </summary>
        private StaticInfoEventArgs s;
        private PhysicsEventArgs _physics;
        private GraphicsEventArgs g;
        /// <summary>
        /// A setting above zero is in seconds, so 4 gives a 4000 ms timer; otherwise 3000 ms.
        /// AutoReset false makes it fire once per start.
        /// </summary>
        public void InitSpecialScreenTimer()
        {

            int specialScreenTime = 3000;

            if (SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
            {
                specialScreenTime = SettingsManager.ActiveSettings.specialScreenTimerDuration * 1000;
            }

            specialScreenTimer = new Timer(specialScreenTime);
            specialScreenTimer.Elapsed += OnTimedEventSpecialScreen;
            specialScreenTimer.AutoReset = false;
            specialScreenTimer.Enabled = false;
        }

        private void setSpecialScreen(string text, string value)
        {
            _simData.specialScreenText = text;
            _simData.specialScreenValue = value;
            _simData.specialScreenActive = true;

            // Stop then Start restarts the countdown, so a second change keeps the screen up for a
            // full period again.
            specialScreenTimer?.Stop();
            specialScreenTimer?.Start();
        }

        /// <summary>
        /// Runs on a timer thread-pool thread once the countdown ends.
        /// </summary>
        private void OnTimedEventSpecialScreen(Object source, ElapsedEventArgs e)
        {
            _simData.specialScreenActive = false;
        }
        
        private void acr_GraphicsInfoUpdated(Object sender, GraphicsEventArgs e)
        {
            g = e;
            flag = e.Graphics.Flag.ToString();
        }

        private void acr_StaticInfoUpdated(Object sender, StaticInfoEventArgs e)
        {
            maxRevs = e.StaticInfo.MaxRpm;
            s = e;
            _ffb.MaxRpm = e.StaticInfo.MaxRpm;
            _ffb.SuspensionMaxTravel = e.StaticInfo.SuspensionMaxTravel;
            _ffb.TyreRadius = e.StaticInfo.TyreRadius;
            _simData.carId = e.StaticInfo.CarModel;
            _simData.trackName = e.StaticInfo.Track;
        }

        private void acr_PhysicsInfoUpdated(Object sender, PhysicsEventArgs e)
        {
			if(g == null)
				return;

			// A frame with zero RPM, speed and fuel is treated as no car in play: FFB is reset and
			// the aid indicators cleared, while firstFrame still counts.
			if (e.Physics.Rpms == 0 && e.Physics.SpeedKmh == 0 && e.Physics.Fuel == 0)
            {
                firstFrame++;

                _ffb.Reset();
                _simData.absRight = _simData.absLeft = 0;
                _simData.TCActive = false;
			}
			else
            {
                // FFB, ABS and TC run synchronously on the event thread; the rest of the frame is
                // deferred to the task below.
                _ffb.Process(e.Physics);
                _simData.absRight = _simData.absLeft = AbsPercent(e.Physics.AbsInAction != 0, e.Physics.Abs);
                _simData.TCActive = e.Physics.TcInAction != 0;
                _simData.ingameFFB = e.Physics.FinalFF * FFBManager.OutputRange;

                // Each frame gets its own task; the lock plus try means a failing frame is logged
                // without blocking later ones.
                Task.Run(() =>
                {
					lock (_physicsLock)
					try {
						firstFrame++;
						this.gear = e.Physics.Gear;

						// Glow shift logic.
						if (s != null)
						{
							int maxRpm = s.StaticInfo.MaxRpm;
							if (maxRpm > 0)
							{
								// Example: 6000 RPM with a 8000 max gives 75.
								rpmPerc = (float)e.Physics.Rpms / maxRpm * 100;
								_simData.rpmPercentage = (int)rpmPerc;
							}
						}

						// Gear display handling
						String gear;
						// Shifts the raw gear for display: 0 becomes R, 1 becomes N, 2 becomes
						// "1", 7 becomes "6".
						switch (e.Physics.Gear)
						{
							case 0:
								gear = "R";
								break;
							case 1:
								gear = "N";
								break;
							default:
								gear = (e.Physics.Gear - 1).ToString();
								break;
						}

						// Fuel calculations
						if (g.Graphics.CompletedLaps != currentLap)
						{
							if (fuelInCar != 0)
							{
								// Example: 40.0 at lap start and 37.5 now records 2.5 for the lap
								// and makes 37.5 the new baseline.
								double lastLapFuelUsage = fuelInCar - e.Physics.Fuel;
								_simData.LastLapFuleUsage = lastLapFuelUsage;
								fuelUsage.Insert(0, lastLapFuelUsage);
								fuelInCar = e.Physics.Fuel;
							}
							else
							{
								fuelInCar = e.Physics.Fuel;
								fuelUsage.Clear();
							}

							double total = 0;
							int amountOfLaps = fuelUsage.Count();
							// Drops the oldest lap at the end of the list. Only one entry is
							// removed per lap, so with a limit of 3 and 4 entries, index 3 goes.
							if (amountOfLaps > SettingsManager.ActiveSettings.DashSettings.AvgFuelCalcLapAmount)
							{
								fuelUsage.RemoveRange(amountOfLaps - 1, 1);
								amountOfLaps--;
							}

							foreach (double fuel in fuelUsage)
							{
								total += fuel;
							}

							// With an empty history this is 0/0, giving NaN, which is turned into
							// 0 before publishing.
							avgFuelUsage = total / amountOfLaps;
							currentLap = g.Graphics.CompletedLaps;
							_simData.fuelLapTargetDelta = _simData.lastLapFuelUsage - SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
							_simData.fuelLapTarget = SettingsManager.ActiveSettings.DashSettings.fuelLapTarget;
						}

						// Being in the pit stall clears the baseline, so a lap that includes
						// refuelling is not counted as usage.
						if (g.Graphics.IsInPit == 1)
						{
							fuelInCar = 0;
						}
						HandleGearSync(e.Physics);
						
						_simData.runningSim = "ACR";
						_simData.gear = gear;
						// Non-metric converts km/h to mph: 100 becomes 62.137.
						_simData.speed = (SettingsManager.ActiveSettings.DashSettings.metric) ? e.Physics.SpeedKmh : e.Physics.SpeedKmh * 0.62137;
						_simData.RPM = e.Physics.Rpms;
						_simData.fuelLevel = e.Physics.Fuel;
						_simData.waterTemp = g.Graphics.WaterTemp;
						_simData.position = g.Graphics.Position;
						_simData.remainingTime = g.Graphics.DriverStintTotalTimeLeft;
						_simData.bestLapDelta = g.Graphics.iDeltaLapTime;
						_simData.currentLapTime = g.Graphics.iCurrentTime;
						_simData.throttle = e.Physics.Gas;
						_simData.brake = e.Physics.Brake;
						_simData.airTemp = e.Physics.AirTemp;
						_simData.lapDistPerc = g.Graphics.NormalizedCarPosition;
						_simData.wind = g.Graphics.WindSpeed;
						// Radians to degrees: π/2 gives 90.
						_simData.windDir = (180 / Math.PI) * g.Graphics.WindDirection;
						_simData.trackTemp = e.Physics.RoadTemp;
						// AccG index 0 is used as lateral and index 2 as longitudinal, each
						// guarded by the array length.
						_simData.latAcc = ((e.Physics.AccG != null) && (e.Physics.AccG.Length > 0)) ? e.Physics.AccG[0] : 0;
						_simData.longAcc = ((e.Physics.AccG != null) && (e.Physics.AccG.Length > 2)) ? e.Physics.AccG[2] : 0;
						_simData.onPitRoad = g.Graphics.IsInPitLane == 1;
						_simData.DRSActive = e.Physics.DrsEnabled;
						_simData.clutchPos = e.Physics.Clutch;

						// Pressure and wear arrays are read as 0 front-left, 1 front-right, 2
						// rear-left, 3 rear-right.
						if (e.Physics.WheelsPressure != null)
						{
							if (e.Physics.WheelsPressure.Length >= 4)
							{
								_simData.RFPressure = e.Physics.WheelsPressure[1];
								_simData.LFPressure = e.Physics.WheelsPressure[0];
								_simData.RRPressure = e.Physics.WheelsPressure[3];
								_simData.LRPressure = e.Physics.WheelsPressure[2];
							}
						}

						try
						{
							// The arrays are indexed up to 3 without a length check, so a short
							// array throws into the catch below.
							if (e.Physics.TyreTempI != null && e.Physics.TyreTempM != null && e.Physics.TyreTempO != null)
							{
								_simData.LFtemp = new double[] { e.Physics.TyreTempI[0], e.Physics.TyreTempM[0], e.Physics.TyreTempO[0] };
								_simData.RFtemp = new double[] { e.Physics.TyreTempI[1], e.Physics.TyreTempM[1], e.Physics.TyreTempO[1] };
								_simData.LRtemp = new double[] { e.Physics.TyreTempI[2], e.Physics.TyreTempM[2], e.Physics.TyreTempO[2] };
								_simData.RRtemp = new double[] { e.Physics.TyreTempI[3], e.Physics.TyreTempM[3], e.Physics.TyreTempO[3] };
							}
						}
						catch (Exception)
						{
							// ignore exceptions, as tyreTemp data seems to not read in properly shortly after pit.
						}
						if (e.Physics.TyreWear != null)
						{
							if (e.Physics.TyreWear.Length >= 4)
							{
								_simData.RFwear = e.Physics.TyreWear[1];
								_simData.LFwear = e.Physics.TyreWear[0];
								_simData.RRwear = e.Physics.TyreWear[3];
								_simData.LRwear = e.Physics.TyreWear[2];
							}
						}

						_simData.limiter = (e.Physics.PitLimiterOn == 1);
						_simData.pitLimiterActive = (e.Physics.PitLimiterOn == 1);
						_simData.yellowActive = (g.Graphics.Flag == AC_FLAG_TYPE.AC_YELLOW_FLAG);
						_simData.blueActive = (g.Graphics.Flag == AC_FLAG_TYPE.AC_BLUE_FLAG);
						_simData.whiteActive = (g.Graphics.Flag == AC_FLAG_TYPE.AC_WHITE_FLAG);

						// Overwrites the glow-shift percentage from above with an unrounded value
						// based on maxRevs.
						if (maxRevs > 0)
						{
							_simData.rpmPercentage = (e.Physics.Rpms / maxRevs) * 100;
						}

						Boolean currentLowFuelState = _simData.fuelLevel < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount;

						_simData.lowFuelWarning = currentLowFuelState;

						if (double.IsNaN(avgFuelUsage))
						{
							avgFuelUsage = 0;
						}

						_simData.averageFuelUsage = avgFuelUsage;

						// Pit timer starts on the first frame in the stall.
						if ((g.Graphics.IsInPit == 1) && (!inPitStallPreviousFrame))
						{
							pitStopStart = (new DateTimeOffset(DateTime.UtcNow)).ToUnixTimeMilliseconds(); ;
						}

						if (g.Graphics.IsInPit == 1)
						{
							long currentTime = (new DateTimeOffset(DateTime.UtcNow)).ToUnixTimeMilliseconds(); ;
							// Example: entered at 1000 ms and now 4500 ms gives a 3500 ms pit
							// timer.
							_simData.pitTimer = currentTime - pitStopStart;
						} else
						{
							_simData.pitTimer = 0;
							pitStopStart = 0;
						}

						inPitStallPreviousFrame = (g.Graphics.IsInPit == 1);

						// Because of the else-if, a TC change on the same frame as an ABS change
						// is picked up on a later frame, since _simData.tc still differs. The
						// firstFrame check keeps the initial sync from showing a special screen.
						if (_simData.abs != e.Physics.Abs)
						{
							_simData.abs = e.Physics.Abs;
							if (firstFrame > 1 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
							{
								setSpecialScreen("ABS", _simData.abs.ToString());
							}
						}
						else if (_simData.tc != e.Physics.TC)
						{
							_simData.tc = e.Physics.TC;
							if (firstFrame > 1 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
							{
								setSpecialScreen("Traction Control", _simData.tc.ToString());
							}
						}

						// The multiplication by 100 turns 0.58 into 58, shown as "58.0%".
						float brakeBias = e.Physics.BrakeBias * 100;
						if (_simData.brakeBias != brakeBias)
						{
							_simData.brakeBias = brakeBias;
							if (firstFrame > 1 && SettingsManager.ActiveSettings.specialScreenTimerDuration > 0)
							{
								setSpecialScreen("Brake Bias", _simData.brakeBias.ToString("0.0") + "%");
							}
						}
						// While the test modal is open the frame is computed but not published.
						if (!SimConnectorManager.IsTestModalOpen)
						{
							SimConnectorManager.SimDataStruct = _simData;
						}
					} catch (Exception ex) {
						Logging.Error($"AC Rally physics handler error: {ex}");
					}
                });
            }
        }

        /// <summary>
        /// Each call advances at most one stage, when the raw gear equals the stage plus one and
        /// RPM exceeds 10000; raw gear 1 is neutral. At stage 8 each call starts a 3000 ms one-shot
        /// timer whose elapse sets stage 9, after which no case matches.
        /// </summary>
        private void HandleGearSync(Physics physics)
        {
            switch (gearSync)
            {
                case 0:
                    if (physics.Gear == 1 && physics.Rpms > 10000)
                        gearSync = 1;
                    break;
                case 1:
                    if (physics.Gear == 2 && physics.Rpms > 10000)
                        gearSync = 2;
                    break;
                case 2:
                    if (physics.Gear == 3 && physics.Rpms > 10000)
                        gearSync = 3;
                    break;
                case 3:
                    if (physics.Gear == 4 && physics.Rpms > 10000)
                        gearSync = 4;
                    break;
                case 4:
                    if (physics.Gear == 5 && physics.Rpms > 10000)
                        gearSync = 5;
                    break;
                case 5:
                    if (physics.Gear == 6 && physics.Rpms > 10000)
                        gearSync = 6;
                    break;
                case 6:
                    if (physics.Gear == 7 && physics.Rpms > 10000)
                        gearSync = 7;
                    break;
                case 7:
                    if (physics.Gear == 8 && physics.Rpms > 10000)
                        gearSync = 8;
                    break;
                case 8:
                    gearSyncTimer = new Timer(3000);
                    gearSyncTimer.Elapsed += (s, ev) => gearSync = 9;
                    gearSyncTimer.AutoReset = false;
                    gearSyncTimer.Enabled = true;
                    break;
            }
        }

        private void PrintDebugValues(Physics p)
        {
        }
    }
}
