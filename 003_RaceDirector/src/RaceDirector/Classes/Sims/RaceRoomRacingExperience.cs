/*
 * Connects to RaceRoom's "$R3E" shared memory, polls it on a long-running background task, and
 * turns each snapshot into force-feedback input and dashboard data. Connect opens the mapping,
 * loads car names from r3e-data.json (found through Steam's registry path and libraryfolders.vdf),
 * then starts the poll loop; Disconnect cancels that loop and closes the mapping. Each poll stores
 * the snapshot in _data, drives the FFB processor only while the player is driving, and passes the
 * snapshot to a Task.Run worker that fills _simData and publishes it to SimConnectorManager. Both
 * the poll thread and those workers write fields of _simData.
 */
using static RaceDirector.Classes.MemoryMappedFileManager;
using Newtonsoft.Json.Linq;
using R3E.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Action = System.Action;

namespace RaceDirector.Classes.Sims
{
    class RaceRoomRacingExperience : SimConnector
    {
        public sealed override string Name { get; protected set; } = "RaceRoom Racing Experience";
        public override string Banner { get; } = "/Assets/simulator_banners/R3E.png";
        protected override string[] ProcessNames { get; } = {"RRRE", "RRRE64"};
        /// <summary>
        /// Opened in Connect and closed in Disconnect; a read after closing that throws
        /// NullReferenceException or ObjectDisposedException ends the poll loop.
        /// </summary>
        private MemoryMappedFileManager.SharedMemoryObject<Shared> _sharedMemory;

        private R3E.Data.Shared _data;
        private SimDataStruct.DataStruct _simData = new SimDataStruct.DataStruct();

        /// <summary>
        /// Starts at -1 so the first snapshot with any other TrackId decodes the track name.
        /// </summary>
        private int _lastTrackId = -1;
        /// <summary>
        /// Starts at int.MinValue so the first snapshot triggers a car name lookup.
        /// </summary>
        private int _lastModelId = int.MinValue;
        /// <summary>
        /// Stays null until LoadCarDatabase parses the file; while null, carId is never updated.
        /// </summary>
        private Dictionary<int, string> _carNames;

        private readonly R3eFfbProcessor _ffb = new R3eFfbProcessor();

        /// <summary>
        /// Passed to Thread.Sleep, so the loop pauses about 3 ms between reads.
        /// </summary>
        private const int PollingInterval = 3;
        private CancellationTokenSource _cancellationTokenSource;

        internal override Task<bool> Connect()
        {
            try
            {
                // If this throws FileNotFoundException, the catch below returns false and neither
                // the car database nor the poll loop is started.
                _sharedMemory = new SharedMemoryObject<Shared>("$R3E", true, useMutex: false);
                LoadCarDatabase();
                _cancellationTokenSource = new CancellationTokenSource();
                // The task is created cold and only scheduled here; it is not awaited, so Connect
                // returns while polling continues.
                CreatePollingTask(PollingInterval, _cancellationTokenSource).Start();
                return Task.FromResult(true);
            }
            catch (FileNotFoundException)
            {
                Logging.Warn($"RaceRoom shared memory not found - is RaceRoom Racing Experience running?");
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Loads car names from r3e-data.json, located via the Steam libraryfolders.vdf.
        /// Optional - without it the carId preset selection simply won't match anything.
        /// </summary>
        private void LoadCarDatabase()
        {
            // Loads at most once per instance; a failed load leaves _carNames null, so the next
            // Connect tries again.
            if (_carNames != null)
                return;

            try
            {
                var filePath = FindR3eDataFile();
                if (filePath == null)
                {
                    Logging.Warn("RaceRoom: r3e-data.json not found in any Steam library - car-specific presets unavailable");
                    return;
                }

                var data = JObject.Parse(File.ReadAllText(filePath));
                var cars = new Dictionary<int, string>();
                // Expects "cars" to be an object keyed by numeric id, each value holding a "Name";
                // entries with non-integer keys or missing or empty names are skipped.
                if (data["cars"] is JObject carsObj)
                {
                    foreach (var prop in carsObj.Properties())
                    {
                        var name = prop.Value["Name"]?.ToString();
                        if (int.TryParse(prop.Name, out var id) && !string.IsNullOrEmpty(name))
                            cars[id] = name;
                    }
                }
                // Assigned only after the whole file parsed, so an exception part way through
                // leaves _carNames null rather than half filled.
                _carNames = cars;
                Logging.Info($"RaceRoom: Loaded {cars.Count} car names from {filePath}");
            }
            catch (Exception e)
            {
                Logging.Error($"RaceRoom: Error loading r3e-data.json: {e.Message}");
            }
        }

        /// <summary>
        /// Finds r3e-data.json under the RaceRoom install, searching every Steam library folder.
        /// </summary>
        private static string FindR3eDataFile()
        {
            try
            {
                using var steamKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Valve\Steam");
                // Without a SteamPath string in the registry no library can be searched, so the
                // lookup gives up.
                if (!(steamKey?.GetValue("SteamPath") is string steamPath) || string.IsNullOrEmpty(steamPath))
                    return null;

                // The Steam install itself is searched first, before any extra libraries.
                var libraries = new List<string> { steamPath };
                var libraryFile = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
                if (File.Exists(libraryFile))
                {
                    foreach (var line in File.ReadAllLines(libraryFile))
                    {
                        // Matches lines such as "path" "D:\\SteamLibrary"; the file doubles
                        // backslashes, so Replace turns that capture into D:\SteamLibrary.
                        var match = Regex.Match(line, "\"path\"\\s*\"(.+)\"");
                        if (match.Success)
                            libraries.Add(match.Groups[1].Value.Replace(@"\\", @"\"));
                    }
                }

                // Libraries are checked in list order and the first one containing the file wins.
                foreach (var library in libraries)
                {
                    var candidate = Path.Combine(library, "steamapps", "common", "raceroom racing experience",
                        "Game", "GameData", "General", "r3e-data.json");
                    if (File.Exists(candidate))
                        return candidate;
                }
            }
            catch (Exception e)
            {
                Logging.Warn($"RaceRoom: Error locating r3e-data.json: {e.Message}");
            }
            return null;
        }

        /// <summary>
        /// The loop ends when a read throws NullReferenceException or ObjectDisposedException;
        /// other exceptions are logged and the read is retried after the sleep. Cancellation is
        /// checked only after sleeping, so stopping takes up to one read plus one interval.
        /// </summary>
        private Task CreatePollingTask(int delay, CancellationTokenSource cancellationTokenSource)
        {
            var cancellationToken = cancellationTokenSource.Token;
            var pollingTask = new Task(() =>
            {
                while (true)
                {
                    try
                    {
                        ReadSharedMemory();
                    }
                    catch (NullReferenceException)
                    {
                        Logging.Info("RaceRoom: Shared memory closed, stopping polling");
                        break;
                    }
                    catch (ObjectDisposedException)
                    {
                        Logging.Info("RaceRoom: Shared memory disposed, stopping polling");
                        break;
                    }
                    catch (Exception e)
                    {
                        Logging.Warn($"RaceRoom: Error reading shared memory - {e.Message}");
                    }

                    Thread.Sleep(delay);
                    if (cancellationToken.IsCancellationRequested) return;
                }
            }, cancellationToken, TaskCreationOptions.LongRunning);
            return pollingTask;
        }

        private void ReadSharedMemory()
        {
            _data = _sharedMemory.Read();
            // Driving needs all of GameInMenus, GameInReplay and GamePaused to be 0 and
            // ControlType to be 0.
            var driving = _data.GameInMenus == 0 && _data.GameInReplay == 0 && _data.GamePaused == 0 &&
                          _data.ControlType == 0;

            if (driving)
            {
                // The FFB processor and wheel position are fed only while driving; any other state
                // resets the processor on every poll.
                _ffb.Process(_data);
                FFBManager.SubmitGameWheelPosition(_data.SteerInputRaw);
            }
            else
                _ffb.Reset();

            // The same value is written to both absLeft and absRight.
            _simData.absLeft = _simData.absRight = AbsPercent(driving && _data.AidSettings.Abs == 5, 0f);
            _simData.TCActive = driving && _data.AidSettings.Tc == 5;

            _simData.ingameFFB = (float)_data.Player.SteeringForce;

            // The worker uses this local, not the _data field that the next poll reassigns.
            var asyncData = _data;
            // A worker starts on every poll without being awaited, so several can overlap; their
            // exceptions are logged here rather than lost.
            Task.Run(() =>
            {
                try
                {
                    UpdateDashData(asyncData);
                }
                catch (Exception e)
                {
                    Logging.Error($"RaceRoom dash handler error: {e}");
                }
            });
        }

        /// <summary>
        /// The parameter named _data hides the field of the same name, so every _data below is the
        /// snapshot passed in; fields are reached through this.
        /// </summary>
        private void UpdateDashData(Shared _data)
        {
            // collect data
            _simData.gear = _data.Gear switch
            {
                -1 => "R",
                0 => "N",
                _ => _data.Gear.ToString()
            };

            _simData.runningSim = Name;

            // The track name bytes are decoded as UTF-8 only when TrackId changes, with trailing
            // NUL padding trimmed.
            if (_data.TrackId != this._lastTrackId)
            {
                this._lastTrackId = _data.TrackId;
                _simData.trackName = Encoding.UTF8.GetString(_data.TrackName).TrimEnd('\0');
            }

            // A model id missing from the database sets carId to an empty string; without a
            // database carId keeps its old value.
            if (_carNames != null && _data.VehicleInfo.ModelId != this._lastModelId)
            {
                this._lastModelId = _data.VehicleInfo.ModelId;
                _simData.carId = _carNames.TryGetValue(_lastModelId, out var name) ? name : "";
            }

            _simData.speed = R3E.Utilities.MpsToKph(_data.CarSpeed);
            _simData.RPM = R3E.Utilities.RpsToRpm(_data.EngineRps);
            _simData.battery = _data.BatterySoC;
            _simData.fuelLevel = _data.FuelLeft;
            // Compared against the user's dash setting, in whatever unit FuelLeft uses.
            _simData.lowFuelWarning = _simData.fuelLevel < SettingsManager.ActiveSettings.DashSettings.lowFuelAmount;
            _simData.lastLapTime = _data.LapTimePreviousSelf;
            _simData.bestLapTime = _data.LapTimeBestSelf;
            _simData.oilPressure = _data.EngineOilPressure;
            _simData.oilTemp = _data.EngineOilTemp;
            _simData.fuelPressure = _data.FuelPressure;
            // Lap numbering starts at one: 0 completed laps gives current lap 1.
            _simData.currentLap = _data.CompletedLaps + 1;
            _simData.lapsCompleted = _data.CompletedLaps;
            _simData.position = _data.Position;
            _simData.remainingTime = _data.SessionTimeRemaining;
            _simData.bestLapDelta = _data.TimeDeltaBestSelf;
            // Scaled by 1000, e.g. 83.5 becomes 83500, while the last and best lap times above
            // pass through unscaled.
            _simData.currentLapTime = _data.LapTimeCurrentSelf * 1000;
            _simData.averageFuelUsage = _data.FuelPerLap;
            // Scaled by 100, e.g. 0.42 becomes 42; brake below is scaled the same way.
            _simData.throttle = _data.Throttle * 100;
            _simData.brake = _data.Brake * 100;
            _simData.lapDistPerc = _data.LapDistanceFraction;
            _simData.brakeBias = _data.BrakeBias;
            _simData.latAcc = _data.LocalAcceleration.X;
            _simData.longAcc = _data.LocalAcceleration.Y;
            _simData.onPitRoad = _data.InPitlane == 1;
            _simData.DRSActive = _data.Drs.Engaged;
            _simData.powerSteer = _data.SteerInputRaw;
            _simData.RFBrakePressure = _data.BrakePressure.FrontRight;
            _simData.LFBrakePressure = _data.BrakePressure.FrontLeft;
            _simData.RRBrakePressure = _data.BrakePressure.RearRight;
            _simData.LRBrakePressure = _data.BrakePressure.RearLeft;
            _simData.RFPressure = _data.TirePressure.FrontRight;
            _simData.LFPressure = _data.TirePressure.FrontLeft;
            _simData.RRPressure = _data.TirePressure.RearRight;
            _simData.LRPressure = _data.TirePressure.RearLeft;
            // Each tyre's array holds three readings in the order Left, Center, Right.
            _simData.RFtemp = new double[]
            {
                _data.TireTemp.FrontRight.CurrentTemp.Left, _data.TireTemp.FrontRight.CurrentTemp.Center,
                _data.TireTemp.FrontRight.CurrentTemp.Right
            };
            _simData.LFtemp = new double[]
            {
                _data.TireTemp.FrontLeft.CurrentTemp.Left, _data.TireTemp.FrontLeft.CurrentTemp.Center,
                _data.TireTemp.FrontLeft.CurrentTemp.Right
            };
            _simData.RRtemp = new double[]
            {
                _data.TireTemp.RearRight.CurrentTemp.Left, _data.TireTemp.RearRight.CurrentTemp.Center,
                _data.TireTemp.RearRight.CurrentTemp.Right
            };
            _simData.LRtemp = new double[]
            {
                _data.TireTemp.RearLeft.CurrentTemp.Left, _data.TireTemp.RearLeft.CurrentTemp.Center,
                _data.TireTemp.RearLeft.CurrentTemp.Right
            };
            _simData.RFwear = _data.TireWear.FrontRight;
            _simData.LFwear = _data.TireWear.FrontLeft;
            _simData.RRwear = _data.TireWear.RearRight;
            _simData.LRwear = _data.TireWear.RearLeft;
            _simData.clutchPos = _data.Clutch;
            _simData.incidents = _data.IncidentPoints;
            // Current over maximum engine speed as a percentage, e.g. 600 / 750 * 100 = 80.
            _simData.rpmPercentage = (_data.EngineRps / _data.MaxEngineRps) * 100;

            // Published only when the test modal is closed and GameInMenus is not negative.
            if (!SimConnectorManager.IsTestModalOpen && _data.GameInMenus >= 0)
                SimConnectorManager.SimDataStruct = _simData;
        }

        /// <summary>
        /// Cancels the poll loop before closing the mapping; a read still running when Close
        /// happens ends the loop through its exception handlers.
        /// </summary>
        internal override Task Disconnect()
        {
            StopExitPolling();
            _cancellationTokenSource?.Cancel();
            _sharedMemory?.Close();
            _ffb.Reset();
            return Task.CompletedTask;
        }
    }
}
