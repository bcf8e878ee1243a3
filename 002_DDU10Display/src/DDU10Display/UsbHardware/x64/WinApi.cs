/*
 * Declares the Win32 structures and imports used to list display adapters and monitors and read
 * each one's current mode, plus a helper that reads a process's parent ID from ntdll. The structs
 * are filled by native calls, so their field order, sizes and character set must match the native
 * layouts exactly.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DDU10Display
{
    /// <summary>
    /// Field order follows the display variant of the native union, where the position, orientation
    /// and fixed-output fields replace the printer fields, so reordering or retyping any field
    /// shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DEVMODE
    {
        private const int CCHDEVICENAME = 32;
        private const int CCHFORMNAME = 32;

        /// <summary>
        /// With the Ansi char set this is 32 inline bytes, and longer names are truncated on
        /// marshalling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHDEVICENAME)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;

        public int dmPositionX;
        public int dmPositionY;
        /// <summary>
        /// ScreenOrientation is int-backed, so it keeps the 4-byte slot, and its values 0 to 3 line
        /// up with the native orientation codes.
        /// </summary>
        public ScreenOrientation dmDisplayOrientation;
        public int dmDisplayFixedOutput;

        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCHFORMNAME)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;

        public int dmDisplayFlags;
        public int dmDisplayFrequency;

        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;

        public int dmPanningWidth;
        public int dmPanningHeight;

        /// <summary>
        /// Writes every field in declaration order, separated by ", ", with no separator after the
        /// last one.
        /// </summary>
        public override string ToString()
        {
            string text = "";
            text = text + "DeviceName: " + dmDeviceName + ", ";
            text += $"SpecVersion: {dmSpecVersion}, ";
            text += $"DriverVersion: {dmDriverVersion}, ";
            text += $"Size: {dmSize}, ";
            text += $"DriverExtra: {dmDriverExtra}, ";
            text += $"Fields: {dmFields}, ";
            text += $"PositionX: {dmPositionX}, ";
            text += $"PositionY: {dmPositionY}, ";
            text += $"DisplayOrientation: {dmDisplayOrientation}, ";
            text += $"DisplayFixedOutput: {dmDisplayFixedOutput}, ";
            text += $"Color: {dmColor}, Duplex: {dmDuplex}, ";
            text += $"YResolution: {dmYResolution}, ";
            text += $"TTOption: {dmTTOption}, ";
            text += $"Collate: {dmCollate}, ";
            text = text + "FormName: " + dmFormName + ", ";
            text += $"LogPixels: {dmLogPixels}, ";
            text += $"BitsPerPixel: {dmBitsPerPel}, ";
            text += $"PelsWidth: {dmPelsWidth}, ";
            text += $"PelsHeight: {dmPelsHeight}, ";
            text += $"DisplayFlags: {dmDisplayFlags}, ";
            text += $"DisplayFrequency: {dmDisplayFrequency}, ";
            text += $"ICMMethod: {dmICMMethod}, ";
            text += $"ICMIntent: {dmICMIntent}, ";
            text += $"MediaType: {dmMediaType}, ";
            text += $"DitherType: {dmDitherType}, ";
            text += $"Reserved1: {dmReserved1}, ";
            text += $"Reserved2: {dmReserved2}, ";
            text += $"PanningWidth: {dmPanningWidth}, ";
            text += $"PanningHeight: {dmPanningHeight}";
            return text;
        }
    }

    /// <summary>DISPLAY_DEVICE.StateFlags (wingdi.h).</summary>
    [Flags]
    public enum DisplayDeviceStateFlags
    {
        /// <summary>
        /// Values combine bitwise: a state of 0x5 prints as "AttachedToDesktop, PrimaryDevice".
        /// </summary>
        AttachedToDesktop = 0x1,
        MultiDriver = 0x2,
        PrimaryDevice = 0x4,
        MirroringDriver = 0x8,
        VGACompatible = 0x10,
        Removable = 0x20,
        Disconnect = 0x2000000,
        Remote = 0x4000000,
        ModesPruned = 0x8000000
    }

    /// <summary>
    /// Before each call, cb must hold the marshalled size, which is 424 bytes here: 4 + 32 + 128 +
    /// 4 + 128 + 128.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct DISPLAY_DEVICE
    {
        [MarshalAs(UnmanagedType.U4)]
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        /// <summary>
        /// U4 marshals the enum as a 4-byte DWORD, matching the native StateFlags field.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public DisplayDeviceStateFlags StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;

        public override string ToString()
        {
            return "DeviceName: " + DeviceName + ", DeviceString: " + DeviceString + $", StateFlags: {StateFlags}, " + "DeviceID: " + DeviceID + ", DeviceKey: " + DeviceKey;
        }
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// Passed as iModeNum to read the mode in use now rather than an indexed entry from the
        /// mode list.
        /// </summary>
        public const int ENUM_CURRENT_SETTINGS = -1;
        /// <summary>
        /// Without a CharSet, C# DllImport defaults to Ansi, which binds the A variant and matches
        /// the Ansi struct. A null lpDevice lists adapters, while an adapter name lists its
        /// monitors, and iDevNum counts up from 0 until the call returns false.
        /// </summary>
        [DllImport("user32.dll")] internal static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);
        /// <summary>
        /// Returns nonzero on success and fills the struct only then.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Ansi)] internal static extern int EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

        // kernel32 — open process
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        /// <summary>
        /// Releases a handle returned by OpenProcess.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        // ntdll — query process info
        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessBasicInformation
        {
            /// <summary>
            /// Every field is IntPtr-sized, giving 48 bytes on 64-bit, so the offset of
            /// InheritedFromUniqueProcessId matches the native struct.
            /// </summary>
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// Returns an NTSTATUS value, where 0 means success.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int NtQueryInformationProcess(
            IntPtr processHandle,
            int processInformationClass,
            ref ProcessBasicInformation processInformation,
            int processInformationLength,
            out int returnLength);

        /// <summary>
        /// Queries information class 0, the basic-information block, and returns its parent process
        /// ID. Any nonzero status yields 0, so a failed query and a parent ID of 0 look the same to
        /// the caller. The handle needs query access.
        /// </summary>
        public static int GetParentProcessId(IntPtr processHandle)
        {
            var pbi = new ProcessBasicInformation();
            int status = NtQueryInformationProcess(processHandle, 0, ref pbi,
                Marshal.SizeOf(pbi), out _);
            return status == 0 ? (int)pbi.InheritedFromUniqueProcessId : 0;
        }
    }
}
