/*
 * Manages one hardware device's lifecycle: enabling and disabling it, finding real hardware,
 * falling back to a virtual device, watching the connection and reconnecting. Setting Enabled,
 * once the startup search is done, starts HandleDeviceEnabled or HandleDeviceDisabled. These
 * search for hardware, then either connect and initialise a discovered instance or switch this
 * instance to virtual mode and start a background search loop. LifecycleLock serialises the
 * connect and initialise steps. The SearchGeneration counter lets a disable stop any search,
 * reconnect or virtual setup started earlier. IsDeviceAvailable turns component, connection and
 * firmware state into the DeviceAvailability value, and every state change is raised through
 * INotifyPropertyChanged for UI binding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.DDUs;
using RaceDirector.Hardware.Displays;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Hardware.Steering_Wheels;

namespace RaceDirector.Hardware
{
    /// <summary>
    /// Subclasses supply the components, the hardware search and Initialise, and this base class
    /// runs the shared flow around them. SearchForAvailableDevices returns fresh instances, whose
    /// configuration is copied into an existing instance or which are connected directly.
    /// </summary>
    public abstract class GridDevice : INotifyPropertyChanged
    {
        /// <summary>
        /// Describes one firmware target of a device by pairing the version read from the device
        /// with the newest known version, plus the file details for an update.
        /// </summary>
        public class FirmwareVersion
        {
            public string Name { get; set; }
            public DeviceType DeviceType { get; set; }
            public Version DeviceVersion { get; set; }
            public Version LatestVersion { get; set; }

            /// <summary>
            /// No latest version means no update. A known latest version with an unknown device
            /// version counts as an update. Otherwise the versions are compared, so device 1.2
            /// against latest 1.3 gives true and 1.3 against 1.3 gives false.
            /// </summary>
            public bool UpdateAvailable
            {
                get
                {
                    if (LatestVersion == null) return false;
                    if (DeviceVersion == null) return true;
                    return LatestVersion > DeviceVersion;
                }
            }

            public string Filename { get; set; }
            public string Filehash { get; set; }

            public string DeviceVersionText { get; set; }
            public string LatestVersionText { get; set; }

            // Display-friendly strings (prefer raw text when available)
            public string DeviceVersionDisplay => DeviceVersionText ?? (DeviceVersion != null ? $"v{DeviceVersion}" : "unknown");
            /// <summary>
            /// Follows the same rule as the device display: raw text wins, then a Version of 2.1
            /// becomes "v2.1", and with neither the result is "unknown".
            /// </summary>
            public string LatestVersionDisplay => LatestVersionText ?? (LatestVersion != null ? $"v{LatestVersion}" : "unknown");

            public string Target { get; set; }
        }

        /// <summary>Overridden by devices that expose firmware information.</summary>
        public virtual FirmwareVersion[] FirmwareUpdates => null;

        /// <summary>
        /// When true, the Firmware tab stays visible for connected devices.
        /// </summary>
        public virtual bool AlwaysShowFirmwareTab => false;

        public abstract string Name { get; set; }

        public abstract string FirmwareName { get; set; }

        public abstract string SideBarName { get; set; }

        public abstract string ImagePath { get; set; }

        public abstract string IconPath { get; set; }

        public virtual string IconPathData { get; set; } = null;

        public abstract string ShortName { get; set; }

        public abstract string BannerPath { get; set; }

        /// <summary>
        /// Replaced each time WatchDog starts and cancelled by both Disconnect and the next
        /// WatchDog, so an older polling loop stops at its next delay or loop check.
        /// </summary>
        private CancellationTokenSource _watchDogCts = new CancellationTokenSource();

        public virtual bool IsV1Device { get; set; } = false;

        /// <summary>
        /// Serializes device lifecycle operations (Initialise, Enable, Disable,
        /// BackgroundSearch, Reconnect, InitialiseVirtualDevice). Lets the UI thread
        /// wait for an in-flight Initialise to either finish or cancel, instead of
        /// racing on shared device state.
        /// </summary>
        internal readonly SemaphoreSlim LifecycleLock = new SemaphoreSlim(1, 1);

        // Initial set to unknown
        private DeviceAvailability _deviceAvailability = DeviceAvailability.Unknown;

        protected GridDevice()
        {
        }

        protected abstract IDeviceComponent[] DeviceComponents { get; }


        public abstract List<TabItem> GetDeviceTabs();

        /// <summary>
        /// Returns the DeviceProperties of the first HardwareInterface component that has some. The
        /// result is null when there are no components or no such component, and also when reading
        /// the components throws, because that exception is swallowed.
        /// </summary>
        public DeviceProperties DeviceProperties
        {
            get
            {
                try
                {
                    if (DeviceComponents == null) return null;
                    foreach (var component in DeviceComponents)
                    {
                        if (component is HardwareInterface hi && hi.DeviceProperties != null)
                        {
                            return hi.DeviceProperties;
                        }
                    }
                }
                catch { }
                return null;
            }
        }

        // Called when the user enables the device; default does nothing.
        protected virtual void OnActivatedByUser() { }

        // Subclasses store their own list so UI selections (radios/sliders) survive a disable/enable cycle
        // in the same session.
        public abstract List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }

        public abstract void ResetInBootloader(DeviceType deviceType);

        public abstract Task<bool> Initialise();

        public abstract Task<List<GridDevice>> SearchForAvailableDevices();

        // TabItems for the device.
        public List<TabItem> DeviceTabs => GetDeviceTabs();

        private bool _isBusy;

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // IsNotBusy is derived from IsBusy, so its change is raised only when SetField
                // reports that the busy flag really changed.
                if (SetField(ref _isBusy, value))
                    OnPropertyChanged(nameof(IsNotBusy));
            }
        }

        public bool IsNotBusy => !IsBusy;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                // Before HardwareManager.StartupSearchDone, the flag is stored and announced but
                // no enable or disable work runs. That lets startup set the saved state without
                // launching searches.
                if (SetField(ref _enabled, value) && HardwareManager.StartupSearchDone)
                {
                    if (_enabled)
                    {
                        // The handler is not awaited, so OnActivatedByUser can run before the
                        // connection or virtual setup has finished.
                        _ = HandleDeviceEnabled();
                        OnActivatedByUser();
                    }
                    else
                    {
                        _ = HandleDeviceDisabled();
                    }
                }
            }
        }

        // Bumped on disable to invalidate any background search from an earlier enable cycle.
        private int _searchGeneration;

        // Sets without triggering enable/disable handling or saving
        private void SetEnabledWithoutHandling(bool value)
        {
            // The property name is passed explicitly because CallerMemberName would otherwise
            // report this method's name and bound UI would miss the change.
            SetField(ref _enabled, value, nameof(Enabled));
        }

        /// <summary>
        /// Volatile.Read lets loops on thread-pool threads see increments made by the UI thread.
        /// </summary>
        internal int SearchGeneration => Volatile.Read(ref _searchGeneration);

        /// <summary>
        /// Any loop or pending connect that captured the old value now sees a mismatch and stops.
        /// For example, a search that captured 4 quits once a disable raises the counter to 5.
        /// </summary>
        internal void InvalidateBackgroundSearch() => Interlocked.Increment(ref _searchGeneration);

        /// <summary>
        /// Maps the concrete device type to its own SwitchToVirtualModeAsync. For any type not
        /// listed the result is null, and HandleDeviceEnabled then skips both the virtual switch
        /// and InitialiseVirtualDevice.
        /// </summary>
        private Func<Task> GetSwitchToVirtualMode()
        {
            return this switch
            {
                Porsche_911_RSR => () => ((Porsche_911_RSR)this).SwitchToVirtualModeAsync(),
                Porsche_963 => () => ((Porsche_963)this).SwitchToVirtualModeAsync(),
                Alnonor_GTSL_Pro => () => ((Alnonor_GTSL_Pro)this).SwitchToVirtualModeAsync(),
                Mercedes_W15 => () => ((Mercedes_W15)this).SwitchToVirtualModeAsync(),
                Grid_MPX => () => ((Grid_MPX)this).SwitchToVirtualModeAsync(),
                DDU5 => () => ((DDU5)this).SwitchToVirtualModeAsync(),
                DDU10 => () => ((DDU10)this).SwitchToVirtualModeAsync(),
                Brows => () => ((Brows)this).SwitchToVirtualModeAsync(),
                XP_1Pedals => () => ((XP_1Pedals)this).SwitchToVirtualModeAsync(),
                XB_1Handbrake => () => ((XB_1Handbrake)this).SwitchToVirtualModeAsync(),
                AlnonorButtonbox => () => ((AlnonorButtonbox)this).SwitchToVirtualModeAsync(),
                _ => null
            };
        }

        /// <summary>
        /// Settings are keyed by runtime type, so every instance of the same device class shares
        /// one entry. The entry is created on first save and updated afterwards, and the settings
        /// file is saved even when the update threw.
        /// </summary>
        private void SaveEnabledSetting(bool enabled)
        {
            try
            {
                if (!SettingsManager.ActiveSettings.EnabledDevices.ContainsKey(GetType()))
                {
                    SettingsManager.ActiveSettings.EnabledDevices[GetType()] = new SettingsManager.DeviceProperties
                    {
                        DeviceName = Name,
                        IsEnabled = enabled
                    };
                }
                else
                {
                    SettingsManager.ActiveSettings.EnabledDevices[GetType()].IsEnabled = enabled;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Error saving device settings: {ex.Message}");
            }
            SettingsManager.Save();
        }

        private async Task HandleDeviceEnabled()
        {
            // Busy is shown and the manager's operation count raised before waiting for the lock,
            // so the UI reflects a queued enable. The finally block undoes both.
            IsBusy = true;
            HardwareManager.BeginDeviceOperation();
            await LifecycleLock.WaitAsync();
            try
            {
                // The user may have disabled the device again while this call waited for the lock,
                // so the flag is checked again before doing anything.
                if (!Enabled) return;

                // Check if this device is already IsConnected and in Devices
                if (IsConnected)
                {
                    Logging.Info($"{Name}: Device already connected - skipping enable");
                    return;
                }

                bool alreadyInDevices = false;
                // HardwareManager.Devices is touched only on the UI thread. Invoke is synchronous,
                // so alreadyInDevices is set before the next line reads it.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    alreadyInDevices = HardwareManager.Devices.Any(d => d.Name == Name && d.IsConnected);
                });

                if (alreadyInDevices)
                {
                    Logging.Info($"{Name}: Device already in HardwareManager.Devices - skipping enable");
                    return;
                }

                Logging.Info($"Going to enable {Name}");

                // Create and configure a new device instance
                DirectInputManager.GetConnectedDevices();

                // Captured before the search so that the virtual setup launched later can tell
                // whether a disable happened in between.
                var generation = SearchGeneration;
                var availableDevices = await SearchForAvailableDevices();

                // When hardware is found, the discovered instance with the same Name is the one
                // marked enabled, listed and connected. This instance is not added in this branch.
                if (availableDevices.Count > 0)
                {
                    // Found real hardware — connect directly
                    foreach (var device in availableDevices)
                    {
                        if (device.Name == Name)
                        {
                            device.SetEnabledWithoutHandling(true);
                            SaveEnabledSetting(true);

                            // BeginInvoke queues the add and does not wait, so connecting starts
                            // at once. The name check stops a second entry when the list already
                            // holds a device of that name.
                            Application.Current.Dispatcher.BeginInvoke(() =>
                            {
                                if (!HardwareManager.Devices.Any(d => d.Name == device.Name))
                                    HardwareManager.Devices.Add(device);
                            });

                            try
                            {
                                // On success the instance is initialised, its firmware is logged
                                // and its availability recomputed. On failure it is switched to
                                // virtual mode and given its own background search.
                                if (await device.Connect())
                                {
                                    await device.Initialise();
                                    device.LogFirmwareStatus();
                                    device.RefreshDeviceAvailability();
                                }
                                else
                                {
                                    // Connected to a USB enumeration device but verification/detection failed
                                    Logging.Warn($"{device.Name}: Connect() failed on enable, reverting to virtual mode");
                                    await HardwareManager.SwitchDeviceToVirtualMode(device);
                                    _ = Task.Run(() => device.StartBackgroundDeviceSearch());
                                }
                            }
                            catch (Exception ex)
                            {
                                Logging.Error($"Failed to connect device {device.Name}: {ex.Message}");
                            }
                        }
                    }
                }
                else
                {
                    // No real hardware — show virtual device immediately, search in background
                    var switchToVirtual = GetSwitchToVirtualMode();
                    if (switchToVirtual != null)
                    {
                        await switchToVirtual();
                        Logging.Info($"{Name}: Switched to virtual mode");
                    }

                    // Setting Virtual here is what lets the background search loop run, because
                    // its condition requires Virtual or Unavailable.
                    DeviceAvailability = DeviceAvailability.Virtual;
                    IsConnected = false;

                    SaveEnabledSetting(true);

                    Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (!HardwareManager.Devices.Any(d => d.Name == Name))
                            HardwareManager.Devices.Add(this);
                    });

                    // InitialiseVirtualDevice waits on LifecycleLock, which this method still
                    // holds, so the connect and initialise steps start only after the finally
                    // block releases it.
                    if (switchToVirtual != null)
                        _ = Task.Run(() => InitialiseVirtualDevice(switchToVirtual, generation));
                    _ = Task.Run(() => StartBackgroundDeviceSearch());
                }
            }
            catch (ArgumentOutOfRangeException aex)
            {
                // A device list that changes during the search surfaces as
                // ArgumentOutOfRangeException and is logged only as a warning. The finally block
                // still releases the lock and clears the busy state.
                Logging.Warn($"{Name}: HandleDeviceEnabled - device list mismatch during search: {aex.Message}");
            }
            catch (Exception ex)
            {
                Logging.Error($"{Name}: HandleDeviceEnabled failed: {ex.Message}");
            }
            finally
            {
                // The lock is released first so queued lifecycle work can start, then the
                // operation count is lowered and busy is cleared.
                LifecycleLock.Release();
                HardwareManager.EndDeviceOperation();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs switch-to-virtual, initialise and connect on a background thread so the
        /// dashboard keeps responding while virtual hardware is set up. Guarded by
        /// LifecycleLock and the current search generation so it cannot race a fresher
        /// enable cycle or clobber a real-hardware reconnect.
        /// </summary>
        private async Task InitialiseVirtualDevice(Func<Task> switchToVirtual, int generation)
        {
            await LifecycleLock.WaitAsync();
            try
            {
                // Aborts if the device was disabled, or disabled and re-enabled, after this task
                // was queued, since the captured generation no longer matches.
                if (!Enabled || generation != SearchGeneration) return;
                // If real hardware connected in the meantime, this task leaves it alone and does
                // not switch it back to virtual.
                if (IsConnected && DeviceAvailability != DeviceAvailability.Virtual) return;

                // Switch, connect and initialise run in this order, so Connect sees the virtual
                // components the switch put in place.
                await switchToVirtual();
                await Connect();
                await Initialise();
                Logging.Info($"{Name}: Virtual device initialized successfully");
            }
            catch (Exception ex)
            {
                Logging.Error($"{Name}: Failed to initialize virtual device: {ex.Message}");
            }
            finally
            {
                LifecycleLock.Release();
            }
        }

        private async Task HandleDeviceDisabled()
        {
            IsBusy = true;
            // The counter is raised before waiting for the lock, so running searches and
            // reconnects stop at their next check instead of competing with the disable.
            InvalidateBackgroundSearch();
            HardwareManager.BeginDeviceOperation();
            await LifecycleLock.WaitAsync();
            try
            {
                // The device was enabled again while this call waited, so the disable is
                // abandoned.
                if (Enabled) return;

                Logging.Info($"Going to disable {Name}");

                // The matching entries are copied into a local list on the UI thread, so the loop
                // below can await and remove entries without walking the live collection.
                var matching = new System.Collections.Generic.List<GridDevice>();
                Application.Current.Dispatcher.Invoke(() =>
                    matching.AddRange(HardwareManager.Devices.Where(d => d.Name == Name)));

                foreach (var device in matching)
                {
                    // Another instance with the same name, such as a discovered device added on
                    // enable, has its own lock and search, so both are taken. This instance's lock
                    // is already held and SemaphoreSlim(1,1) is not reentrant, so waiting on it
                    // again would block forever.
                    var otherInstance = device != this;
                    if (otherInstance)
                    {
                        device.InvalidateBackgroundSearch();
                        await device.LifecycleLock.WaitAsync();
                    }
                    try
                    {
                        // Turn off LEDs before disconnecting (RSR only)
                        if (device.IsConnected && device is Porsche_911_RSR rsrDevice)
                        {
                            try
                            {
                                Logging.Info($"{Name}: Turning off LEDs before disconnect");
                                await rsrDevice.GracefulShutdown();
                            }
                            catch (Exception ex)
                            {
                                Logging.Warn($"{Name}: Failed to turn off LEDs: {ex.Message}");
                            }
                        }

                        // False is passed, so HardwareManager.OnDeviceDisconnected is not called
                        // for a user-requested disable.
                        await device.Disconnect(false);
                    }
                    catch (Exception ex)
                    {
                        Logging.Error($"{Name}: Disconnect on disable failed: {ex.Message}");
                    }
                    finally
                    {
                        // The flag is cleared without re-entering the handler, even when the
                        // disconnect threw. The other instance's lock is then given back.
                        device.SetEnabledWithoutHandling(false);

                        if (otherInstance) device.LifecycleLock.Release();
                    }
                    // Each entry is removed on the UI thread once its disconnect has finished.
                    Application.Current.Dispatcher.Invoke(() => HardwareManager.Devices.Remove(device));
                }

                // Only an existing entry is updated, so disabling a device that was never saved
                // creates no entry, although the file is still saved.
                if (SettingsManager.ActiveSettings.EnabledDevices.ContainsKey(GetType()))
                {
                    SettingsManager.ActiveSettings.EnabledDevices[GetType()].IsEnabled = false;
                }

                SettingsManager.Save();
            }
            catch (Exception ex)
            {
                Logging.Error($"{Name}: HandleDeviceDisabled failed: {ex.Message}");
            }
            finally
            {
                LifecycleLock.Release();
                HardwareManager.EndDeviceOperation();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Searches in background thread until hardware is found
        /// </summary>
        private async Task StartBackgroundDeviceSearch()
        {
            // The loop polls once per RECONNECT_DELAY_MS while the device stays enabled, the
            // generation is unchanged and the state is Virtual or Unavailable. A disable or a
            // successful connect therefore ends it.
            var generation = SearchGeneration;

            try
            {
                Logging.Info($"{GetType().Name}: Starting background device search for real hardware");

                while (Enabled && generation == SearchGeneration && (DeviceAvailability == DeviceAvailability.Virtual || DeviceAvailability == DeviceAvailability.Unavailable))
                {
                    try
                    {
                        DirectInputManager.GetConnectedDevices();
                        var newDevices = await SearchForAvailableDevices();

                        // Real hardware with the same Name is handed to TryConnectFoundDevice. If
                        // no usable device turns up, the state is reset to Virtual, which keeps
                        // the loop condition true.
                        if (newDevices.Count > 0 && (DeviceAvailability == DeviceAvailability.Unknown || DeviceAvailability == DeviceAvailability.Virtual || DeviceAvailability == DeviceAvailability.Available))
                        {
                            var foundDevice = newDevices.FirstOrDefault(d => d.Name == Name);
                            if (foundDevice != null && await TryConnectFoundDevice(foundDevice, generation))
                            {
                                break;
                            }
                        }
                        else if (DeviceAvailability != DeviceAvailability.Virtual)
                        {
                            DeviceAvailability = DeviceAvailability.Virtual;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Error($"{GetType().Name}: Error during background device search: {ex.Message}");
                    }

                    // The wait also follows a failed pass, so errors retry at the same one-second
                    // pace.
                    await Task.Delay(RECONNECT_DELAY_MS);
                }

                // When the loop ends without a connection, for example after a disable, the state
                // is left at Virtual instead of Unavailable.
                if (!IsConnected && DeviceAvailability != DeviceAvailability.Connected)
                {
                    DeviceAvailability = DeviceAvailability.Virtual;
                }
            }
            catch (Exception ex)
            {
                // A failure outside the per-pass handler ends the search for good and leaves the
                // device marked Virtual.
                Logging.Error($"{GetType().Name}: Fatal error in background device search: {ex}");
                DeviceAvailability = DeviceAvailability.Virtual;
            }
        }

        /// <summary>
        /// Adopts a previously discovered device instance: copies configuration from it into this
        /// instance, then connects and initialises. Acquires <see cref="LifecycleLock"/> itself.
        /// </summary>
        /// <returns>True if the device connected and initialised; false if the caller should keep searching.</returns>
        private async Task<bool> TryConnectFoundDevice(GridDevice foundDevice, int generation)
        {
            // The copies below mutate shared device config, so they run under the lifecycle lock.
            await LifecycleLock.WaitAsync();
            try
            {
                // Checked again under the lock, because a disable may have happened while the
                // search was awaiting.
                if (!Enabled || generation != SearchGeneration) return false;

                // These four types carry their own configuration copy. Every other type gets its
                // IDeviceComponent properties copied by reflection.
                if (this is Mercedes_W15 w15Device && foundDevice is Mercedes_W15 foundW15)
                    w15Device.CopyConfigurationFrom(foundW15);
                else if (this is DDU5 ddu5Device && foundDevice is DDU5 foundDdu5)
                    ddu5Device.CopyConfigurationFrom(foundDdu5);
                else if (this is Porsche_911_RSR rsrDevice && foundDevice is Porsche_911_RSR foundRsr)
                    rsrDevice.CopyConfigurationFrom(foundRsr);
                else if (this is Grid_MPX mpxDevice && foundDevice is Grid_MPX foundMpx)
                    mpxDevice.CopyConfigurationFrom(foundMpx);
                else
                    CopyDeviceComponents(foundDevice, this);

                // A false result switches this instance back to virtual mode. Returning false then
                // lets the search loop keep going, because the state is Virtual again.
                if (!await Connect())
                {
                    // Connected to a USB enumeration device but verification/detection failed
                    Logging.Warn($"{GetType().Name}: Connect() failed during background search, reverting to virtual mode");
                    await HardwareManager.SwitchDeviceToVirtualMode(this);
                    return false;
                }

                // The result of Initialise is not checked here, so true is returned as soon as
                // Connect succeeded.
                await Initialise();
                LogFirmwareStatus();
                RefreshDeviceAvailability();
                return true;
            }
            finally
            {
                LifecycleLock.Release();
            }
        }

        #region IsConnected Properties

        /// <summary>
        /// Raises a change only on an actual transition. Disconnect and Reconnect clear this flag
        /// to stop WatchDog and to drive the reconnect loop.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            set => SetField(ref _isConnected, value);
        }

        public DeviceAvailability DeviceAvailability
        {
            get => _deviceAvailability;
            set => SetField(ref _deviceAvailability, value);
        }

        #endregion

        #region IsConnected Methods

        private bool _isConnected;
        private bool _enabled;

        /// <summary>
        /// WATCHDOG_DELAY_MS is the polling interval of the watchdog in milliseconds.
        /// RECONNECT_DELAY_MS is the pause between search and reconnect attempts.
        /// </summary>
        private const int WATCHDOG_DELAY_MS = 500;
        private const int RECONNECT_DELAY_MS = 1000;

        public async Task<bool> Connect()
        {
            // A null component blocks connecting entirely. Each slot is logged, the availability
            // is recomputed and false is returned, with IsConnected left as it was.
            if (DeviceComponents.Any(d => d == null))
            {
                Logging.Error($"{Name}: Connect() failed - one or more DeviceComponents is null");
                for (int i = 0; i < DeviceComponents.Length; i++)
                {
                    Logging.Error($"{Name}: DeviceComponents[{i}] = {(DeviceComponents[i] == null ? "NULL" : DeviceComponents[i].GetType().Name)}");
                }
                DeviceAvailability = IsDeviceAvailable();
                return false;
            }

            var connectResults = new List<bool>();

            // Every component is tried, even after an earlier one failed, and an exception counts
            // as a false result, so the log shows the state of each part.
            for (int i = 0; i < DeviceComponents.Length; i++)
            {
                var component = DeviceComponents[i];
                try
                {
                    Logging.Info($"{Name}: Connecting component {i} ({component.GetType().Name})...");
                    var result = await component.Connect();
                    connectResults.Add(result);
                    Logging.Info($"{Name}: Component {i} ({component.GetType().Name}) Connect() returned {result}");
                }
                catch (Exception ex)
                {
                    Logging.Error($"{Name}: Component {i} ({component.GetType().Name}) Connect() threw exception: {ex.Message}");
                    connectResults.Add(false);
                }
            }

            // The device counts as connected only if every component reported true. Results of
            // [true, false] give false, and an empty component array gives true.
            IsConnected = connectResults.All(r => r);
            Logging.Info($"{Name}: All components connected: {IsConnected}");

            // Availability is recomputed after IsConnected is updated, so a full connect can be
            // reported as Connected or UpdateAvailable.
            DeviceAvailability = IsDeviceAvailable();

            return IsConnected;
        }

        public virtual async Task<bool> Disconnect(bool forcePage)
        {
            // forcePage is true when WatchDog detects a lost connection, which notifies
            // HardwareManager. A user disable passes false.
            if (forcePage) HardwareManager.OnDeviceDisconnected();

            // Release subscribed controller button actions now that input is gone.
            int released = DirectInputManager.UnsubscribeControllerActions(this);
            if (released > 0)
                Logging.Info($"{GetType().Name}: released {released} button action handler(s) on disconnect");

            if (IsConnected)
            {
                // Cancelling here stops the running watchdog at its next delay.
                _watchDogCts?.Cancel();

                // While a firmware update is running, the UpdatingFirmware state is kept, because
                // the device is expected to drop off during flashing.
                if (!FirmwareUpdateManager.IsDeviceUpdatingFirmware(this))
                {
                    DeviceAvailability = DeviceAvailability.Unavailable;
                }
                // The flag is cleared before the components are closed, so WatchDog's loop
                // condition fails at once. Components are closed one at a time, and an exception
                // skips the rest.
                IsConnected = false;

                for (int i = 0; i < DeviceComponents.Length; i++)
                {
                    await DeviceComponents[i].Disconnect();
                }

                // A DDU10 holds its display device outside DeviceComponents, so the display is
                // closed separately.
                if (this is DDU10 { DisplayDevice: not null } ddu10)
                {
                    await ddu10.DisplayDevice.Disconnect();
                }
            }

            return true;
        }

        /// <summary>
        /// Checks run in a fixed order: UpdatingFirmware, then virtual components, then a stuck
        /// virtual state, UpdateAvailable, Connected, Available and Unavailable. A connected device
        /// with a pending update therefore reports UpdateAvailable, not Connected.
        /// </summary>
        private DeviceAvailability IsDeviceAvailable()
        {
            // check firmware updating first — it overrides all
            if (FirmwareUpdateManager.IsDeviceUpdatingFirmware(this))
                return DeviceAvailability.UpdatingFirmware;

            // Any component of one of the three virtual types marks the whole device as virtual.
            var hasVirtualComponent = DeviceComponents != null && DeviceComponents.Any(c =>
                c != null && (c is VirtualButtonDevice || c is VirtualLedDevice || c is VirtualDisplayDevice));

            // for DDUs, also check if the display device is virtual
            var displayIsVirtual = false;
            // DDU displays sit outside DeviceComponents, so they are checked separately. For DDU5,
            // either of its two display fields being virtual is enough.
            if (this is DDU10 ddu10 && ddu10.DisplayDevice is VirtualDisplayDevice) displayIsVirtual = true;
            if (this is DDU5 ddu5 && (ddu5.DisplayDevice is VirtualDisplayDevice || ddu5.DisplayDeviceV1 is VirtualDisplayDevice)) displayIsVirtual = true;

            // check virtual components first (primary); a DDU with a virtual display is also virtual
            if (hasVirtualComponent || displayIsVirtual)
                return DeviceAvailability.Virtual;

            // If we're stuck in Virtual mode and not connected, re-run the switch to virtual mode
            // in the background and refresh the availability afterwards.
            if (_deviceAvailability == DeviceAvailability.Virtual && !IsConnected
                && HardwareManager.Devices.Contains(this))
            {
                // The stored state is still Virtual, but no virtual component is present and the
                // device is listed and unconnected. The type's virtual switch is therefore run
                // again in the background and Virtual is returned at once. MLD's switch runs
                // through the dispatcher when one exists. Types not listed return without
                // refreshing.
                _ = Task.Run(async () =>
                {
                    var switched = true;
                    if (this is DDU10 ddu10b) await ddu10b.SwitchToVirtualModeAsync();
                    else if (this is DDU5 ddu5b) await ddu5b.SwitchToVirtualModeAsync();
                    else if (this is Brows brows) await brows.SwitchToVirtualModeAsync();
                    else if (this is XP_1Pedals xp1) await xp1.SwitchToVirtualModeAsync();
                    else if (this is XB_1Handbrake xb1) await xb1.SwitchToVirtualModeAsync();
                    else if (this is MLD mld)
                    {
                        var dispatcher = Application.Current?.Dispatcher;
                        if (dispatcher != null) await dispatcher.InvokeAsync(() => mld.SwitchToVirtualMode());
                        else mld.SwitchToVirtualMode();
                    }
                    else switched = false;
                    if (!switched) return;
                    // property raises must happen on the UI thread
                    Application.Current?.Dispatcher?.BeginInvoke(() =>
                    {
                        RefreshDeviceAvailability();
                        OnPropertyChanged(nameof(FirmwareUpdates));
                    });
                });
                return DeviceAvailability.Virtual;
            }

            // then check firmware updates
            try
            {
                // UpdateAvailable needs at least one entry with an update and at least one entry
                // with a known device version, which need not be the same entry. Entry A (device
                // unknown, latest 2.0) plus entry B (device 1.0, latest 1.0) therefore gives
                // UpdateAvailable.
                if (FirmwareUpdates != null && FirmwareUpdates.Any(u => u.UpdateAvailable))
                {
                    // only signal update available if at least one component has a known current version;
                    // components with unknown device version cannot compare — skip them
                    if (FirmwareUpdates.Any(u => u.DeviceVersion != null))
                        return DeviceAvailability.UpdateAvailable;
                }
            }
            catch (Exception)
            {
            }

            // When FirmwareUpdates throws, the exception is swallowed and the checks continue from
            // here.
            if (IsConnected)
                return DeviceAvailability.Connected;

            // A device that is not connected but has all components present is reported as
            // Available. Otherwise it falls through to Unavailable.
            if (DeviceComponents != null && DeviceComponents.All(d => d != null))
                return DeviceAvailability.Available;

            if (DeviceComponents != null && DeviceComponents.Any(d => d == null))
                return DeviceAvailability.Unavailable;

            return DeviceAvailability.Unavailable;
        }


        /// <summary>
        /// At most one watchdog keeps polling per instance, because each start cancels the previous
        /// token. A cancel during the first delay ends this one before it polls.
        /// </summary>
        protected async Task WatchDog()
        {
            // Cancel previous WatchDog if still running
            try { _watchDogCts?.Cancel(); } catch { }
            _watchDogCts = new CancellationTokenSource();
            var token = _watchDogCts.Token;

            try { await Task.Delay(WATCHDOG_DELAY_MS, token); }
            catch (OperationCanceledException) { return; }

            while (IsConnected && !token.IsCancellationRequested)
            {
                // All components are queried at once and the device counts as connected only if
                // each answers true. An exception from any query is not caught here.
                IEnumerable<Task<bool>> devicesConnectedTasks = DeviceComponents.Select(x => x.IsConnected());
                bool devicesConnected = (await Task.WhenAll(devicesConnectedTasks)).All(x => x);

                if (!devicesConnected)
                {
                    Logging.Info($"{GetType().Name}: Watchdog detected disconnection, initiating disconnect sequence");

                    // Passing true notifies HardwareManager of the lost device. Disconnect also
                    // cancels this watchdog's token, and the return below ends the loop anyway.
                    await Disconnect(true);

                    // Wait for device cleanup before reconnecting
                    var disconnectDelay = 2000;
                    // The pause before reconnecting depends on the device type: 3000 ms for Brows,
                    // 5000 ms for RSR and DDU5, and 2000 ms for any other type.
                    if (this is Brows)
                    {
                        disconnectDelay = 3000;
                        Logging.Info($"{GetType().Name}: Brows device - waiting 3 seconds for COM port to be released...");
                    }
                    else if (this is Porsche_911_RSR or DDU5)
                    {
                        disconnectDelay = 5000;
                        Logging.Info($"{GetType().Name}: Serial device - waiting 5 seconds for COM port to be released...");
                    }
                    else
                    {
                        Logging.Info($"{GetType().Name}: Waiting 2 seconds for device to fully disconnect...");
                    }
                    await Task.Delay(disconnectDelay);

                    // Reconnect - new WatchDog will be started in Initialise() if reconnect succeeds
                    try
                    {
                        // Reconnect loops until it connects or is stopped by a disable. Initialise
                        // starts the next watchdog, so this one always returns after the attempt.
                        await Reconnect();
                    }
                    catch (Exception ex)
                    {
                        Logging.Error($"{GetType().Name}: WatchDog - Reconnect failed: {ex.Message}");
                    }

                    // Exit this WatchDog - new one started in Initialise() if needed
                    Logging.Info($"{GetType().Name}: WatchDog exiting after reconnect attempt (new WatchDog started in Initialise)");
                    return;
                }

                // A cancel during the polling delay leaves the loop instead of throwing.
                try { await Task.Delay(WATCHDOG_DELAY_MS, token); }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Reconnect method to get a new copy of device with existing settings
        /// </summary>
        protected async Task Reconnect()
        {
            Logging.Info("Starting reconnect for " + GetType().Name);
            // Only the flag is cleared here and the components are not closed. That makes the loop
            // condition true.
            IsConnected = false;

            // The captured generation lets a disable stop this loop at its next check.
            var generation = SearchGeneration;

            while (!_isConnected && Enabled && generation == SearchGeneration)
            {
                DirectInputManager.GetConnectedDevices();

                List<GridDevice> newDevice = null;
                var exDeviceMismatch = false;
                try
                {
                    newDevice = await SearchForAvailableDevices();
                }
                catch (ArgumentOutOfRangeException aex)
                {
                    Logging.Warn($"{GetType().Name}: Reconnect - device list mismatch during search: {aex.Message}");
                    exDeviceMismatch = true;
                }
                catch (Exception ex)
                {
                    Logging.Error($"{GetType().Name}: Reconnect - search failed: {ex.Message}");
                    exDeviceMismatch = true;
                }

                // A failed search is retried after the usual delay without changing the
                // availability.
                if (exDeviceMismatch)
                {
                    await Task.Delay(RECONNECT_DELAY_MS);
                    continue;
                }

                // No hardware marks the device Unavailable, which also qualifies a later pass to
                // use a device that appears.
                if (newDevice.Count == 0)
                {
                    Logging.Info($"{GetType().Name}: Reconnection - no hardware found, continuing search (DeviceAvailability: {DeviceAvailability})");
                    if (DeviceAvailability != DeviceAvailability.Unavailable)
                    {
                        DeviceAvailability = DeviceAvailability.Unavailable;
                    }

                    var searchDelay = RECONNECT_DELAY_MS;
                    await Task.Delay(searchDelay);
                    continue;
                }

                // Found devices are used only in the Unknown, Available or Unavailable states. For
                // example, a device marked Virtual just waits and searches again.
                if (newDevice.Count > 0 && (DeviceAvailability == DeviceAvailability.Unknown ||
                                            DeviceAvailability == DeviceAvailability.Available ||
                                            DeviceAvailability == DeviceAvailability.Unavailable))
                {
                    var foundDevice = newDevice.FirstOrDefault(d => d.Name == Name);
                    if (foundDevice != null)
                    {
                        // Configuration is copied before the lock is taken, using the same
                        // per-type rules as TryConnectFoundDevice.
                        if (this is Mercedes_W15 w15Device && foundDevice is Mercedes_W15 foundW15)
                            w15Device.CopyConfigurationFrom(foundW15);
                        else if (this is DDU5 ddu5Device && foundDevice is DDU5 foundDdu5)
                            ddu5Device.CopyConfigurationFrom(foundDdu5);
                        else if (this is Porsche_911_RSR rsrDevice && foundDevice is Porsche_911_RSR foundRsr)
                            rsrDevice.CopyConfigurationFrom(foundRsr);
                        else if (this is Grid_MPX mpxDevice && foundDevice is Grid_MPX foundMpx)
                            mpxDevice.CopyConfigurationFrom(foundMpx);
                        else
                            // Default: copy device components for simple device types
                            CopyDeviceComponents(foundDevice, this);

                        Logging.Info($"{GetType().Name}: Device found for reconnection");

                        await LifecycleLock.WaitAsync();
                        try
                        {
                            // Checked under the lock so that a disable queued meanwhile wins.
                            // Returning from inside the try still releases the lock through the
                            // finally block.
                            if (!Enabled || generation != SearchGeneration) return;
                            var connected = await Connect();
                            if (connected)
                            {
                                Logging.Info($"{GetType().Name}: Reconnection - Initialising");
                                var initialized = await Initialise();
                                // Verify the device still has real hardware (Initialise might have
                                // reverted to virtual mode if reconnect failed during initialization)
                                if (initialized && IsConnected)
                                {
                                    LogFirmwareStatus();
                                    RefreshDeviceAvailability();
                                    Logging.Info($"{GetType().Name}: Reconnection successful");
                                    return;
                                }
                                // else: keep retrying
                            }
                        }
                        finally
                        {
                            LifecycleLock.Release();
                        }
                    }
                }

                await Task.Delay(RECONNECT_DELAY_MS);
            }
        }

        /// <summary>
        /// Copies device components from source to target device instance
        /// </summary>
        private static void CopyDeviceComponents(GridDevice source, GridDevice target)
        {
            // Reflection picks public properties of the source's runtime type whose type
            // implements IDeviceComponent. Each one is set on the target, so the target ends up
            // holding the same component values as the source.
            var componentProperties = source.GetType().GetProperties()
                .Where(p => typeof(IDeviceComponent).IsAssignableFrom(p.PropertyType));

            foreach (var prop in componentProperties)
            {
                var sourceValue = prop.GetValue(source);
                prop.SetValue(target, sourceValue);
            }
        }
        #endregion

        #region Properties

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values change nothing and raise nothing. The boolean result lets callers
            // attach follow-up work only to a real change, as IsBusy and Enabled do.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion

        #region Firmware Tools
        /// <summary>
        /// Forwards to the abstract overload using the entry's DeviceType.
        /// </summary>
        public virtual void ResetInBootloader(FirmwareVersion firmwareUpdate) => ResetInBootloader(firmwareUpdate.DeviceType);

        public void RefreshDeviceAvailability()
        {
            // always recompute from device state, even if the stored value already says Virtual
            var newState = IsDeviceAvailable();
            DeviceAvailability = newState;
        }

        public Version GetLatestFirmwareVersion()
        {
            // The firmware list is matched by FirmwareName. The result is null when the list is
            // missing or has no entry for this device.
            return UpdateProgram.FirmwareVersions?.FirstOrDefault(x => x.DeviceType == FirmwareName)?.Version;
        }

        /// <summary>
        /// Logs the current firmware status of all devices that have FirmwareUpdates defined
        /// </summary>
        public void LogFirmwareStatus()
        {
            // A device with no firmware entries, or with an empty array, logs one line and stops.
            if (FirmwareUpdates == null || FirmwareUpdates.Length == 0)
            {
                Logging.Info($"{Name}: No firmware information available");
                return;
            }

            Logging.Info($"{Name}: Firmware status check:");
            foreach (var update in FirmwareUpdates)
            {
                // Prefer the raw text versions when available for display (they may be non-semantic strings like 'v0')
                var deviceText = update.DeviceVersionDisplay;
                var latestText = update.LatestVersionDisplay;
                // The status word uses the same UpdateAvailable rule as the firmware entries, so
                // an unknown device version paired with a known latest version logs as an update.
                var status = update.UpdateAvailable ? "UPDATE AVAILABLE" : "up to date";
                Logging.Info($"  {update.Name}: Current={deviceText}, Available={latestText} ({status})");
            }
        }
        #endregion

        #region LED's and Pedals

        /// <summary>
        /// CallerFilePath supplies the calling source file's path, and its file name without
        /// extension becomes the device type key, so a caller in DDU5.cs passes "DDU5". Loading
        /// runs on the thread pool.
        /// </summary>
        protected static async Task<IEnumerable<LedProfile>>
            LoadProfiles(string path, [CallerFilePath] string deviceType = "") =>
            await Task.Run(() => LedProfileManager.LoadProfiles(path, Path.GetFileNameWithoutExtension(deviceType)));

        /// <summary>
        /// Pedal profiles use the same caller-file key as LED profiles and the same thread-pool
        /// loading.
        /// </summary>
        protected static async Task<IEnumerable<PedalProfile>> LoadPedalProfiles(string path,
            [CallerFilePath] string deviceType = "") =>
            await Task.Run(() => MiscProfileManager.LoadPedalProfiles(path, Path.GetFileNameWithoutExtension(deviceType)));

        #endregion
    }
}
