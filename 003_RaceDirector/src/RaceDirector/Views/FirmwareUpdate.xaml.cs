/*
 * A WPF control that updates the firmware of one GridDevice and is its own binding source. The
 * constructor subscribes to connectivity and device property events, which are removed on
 * Unloaded. Those events reload the firmware list, recompute IsUpdateAvailable and rebuild the DDS
 * version list on the UI thread. StartUpdate checks the chosen DDS version, asks for confirmation,
 * checks the internet and the DDS driver, then runs either the DDS solo update or
 * FirmwareUpdateManager. It reports progress through UiProgress and ends by showing success or a
 * failure reason. ShowUpdateButton, ShowUpdateSection and CanUpdate have no backing field, so
 * every setter that feeds them raises their notifications and re-queries the command.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;
using Wpf.Ui.Input;

namespace RaceDirector.Views
{
/// <summary>
/// Interaction logic for FirmwareUpdate.xaml
/// </summary>
internal partial class FirmwareUpdate : System.Windows.Controls.UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Sends progress messages to the UI thread. On that thread the callback runs at once; on any
    /// other thread it is queued with BeginInvoke, so the updater never waits for the UI.
    /// </summary>
    private sealed class UiProgress : IProgress<string>
    {
        private readonly Action<string> _report;
        /// <summary>
        /// Captured when the reporter is created, which StartUpdate does before starting the
        /// update.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher = Application.Current.Dispatcher;
        public UiProgress(Action<string> report) => _report = report;
        public void Report(string value)
        {
            if (_dispatcher.CheckAccess())
                _report(value);
            else
                _dispatcher.BeginInvoke(_report, value);
        }
    }

    public FirmwareUpdate ActiveDevice { get; }

    GridDevice _device;
    private string _updateProgress;
    public string UpdateProgress
    {
        get => _updateProgress;
        set
        {
            // An equal string is ignored, so repeated identical progress messages raise no extra
            // notifications.
            if (value == _updateProgress) return;
            _updateProgress = value;
            OnPropertyChanged(nameof(UpdateProgress));
        }
    }
    private string FwDir = AppDomain.CurrentDomain.BaseDirectory + @"\Firmware\";

    private const string HostPath = "https://firmware.example/fw/";
    public ICommand StartFirmwareUpdate { get; }
    public ICommand OpenExternalUpdateTool { get; }

    private bool _isUpdateAvailable;
    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        // There is no equality check, so every assignment notifies. It also raises the computed
        // flags and re-queries CanUpdate, and it casts StartFirmwareUpdate, so the command must
        // exist before the first assignment.
        set
        {
            _isUpdateAvailable = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUpdateAvailable)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowUpdateButton)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowUpdateSection)));
            ((RelayCommand<bool?>)StartFirmwareUpdate).NotifyCanExecuteChanged();
        }
    }
    private string _imagePath;
    public string ImagePath
    {
        get => _imagePath;
        set
        {
            _imagePath = value;
            OnPropertyChanged(nameof(ImagePath));
        }
    }
    private GridDevice.FirmwareVersion[] _firmwareUpdates;
    public GridDevice.FirmwareVersion[] FirmwareUpdates
    {
        get => _firmwareUpdates;
        set
        {
            _firmwareUpdates = value;
            OnPropertyChanged(nameof(FirmwareUpdates));
        }
    }
    public GridDevice Device { get => _device; private set => _device = value; }

    private bool _isUpdating;
    public bool IsUpdating
    {
        get => _isUpdating;
        // Raises the computed flags that read IsUpdating, so the version picker locks and the
        // button or section changes visibility while an update runs.
        set
        {
            _isUpdating = value;
            OnPropertyChanged(nameof(IsUpdating));
            OnPropertyChanged(nameof(CanPickDdsVersion));
            OnPropertyChanged(nameof(ShowUpdateButton));
            OnPropertyChanged(nameof(ShowUpdateSection));
        }
    }

    private bool _updateFailed;

    public bool UpdateFailed
    {
        get => _updateFailed;
        // Re-queries CanUpdate because a failure can make ShowUpdateButton true.
        set
        {
            _updateFailed = value;
            OnPropertyChanged(nameof(UpdateFailed));
            OnPropertyChanged(nameof(ShowUpdateButton));
            OnPropertyChanged(nameof(ShowUpdateSection));
            ((RelayCommand<bool?>)StartFirmwareUpdate).NotifyCanExecuteChanged();
        }
    }

    private string _failureReason;

    /// <summary>
    /// Why the last update failed.
    /// </summary>
    public string FailureReason
    {
        get => _failureReason;
        set
        {
            _failureReason = value;
            OnPropertyChanged(nameof(FailureReason));
        }
    }

    /// <summary>
    /// The progress text and reason are set before UpdateFailed, so they are already in place when
    /// the flag raises its notifications and re-queries the command.
    /// </summary>
    private void ShowFailure(string reason)
    {
        UpdateProgress = "Update failed";
        FailureReason = reason;
        UpdateFailed = true;
    }
    public bool IsConnectedToInternet => ConnectivityManager.IsConnectedToInternet;
    /// <summary>
    /// For DDS the button shows when any version is listed, after a failure, or during an update;
    /// otherwise when an update is available, after a failure, or in debug mode. For example, an
    /// up-to-date non-DDS device in debug mode shows it, and StartUpdate then re-flashes all
    /// components.
    /// </summary>
    public bool ShowUpdateButton => IsDds ? DdsVersions.Count > 0 || UpdateFailed || IsUpdating : IsUpdateAvailable || UpdateFailed || SettingsManager.ActiveSettings.DebugMode;
    /// <summary>
    /// A DDS device shows the section offline too, since a local firmware file can be installed
    /// without internet.
    /// </summary>
    public bool ShowUpdateSection => ShowUpdateButton && (IsConnectedToInternet || IsDds);
    public bool IsDds => Device is Hardware.Miscellaneous.DDS;
    public bool CanPickDdsVersion => !IsUpdating;

    /// <summary>A firmware version offered in the list.</summary>
    public sealed class DdsVersionChoice
    {
        internal Hardware.Miscellaneous.DDS.SoloRelease Release { get; set; }
        public string Label { get; set; }
        public override string ToString() => Label;
    }

    private List<DdsVersionChoice> _ddsVersions = new List<DdsVersionChoice>();
    public List<DdsVersionChoice> DdsVersions
    {
        get => _ddsVersions;
        private set
        {
            _ddsVersions = value;
            OnPropertyChanged(nameof(DdsVersions));
            OnPropertyChanged(nameof(ShowUpdateButton));
            OnPropertyChanged(nameof(ShowUpdateSection));
        }
    }

    private DdsVersionChoice _selectedDdsVersion;
    public DdsVersionChoice SelectedDdsVersion
    {
        get => _selectedDdsVersion;
        set
        {
            // RefreshDdsVersions builds new choice objects on every rebuild, so a rebuilt list
            // never matches the old selection by reference.
            if (ReferenceEquals(value, _selectedDdsVersion)) return;
            _selectedDdsVersion = value;
            OnPropertyChanged(nameof(SelectedDdsVersion));

            // remember what was picked by hand, so rebuilding the list later keeps it
            if (!_rebuildingDdsVersions && value != null)
                _chosenDdsPackage = value.Release.Package;

            // Only a hand pick, made while no update runs, clears an earlier failure and shows
            // what the button will do. _lastDdsActionText remembers that text, so a later rebuild
            // can tell it from updater messages.
            if (!IsUpdating && !_rebuildingDdsVersions)
            {
                if (UpdateFailed)
                {
                    UpdateFailed = false;
                    FailureReason = null;
                }
                UpdateProgress = _lastDdsActionText = DdsActionText;
            }

            ((RelayCommand<bool?>)StartFirmwareUpdate).NotifyCanExecuteChanged();
        }
    }

    /// <summary>What the update button will do with the version selected now.</summary>
    private string DdsActionText => Hardware.Miscellaneous.DDS.ReleaseAction(_selectedDdsVersion?.Release, _ddsInstalled);
    /// <summary>
    /// Installed firmware number of the connected base, or -1 when no base is connected; it is
    /// passed to the release label, action and confirm helpers.
    /// </summary>
    private int _ddsInstalled = -1;
    /// <summary>
    /// True while RefreshDdsVersions assigns the selection, so the setter neither records a hand
    /// pick nor rewrites the progress text.
    /// </summary>
    private bool _rebuildingDdsVersions;
    /// <summary>
    /// Package of the last hand-picked version, the fallback for a rebuild when nothing is
    /// selected.
    /// </summary>
    private string _chosenDdsPackage;
    /// <summary>
    /// Last version line logged, so the same list is not logged again on every rebuild.
    /// </summary>
    private string _loggedDdsVersions;

    /// <summary>
    /// Builds the list of DDS versions to offer from the known releases and the local firmware
    /// files. It keeps the version that was picked, and otherwise selects the default release.
    /// </summary>
    private void RefreshDdsVersions()
    {
        // Non-DDS devices keep the empty list.
        if (!IsDds) return;

        bool connected = SoloManager.IsConnected;
        string model = connected ? SoloManager.HardwareVersion : null;
        // With no base connected, the installed number is -1 and no releases are offered. The list
        // is then empty, so ShowUpdateButton is false unless an update failed or is running.
        int installed = connected ? SoloManager.ParseSoloFirmwareNumber(SoloManager.FirmwareVersion) : -1;
        _ddsInstalled = installed;

        List<Hardware.Miscellaneous.DDS.SoloRelease> releases = connected
            ? Hardware.Miscellaneous.DDS.AvailableReleases(model, UpdateProgram.FirmwareVersions, Hardware.Miscellaneous.DDS.ScanLocalFirmwareFiles())
            : new List<Hardware.Miscellaneous.DDS.SoloRelease>();
        // number of the default release, used for the labels
        int latestCdn = Hardware.Miscellaneous.DDS.DefaultRelease(releases)?.Number ?? -1;

        // One choice per release, labelled from the installed number and the default release's
        // number (-1 when there is no default).
        List<DdsVersionChoice> choices = releases.Select(r => new DdsVersionChoice
        {
            Release = r,
            Label = Hardware.Miscellaneous.DDS.ReleaseLabel(r, installed, latestCdn)
        }).ToList();

        // log the offered versions whenever they change, with the model string
        string log = model + ": " + string.Join(", ", choices.Select(c => c.Label));
        // The compared string is the model plus labels even when no base is connected, while the
        // logged text replaces it with a placeholder in that case.
        if (log != _loggedDdsVersions)
        {
            _loggedDdsVersions = log;
            Logging.FirmwareInfo("DDS firmware versions offered for " + (!connected ? "(base not connected)" : string.IsNullOrEmpty(model) ? "(model not read)" : log));
        }

        // try to keep what was picked before, whoever picked it: the rows leaving and coming (a
        // backup folder row disappearing and the same version coming down instead of it) must not
        // move the selection, or an update already running switches to the other file
        string keep = _selectedDdsVersion?.Release?.Package ?? _chosenDdsPackage;
        // Choose the first choice whose package equals the kept one, else the choice holding the
        // default release (matched by reference), else null, as with an empty list. For example,
        // if package P was selected and P is still offered, P stays selected even though its
        // choice object is new.
        Hardware.Miscellaneous.DDS.SoloRelease defaultRelease = Hardware.Miscellaneous.DDS.DefaultRelease(releases);
        var pick = choices.FirstOrDefault(c => c.Release.Package == keep) ?? choices.FirstOrDefault(c => ReferenceEquals(c.Release, defaultRelease));

        // The finally clears the flag even if a setter or a change handler throws, so later hand
        // picks are still recorded.
        _rebuildingDdsVersions = true;
        try
        {
            DdsVersions = choices;
            _selectedDdsVersion = null; // cleared silently so the setter below always raises the change
            SelectedDdsVersion = pick;
        }
        finally { _rebuildingDdsVersions = false; }

        // The progress text is replaced only when it is empty or still the previous action text,
        // so an updater message or a failure text shown there survives the rebuild.
        if (!IsUpdating && (UpdateProgress == null || UpdateProgress == _lastDdsActionText))
            UpdateProgress = DdsActionText;
        _lastDdsActionText = DdsActionText;
    }

    /// <summary>
    /// Action text last put in UpdateProgress by a pick or rebuild, compared by RefreshDdsVersions
    /// to decide whether it may overwrite the text.
    /// </summary>
    string _lastDdsActionText;

    /// <summary>
    /// Order matters: the commands are created before any setter that casts StartFirmwareUpdate and
    /// before InitializeComponent binds to them.
    /// </summary>
    internal FirmwareUpdate(GridDevice Device)
    {
        _device = Device;
        StartFirmwareUpdate = new RelayCommand<bool?>(StartUpdate, CanUpdate);
        OpenExternalUpdateTool = new RelayCommand<bool?>(OpenExternalTool, a => true);
        ImagePath = Device.ImagePath;
        FirmwareUpdates = Device.FirmwareUpdates;

        // ConnectivityManager's event is static and would keep this control alive, so both
        // handlers are removed on Unloaded.
        ConnectivityManager.ConnectivityChanged += OnConnectivityChanged;
        Device.PropertyChanged += OnDevicePropertyChanged;

        this.DataContext = this;
        InitializeComponent();

        // Initialize IsUpdateAvailable based on loaded firmware
        IsUpdateAvailable = Device.FirmwareUpdates.Any(fw => fw.UpdateAvailable);

        // list the DDS versions known now, then check which devices are available
        RefreshDdsVersions();
        Device.RefreshDeviceAvailability();

        this.Unloaded += (s, e) =>
        {
            ConnectivityManager.ConnectivityChanged -= OnConnectivityChanged;
            Device.PropertyChanged -= OnDevicePropertyChanged;
        };

        this.Loaded += OnViewLoaded;
    }

    /// <summary>
    /// Invoke runs the refresh on the UI thread, and the raising thread waits for it, whichever
    /// thread raised the event.
    /// </summary>
    private void OnDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GridDevice.FirmwareUpdates))
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                FirmwareUpdates = Device.FirmwareUpdates;
                IsUpdateAvailable = Device.FirmwareUpdates.Any(fw => fw.UpdateAvailable);
                OnPropertyChanged(nameof(FirmwareUpdates));
                OnPropertyChanged(nameof(IsUpdateAvailable));
                RefreshDdsVersions();
            });
        }
    }

    /// <summary>
    /// Re-reads the connectivity flags and the DDS list each time the control is shown, then
    /// re-queries CanUpdate.
    /// </summary>
    private void OnViewLoaded(object sender, RoutedEventArgs e)
    {
        OnPropertyChanged(nameof(IsConnectedToInternet));
        OnPropertyChanged(nameof(ShowUpdateSection));
        RefreshDdsVersions();
        ((RelayCommand<bool?>)StartFirmwareUpdate).NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Invoke runs the handler body on the UI thread, whichever thread raised the event.
    /// </summary>
    private void OnConnectivityChanged(object sender, bool isConnected)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(IsConnectedToInternet));
            OnPropertyChanged(nameof(ShowUpdateSection));
            ((RelayCommand<bool?>)StartFirmwareUpdate).NotifyCanExecuteChanged();

            // When connectivity is restored, fetch firmware updates from server
            if (isConnected && UpdateProgram.FirmwareVersions == null)
            {
                // Fetching runs off the UI thread, and only the UI refresh comes back through the
                // dispatcher. A failed fetch is only logged and the view keeps its previous state.
                Task.Run(async () =>
                {
                    try
                    {
                        await UpdateProgram.GetRemoteLatestFirmwareVersions();
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            FirmwareUpdates = Device.FirmwareUpdates;
                            IsUpdateAvailable = Device.FirmwareUpdates.Any(fw => fw.UpdateAvailable);
                            OnPropertyChanged(nameof(FirmwareUpdates));
                            OnPropertyChanged(nameof(IsUpdateAvailable));
                            RefreshDdsVersions();
                            Device.RefreshDeviceAvailability();
                        });
                    }
                    catch (Exception ex)
                    {
                        Logging.FirmwareError($"Failed to refresh firmware versions: {ex.Message}");
                    }
                });
            }

            Logging.FirmwareInfo($"FirmwareUpdate view: Connectivity changed to {(isConnected ? "Connected" : "Disconnected")}");
        });
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// As a command handler this is async void. IsUpdating guards against a second start while one
    /// runs, and every return after IsUpdating is set true sets it false again.
    /// </summary>
    private async void StartUpdate(bool? _)
    {
        if (IsUpdating) return;

        Logging.FirmwareInfo($"===== FIRMWARE UPDATE STARTED for {_device.Name} =====");

        var isDds = _device is Hardware.Miscellaneous.DDS;
        var chosen = isDds ? SelectedDdsVersion?.Release : null;

        // A base station needs a chosen version before anything else is done.
        if (isDds && chosen == null)
        {
            Logging.FirmwareWarn("DDS firmware update: no version chosen");
            ShowFailure("Choose a firmware version first.");
            return;
        }

        if (isDds)
        {
            // A null result means the chosen release needs no confirmation; otherwise a declined
            // dialog ends here with nothing changed.
            var question = Hardware.Miscellaneous.DDS.ReleaseConfirm(chosen, _ddsInstalled, SoloManager.FirmwareVersion);
            if (question != null)
            {
                var go = SoloDfuDriver.Ask(question.Value.Title, question.Value.Body, question.Value.Confirm, "Cancel");
                Logging.FirmwareInfo($"DDS firmware update: \"{question.Value.Title}\" for {chosen.Package}: " + (go ? "confirmed" : "cancelled"));
                if (!go)
                {
                    Logging.FirmwareInfo($"===== FIRMWARE UPDATE NOT STARTED (cancelled) =====");
                    return;
                }
            }
        }

        // A local rollback needs no internet, everything else does.
        if (!IsConnectedToInternet && chosen?.IsLocal != true)
        {
            Logging.FirmwareInfo("FAILED: No internet connection available");
            Logging.FirmwareWarn("Firmware update blocked: No internet connection available");
            ShowFailure("No internet connection.");
            return;
        }

        Logging.FirmwareInfo(IsConnectedToInternet
            ? "Internet connection verified"
            : "No internet connection, installing a local file");
        if (chosen != null)
            Logging.FirmwareInfo($"DDS version chosen: {chosen.Package} ({(chosen.IsLocal ? "local file " + chosen.LocalPath : "CDN")}), installed {SoloManager.FirmwareVersion}");
        Logging.FirmwareInfo($"Device type: {_device.GetType().Name}");
        Logging.FirmwareInfo($"Available updates: {FirmwareUpdates.Length}");

        foreach (var fw in FirmwareUpdates)
        {
            Logging.FirmwareInfo($"  - {fw.Name}: Current={fw.DeviceVersion}, Latest={fw.LatestVersion}, UpdateAvailable={fw.UpdateAvailable}");
        }

        // Clears the previous failure before any asynchronous work starts.
        IsUpdating = true;
        UpdateFailed = false;
        FailureReason = null;

        // The update driver is checked and installed before the update starts, so a missing
        // driver is reported as such and not as a connection that times out inside the update.
        if (isDds)
        {
            UpdateProgress = "Checking the DDS update driver...";
            // Returns null when the driver is ready; otherwise its message becomes the failure
            // reason and the update is never started.
            var driverProblem = await SoloDfuDriver.EnsureInstalledAsync();
            if (driverProblem != null)
            {
                Logging.FirmwareInfo($"===== FIRMWARE UPDATE NOT STARTED (DDS update driver missing) =====");
                IsUpdating = false;
                ShowFailure(driverProblem);
                return;
            }
        }

        // Keep the last thing the updater said, for a failure without a curated reason.
        string lastStatus = null;
        // The first note the updater flagged as an anomaly, so a failure shows why and not
        // the moment the flashing step gave up.
        string firstAnomaly = null;
        // Runs on the UI thread through UiProgress. It logs each message, keeps the latest for a
        // failure without an anomaly, and shows it as progress.
        var progress = new UiProgress(message =>
        {
            Logging.FirmwareInfo($"Firmware update progress: {message}");
            lastStatus = message;
            UpdateProgress = message;
        });
        // May be raised on any thread. Only the first anomaly is kept; later ones are ignored.
        EventHandler<FirmwareUpdateStatusEventArgs> onStatus = (s, e) =>
        {
            if (e.Status == FirmwareUpdateStatus.Anomaly && firstAnomaly == null)
                firstAnomaly = e.Message;
        };

        Logging.FirmwareInfo("Calling FirmwareUpdateManager.StartFirmwareUpdate...");

        // In debug mode, a device that is up to date re-flashes the latest firmware of every component.
        var reflashAll = !isDds && !IsUpdateAvailable && SettingsManager.ActiveSettings.DebugMode;
        if (reflashAll)
            Logging.FirmwareInfo("DebugMode: device is up to date, re-flashing the latest firmware of all components");

        bool result = false;
        // The result is recorded in the finally, so a thrown exception is recorded as a failure,
        // since result is still false.
        var sessionEntry = LogSessionManager.RecordFirmwareUpdateStarted(Converters.DeviceDisplayNameConverter.Strip(_device.ShortName ?? _device.Name));
        // The handler is attached only for this call and removed in the finally, so anomalies from
        // other updates are not collected here.
        FirmwareUpdateManager.StatusChanged += onStatus;
        try
        {
            result = isDds
                ? await ((Hardware.Miscellaneous.DDS)_device).RunSoloFirmwareUpdateAsync(progress, chosen)
                : await FirmwareUpdateManager.StartFirmwareUpdate(_device, progress, reflashAll);
        }
        catch (Exception ex)
        {
            Logging.FirmwareError($"Firmware update stopped with an error: {ex}");
            // The exception text is used only if no anomaly was reported earlier; result stays
            // false.
            firstAnomaly = firstAnomaly ?? "The update stopped with an error: " + ex.Message;
        }
        finally
        {
            FirmwareUpdateManager.StatusChanged -= onStatus;
            LogSessionManager.RecordFirmwareUpdateResult(sessionEntry, result);
        }

        // The flag had been computed before the update, read the device's state again.
        if (isDds)
        {
            // Only the DDS path re-reads the device's firmware list here.
            FirmwareUpdates = _device.FirmwareUpdates;
            IsUpdateAvailable = FirmwareUpdates.Any(fw => fw.UpdateAvailable);
            OnPropertyChanged(nameof(FirmwareUpdates));
            OnPropertyChanged(nameof(IsUpdateAvailable));
        }

        if (result)
        {
            Logging.FirmwareInfo($"===== FIRMWARE UPDATE COMPLETED SUCCESSFULLY =====");
            IsUpdating = false;
        }
        else
        {
            Logging.FirmwareInfo($"===== FIRMWARE UPDATE FAILED =====");
            IsUpdating = false;
            // The reason comes from the first anomaly, else the last progress message, else a
            // fixed text.
            ShowFailure(firstAnomaly ?? lastStatus ?? "The reason is in the log.");
        }

        // Rebuild the list against the device's new state, and the result text with it.
        RefreshDdsVersions();
    }

    /// <summary>
    /// For DDS the button needs it to be shown, no update running, a connected base, a selected
    /// version, and internet or a local file. Other devices need the button shown, internet and no
    /// update running.
    /// </summary>
    private bool CanUpdate(bool? _)
    {
        // For a base station the button needs a connected device and a chosen version.
        return IsDds ? ShowUpdateButton && !IsUpdating && SoloManager.IsConnected && SelectedDdsVersion != null && (IsConnectedToInternet || SelectedDdsVersion.Release.IsLocal) : ShowUpdateButton && IsConnectedToInternet && !IsUpdating;
    }
    /// <summary>
    /// The downloads page opens through the shell; a failure to open it is only logged.
    /// </summary>
    private void OpenExternalTool(bool? a)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://vendor.example/pages/downloads#software",
                UseShellExecute = true
            });
            Logging.FirmwareInfo($"Opened external firmware update tool webpage");
        }
        catch (Exception ex)
        {
            Logging.FirmwareError($"Failed to open external firmware update tool webpage: {ex.Message}");
        }
    }
}
}
