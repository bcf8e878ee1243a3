using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RaceDirector.Classes;

/// <summary>
/// Answers whether a USB device (by vendor id + product id) is physically present,
/// independent of whether its serial node currently exposes a COM port.
/// </summary>
public static class UsbPresence {
    // DIGCF_PRESENT | DIGCF_ALLCLASSES.
    private const int DIGCF_PRESENT = 0x00000002;
    private const int DIGCF_ALLCLASSES = 0x00000004;

    /// <summary>True/false = the device is/isn't currently present; null = the enumeration itself failed,
    /// which callers should read as "can't tell" rather than "not there".</summary>
    public static bool? IsPresent(uint vid, uint pid) => IsAnyPresent(vid, pid);

    /// <summary>True if any of the given product ids for the VID is currently present. Null if enumeration failed.</summary>
    public static bool? IsAnyPresent(uint vid, params uint[] pids) {
        // USB instance ids are "USB\VID_xxxx&PID_yyyy\<serial>" (or "_MI_zz" for composite interfaces).
        var needles = pids.Select(p => $"VID_{vid:X4}&PID_{p:X4}").ToArray();
        var needle = string.Join("|", needles);
        IntPtr devInfo = IntPtr.Zero;
        try {
            var hubGuid = Guid.Empty;
            devInfo = WindowsUsbApi.SetupDiGetClassDevs(ref hubGuid, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            if (devInfo == IntPtr.Zero || devInfo == WindowsUsbApi.INVALID_HANDLE_VALUE) return null;

            WindowsUsbApi.SP_DEVINFO_DATA deviceInfoData = default;
            deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
            var instanceId = new StringBuilder(256);

            for (int i = 0; WindowsUsbApi.SetupDiEnumDeviceInfo(devInfo, i, ref deviceInfoData); i++) {
                instanceId.Clear();
                if (WindowsUsbApi.SetupDiGetDeviceInstanceId(devInfo, ref deviceInfoData, instanceId, instanceId.Capacity, out _)
                    && needles.Any(n => instanceId.ToString().IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)) {
                    return true;
                }

                deviceInfoData = default;
                deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
            }
            return false;
        } catch (Exception e) {
            Logging.Warn($"UsbPresence: enumeration for {needle} failed: {e.Message}");
            return null;
        } finally {
            if (devInfo != IntPtr.Zero && devInfo != WindowsUsbApi.INVALID_HANDLE_VALUE) WindowsUsbApi.SetupDiDestroyDeviceInfoList(devInfo);
        }
    }
}
