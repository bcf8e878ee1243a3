/*
 * Keeps a static registry of every supported device, starts at most one instance per enabled type,
 * and drives each device between virtual and real-hardware mode. SearchForDevices reads settings,
 * puts each enabled registry entry into virtual mode and adds it to Devices on the UI dispatcher.
 * StartDevices then tries, per device and in parallel, to attach real hardware: it copies
 * IDeviceComponent properties from a freshly found instance, calls Connect and then Initialise,
 * and reverts to virtual mode on failure. Devices with nothing found get a background loop that
 * polls every second, guarded by the device's SearchGeneration, Enabled flag and LifecycleLock.
 * Static properties raise StaticPropertyChanged so WPF bindings refresh, and
 * BeginDeviceOperation/EndDeviceOperation count outstanding work to drive DeviceSearchComplete.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using JetBrains.Annotations;
using LibUsbDotNet;
using RaceDirector.Classes;
using RaceDirector.Hardware.DDUs;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Hardware.Steering_Wheels;
using SimDataStruct;
using PedalProfile = RaceDirector.Classes.PedalProfile;

namespace RaceDirector.Hardware;

internal static class HardwareManager
{
    #region Property Changed Notification

    /// <summary>
    /// WPF binds to static properties through a static event with this exact name, which is why the
    /// sender passed on invoke is null.
    /// </summary>
    public static event PropertyChangedEventHandler StaticPropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters below call this with no
    /// argument.
    /// </summary>
    [NotifyPropertyChangedInvocator]
    private static void OnStaticPropertyChanged([CallerMemberName] string propertyName = null) =>
        StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));

    #endregion

    private static bool _isSimulatorRunning;
    private static GridDevice _selectedDevice;
    public static GridDevice SelectedDevice
    {
        get => _selectedDevice;
        // The notification and the settings-page switch run for every assignment, including null,
        // while the firmware lookup below only starts for a non-null device.
        set
        {
            _selectedDevice = value;
            if (_selectedDevice != null)
            {
                // Runs off the calling thread so the setter returns at once; the remote firmware
                // list is fetched only while online and only if it has not been loaded yet, after
                // which all device availability is refreshed.
                Task.Run(async () =>
                {
                    bool isConnected = await ConnectivityManager.CheckConnectivityAsync();
                    if (isConnected && UpdateProgram.FirmwareVersions == null)
                    {
                        await UpdateProgram.GetRemoteLatestFirmwareVersions();
                        Start.RefreshAllDeviceAvailability(false);
                    }
                });
            }

            OnStaticPropertyChanged();
            ((MainWindow)Application.Current.MainWindow).SetDeviceSettingsPage(_selectedDevice);
        }
    }

    /// <summary>
    /// One instance per supported type; the lookups below match entries by exact runtime type, so
    /// adding a device type means adding an instance here. Being observable, removals by
    /// HideUnreleasedDevices show up in bound lists.
    /// </summary>
    public static ObservableCollection<GridDevice> DeviceManagers { get; } =
        new()
        {
            new DDU5(),
            new DDU10(),
            new Brows(),
            new Porsche_911_RSR(),
            new Porsche_963(),
            new Alnonor_MK3(),
            new Grid_MPX(),
            new Mercedes_W15(),
            new Alnonor_GTSL_Pro(),
            new Alnonor_GTSL_Ultimate(),
            new XP_1Pedals(),
            new XB_1Handbrake(),
            new AlnonorButtonbox(),
            new DDS(),
            new MLD(),
        };

    /// <summary>
    /// Device types still under active development. These are removed from
    /// DeviceManagers by HideUnreleasedDevices unless Settings.DebugMode is true.
    /// </summary>
    internal static readonly Type[] UnreleasedDevices =
    {
        typeof(Steering_Wheels.Alnonor_MK3),
        typeof(Steering_Wheels.Alnonor_GTSL_Ultimate),
    };

    /// <summary>
    /// Exact GetType equality, so a subclass does not count, and a type removed by
    /// HideUnreleasedDevices always yields false.
    /// </summary>
    internal static bool IsHardwareEnabled(Type device) => DeviceManagers.Any(d => d.GetType() == device && d.Enabled);

    /// <summary>
    /// Removes unreleased devices from DeviceManagers unless Settings.DebugMode is on.
    /// </summary>
    internal static void HideUnreleasedDevices()
    {
        // Missing settings are treated as DebugMode off, so hiding still happens.
        if (SettingsManager.ActiveSettings?.DebugMode ?? false) return;

        // ToList takes a snapshot first; removing from the collection while the lazy Where is
        // still enumerating it would throw.
        foreach (GridDevice device in DeviceManagers.Where(d => UnreleasedDevices.Contains(d.GetType())).ToList())
        {
            DeviceManagers.Remove(device);
            Logging.Info($"HardwareManager: '{device.GetType().Name}' hidden (not released yet, DebugMode off)");
        }
    }

    /// <summary>
    /// Holds the enabled devices shown to the user; SearchForDevices fills this same instance and
    /// StartDevices assigns it back, which raises the change notification.
    /// </summary>
    private static ObservableCollection<GridDevice> _devices = new ObservableCollection<GridDevice>();
    private static bool _deviceSearchComplete = false;

    /// <summary>
    /// True once the startup device discovery has finished.
    /// </summary>
    internal static bool StartupSearchDone => _startupSearchDone;
    /// <summary>
    /// Volatile so background tasks polling StartupSearchDone see the write made in
    /// SearchForDevices.
    /// </summary>
    private static volatile bool _startupSearchDone = false;
    /// <summary>
    /// Count of in-flight device operations, changed only through Interlocked; DeviceSearchComplete
    /// is true only when it has fallen back to zero or below.
    /// </summary>
    private static int _pendingDeviceOperations = 0;

    /// <summary>
    /// Marks the beginning of a device-state operation (background search, enable toggle).
    /// </summary>
    internal static void BeginDeviceOperation()
    {
        // The increment happens before the flag is cleared so a concurrent EndDeviceOperation
        // re-reading the counter sees this operation as pending.
        Interlocked.Increment(ref _pendingDeviceOperations);
        DeviceSearchComplete = false;
    }

    /// <summary>
    /// Marks the end of a device-state operation. When the last outstanding operation
    /// completes, transitions to the search-complete state.
    /// </summary>
    internal static void EndDeviceOperation()
    {
        // Decrement returns the new value; the second read catches a Begin that slipped in
        // between. Example: two Begins give 2, the first End gives 1 and leaves the flag false,
        // and the second End gives 0 and sets it true.
        if (Interlocked.Decrement(ref _pendingDeviceOperations) <= 0)
            DeviceSearchComplete = Volatile.Read(ref _pendingDeviceOperations) <= 0;
    }
    
    public static ObservableCollection<GridDevice> Devices
    {
        get => _devices;
        set
        {
            _devices = value;
            // Always notifies, even when the same collection instance is assigned again.
            OnStaticPropertyChanged();
        }
    }

    public static bool DeviceSearchComplete
    {
        get => _deviceSearchComplete;
        set
        {
            // No equality check, so every assignment raises StaticPropertyChanged.
            _deviceSearchComplete = value;
            OnStaticPropertyChanged();
        }
    }

    /// <summary>event handled by WheelDetect, these can also be studied for UI changes etc.</summary>
    public static event EventHandler DeviceDisconnected;

    /// <summary>
    /// Static event, so handlers receive a null sender.
    /// </summary>
    public static void OnDeviceDisconnected() => DeviceDisconnected?.Invoke(null, EventArgs.Empty);

    internal static async Task StartDevices()
    {
        // VoCore displays found over LibUsb are only logged here, giving a USB topology snapshot
        // before devices are started.
        List<USBDeviceInfo> voCoreDevices = await DevicePairMatcher.DiscoverVoCoresWithLibUsbPorts();

        // Summary: display devices discovered
        Logging.Info("=== USB TOPOLOGY STARTUP SUMMARY ===");
        Logging.Info($"Total VoCore display devices discovered: {voCoreDevices.Count}");

        if (voCoreDevices.Count > 0)
        {
            Logging.Info("VoCore Display Devices:");
            foreach (var device in voCoreDevices)
            {
                Logging.Info($"  - Serial: {device.SerialNumber}, Bus: {device.BusNumber}, Port: {device.PortNumber}, VID:{device.Vid:X4} PID:{device.Pid:X4}");
            }
        }

        Logging.Info("=== USB TOPOLOGY STARTUP SUMMARY END ===");

        // SearchForDevices must run first: it sets Enabled and the initial Virtual state that the
        // per-device logic below branches on.
        Devices = await SearchForDevices();
            
        // Start background searches for non-connected devices
        await Task.WhenAll(Devices.ToList().Select(async (device) =>
        {
            // SearchForDevices only adds enabled devices, so this catches a device disabled
            // between that search and this point.
            if (!device.Enabled)
            {
                Logging.Warn($"{device.GetType().Name}: Device found but not enabled");
                return;
            }

            // Connected devices are left alone; the rest are searched once here, and the result
            // picks one of three paths by current availability.
            if (!device.IsConnected)
            {
                DirectInputManager.GetConnectedDevices();
                List<GridDevice> newDevice = await device.SearchForAvailableDevices();
                    
                // For devices that support real/virtual switching (Unknown or Available mode)
                if ((device.DeviceAvailability == DeviceAvailability.Unknown || device.DeviceAvailability == DeviceAvailability.Available) && newDevice.Count > 0)
                {
                    // Real device found - switch from virtual to real mode
                    CopyDeviceComponents(newDevice[0], device);
                    Logging.Info($"{device.GetType().Name}: Real device found, switching from virtual to real mode");

                    // Connect must succeed before Initialise is attempted; on failure the device
                    // is forced back to virtual mode instead of claiming unreachable hardware.
                    bool connected = await device.Connect();
                    if (connected)
                    {
                        Logging.Info($"{device.GetType().Name}: Initialising real device");
                        await device.Initialise();
                        device.LogFirmwareStatus();
                        device.RefreshDeviceAvailability();
                    }
                    else
                    {
                        Logging.Warn($"{device.GetType().Name}: Connect() failed, reverting to virtual mode");
                        await SwitchDeviceToVirtualMode(device);
                    }

                    // Runs again after both the success and failure paths so availability reflects
                    // the final state.
                    device.RefreshDeviceAvailability();

                }
                else if (device.DeviceAvailability == DeviceAvailability.Unavailable)
                {
                    // Device is unavailable but could be connected later - start background search
                    Logging.Warn($"{device.GetType().Name}: Real hardware not detected, starting background search");
                    
                    // Start background search for when device becomes available
                    _ = Task.Run(async () => await StartBackgroundDeviceSearch(device));
                    
                    // Keep in virtual mode until real hardware is found
                    device.DeviceAvailability = DeviceAvailability.Virtual;
                    // The background loop was started just before the flag change, but its
                    // condition accepts both Virtual and Unavailable, so it keeps running either
                    // way.
                    Logging.Info($"{device.GetType().Name}: Staying in virtual mode while searching for real hardware");
                }
                // For devices that only support virtual mode (Virtual)
                else if (device.DeviceAvailability == DeviceAvailability.Virtual)
                {
                    // Same attach sequence as above, used when the device starts in virtual mode
                    // and a real unit is already plugged in.
                    if (newDevice.Count > 0)
                    {
                        // Real device found - switch from virtual to real mode
                        CopyDeviceComponents(newDevice[0], device);
                        Logging.Info($"{device.GetType().Name}: Real device found, switching from virtual to real mode");

                        bool connected = await device.Connect();
                        if (connected)
                        {
                            await device.Initialise();
                            device.LogFirmwareStatus();
                            device.RefreshDeviceAvailability();
                        }
                        else
                        {
                            Logging.Warn($"{device.GetType().Name}: Connect() failed, reverting to virtual mode");
                            await SwitchDeviceToVirtualMode(device);
                        }
                    }
                    else
                    {
                        // Device is in virtual mode but should check for real hardware later
                        Logging.Info($"{device.GetType().Name}: Remaining in virtual mode - starting background search for real hardware");
                        // Not awaited, so Task.WhenAll completes without waiting for these
                        // open-ended searches.
                        _ = Task.Run(async () => await StartBackgroundDeviceSearch(device));
                    }
                }
            }
        }));
    }

    /// <summary>
    /// Background task to continuously search for unavailable devices
    /// </summary>
    /// <param name="device">The device to search for</param>
    private static async Task StartBackgroundDeviceSearch(GridDevice device)
    {
        // Captured once; if SearchGeneration changes later, the loop stops and ConnectFoundDevice
        // refuses to attach, which retires stale searches.
        int generation = device.SearchGeneration;
        try
        {
            Logging.Info($"{device.GetType().Name}: Starting background device search for real hardware");

            // Stops when the device is disabled, the generation moves on, or availability leaves
            // Virtual/Unavailable, for example after a successful connect.
            while (device.Enabled && generation == device.SearchGeneration && 
                   (device.DeviceAvailability == DeviceAvailability.Virtual || 
                    device.DeviceAvailability == DeviceAvailability.Unavailable))
            {
                try
                {
                    // Search for devices using the device's own manager method
                    DirectInputManager.GetConnectedDevices();
                    List<GridDevice> newDevices = await device.SearchForAvailableDevices();

                    // For devices that support real/virtual switching (Unknown or Available mode)
                    if ((device.DeviceAvailability == DeviceAvailability.Unknown || device.DeviceAvailability == DeviceAvailability.Available) && newDevices.Count > 0)
                    {
                        // For devices that can switch modes, check for real hardware even from Unknown mode
                        if (await ConnectFoundDevice(device, newDevices[0], generation, "Background search found real hardware"))
                        {
                            break;
                        }
                    }
                    // For devices that only support virtual mode (Virtual)
                    else if (device.DeviceAvailability == DeviceAvailability.Virtual && newDevices.Count > 0)
                    {
                        // Found real hardware while in virtual mode - switch from virtual to real mode
                        if (await ConnectFoundDevice(device, newDevices[0], generation, "Found real hardware"))
                        {
                            break;
                        }
                    }
                    else
                    {
                        // No hardware found - make sure the device stays in virtual mode
                        if (device.DeviceAvailability != DeviceAvailability.Virtual)
                        {
                            device.DeviceAvailability = DeviceAvailability.Virtual;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Per-iteration failures are logged and the loop carries on with the next
                    // attempt.
                    Logging.Error($"{device.GetType().Name}: Error during background device search: {ex.Message}");
                }
                
                // Wait before next search attempt (avoid excessive CPU usage)
                await Task.Delay(1000); // Search every 1 seconds
            }

            // After the loop, anything left neither Virtual nor connected, for example after being
            // disabled mid-attach, is pushed back to Virtual.
            if (device.DeviceAvailability != DeviceAvailability.Virtual && !device.IsConnected)
            {
                device.DeviceAvailability = DeviceAvailability.Virtual;
                Logging.Info($"{device.GetType().Name}: Background search ended, staying in virtual mode");
            }

            Logging.Info($"{device.GetType().Name}: Background device search ended");
        }
        catch (Exception ex)
        {
            // Catches failures outside the per-iteration try, such as in the loop condition or the
            // final state check.
            Logging.Error($"{device.GetType().Name}: Fatal error in background device search: {ex}");
            // Always ensure the device falls back to virtual mode if the background search fails
            device.DeviceAvailability = DeviceAvailability.Virtual;
            Logging.Info($"{device.GetType().Name}: Set to virtual mode due to search failure");
        }
    }

    /// <summary>
    /// Serialises attach attempts through the device's LifecycleLock and returns true only after
    /// both Connect and Initialise succeed.
    /// </summary>
    private static async Task<bool> ConnectFoundDevice(GridDevice device, GridDevice found, int generation, string reason)
    {
        await device.LifecycleLock.WaitAsync();
        try
        {
            // Re-checked inside the lock because the device may have been disabled or its search
            // retired while this call waited for the lock.
            if (!device.Enabled || generation != device.SearchGeneration)
                return false;

            // Copy device components
            CopyDeviceComponents(found, device);

            Logging.Info($"{device.GetType().Name}: {reason}, switching from virtual to real mode");

            // A failed Connect reverts to virtual mode and returns false, so the caller's loop
            // keeps searching.
            if (!await device.Connect())
            {
                Logging.Warn($"{device.GetType().Name}: Connect() failed during background search, reverting to virtual mode");
                await SwitchDeviceToVirtualMode(device);
                return false;
            }

            Logging.Info($"{device.GetType().Name}: Background search initializing real device");
            // If Initialise or Connect throws, the finally still releases the lock and the
            // exception reaches the loop's catch.
            await device.Initialise();
            device.RefreshDeviceAvailability();

            Logging.Info($"{device.GetType().Name}: Successfully switched to real device mode");
            return true;
        }
        finally
        {
            device.LifecycleLock.Release();
        }
    }

    /// <summary>
    /// Forces a device back to virtual/disconnected mode after a failed Connect(),
    /// so the UI doesn't keep claiming real hardware it can't reach.
    /// </summary>
    internal static async Task SwitchDeviceToVirtualMode(GridDevice device)
    {
        // Dispatches on the concrete type to that device's asynchronous revert; types with no
        // branch, such as DDS or AlnonorButtonbox, only get their availability flag changed.
        try
        {
            if (device is Porsche_911_RSR rsrDevice)
            {
                await rsrDevice.SwitchToVirtualModeAsync();
            }
            else if (device is Porsche_963 p963Device)
            {
                await p963Device.SwitchToVirtualModeAsync();
            }
            else if (device is Mercedes_W15 w15Device)
            {
                await w15Device.SwitchToVirtualModeAsync();
            }
            else if (device is Alnonor_GTSL_Pro gtslProDevice)
            {
                await gtslProDevice.SwitchToVirtualModeAsync();
            }
            else if (device is Grid_MPX mpxDevice)
            {
                await mpxDevice.SwitchToVirtualModeAsync();
            }
            else if (device is DDU5 ddu5Device)
            {
                await ddu5Device.SwitchToVirtualModeAsync();
            }
            else if (device is DDU10 ddu10Device)
            {
                await ddu10Device.SwitchToVirtualModeAsync();
            }
            else if (device is Brows browsDevice)
            {
                await browsDevice.SwitchToVirtualModeAsync();
            }
            else if (device is XP_1Pedals xp1Device)
            {
                await xp1Device.SwitchToVirtualModeAsync();
            }
            else if (device is XB_1Handbrake xb1Device)
            {
                await xb1Device.SwitchToVirtualModeAsync();
            }
            else if (device is MLD mldDevice)
            {
                // MLD's revert is synchronous and is marshalled onto the UI dispatcher when a WPF
                // Application exists; otherwise it is called directly on the current thread.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null)
                    await dispatcher.InvokeAsync(mldDevice.SwitchToVirtualMode);
                else
                    mldDevice.SwitchToVirtualMode();
            }
            else
            {
                device.DeviceAvailability = DeviceAvailability.Virtual;
            }
            Logging.Info($"{device.GetType().Name}: Reverted to virtual mode after failed Connect()");
        }
        catch (Exception ex)
        {
            // Any failure during the revert still leaves the device flagged Virtual.
            Logging.Error($"{device.GetType().Name}: Failed to revert to virtual mode: {ex.Message}");
            device.DeviceAvailability = DeviceAvailability.Virtual;
        }
    }

    /// <summary>
    /// Copies device components from a discovered device to the target device
    /// </summary>
    /// <param name="source">The source device with real hardware</param>
    /// <param name="target">The target virtual device</param>
    private static void CopyDeviceComponents(GridDevice source, GridDevice target)
    {
        // Copy all device components (properties that implement IDeviceComponent)
        var properties = source.GetType().GetProperties()
            .Where(p => typeof(IDeviceComponent).IsAssignableFrom(p.PropertyType));

        foreach (var property in properties)
        {
            var componentValue = property.GetValue(source);
            property.SetValue(target, componentValue);
        }
    }


    /// <summary>
    /// Adds each enabled registry entry to Devices in virtual mode and marks the startup search as
    /// done.
    /// </summary>
    private static async Task<ObservableCollection<GridDevice>> SearchForDevices()
    {
        DeviceSearchComplete = false;

        SettingsManager.Read();

        // check if any devices are enabled
        if (SettingsManager.ActiveSettings.EnabledDevices?.Count > 0)
        {
            foreach (GridDevice device in DeviceManagers)
            {
                // A type missing from settings counts as disabled.
                device.Enabled = SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(device.GetType(), out var enabledDevice) && enabledDevice.IsEnabled;

                if (device.Enabled)
                {
                    // Virtual is set first, then only the listed types get their synchronous
                    // virtual-mode setup; others, such as DDU10, Brows and MLD, keep just the
                    // flag.
                    device.DeviceAvailability = DeviceAvailability.Virtual; // Start in virtual mode
                    
                    // Initialize device components for virtual operation
                    if (device is Porsche_911_RSR rsrDevice)
                    {
                        rsrDevice.SwitchToVirtualMode();
                    }
                    else if (device is Porsche_963 p963Device)
                    {
                        p963Device.SwitchToVirtualMode();
                    }
                    else if (device is Mercedes_W15 w15Device)
                    {
                        w15Device.SwitchToVirtualMode();
                    }
                    else if (device is Grid_MPX mpxDevice)
                    {
                        mpxDevice.SwitchToVirtualMode();
                    }
                    else if (device is Alnonor_GTSL_Pro gtsl_proDevice)
                    {
                        gtsl_proDevice.SwitchToVirtualMode();
                    }
                    else if (device is XP_1Pedals pedalsDevice)
                    {
                        pedalsDevice.SwitchToVirtualMode();
                    }
                    else if (device is XB_1Handbrake handbrakeDevice)
                    {
                        handbrakeDevice.SwitchToVirtualMode();
                    }
                    else if (device is DDS ddsDevice)
                    {
                        ddsDevice.SwitchToVirtualMode();
                    }
                    else if (device is DDU5 ddu5Device)
                    {
                        ddu5Device.SwitchToVirtualMode();
                    }

                    // Invoke blocks until the UI thread adds the item, since Devices is bound to
                    // the UI and WPF collection views expect changes on the dispatcher thread.
                    Application.Current.Dispatcher.Invoke(() => Devices.Add(device));
                }
            }
        }
        else
        {
            SettingsManager.ActiveSettings.EnabledDevices = new Dictionary<Type, SettingsManager.DeviceProperties>();
        }

        // Set even when nothing is enabled, so startup is reported finished in every case.
        _startupSearchDone = true;
        DeviceSearchComplete = true;
        return Devices;
    }

    /// <summary>
    /// Re-reads settings and overwrites Enabled on every registry entry, then returns a new list of
    /// those enabled. It relies on EnabledDevices being non-null, which SearchForDevices ensures by
    /// creating an empty dictionary when none is set.
    /// </summary>
    internal static List<GridDevice> GetEnabledDevices()
    {
        SettingsManager.Read();

        foreach (var device in DeviceManagers)
        {
            device.Enabled = SettingsManager.ActiveSettings.EnabledDevices.ContainsKey(device.GetType()) && SettingsManager.ActiveSettings.EnabledDevices[device.GetType()].IsEnabled;
        }
        return DeviceManagers.Where(device => device.Enabled).ToList();
    }
}
