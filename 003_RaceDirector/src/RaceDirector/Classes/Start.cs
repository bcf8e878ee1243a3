/*
 * Brings the application's hardware, simulator and online services up at start and takes them down
 * at exit. StartAll subscribes to firmware-version notifications and initialises connectivity. It
 * then loads every shift-point database on a worker task, adding news, update checks, analytics
 * and a counter request when online, and finally starts button polling, shared sim data and
 * simulator polling. Shutdown roughly reverses this: it stops polling, turns off RSR LEDs,
 * disconnects devices within a one-second cap, releases USB contexts and pairing subscriptions,
 * and closes the sim data file and log session. RefreshAllDeviceAvailability is reached from both
 * the firmware event and the update check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Steering_Wheels;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Holds no instance state; its only shared dependencies are the static managers it calls, so
    /// the order of calls inside StartAll and Shutdown is what keeps subsystems consistent.
    /// </summary>
    public static class Start
    {
        /// <summary>
        /// Sends one HTTP GET on a dedicated thread so start-up never waits for the response; any
        /// exception is caught and logged, never rethrown.
        /// </summary>
        private static void CallStartupCounter()
        {
            new System.Threading.Thread(() =>
            {
                // A background thread does not keep the process alive, so an unanswered request
                // cannot block application exit.
                System.Threading.Thread.CurrentThread.IsBackground = true;
                try
                {
                    var client = new WebClient();
                    string result = client.DownloadString("http://startup-counter.example:888/counter/index.php");
                    Logging.Info("Counter called successfully");
                }
                catch (Exception ex)
                {
                    // Logged at Info rather than Error because a failed count has no effect on the
                    // rest of start-up.
                    Logging.Info($"Counter call failed (non-critical): {ex.Message}");
                }
            }).Start();
        }

        /// <summary>
        /// Returns void, so callers cannot await it; everything after the first await continues
        /// after StartAll has already returned. The event subscription comes first so firmware
        /// versions that arrive while connectivity and databases are still loading already trigger
        /// a refresh.
        /// </summary>
        public static async void StartAll()
        {
            // Subscribe to firmware version available event to update device availability
            HidDevice.FirmwareVersionReceived += () => RefreshAllDeviceAvailability(false);

            // Initialize connectivity manager first for better offline support
            await ConnectivityManager.InitializeAsync();

            // Only perform online operations if internet is available
            await Task.Run(async () =>
            {
                // Connectivity is read once, after InitializeAsync has finished, and decides the
                // branch for this whole start; both branches initialise the same six databases in
                // the same order, and only the network-only steps differ.
                if (ConnectivityManager.IsConnectedToInternet)
                {
                    // Online steps run strictly one after another; CheckForUpdates also ends with
                    // an availability refresh that writes the device diagnostic dump.
                    await NewsManager.LoadNews();
                    await CheckForUpdates();
                    await CarShiftPointDatabase.InitializeAsync();
                    await CarShiftPointDatabaseW15.InitializeAsync();
                    await CarShiftPointDatabaseDDU5.InitializeAsync();
                    await CarShiftPointDatabaseDDU10.InitializeAsync();
                    await CarShiftPointDatabaseGTSL_Pro.InitializeAsync();
                    await CarShiftPointDatabaseGTSL_Ultimate.InitializeAsync();
                    await AnalyticsManager.ReportUserDetails();
                    // Not awaited: the counter runs on its own thread and the task completes
                    // without it.
                    CallStartupCounter();
                }
                else
                {
                    // Still initialize database but skip network-dependent operations
                    await CarShiftPointDatabase.InitializeAsync();
                    await CarShiftPointDatabaseW15.InitializeAsync();
                    await CarShiftPointDatabaseDDU5.InitializeAsync();
                    await CarShiftPointDatabaseDDU10.InitializeAsync();
                    await CarShiftPointDatabaseGTSL_Pro.InitializeAsync();
                    await CarShiftPointDatabaseGTSL_Ultimate.InitializeAsync();
                }
            });

            // Start these operations regardless of connectivity
            DirectInputManager.StartButtonPolling();
            // Reached only after the worker task above finishes, so shared sim data is set up
            // after all databases are loaded, whichever branch ran.
            MemoryMappedFileManager.InitialiseSimData();

            Logging.Info("Starting sim connectors");
            // Simulator polling starts last, once SimData from the previous step exists.
            SimConnectorManager.StartSimulatorPolling();
            Logging.Info("Initialisation complete");
        }

        /// <summary>
        /// Gracefully shutdown all device threads and polling mechanisms during application close
        /// </summary>
        public static async Task Shutdown()
        {
            // Order matters: polling stops before devices are touched, LEDs go off before
            // connections close, and USB contexts are released only after devices have been given
            // time to let go.
            Logging.Info("Application shutdown: Starting graceful shutdown sequence");

            // An exception in any step skips the remaining steps in this block, but the log
            // session below is still closed because it sits outside the try.
            try
            {
                // Stop polling threads first (non-blocking)
                Logging.Info("Application shutdown: Stopping background polling threads...");
                // These stop calls do not wait for their threads, hence the short delay that
                // follows.
                DirectInputManager.StopButtonPolling();
                SimConnectorManager.StopSimulatorPolling();

                // Brief pause to let polling threads finish current operation
                await Task.Delay(50);

                // Turn off all LEDs before serial ports close - MUST happen BEFORE DisconnectAllDevices()
                await TurnOffAllLeds();

                // Disconnect all hardware devices - gracefully close their connections
                await DisconnectAllDevices();

                // Give disconnected devices time to fully release
                await Task.Delay(800);

                // Release USB context - VoCore and Alnonor LCD devices use it
                Hardware.Displays.VoCoreDevice.CleanupUsbContext();
                // Called after the 800 ms wait so the devices that share these contexts have
                // released them first.
                Hardware.Displays.AlnonorLCDDevice.CleanupUsbContext();

                // Clean up shared device pair matcher event subscriptions
                DevicePairMatcher.Cleanup();

                // Close memory-mapped files
                try
                {
                    // The null-conditional skips the close when InitialiseSimData never ran; the
                    // inner try lets a close failure still reach the completion message.
                    MemoryMappedFileManager.SimData?.Close();
                    Logging.Info("Application shutdown: SimData memory-mapped file closed");
                }
                catch (Exception ex)
                {
                    Logging.Error($"Application shutdown: Error closing SimData: {ex.Message}", ex);
                }

                Logging.Info("Application shutdown: Graceful shutdown completed");
            }
            catch (Exception ex)
            {
                Logging.Error($"Application shutdown error: {ex}");
            }

            // Runs last on both success and error paths so every shutdown message above is written
            // before logging is closed.
            LogSessionManager.Close();
        }

        /// <summary>
        /// Turn off all LEDs on all devices before shutdown
        /// </summary>
        public static async Task TurnOffAllLeds()
        {
            // Only Porsche_911_RSR devices are acted on; other device types pass through the loop
            // untouched. Each graceful shutdown is awaited in turn, and the per-device try keeps
            // one failure from stopping the rest.
            try
            {
                Logging.Info("Application shutdown: Turning off all LEDs before serial ports close");
                var devices = HardwareManager.Devices;
                // Treats a null collection and an empty one alike: nothing to do.
                if (devices?.Any() == true)
                {
                    foreach (var device in devices)
                    {
                        try
                        {
                            if (device is Porsche_911_RSR rsrDevice)
                            {
                                Logging.Info($"Application shutdown: Calling RSR graceful shutdown to turn off LEDs");
                                await rsrDevice.GracefulShutdown();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Error($"Application shutdown: Error turning off LEDs for {device.GetType().Name}: {ex.Message}");
                        }
                    }
                }
                // Written whenever the loop completes, including when a device above logged an
                // error.
                Logging.Info("Application shutdown: All LEDs turned off successfully");
            }
            catch (Exception ex)
            {
                Logging.Error($"Application shutdown: Error during LED turn-off: {ex}");
            }
        }

        /// <summary>
        /// Disconnect all hardware devices gracefully
        /// </summary>
        private static async Task DisconnectAllDevices()
        {
            // Starts every device's Disconnect at once, collects the tasks, then waits up to one
            // second for all of them together.
            try
            {
                Logging.Info("Application shutdown: Disconnecting all hardware devices");

                var devices = HardwareManager.Devices;
                if (devices?.Any() == true)
                {
                    var disconnectTasks = new List<Task>();

                    foreach (var device in devices)
                    {
                        // Catches only exceptions thrown while starting a disconnect; that device
                        // is left out of the wait list.
                        try
                        {
                            Logging.Info($"Application shutdown: Disconnecting device {device.GetType().Name}");
                            disconnectTasks.Add(device.Disconnect(false));
                        }
                        catch (Exception ex)
                        {
                            Logging.Error($"Application shutdown: Error disconnecting device {device.GetType().Name}: {ex.Message}");
                        }
                    }

                    // Wait for all disconnections to complete or timeout after 1 second
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(1));
                    var disconnectTask = Task.WhenAll(disconnectTasks);

                    // WhenAny returns the finished task without rethrowing, so a faulted
                    // disconnect task does not reach the outer catch.
                    var completedTask = await Task.WhenAny(disconnectTask, timeoutTask);
                    // On timeout the remaining disconnects keep running; nothing cancels them, and
                    // shutdown moves on.
                    if (completedTask == timeoutTask)
                    {
                        Logging.Info("Application shutdown: Device disconnection timeout reached");
                    }

                    // The count is the full device collection, including any device whose
                    // disconnect threw or was still pending at the timeout.
                    Logging.Info($"Application shutdown: Successfully disconnected {devices.Count} devices");
                }
                else
                {
                    Logging.Info("Application shutdown: No devices to disconnect");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Application shutdown: Error during device disconnection: {ex}");
            }
        }

        /// <summary>
        /// Fetches remote firmware versions before checking the application version, and raises a
        /// news notification only when an update is reported and LatestVersion is non-null.
        /// </summary>
        private static async Task CheckForUpdates()
        {
            Logging.Info("Checking for updates");

            await UpdateProgram.GetRemoteLatestFirmwareVersions();
            var updateAvailable = await UpdateProgram.CheckNewerVersion();
            Logging.Info(updateAvailable ? "Newer update available" : "No update available");

            if (updateAvailable && UpdateProgram.LatestVersion != null)
            {

                NewsManager.AddUpdateNotification(UpdateProgram.LatestVersion);
            }

            // Placed after the remote firmware fetch, so this is the refresh that writes the full
            // diagnostic dump.
            RefreshAllDeviceAvailability(logDeviceInfo: true);
        }

        /// <summary>
        /// Refreshes device availability status for all connected devices after firmware versions are received.
        /// This is necessary because devices may initially report as "Ready to connect" before their firmware version is checked.
        /// </summary>
        /// <param name="logDeviceInfo">If true, logs all device info after refresh</param>
        internal static void RefreshAllDeviceAvailability(bool logDeviceInfo = true)
        {
            try
            {
                // BeginInvoke queues the work and returns at once, so the surrounding catch sees
                // only queuing errors; failures inside the lambda are handled by its per-device
                // try. With no current application or dispatcher nothing runs. The dispatcher
                // moves the work off whatever thread raised the firmware event.
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    var devices = HardwareManager.Devices;
                    if (devices?.Any() == true)
                    {
                        // The snapshot lets the loop finish even if the device collection changes
                        // while it runs.
                        foreach (var device in devices.ToList()) // ToList to avoid collection modification issues
                        {
                            try
                            {
                                // Force refresh of device availability status
                                device.RefreshDeviceAvailability();
                            }
                            catch (Exception ex)
                            {
                                Logging.Error($"Error refreshing device availability for {device.Name}: {ex.Message}");
                            }
                        }

                        // The firmware event passes false, so only the update-check path produces
                        // the dump.
                        if (logDeviceInfo)
                        {
                            Logging.Info($"Refreshed availability status for {devices.Count} devices after firmware version check");
                            // Log all device info after refresh
                            LogAllDeviceInfo(devices.ToList());
                        }
                    }
                }));
            }
            catch (Exception ex)
            {
                Logging.Error($"Error in RefreshAllDeviceAvailability: {ex.Message}");
            }
        }

        /// <summary>
        /// Logs comprehensive diagnostic info for all discovered devices.
        /// Called only after firmware version checks are complete.
        /// </summary>
        private static void LogAllDeviceInfo(List<GridDevice> devices)
        {
            // The per-device try keeps one bad device from aborting the dump; the outer catch
            // covers the header and footer lines.
            try
            {
                Logging.Info("=== DEVICE DIAGNOSTIC INFO START ===");
                foreach (var device in devices)
                {
                    try
                    {
                        Logging.Info($"--- Device: {device.Name} ---");
                        Logging.Info($"  Enabled: {device.Enabled}");
                        Logging.Info($"  Availability: {device.DeviceAvailability}");
                        Logging.Info($"  IsConnected: {device.IsConnected}");

                        var firmwareUpdates = device.FirmwareUpdates;
                        // A null or empty array prints a single "No firmware info" line instead of
                        // per-firmware blocks.
                        if (firmwareUpdates != null && firmwareUpdates.Length != 0)
                        {
                            foreach (var firmware in firmwareUpdates)
                            {
                                // Null entries are skipped, not reported.
                                if (firmware == null)
                                    continue;

                                string deviceVersion = firmware.DeviceVersion?.ToString() ?? "N/A";
                                string latestVersion = firmware.LatestVersion?.ToString() ?? "N/A";
                                // True only when both versions exist and the device version is
                                // lower; equal versions or either missing gives false, with the
                                // missing side printed as N/A.
                                bool updateAvailable = firmware.DeviceVersion != null && firmware.LatestVersion != null && firmware.DeviceVersion < firmware.LatestVersion;
                                Logging.Info($"  Firmware [{firmware.Name ?? "Unknown"}]:");
                                Logging.Info($"    Device Version: {deviceVersion}");
                                Logging.Info($"    Latest Version: {latestVersion}");
                                Logging.Info($"    Update Available: {updateAvailable}");
                            }
                        }
                        else
                        {
                            Logging.Info("  Firmware: No firmware info available");
                        }

                        var properties = device.DeviceProperties;
                        if (properties != null)
                        {
                            Logging.Info("  Device Properties:");
                            Logging.Info($"    DeviceType: {properties.DeviceType}");
                            Logging.Info($"    SerialNumber: {properties.SerialNumber}");
                            Logging.Info($"    FirmwareVersion: {properties.FirmwareVersion?.ToString() ?? "N/A"}");
                            Logging.Info($"    LedAmount: {properties.LedAmount}");
                            Logging.Info($"    ClutchMode: {properties.ClutchMode}");
                            // F2 prints two decimals, so a bite point of 0.5 appears as 0.50.
                            Logging.Info($"    BitePoint: {properties.BitePoint:F2}");
                            Logging.Info($"    ActiveWheelMode: {properties.ActiveWheelMode}");

                            if (properties.EncoderSettings != null && properties.EncoderSettings.Length != 0)
                            {
                                // Elements are joined with commas inside brackets, e.g. three
                                // settings 1, 2 and 3 print as [1, 2, 3]; a null or empty array
                                // prints nothing.
                                Logging.Info($"    EncoderSettings: [{string.Join(", ", properties.EncoderSettings)}]");
                            }

                            if (properties.EncoderPosition != null && properties.EncoderPosition.Length != 0)
                            {
                                Logging.Info($"    EncoderPosition: [{string.Join(", ", properties.EncoderPosition)}]");
                            }

                            // A profile is logged only when it has at least one pedal; the
                            // handbrake line shows its name but not the pedal count.
                            if (properties.PedalProfile?.Pedals != null && properties.PedalProfile.Pedals.Count > 0)
                            {
                                Logging.Info($"    PedalProfile: {properties.PedalProfile.ProfileName} ({properties.PedalProfile.Pedals.Count} pedals)");
                            }

                            if (properties.HandbrakeProfile?.Pedals != null && properties.HandbrakeProfile.Pedals.Count > 0)
                            {
                                Logging.Info($"    HandbrakeProfile: {properties.HandbrakeProfile.ProfileName}");
                            }
                        }
                        else
                        {
                            Logging.Info("  Device Properties: Not available");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged per device, so the loop continues with the next device.
                        Logging.Error($"  Error logging info for {device.Name}: {ex.Message}");
                    }
                }
                Logging.Info("=== DEVICE DIAGNOSTIC INFO END ===");
            }
            catch (Exception ex)
            {
                Logging.Error($"Error in LogAllDeviceInfo: {ex.Message}");
            }
        }

    }
}
