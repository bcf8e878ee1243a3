/*
 * Holds what is known about one Alnonor LCD screen found over USB: its LibUsbDotNet device handle,
 * serial number, screen type and version, all set once by the constructor.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System;
using System.Management;
using System.Net.Http;
using LibUsbDotNet.LibUsb;

namespace RaceDirector.Hardware.Displays
{
    public class AlnonorLCDScreen
    {
        /// <summary>
        /// Only the handle is readonly; the serial, type and version fields stay writable.
        /// </summary>
        public readonly IUsbDevice UsbDevice;
        public string SerialNumber;
        public AlnonorLCDType Type;
        public int Version;

        public AlnonorLCDScreen(IUsbDevice usbDevice, string serialNumber, AlnonorLCDType type, int version)
        {
            UsbDevice = usbDevice;
            SerialNumber = serialNumber;
            Type = type;
            Version = version;
        }

        /// <summary>
        /// Stored as ushort with no members for 3 to 6, so casting one of those raw values gives an
        /// unnamed member.
        /// </summary>
        public enum AlnonorLCDType : ushort
        {
            FourPointThreeInch_800x480x16_DLC0430DDP10RF_2 = 0, // Formerly known as DLC0430DDP10RF-2
            FiveInch_800x480x16_DLC0500ACP12RF_2 = 1,  // Formerly known as DLC0500ACP12RF-2
            SixPointEightInch_800x480x16_DLC0675ADP27RF_1 = 2,  // Formerly known as DLC0675ADP27RF-1
            SixPointEightInch_800x480x16_D680FPC930G_A = 7 // Formerly known as FPC D680FPC-930G-A
        }
    }
}
