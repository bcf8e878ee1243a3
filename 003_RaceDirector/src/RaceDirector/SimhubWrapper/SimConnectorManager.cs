/*
 * Keeps track of which simulator connector is active by scanning the process list every few
 * seconds until a known simulator is found, connecting to it, and on exit clearing the LED-related
 * telemetry and resuming the scan. Each telemetry frame assigned to SimDataStruct is mirrored to
 * shared memory and, while recording, appended to a temporary file that is moved to a user-chosen
 * path when recording stops. A replay connector can be swapped in through
 * IsSimulatedConnectorRunning, which first disconnects any live simulator. Observers learn of
 * changes through a static PropertyChanged-style event and a running/stopped status event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using RaceDirector.Classes.Sims;
using RJCP.IO.Ports;

namespace RaceDirector.Classes
{
    public static class SimConnectorManager
    {
        /// <summary>
        /// Seconds waited between process scans, passed to TimeSpan.FromSeconds in the polling
        /// loop.
        /// </summary>
        private const int SimPollingFrequency = 5;
        /// <summary>
        /// Replaced by each StartSimulatorPolling call; StopSimulatorPolling cancels, disposes and
        /// nulls it.
        /// </summary>
        private static CancellationTokenSource _simPollingCts;
        private static SimDataStruct.DataStruct _simDataStruct;
        /// <summary>
        /// Raised with a null sender because the properties are static; the property name comes
        /// from CallerMemberName or is passed explicitly with nameof.
        /// </summary>
        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;
        public static bool IsTestModalOpen { get; set; }
        private static void OnStaticPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
        }

        internal delegate void SimulatorStatusChanged(bool running);
        internal static event SimulatorStatusChanged OnSimulatorStatusChanged;
        /// <summary>
        /// Lets outside code raise the same running/stopped event that the search and exit handling
        /// raise internally.
        /// </summary>
        public static void TriggerSimulatorStatusChanged(bool running)
        {
            OnSimulatorStatusChanged?.Invoke(running);
        }
        public static SimDataStruct.DataStruct SimDataStruct
        {
            get => _simDataStruct;
            set
            {
                //Normally when false start has been called, sim data struct is cleared.
                //We want the data to still persist, so we need to set a few variables and return
                //Take a look in MainWindow under SimDataStruct_StaticPropertyChanged

                if (_simDataStruct.launchPractice && !value.launchPractice && value.realClutchPos == 0 && value.reactionTime == 0 && value.releaseTime == 0 && !value.falseStart)
                {
                    // Reached only when the stored frame is in launch practice and the new frame
                    // leaves it with zero clutch, reaction and release values and no false start;
                    // e.g. stored reactionTime 0.21 and incoming 0 gives a new frame that keeps
                    // launchPractice true and reactionTime 0.21.
                    value.launchPractice = true;
                    value.realClutchPos = _simDataStruct.realClutchPos;
                    value.reactionTime = _simDataStruct.reactionTime;
                    value.releaseTime = _simDataStruct.releaseTime;
                    value.falseStart = _simDataStruct.falseStart;
                }

                // The possibly patched frame is stored first, then written to shared memory; if
                // shared memory is absent only an error is logged, on every set, and nothing is
                // thrown.
                _simDataStruct = value;
                if (MemoryMappedFileManager.SimData == null)
                    Logging.Error("Could not write sim data to shared memory");
                MemoryMappedFileManager.SimData?.Write(value);
                // Recording appends the same patched frame, so an exception from the file write
                // propagates out of this setter.
                if (_isRecordingEnabled)
                    SaveDataToTempFile(_simDataStruct);
            }
        }

        /// <summary>
        /// When several simulators run at once, SearchForRunningSims picks the first match in this
        /// list order.
        /// </summary>
        public static ObservableCollection<SimConnector> SimConnectors { get; } = new()
        {
            new AssettoCorsaCompetizione(), //must keep name, renaming will break SimReplay
            new F1_23(),
            new F1_24(),
            new F1_25(),
            new iRacing(),
            new Rfactor2(),
            new RaceRoomRacingExperience(),
            new LeMansUltimate(),
            new Automobilista2(),
            new AssettoCorsaEvo(),
            new AssettoCorsaRally(),
            new Rennsport(),
        };

        /// <summary>
        /// Re-entrancy guard: this setter assigns ActiveSimConnector, which raises change
        /// notifications, and any nested write to IsSimulatedConnectorRunning during that time is
        /// ignored.
        /// </summary>
        private static bool _isSettingSimulatedConnector;

        public static bool IsSimulatedConnectorRunning
        {
            get => ActiveSimConnector is SimReplayConnector && ActiveSimConnector.IsRunning;

            set
            {
                // Requests that match the current state (replay already active, or no replay to
                // stop) return without raising a change notification.
                if (_isSettingSimulatedConnector)
                    return;
                if (value && ActiveSimConnector is SimReplayConnector)
                    return;
                if (!value && (ActiveSimConnector is null || !(ActiveSimConnector is SimReplayConnector)))
                    return;

                _isSettingSimulatedConnector = true;
                try
                {
                    if (value)
                    {
                        if (!(ActiveSimConnector is null))
                        {
                            // Unsubscribing before Disconnect keeps Sim_HasExited from firing for
                            // the live simulator, which would clear the connector and restart
                            // polling mid-switch.
                            ActiveSimConnector.HasExited -= Sim_HasExited;
                            ActiveSimConnector.Disconnect();
                            ActiveSimConnector = null;
                        }

                        ActiveSimConnector = new SimReplayConnector();
                        // Blocks the calling thread until the replay connector finishes
                        // connecting.
                        bool success = ActiveSimConnector.Connect().Result;
                        if (!success)
                        {
                            ActiveSimConnector = null;
                            // Stopping first cancels the current loop's token before a fresh token
                            // source and loop are created.
                            StopSimulatorPolling();
                            StartSimulatorPolling();
                            return;
                        }

                        Logging.Info("Simulated connector started");
                    }
                    else
                    {
                        if (ActiveSimConnector is SimReplayConnector)
                        {
                            // Reset LED data before disconnecting simulator
                            if (!_simDataStruct.Equals(default(SimDataStruct.DataStruct)))
                            {
                                // Fields are cleared on the backing field, not through the setter,
                                // so nothing is written to shared memory or to a recording here.
                                _simDataStruct.pitLimiterActive = false;
                                _simDataStruct.RPM = 0f;
                                _simDataStruct.rpmPercentage = 0f;
                                _simDataStruct.yellowActive = false;
                                _simDataStruct.blueActive = false;
                                _simDataStruct.blackActive = false;
                                _simDataStruct.redActive = false;
                                _simDataStruct.greenActive = false;
                                _simDataStruct.whiteActive = false;
                                _simDataStruct.carLeftActive = false;
                                _simDataStruct.carRightActive = false;
                                _simDataStruct.engineWarnings = "";
                                Logging.Info("Reset LED data for replay disconnect");
                            }
                            ActiveSimConnector.Disconnect();
                            ActiveSimConnector = null;
                            // Re-search for running sims after disconnecting replay
                            StartSimulatorPolling();
                        }
                        Logging.Info("Simulated connector stopped");
                    }
                }
                finally
                {
                    // Runs on every path, including the early return after a failed replay
                    // connect, so the guard is always released and listeners are always told to
                    // re-read the property.
                    _isSettingSimulatedConnector = false;
                    OnStaticPropertyChanged(nameof(IsSimulatedConnectorRunning));
                }
            }
        }

        /// <summary>
        /// Serialises calls to SaveDataToTempFile.
        /// </summary>
        private static readonly object _recordingLock = new object();
        private static bool _isRecordingEnabled = false;
        /// <summary>
        /// Created lazily by the first recorded frame; null means no header has been written yet.
        /// </summary>
        private static FileStream _writerFileStream;

        public static bool IsRecordingEnabled
        {
            get => _isRecordingEnabled;
            set
            {
                // Enabling only sets the flag; the temp file appears when the next frame arrives
                // through SimDataStruct.
                _isRecordingEnabled = value;
                OnStaticPropertyChanged(nameof(IsRecordingEnabled));

                if (_isRecordingEnabled)
                {
                    Logging.Info($"Recording started for sim: {ActiveSimConnector?.Name}");

                }
                else
                {
                    Logging.Info($"Recording stopped for sim: {ActiveSimConnector?.Name}");
                    // Name is captured before disposal because the stream reference is nulled
                    // right after.
                    var tempFile = _writerFileStream?.Name;
                    _writerFileStream?.Flush();
                    _writerFileStream?.Close();
                    _writerFileStream?.Dispose();
                    _writerFileStream = null;

                    FileDialog saveFileDialog = new SaveFileDialog
                    {
                        Filter = "RaceDirector Recording|*.rdr",
                        Title = "Save recording",
                        CheckPathExists = true,
                        InitialDirectory = AppDomain.CurrentDomain.BaseDirectory + @"Settings\Recordings\"
                    };
                    // If the dialog is cancelled the file name stays empty and the temp file is
                    // left where it is.
                    saveFileDialog.ShowDialog();
                    // tempFile is null when recording was turned off before any frame was written.
                    if (tempFile != null && !string.IsNullOrEmpty(saveFileDialog.FileName))
                    {
                        if (File.Exists(saveFileDialog.FileName))
                        {
                            // The existing target is deleted because this File.Move overload
                            // throws when the destination exists.
                            File.Delete(saveFileDialog.FileName);
                        }
                        File.Move(tempFile, saveFileDialog.FileName);
                    }
                }
            }
        }

        private static SimConnector _activeSimConnector;

        public static SimConnector ActiveSimConnector
        {
            get => _activeSimConnector;
            private set
            {
                _activeSimConnector = value;
                OnStaticPropertyChanged(nameof(ActiveSimConnector));
            }
        }

        /// <summary>
        /// False both when no connector is active and when the active one reports not running.
        /// </summary>
        public static bool IsSimRunning => ActiveSimConnector?.IsRunning ?? false;

        /// <summary>
        /// Empty while the frame carries no simulator name; otherwise the connector's name, falling
        /// back to the name in the frame when no connector is active.
        /// </summary>
        public static string RunningSimName => string.IsNullOrWhiteSpace(_simDataStruct.runningSim) ? "" : (ActiveSimConnector?.Name ?? _simDataStruct.runningSim);

        /// <summary>
        /// File layout: the raw header struct, a four-byte marker, then for each frame a separate
        /// gzip member followed by the same marker, so a reader can split on the marker and
        /// decompress each block alone.
        /// </summary>
        private static void SaveDataToTempFile(SimDataStruct.DataStruct latestDataStruct)
        {
            lock (_recordingLock)
            {
                try
                {
                    byte[] bytesToWrite;
                    if (_writerFileStream is null)
                    {
                        var fileName = Path.GetTempFileName();
                        _writerFileStream = new FileStream(fileName, FileMode.Create);

                        // Requires an active connector when the first frame is recorded; the
                        // version is formatted with four parts and the date stored as
                        // DateTime.ToBinary.
                        var header = new RecordingHeader
                        {
                            runningSim = ActiveSimConnector.Name,
                            version = Assembly.GetExecutingAssembly().GetName().Version.ToString(4),
                            recordingDate = DateTime.Now.ToBinary()
                        };

                        byte[] serializedHeader = GetBytesFromStruct(header);
                        _writerFileStream.Write(serializedHeader, 0, serializedHeader.Length);
                        _writerFileStream.Write(new byte[] { 0xFE, 0x52, 0x44, 0xFF }, 0, 4);
                    }

                    bytesToWrite = GetBytesFromStruct(latestDataStruct);
                    // leaveOpen true lets disposing the compressor finish one gzip member per
                    // frame while the file stream stays open for the next.
                    using (var gZipStream = new GZipStream(_writerFileStream, CompressionMode.Compress, true))
                    {
                        gZipStream.Write(bytesToWrite, 0, bytesToWrite.Length);
                        gZipStream.Flush();
                    }

                    _writerFileStream.Flush();
                    _writerFileStream.Write(new byte[] { 0xFE, 0x52, 0x44, 0xFF }, 0, 4);
                }
                catch (Exception)
                {
                    // Rethrown unchanged, so write failures reach whoever assigned SimDataStruct.
                    throw;
                }
            }

        }

        #region Initial search

        /// <summary>
        /// Replaces the active connector without unsubscribing the previous one, and the Connect
        /// task is not awaited.
        /// </summary>
        internal static void RunVirtualConnector(VirtualConnector virtualConnector)
        {
            ActiveSimConnector = virtualConnector;
            ActiveSimConnector.Connect();
        }

        internal static void StopVirtualConnector()
        {
            // Sim_HasExited then clears LED fields, disconnects the connector again, nulls it and
            // restarts polling.
            ActiveSimConnector.Disconnect();
            Sim_HasExited();
        }

        internal static void StartSimulatorPolling()
        {
            Logging.Info("Initialising search for running simulators");
            // Each call creates a new token source, and only the newest one is reachable by
            // StopSimulatorPolling.
            _simPollingCts = new CancellationTokenSource();
            var cancellationToken = _simPollingCts.Token;

            // The loop ends when cancelled or once IsSimRunning is true; cancellation during
            // Task.Delay throws out of the loop, so the closing log line runs only when a running
            // simulator ends it.
            Task.Factory.StartNew(async () =>
            {
                while (!cancellationToken.IsCancellationRequested && !IsSimRunning)
                {
                    // SearchForRunningSims is async void and is not awaited, so its Connect may
                    // still be pending at the next IsSimRunning check.
                    SearchForRunningSims();
                    await Task.Delay(TimeSpan.FromSeconds(SimPollingFrequency), cancellationToken);
                }
                Logging.Info("SimConnectorManager: Simulator polling stopped");
            }, cancellationToken,
            TaskCreationOptions.LongRunning
            , TaskScheduler.Default); // Use default scheduler
        }

        public static void StopSimulatorPolling()
        {
            try
            {
                Logging.Info("SimConnectorManager: Stopping simulator polling...");
                _simPollingCts?.Cancel();
                _simPollingCts?.Dispose();
                _simPollingCts = null;
                Logging.Info("SimConnectorManager: Simulator polling stopped successfully");
            }
            catch (Exception ex)
            {
                Logging.Error("SimConnectorManager: Error stopping simulator polling: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes one snapshot of process names, asks every connector whether its process is in it,
        /// makes the first match active, then connects; any failure leaves ActiveSimConnector null
        /// so the next poll tries again.
        /// </summary>
        private static async void SearchForRunningSims()
        {
            // Nothing to do while a running connector or a replay is active.
            if (ActiveSimConnector is { IsRunning: true })
                return; 

            // Skip PC polling when replay is active
            if (ActiveSimConnector is SimReplayConnector)
                return;

            HashSet<string> runningProcessNames;

            try
            {
                var processes = System.Diagnostics.Process.GetProcesses();
                // Case-insensitive set so connectors can match process names regardless of casing;
                // reading a name can throw for a process that exits mid-scan, which is then
                // skipped, and every Process object is disposed.
                runningProcessNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var p in processes)
                {
                    try { runningProcessNames.Add(p.ProcessName); }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            catch (Exception ex)
            {
                Logging.Warn($"Failed to enumerate processes: {ex.Message}");
                return;
            }

            var sims = new List<SimConnector>();
            foreach (var sim in SimConnectors)
            {
                try
                {
                    // Win32Exception and InvalidOperationException from one connector skip only
                    // that connector.
                    if (!sim.SearchForProcess(runningProcessNames)) continue;
                }
                catch (Win32Exception ex)
                {
                    Logging.Warn($"Failed to search for {sim.Name} process: {ex.Message}");
                    continue;
                }
                catch (InvalidOperationException ex)
                {
                    Logging.Warn($"Failed to query process info for {sim.Name}: {ex.Message}");
                    continue;
                }

                Logging.Info($"Found running simulator: {sim.Name}");
                // Removing before adding keeps repeated detections from subscribing the handler
                // more than once.
                sim.HasExited -= Sim_HasExited;
                sim.HasExited += Sim_HasExited;
                // Raised once for each simulator found, before one of them is chosen.
                OnSimulatorStatusChanged?.Invoke(true);
                sims.Add(sim);
            }

            switch (sims.Count)
            {
                case 1:
                    Logging.Info($"Found active simulator: {sims[0].Name}");
                    ActiveSimConnector = sims[0];
                    break;
                case 0:
                    break;
                // With several matches the first in SimConnectors order wins; the others keep
                // their HasExited subscription.
                default:
                    Logging.Info("Multiple running simulators found");
                    ActiveSimConnector = sims[0];
                    break;
            }

            // Connect to shared memory if needed
            if (ActiveSimConnector != null)
            {
                bool connected = await ActiveSimConnector.Connect();
                if (!connected)
                {
                    // Unsubscribing, reporting stopped and clearing the connector let the next
                    // poll rediscover it from scratch.
                    Logging.Warn($"Failed to connect to {ActiveSimConnector.Name} shared memory, will retry on next poll...");
                    ActiveSimConnector.HasExited -= Sim_HasExited;
                    OnSimulatorStatusChanged?.Invoke(false);
                    ActiveSimConnector = null;
                }
            }
        }

        private static void Sim_HasExited()
        {
            // A local copy lets the handler keep using the exited connector after
            // ActiveSimConnector is set to null.
            var exitedConnector = ActiveSimConnector;
            if (exitedConnector is null)
            {
                Logging.Info("Sim_HasExited called but ActiveSimConnector is null - likely during shutdown");
                return;
            }

            Logging.Info($"Sim_HasExited: Simulator {exitedConnector.Name} has exited - resetting LEDs");

            // Reset all LED data when simulator exits to prevent lingering LED states
            if (_simDataStruct.Equals(default(SimDataStruct.DataStruct)))
            {
                // An all-default frame has no LED state to clear, so only the log entry is
                // written.
                Logging.Error("_simDataStruct is default/null, skipping data reset");
            }
            else
            {
                _simDataStruct.pitLimiterActive = false;
                _simDataStruct.RPM = 0f;
                _simDataStruct.rpmPercentage = 0f;
                _simDataStruct.yellowActive = false;
                _simDataStruct.blueActive = false;
                _simDataStruct.blackActive = false;
                _simDataStruct.redActive = false;
                _simDataStruct.greenActive = false;
                _simDataStruct.whiteActive = false;
                _simDataStruct.carLeftActive = false;
                _simDataStruct.carRightActive = false;
                _simDataStruct.engineWarnings = "";
            }

            // Order: report stopped, detach the handler, disconnect, clear the active connector,
            // then restart scanning for simulators.
            OnSimulatorStatusChanged?.Invoke(false);

            exitedConnector.HasExited -= Sim_HasExited;
            exitedConnector.Disconnect();
            ActiveSimConnector = null;
            StartSimulatorPolling();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Copies the struct through an unmanaged buffer sized by Marshal.SizeOf, so the bytes
        /// follow the struct's marshalling layout; StructureToPtr gets false because the buffer is
        /// fresh and holds nothing to free.
        /// </summary>
        static byte[] GetBytesFromStruct<T>(T str)
        {
            byte[] byt = new byte[Marshal.SizeOf(typeof(T))];
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
            Marshal.StructureToPtr(str, ptr, false);
            Marshal.Copy(ptr, byt, 0, Marshal.SizeOf(typeof(T)));
            Marshal.FreeHGlobal(ptr);
            return byt;
        }

        #endregion
    }
}
