/*
 * Declares the Windows SetupAPI functions that build a device information set, walk its entries by
 * index, and read each entry's instance id and registry properties. The API expects a set handle
 * from SetupDiGetClassDevs, checked against INVALID_HANDLE_VALUE, then SetupDiEnumDeviceInfo with
 * rising indexes until it returns false, and finally SetupDiDestroyDeviceInfoList to free the set.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RaceDirector.Classes;

/// <summary>
/// The SetupAPI calls that enumerate the USB devices Windows reports (UsbWatchdog, UsbPresence).
/// </summary>
internal static class WindowsUsbApi
{
    /// <summary>
    /// The value SetupDiGetClassDevs returns on failure.
    /// </summary>
    internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    /// <summary>
    /// Sequential layout mirrors the native struct; cbSize must hold Marshal.SizeOf of it before
    /// enumerating, and the IntPtr field makes that size differ between 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    internal static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, int memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

    /// <summary>
    /// With SetLastError, Marshal.GetLastWin32Error tells why a call returned false, such as a
    /// buffer too small for requiredSize.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool SetupDiGetDeviceInstanceId(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, StringBuilder deviceInstanceId, int deviceInstanceIdSize, out int requiredSize);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern bool SetupDiGetDeviceRegistryProperty(IntPtr deviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, int property, out uint propertyRegDataType, StringBuilder propertyBuffer, int propertyBufferSize, out int requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);
}
