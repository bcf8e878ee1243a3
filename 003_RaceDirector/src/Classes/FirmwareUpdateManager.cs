/*
 * Updates device firmware by fetching a hex file, checking its checksum, resetting the device into
 * a bootloader that mounts as a USB drive, and copying the file onto that drive.
 * StartFirmwareUpdate runs this sequence once per component. It polls static flags that the USB
 * mount and eject handlers and a one-shot timeout timer set from outside the method. Progress goes
 * both to the caller's reporter and to the StatusChanged event, through BroadcastingProgress and
 * RaiseStatus. A set of updating device names drives a separate 2-second timer that refreshes
 * those devices on the UI thread. Every exit path removes the device from that set and
 * re-evaluates the timer. Because all of this state is static, starting an update resets the flags
 * and current device for everyone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using RaceDirector.Hardware;
using RaceDirector.Views.Converters;
using Usb.Events;
using Timer = System.Timers.Timer;

namespace RaceDirector.Classes;

static class FirmwareUpdateManager
{
    // Device / component shown in the status while updating.
    private static string _currentDeviceName;
    /// <summary>
    /// Set to each component's name as the loop reaches it and cleared to null at the start and
    /// before the success report, so Started and the successful Finished event carry no component,
    /// while failure events keep the failing one.
    /// </summary>
    private static string _currentComponentName;

    /// <summary>
    /// Reports firmware update progress to listeners (e.g. the UI). Handlers are invoked through
    /// <see cref="RaiseStatus"/>, which isolates failures in UI code from the update itself.
    /// </summary>
    public static event EventHandler<FirmwareUpdateStatusEventArgs> StatusChanged;

    /// <summary>
    /// Builds the event args from the current device and component names at the moment of the call
    /// and invokes with a null sender, since the class is static; a handler exception is logged and
    /// swallowed so a failing listener cannot abort the update.
    /// </summary>
    private static void RaiseStatus(FirmwareUpdateStatus status, string message, bool success = false)
    {
        try
        {
            StatusChanged?.Invoke(null, new FirmwareUpdateStatusEventArgs
            {
                Status = status,
                DeviceName = _currentDeviceName,
                ComponentName = _currentComponentName,
                Message = message,
                Success = success
            });
        }
        catch (Exception ex)
        {
            Logging.FirmwareError($"Firmware status listener failed: {ex.Message}");
        }
    }

    private const string HostPath = "https://firmware.example/fw/";
    // Devices that are currently updating firmware (see IsDeviceUpdatingFirmware).
    // Only the finished device is removed, so an update of one device does not hide the others.
    private static readonly HashSet<string> _devicesUpdatingFirmware = new();
    // Dedicated timer that only runs while at least one device is updating firmware.
    private static Timer _uiRefreshTimer;
    /// <summary>
    /// Firmware folder under the application base directory; the paths below are built by plain
    /// string concatenation, so this value keeps its trailing backslash.
    /// </summary>
    private static readonly string LocalPath = AppDomain.CurrentDomain.BaseDirectory + @"Firmware\";
    /// <summary>
    /// These flags are written by the USB and timer handlers and polled by the update loop;
    /// StartFirmwareUpdate resets them before each component.
    /// </summary>
    private static bool FlashDriveFound;
    private static bool CorrectFileFound;
    private static GridDevice _device;
    /// <summary>
    /// Read by the mount handler to decide which marker file name identifies the correct bootloader
    /// drive.
    /// </summary>
    private static DeviceType _deviceType;
    private static bool UpdateDone;
    private static bool UpdateTimedOut;
    /// <summary>
    /// One-shot 30-second timeout per component, created after file verification and torn down by
    /// StopUpdateTimer.
    /// </summary>
    private static Timer UpdateTimer;
    /// <summary>
    /// Root of the most recently mounted drive, recorded for any drive whatever its label; the copy
    /// target and the eject check both use it.
    /// </summary>
    private static string flashDriveName;
    /// <summary>
    /// Recreated for each component and disposed once that component's drive has gone or the update
    /// fails.
    /// </summary>
    private static IUsbEventWatcher _usbEventWatcher;

    /// <summary>
    /// Adds or removes the device by name, then starts or stops the refresh timer to match; a null
    /// device is ignored, and because the set is keyed by name, adding twice or removing an absent
    /// name changes nothing.
    /// </summary>
    internal static void SetUpdating(GridDevice device, bool updating)
    {
        if (device == null) return;

        if (updating)
        {
            _devicesUpdatingFirmware.Add(device.Name);
        }
        else
        {
            _devicesUpdatingFirmware.Remove(device.Name);
        }

        ManageUiRefreshTimer();
    }

    /// <summary>
    /// Looks up by Name only, so two device objects with the same name share one entry.
    /// </summary>
    public static bool IsDeviceUpdatingFirmware(GridDevice device)
    {
        return _devicesUpdatingFirmware.Contains(device.Name);
    }

    // Runs the UI refresh every 2s only while some device is updating firmware
    // and stops it the moment the last update finishes.
    private static void ManageUiRefreshTimer()
    {
        if (_devicesUpdatingFirmware.Count > 0)
        {
            if (_uiRefreshTimer == null)
            {
                // AutoReset keeps its default, so this 2000 ms timer fires repeatedly until it is
                // stopped below.
                _uiRefreshTimer = new Timer(2000);
                // Elapsed runs off the UI thread, so the set is checked again here and the refresh
                // itself is queued on the WPF dispatcher; with no application or dispatcher the
                // null checks skip the call.
                _uiRefreshTimer.Elapsed += (_, _) =>
                {
                    // Keep refreshing the availability of the devices that are updating.
                    if (_devicesUpdatingFirmware.Count > 0)
                    {
                        try
                        {
                            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                            {
                                // ToList takes a snapshot, so the loop does not enumerate the live
                                // device collection while it may change.
                                foreach (var device in HardwareManager.Devices.ToList())
                                {
                                    if (_devicesUpdatingFirmware.Contains(device.Name))
                                    {
                                        device.RefreshDeviceAvailability();
                                    }
                                }
                            }));
                        }
                        catch (Exception ex)
                        {
                            Logging.FirmwareError("Error refreshing device availability: " + ex.Message);
                        }
                    }
                };
                _uiRefreshTimer.Start();
            }
        }
        else if (_uiRefreshTimer != null)
        {
            // Once the set is empty the timer is stopped, disposed and cleared, so the next update
            // creates a fresh one.
            _uiRefreshTimer.Stop();
            _uiRefreshTimer.Dispose();
            _uiRefreshTimer = null;
        }
    }

    /// <summary>
    /// Returns true when the component loop runs to its end, including when nothing is pending;
    /// each failure raises Anomaly with a reason, then Finished with success false, and returns
    /// false.
    /// </summary>
    public static async Task<bool> StartFirmwareUpdate(GridDevice device, IProgress<string> progress, bool reflashAll = false)
    {
        // Falls back to Name when ShortName is null, and the result passes through the converter's
        // Strip before it appears in status events.
        _currentDeviceName = DeviceDisplayNameConverter.Strip(device.ShortName ?? device.Name);
        _currentComponentName = null;
        // Mirror every message the update reports into the status while still
        // forwarding it to the caller's own reporter.
        progress = new BroadcastingProgress(progress);
        RaiseStatus(FirmwareUpdateStatus.Started, "Starting firmware update");

        try
        {
            // The device is registered inside the try, so the catch and every early return must
            // remove it again, and each of them does.
            _devicesUpdatingFirmware.Add(device.Name);
            ManageUiRefreshTimer();
            // Clearing the global flags keeps leftovers from an earlier run from ending the wait
            // loop early.
            FlashDriveFound = false;
            CorrectFileFound = false;
            UpdateDone = false;
            UpdateTimedOut = false;
            _device = device;
            progress.Report("Starting update procedure, please wait....");
            await Task.Delay(2000);

            if (!Directory.Exists(LocalPath))
            {
                Logging.FirmwareInfo("Create Firmware Directory");
                Directory.CreateDirectory(LocalPath);
            }

            Logging.FirmwareInfo($"Number of firmware updates: {device.FirmwareUpdates.Length}");

            // Normal flow: each firmware with a newer version available, one after the
            // other. Reflash all: the latest firmware of every component, even when the
            // device already reports that version.
            var pendingUpdates = device.FirmwareUpdates
                .Where(u => reflashAll ? u.LatestVersion != null : u.UpdateAvailable)
                .ToList();
            // Counts from 1 for the "n of m" text, e.g. the second of three pending components
            // reports "(2 of 3)"; with only one pending component the count is left out.
            var componentNumber = 0;
            foreach (var firmwareUpdate in pendingUpdates)
            {
                componentNumber++;
                _currentComponentName = firmwareUpdate.Name;
                progress.Report(pendingUpdates.Count > 1
                    ? $"Updating {firmwareUpdate.Name} ({componentNumber} of {pendingUpdates.Count})."
                    : $"Updating {firmwareUpdate.Name}.");

                // Reset the per-firmware state so a second update in the same run behaves
                // exactly like a fresh start.
                StopUpdateTimer();
                FlashDriveFound = false;
                CorrectFileFound = false;
                UpdateDone = false;
                UpdateTimedOut = false;
                _device = device;

                // Minor is padded to two digits, so Filename "main" with Major 2 and Minor 5 gives
                // "main.2.05.hex"; VerifyFile builds the same name, and the copy below relies on
                // both names matching.
                var filename = $"{firmwareUpdate.Filename}.{firmwareUpdate.LatestVersion.Major}.{firmwareUpdate.LatestVersion.Minor:D2}.hex";
                // Stored statically because the mount handler, which runs outside this method,
                // reads it to pick the marker file.
                _deviceType = firmwareUpdate.DeviceType;

                progress.Report("Downloading and checking necessary files.");
                await Task.Delay(3000);

                // The firmware file must exist and match its hash - no fallback.
                if (!await VerifyFile(firmwareUpdate, progress))
                {
                    Logging.FirmwareError("File verification failed");
                    RaiseStatus(FirmwareUpdateStatus.Anomaly,
                        $"The {firmwareUpdate.Name} firmware file could not be verified. The download failed or the file does not match the checksum published by the server.");
                    StopUpdateTimer();
                    RaiseStatus(FirmwareUpdateStatus.Finished, "Firmware update failed.");
                    _devicesUpdatingFirmware.Remove(device.Name);
                    ManageUiRefreshTimer();
                    return false;
                }

                // The watcher is created and subscribed before the device is reset, so a drive
                // that mounts right after the reset is still seen.
                _usbEventWatcher = new UsbEventWatcher(true);

                _usbEventWatcher.UsbDriveMounted += usbEventWatcherOnUsbDriveMounted;
                _usbEventWatcher.UsbDriveEjected += UsbEventWatcherOnUsbDriveEjected;
                _usbEventWatcher.Start();
                // AutoReset is false, so after 30000 ms the handler sets UpdateTimedOut exactly
                // once.
                UpdateTimer = new Timer(30000);
                UpdateTimer.Elapsed += UpdateIsTimedOut;
                UpdateTimer.AutoReset = false;
                UpdateTimer.Enabled = true;
                Logging.FirmwareInfo("USB watcher started");

                progress.Report("Restarting device in bootloader mode.");
                await Task.Delay(1000);
                device.ResetInBootloader(firmwareUpdate);
                // Polls once a second until the timeout handler sets UpdateTimedOut, the mount
                // handler sets CorrectFileFound, or UpdateDone is set; a drive without the marker
                // file keeps the loop waiting until the timeout.
                while (!UpdateTimedOut && !UpdateDone && !CorrectFileFound)
                {
                    await Task.Delay(1000);
                }

                // Stopped right away so the timeout cannot fire while the file is copied or the
                // device restarts.
                StopUpdateTimer();

                if (UpdateTimedOut)
                {
                    Logging.FirmwareError("Update process timed out");
                    RaiseStatus(FirmwareUpdateStatus.Anomaly,
                        $"The {firmwareUpdate.Name} did not appear in bootloader mode within 30 seconds. Reconnect the device and try again.");
                    // Disposed here because this return skips the disposal that follows the
                    // restart wait.
                    _usbEventWatcher?.Dispose();
                    RaiseStatus(FirmwareUpdateStatus.Finished, "Firmware update failed.");
                    _devicesUpdatingFirmware.Remove(device.Name);
                    ManageUiRefreshTimer();
                    return false;
                }

                progress.Report("Flashdrive found, checking if it is the correct one.");
                await Task.Delay(2000);
                if (CorrectFileFound)
                {
                    Logging.FirmwareInfo($"Correct file found on drive: {flashDriveName}");
                    // The destination is the drive root recorded by the mount handler plus the
                    // same file name, e.g. E:\ plus main.2.05.hex.
                    var origin = LocalPath + filename;
                    var dest = flashDriveName + filename;
                    progress.Report("Flashdrive checked, copying file...");
                    await Task.Delay(2000);
                    Logging.FirmwareInfo($"Copying file from {origin} to {dest}");

                    try
                    {
                        // Overwrite is true, so a file of that name already on the drive is
                        // replaced.
                        File.Copy(origin, dest, true);
                        Logging.FirmwareInfo("File copy completed successfully");
                        progress.Report("Firmware copied successfully.");
                    }
                    catch (Exception ex)
                    {
                        Logging.FirmwareError($"File copy failed: {ex.Message}");
                        RaiseStatus(FirmwareUpdateStatus.Anomaly,
                            $"Copying the {firmwareUpdate.Name} firmware to the device failed: {ex.Message}");
                        StopUpdateTimer();
                        _usbEventWatcher?.Dispose();
                        RaiseStatus(FirmwareUpdateStatus.Finished, "Firmware update failed.");
                        _devicesUpdatingFirmware.Remove(device.Name);
                        ManageUiRefreshTimer();
                        return false;
                    }
                }
                else
                {
                    RaiseStatus(FirmwareUpdateStatus.Anomaly,
                        $"The drive that appeared is not the {firmwareUpdate.Name} bootloader, nothing was written to the device.");
                }

                // Wait until the device reboots and the flashdrive disappears before the
                // next firmware (or the final report); the watchers are disposed then so
                // they are not running while the device is gone.
                progress.Report("Waiting for the device to restart...");
                // Waits for the eject handler to clear FlashDriveFound; that flag is only set when
                // the mounted volume's label matched in the mount handler, otherwise this loop is
                // skipped.
                while (FlashDriveFound)
                {
                    await Task.Delay(1000);
                }
                // Disposed for each component; the next iteration creates a new watcher.
                _usbEventWatcher?.Dispose();
            }

            _currentComponentName = null;
            progress.Report("Firmware update done.");
            RaiseStatus(FirmwareUpdateStatus.Finished, "Firmware update completed successfully.", true);
            StopUpdateTimer();
            _devicesUpdatingFirmware.Remove(device.Name);
            ManageUiRefreshTimer();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, e.g. from creating the directory or resetting the device, takes this
            // common failure path, which also disposes whatever watcher and timer are still live.
            Logging.FirmwareError($"Firmware update process failed: {ex}");
            RaiseStatus(FirmwareUpdateStatus.Anomaly, $"Unexpected error during the update: {ex.Message}");
            StopUpdateTimer();
            _usbEventWatcher?.Dispose();
            RaiseStatus(FirmwareUpdateStatus.Finished, "Firmware update failed.");
            _devicesUpdatingFirmware.Remove(device.Name);
            ManageUiRefreshTimer();
            return false;
        }
    }

    /// <summary>
    /// Returns at once when no timer exists, so every exit path can call it; the handler is
    /// detached before Dispose, and the field is nulled so the next component starts clean.
    /// </summary>
    private static void StopUpdateTimer()
    {
        if (UpdateTimer == null) return;

        UpdateTimer.Stop();
        UpdateTimer.Elapsed -= UpdateIsTimedOut;
        UpdateTimer.Dispose();
        UpdateTimer = null;
    }

    /// <summary>
    /// Forwards every progress message to the per-update reporter and additionally
    /// broadcasts it as a Progress status.
    /// </summary>
    private sealed class BroadcastingProgress : IProgress<string>
    {
        private readonly IProgress<string> _inner;

        public BroadcastingProgress(IProgress<string> inner)
        {
            _inner = inner;
        }

        public void Report(string value)
        {
            // The inner reporter may be null, in which case the message is only broadcast.
            _inner?.Report(value);
            // Every reported message becomes a Progress status carrying the current device and
            // component.
            RaiseStatus(FirmwareUpdateStatus.Progress, value);
        }
    }

    /// <summary>
    /// Timer callback that runs off the update method; it only sets the flag the wait loop polls.
    /// </summary>
    private static void UpdateIsTimedOut(object sender, ElapsedEventArgs e)
    {
        Logging.FirmwareInfo("Update process timed out");
        UpdateTimedOut = true;
    }

    /// <summary>
    /// Runs for every drive mounted while the watcher is live; errors from reading the drive are
    /// logged and swallowed, so the wait loop continues until the timeout.
    /// </summary>
    private static void usbEventWatcherOnUsbDriveMounted(object sender, string path)
    {
        try
        {
            var driveInfo = new DriveInfo(path);
            var volumeLabel = driveInfo.VolumeLabel;
            var driveLetter = driveInfo.Name;

            Logging.FirmwareInfo($"New drive mounted - Label: '{volumeLabel}', Letter: {driveLetter}");

            var allFiles = Directory.GetFiles(path);

            // Only a volume label containing this text sets the flag the restart wait depends on;
            // the null-conditional treats a missing label as no match.
            if (driveInfo.VolumeLabel?.Contains("AlnoNor") == true)
            {
                FlashDriveFound = true;
                Logging.FirmwareInfo("AlnoNor drive detected");
            }

            // Recorded for every mounted drive, regardless of the label check above.
            flashDriveName = driveLetter;

            // Each file's full path is tested by substring and the device type picks the marker,
            // e.g. a DualHidLed accepts a path containing ABOUT2 but not one with only ABOUT1,
            // while both single types accept any path containing ABOUT.
            foreach (var file in allFiles)
            {
                Logging.FirmwareInfo($"Found file: {file}");

                if (file.Contains("ABOUT1") && _deviceType == DeviceType.DualHidController)
                {
                    CorrectFileFound = true;
                    Logging.FirmwareInfo("Correct file found for DualHidController");
                }
                else if (file.Contains("ABOUT2") && _deviceType == DeviceType.DualHidLed)
                {
                    CorrectFileFound = true;
                    Logging.FirmwareInfo("Correct file found for DualHidLed");
                }
                else if (file.Contains("ABOUT") && _deviceType == DeviceType.SingleHidCombined)
                {
                    CorrectFileFound = true;
                    Logging.FirmwareInfo("Correct file found for SingleHidCombined");
                }
                else if (file.Contains("ABOUT") && _deviceType == DeviceType.SingleHidLed)
                {
                    CorrectFileFound = true;
                    Logging.FirmwareInfo("Correct file found for SingleHidLed");
                }
            }
        }
        catch (Exception ex)
        {
            Logging.FirmwareError($"Error in USB mount handler: {ex.Message}");
        }
    }


    /// <summary>
    /// Clears FlashDriveFound when the ejected path is a substring of the recorded drive root,
    /// which ends the restart wait; other ejects are only logged.
    /// </summary>
    private static void UsbEventWatcherOnUsbDriveEjected(object sender, string e)
    {
        Logging.FirmwareInfo($"Drive ejected: {e}");
        if (flashDriveName?.Contains(e) == true)
        {
            FlashDriveFound = false;
            Logging.FirmwareInfo("AlnoNor drive ejected");
        }
    }

    /// <summary>
    /// Reads the whole file into memory over HTTP and writes it under LocalPath with the same
    /// relative path; errors propagate to the caller.
    /// </summary>
    private static async Task DownloadFile(FileManifestEntry file)
    {
        using HttpClient client = new HttpClient();
        var data = await client.GetByteArrayAsync(HostPath + file.RelativePath);
        File.WriteAllBytes(LocalPath + file.RelativePath, data);
    }

    // Verifies the local firmware file, downloading it if missing or stale, and
    // checks it against the checksum published by the server. No manifest / fallback.
    private static async Task<bool> VerifyFile(GridDevice.FirmwareVersion firmwareUpdate, IProgress<string> progress)
    {
        // Uses the same name scheme as StartFirmwareUpdate, and the bare Filename doubles as the
        // cleanup substring.
        var filename = $"{firmwareUpdate.Filename}.{firmwareUpdate.LatestVersion.Major}.{firmwareUpdate.LatestVersion.Minor:D2}.hex";
        return await EnsureFirmwareFile(filename, firmwareUpdate.Filename, firmwareUpdate.Filehash, progress);
    }

    /// <summary>
    /// Concatenates without a separator, relying on LocalPath's trailing backslash.
    /// </summary>
    internal static string LocalFirmwarePath(string filename) => LocalPath + filename;

    /// <summary>
    /// Returns true at once for an existing file that passes HashMatches; otherwise it deletes old
    /// versions and downloads, then returns true only if the fresh file also passes, deleting it on
    /// a mismatch.
    /// </summary>
    internal static async Task<bool> EnsureFirmwareFile(string filename, string cleanupMatch, string expectedHash, IProgress<string> progress)
    {
        // CreateDirectory does nothing when the folder exists, so this can run before every check.
        Directory.CreateDirectory(LocalPath);
        var fullPath = LocalPath + filename;
        Logging.FirmwareInfo("Verifying file: " + filename);
        progress.Report("Checking for existing firmware file...");
        await Task.Delay(2000);

        if (File.Exists(fullPath))
        {
            if (HashMatches(expectedHash, fullPath))
            {
                return true;
            }

            Logging.FirmwareError($"Existing file {filename} failed hash verification (expected: {expectedHash}, got: {CalculateMD5(fullPath)}, {new FileInfo(fullPath).Length} bytes), re-downloading");
        }

        // There is no manifest to ask which files are still valid, so clean up stale versions of
        // this firmware by name before fetching fresh.
        Logging.FirmwareInfo("No valid file available locally, cleaning up old versions");
        // Deletes any file whose name contains cleanupMatch, e.g. "main" removes main.1.03.hex and
        // an invalid main.2.05.hex alike, before the download writes a new one.
        var filesToDelete = Directory.GetFiles(LocalPath, "*.*")
            .Where(file => Path.GetFileName(file).Contains(cleanupMatch));
        foreach (var file in filesToDelete)
        {
            File.Delete(file);
        }

        progress.Report("Downloading firmware.");
        if (!await DownloadFirmwareFile(filename, progress))
        {
            Logging.FirmwareError("Download firmware file " + filename + " failed");
            return false;
        }

        progress.Report("Verifying downloaded file.");

        if (!HashMatches(expectedHash, fullPath))
        {
            Logging.FirmwareError("Hash verification failed for " + filename + ". Expected: " + expectedHash + ", Got: " + CalculateMD5(fullPath));

            // Clean up failed/invalid download
            try
            {
                File.Delete(fullPath);
            }
            catch (Exception ex)
            {
                Logging.FirmwareError("Could not delete invalid firmware file " + filename + ": " + ex.Message);
            }

            return false;
        }

        Logging.FirmwareInfo("Download and verification of " + filename + " succeeded");
        return true;
    }

    /// <summary>
    /// A null or blank expected hash counts as a match after a warning; otherwise the lowercase MD5
    /// of the file is compared ignoring case, so an uppercase published hash still matches.
    /// </summary>
    private static bool HashMatches(string expectedHash, string filePath)
    {
        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            Logging.FirmwareWarn($"No hash published for {Path.GetFileName(filePath)}, skipping hash verification");
            return true;
        }

        return string.Equals(expectedHash, CalculateMD5(filePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false instead of throwing and tries to delete a partly written file, so a failed
    /// download is not left for the next verification unless that delete also fails, which is
    /// logged.
    /// </summary>
    private static async Task<bool> DownloadFirmwareFile(string filename, IProgress<string> progress)
    {
        Logging.FirmwareInfo($"Downloading firmware file: {filename}");
        try
        {
            using (WebClient client = new WebClient())
            {
                // Each percentage change is forwarded as a message; with the wrapped reporter from
                // StartFirmwareUpdate, each one also becomes a Progress status.
                client.DownloadProgressChanged += (sender, args) => progress.Report($"Download progress: {args.ProgressPercentage}%");

                await client.DownloadFileTaskAsync(new Uri(HostPath + filename), LocalPath + filename);
            }

            Logging.FirmwareInfo("File download completed successfully");
            return true;
        }
        catch (Exception ex)
        {
            Logging.FirmwareError($"File download failed ({HostPath + filename}): {ex}");
            try
            {
                if (File.Exists(LocalPath + filename)) File.Delete(LocalPath + filename);
            }
            catch (Exception deleteEx)
            {
                Logging.FirmwareError("Could not delete incomplete firmware file " + filename + ": " + deleteEx.Message);
            }

            return false;
        }
    }

    private static ulong GetFileSize(string filePath)
    {
        var fileInfo = new FileInfo(filePath);
        // The length is never negative, so the cast to ulong keeps its value.
        return (ulong)fileInfo.Length;
    }

    private static string CalculateMD5(string filePath)
    {
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(filePath);
        var hashBytes = md5.ComputeHash(stream);
        // BitConverter yields pairs like "AB-CD"; removing the dashes and lowercasing gives the
        // 32-character hex form that HashMatches compares.
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
    }

    // Entry of a downloadable file: path, hash, size and modification date.
    private class FileManifestEntry
    {
        public string RelativePath { get; set; }
        public string MD5Hash { get; set; }
        public ulong FileSize { get; set; }
        public DateTime LastModified { get; set; }
    }
}
