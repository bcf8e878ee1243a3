/*
 * Holds USB device identity and a mapping from an LED controller's VID:PID to a port offset;
 * neither type does more than format itself for display.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace RaceDirector.Classes
{
    public class USBDeviceInfo
    {
        public string SerialNumber { get; set; }
        public uint Vid { get; set; }
        public uint Pid { get; set; }
        public byte BusNumber { get; set; }
        public byte PortNumber { get; set; }

        public override string ToString()
        {
            // VID and PID print as four uppercase hex digits, so 0x1A2B appears as 1A2B.
            return $"Serial: {SerialNumber}, Bus: {BusNumber}, Port: {PortNumber}, VID:PID: {Vid:X4}:{Pid:X4}";
        }
    }

    // Device-specific port patterns: maps LED VID:PID to VoCore port offset
    public class DevicePortPattern
    {
        public uint LedVid { get; set; }
        public uint LedPid { get; set; }
        public string DeviceName { get; set; }

        public int PortOffset { get; set; }

        public override string ToString()
        {
            // The format always shows a sign: an offset of 2 prints as +2, -1 as -1, and 0 as 0.
            return $"{DeviceName} (LED:{LedVid:X4}:{LedPid:X4} → VoCore offset {PortOffset:+#;-#;0})";
        }
    }
}
