/*
 * Holds the details of one detected Vocore USB screen: its LibUsbDotNet device handle, which
 * cannot be reassigned after construction, plus its serial number, panel type and version, which
 * stay settable.
 */
using LibUsbDotNet;
using LibUsbDotNet.Main;
using System;
using System.Management;
using System.Net.Http;
using LibUsbDotNet.LibUsb;
using HidSharp;
using System.Timers;

namespace RaceDirector.Hardware.Displays
{
    public class VocoreScreen
    {
        public readonly IUsbDevice UsbDevice;
        public string SerialNumber;
        public VocoreType Type;
        public int Version;

        public VocoreScreen(IUsbDevice usbDevice, string serialNumber, VocoreType type, int version)
        {
            UsbDevice = usbDevice;
            SerialNumber = serialNumber;
            Type = type;
            Version = version;
        }

        /// <summary>
        /// The enum is backed by ushort, and its values are not contiguous.
        /// </summary>
        public enum VocoreType : ushort
        {
            Unknown = 0,
            Disconnected = 2,
            FourInch_TOSHIBA_2122 = 4,
            FourInch = 260,
            FourInch_D397FPC9367_B = 2820,
            FourPointThreeInch_D430FPC9316_A = 772,
            FourPointThreeInch = 255,
            FiveInch = 5,
            SixPointEightInch = 7,
        }
    }
}
