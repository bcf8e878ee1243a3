using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RaceDirector.Classes;

/// <summary>
/// Keeps an OS-level inventory of USB devices — VID, PID, and instance path — polled once a second,
/// and reports every appearance and disappearance. It never opens a device.
/// Only active while the logging level is Full.
/// </summary>
public static class UsbWatchdog {
    // DIGCF_PRESENT | DIGCF_ALLCLASSES.
    private const int DIGCF_PRESENT = 0x00000002;
    private const int DIGCF_ALLCLASSES = 0x00000004;
    private const int SPDRP_DEVICEDESC = 0x00;     // REG_SZ, the driver's device description
    private const int SPDRP_FRIENDLYNAME = 0x0C;   // REG_SZ, the Device Manager name
    private const int SPDRP_LOCATION_INFORMATION = 0x0D; // REG_SZ, e.g. "Port_#0002.Hub_#0004"

    private const int PollIntervalMs = 1000;

    // DEVPKEY_Device_BusReportedDeviceDesc = {540b947e-8b40-45bc-a8a2-6a0b894cbda2}, 4.
    // For USB composite children this is the name the bus reports for the interface.
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDevicePropertyW(nint deviceInfoSet, ref WindowsUsbApi.SP_DEVINFO_DATA deviceInfoData, ref DEVPROPKEY propertyKey, out uint propertyType, byte[] propertyBuffer, int propertyBufferSize, out int requiredSize, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct DEVPROPKEY {
        public Guid fmtid;
        public uint pid;
    }

    private static readonly DEVPROPKEY DEVPKEY_Device_BusReportedDeviceDesc = new DEVPROPKEY {
        fmtid = new Guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2"),
        pid = 4,
    };

    private static readonly Regex VidPidPattern = new Regex(@"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?:&MI_([0-9A-F]{2}))?", RegexOptions.IgnoreCase);

    private static Timer _timer;
    private static Dictionary<string, string> _known; // instance id -> formatted description
    private static int _polling;

    public static void Start() {
        if (_timer != null) return;
        _timer = new Timer(_ => Poll(), null, PollIntervalMs, PollIntervalMs);
    }

    public static void Stop() {
        _timer?.Dispose();
        _timer = null;
        _known = null;
    }

    private static void Poll() {
        if (Interlocked.Exchange(ref _polling, 1) == 1) return; // overlapping poll
        try {
            // Full logging only: these lines carry device serials (the last segment of the instance id).
            if (SettingsManager.ActiveSettings?.LoggingLevel != SettingsManager.LoggingLevel.Full) {
                _known = null;
                return;
            }
            var current = Enumerate();
            if (current == null) return; // enumeration failed

            if (_known == null) {
                // First poll: record the inventory once.
                Logging.Info($"USB watchdog: monitoring started, {current.Count} USB device(s) present");
                foreach (var device in current.OrderBy(d => d.Key)) {
                    Logging.Info($"USB watchdog: present    {device.Value} [{device.Key}]");
                }
            } else {
                foreach (var change in DescribeChanges(_known, current)) {
                    Logging.Info(change);
                }
            }
            _known = current;
        } catch (Exception e) {
            Logging.Warn($"USB watchdog: poll failed: {e.Message}");
        } finally {
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    /// <summary>The devices present at the OS level, formatted as "description [instance id]", sorted.</summary>
    internal static List<string> DescribePresentDevices() {
        var present = Enumerate();
        if (present == null) return new List<string>();
        var result = new List<string>();
        foreach (var device in present) result.Add($"{device.Value} [{device.Key}]");
        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>Every USB device the OS currently reports: instance id -> formatted description. Null on failure.</summary>
    private static Dictionary<string, string> Enumerate() {
        var usbGuid = Guid.Empty;
        var devInfo = WindowsUsbApi.SetupDiGetClassDevs(ref usbGuid, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        if (devInfo == IntPtr.Zero || devInfo == WindowsUsbApi.INVALID_HANDLE_VALUE) return null;
        try {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            WindowsUsbApi.SP_DEVINFO_DATA deviceInfoData = default;
            deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
            var buffer = new StringBuilder(512);

            for (int i = 0; WindowsUsbApi.SetupDiEnumDeviceInfo(devInfo, i, ref deviceInfoData); i++) {
                buffer.Clear();
                if (WindowsUsbApi.SetupDiGetDeviceInstanceId(devInfo, ref deviceInfoData, buffer, buffer.Capacity, out _)) {
                    string instanceId = buffer.ToString();
                    result[instanceId] = FormatDevice(instanceId,
                        busReportedName: GetBusReportedName(devInfo, ref deviceInfoData),
                        windowsName: GetRegistryString(devInfo, ref deviceInfoData, SPDRP_FRIENDLYNAME, buffer)
                                  ?? GetRegistryString(devInfo, ref deviceInfoData, SPDRP_DEVICEDESC, buffer),
                        location: GetRegistryString(devInfo, ref deviceInfoData, SPDRP_LOCATION_INFORMATION, buffer));
                }
                deviceInfoData = default;
                deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
            }
            return result;
        } finally {
            WindowsUsbApi.SetupDiDestroyDeviceInfoList(devInfo);
        }
    }

    /// <summary>Device name plus (VID:PID), with the serial tagged separately so it's easy to read.</summary>
    internal static string FormatDevice(string instanceId, string busReportedName, string windowsName, string location) {
        var parts = new List<string>();

        // A node without any name is still reported, as "(unnamed device)".
        string name = !string.IsNullOrWhiteSpace(busReportedName) ? busReportedName.Trim()
                    : !string.IsNullOrWhiteSpace(windowsName) ? windowsName.Trim()
                    : "(unnamed device)";
        var ids = VidPidPattern.Match(instanceId ?? "");
        if (ids.Success) {
            string id = (ids.Groups[1].Value + ":" + ids.Groups[2].Value).ToUpperInvariant();
            if (ids.Groups[3].Success) id += " interface " + ids.Groups[3].Value;
            name += $" ({id})";
        }
        parts.Add(name);

        if (!string.IsNullOrWhiteSpace(windowsName) && !string.IsNullOrWhiteSpace(busReportedName)
            && !string.Equals(windowsName.Trim(), busReportedName.Trim(), StringComparison.OrdinalIgnoreCase)) {
            parts.Add(windowsName.Trim());
        }
        string serial = instanceId?.Split('\\').LastOrDefault();
        if (ids.Success && !string.IsNullOrEmpty(serial) && serial.IndexOf('&') < 0) parts.Add($"serial {serial}");
        // Physical port location, e.g. "Port_#0002.Hub_#0004".
        if (!string.IsNullOrWhiteSpace(location)) parts.Add(location.Trim());

        return string.Join(" | ", parts);
    }

    private static string GetRegistryString(IntPtr deviceInfoSet, ref WindowsUsbApi.SP_DEVINFO_DATA deviceInfoData, int property, StringBuilder buffer) {
        buffer.Clear();
        if (WindowsUsbApi.SetupDiGetDeviceRegistryProperty(deviceInfoSet, ref deviceInfoData, property, out _, buffer, buffer.Capacity, out _)
            && buffer.Length > 0) {
            return buffer.ToString();
        }
        return null;
    }

    /// <summary>
    /// The name the bus reports for the device. The property is only present when the bus reports one,
    /// so missing means "no reported name", not an error.
    /// </summary>
    private static string GetBusReportedName(IntPtr deviceInfoSet, ref WindowsUsbApi.SP_DEVINFO_DATA deviceInfoData) {
        var key = DEVPKEY_Device_BusReportedDeviceDesc;
        var buffer = new byte[512]; // ample for a product name string
        if (!SetupDiGetDevicePropertyW(deviceInfoSet, ref deviceInfoData, ref key, out _, buffer, buffer.Length, out int requiredSize, 0)
            || requiredSize < 2) return null;
        return Encoding.Unicode.GetString(buffer, 0, requiredSize).TrimEnd('\0');
    }

    /// <summary>Log lines for devices that appeared or disappeared between two inventories.</summary>
    internal static List<string> DescribeChanges(IDictionary<string, string> previous, IDictionary<string, string> current) {
        var changes = new List<string>();
        foreach (var now in current.Where(d => !previous.ContainsKey(d.Key))) {
            changes.Add($"USB watchdog: CONNECTED    {now.Value} [{now.Key}]");
        }
        foreach (var gone in previous.Where(d => !current.ContainsKey(d.Key))) {
            changes.Add($"USB watchdog: DISCONNECTED {gone.Value} [{gone.Key}]");
        }
        return changes;
    }
}
