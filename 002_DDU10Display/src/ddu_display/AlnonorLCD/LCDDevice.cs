/*
 * Describes one USB-attached LCD panel: its open USB device handle, serial number, panel model and
 * a version number, plus two mutable status flags for whether it is connected and whether this is
 * its first run.
 */
using LibUsbDotNet.LibUsb;

namespace DDU10Display.AlnonorLCD
{
    public class LCDDevice
    {
        /// <summary>
        /// Values are ushort and not contiguous (0, 1, 2, then 7), so casting an arbitrary number
        /// can give a value that has no named member.
        /// </summary>
        public enum LCDType : ushort
        {
            /// <summary>
            /// 4.3" 480x800 16K https://www.dalipu.net/product/4-3-inch-800480-tft-lcd-module-touch-screen-dlc0430ddp10rf-2
            /// </summary>
            FourPointThreeInch_800x480x16_DLC0430DDP10RF_2 = 0,

            /// <summary>
            /// 5" 480x800 16k https://www.dalipu.net/product/5-inch-800480-hd-tft-lcd-module-touch-screen-dlc0500acp12rf-2
            /// </summary>
            FiveInch_800x480x16_DLC0500ACP12RF_2 = 1,

            /// <summary>
            /// 6.8" 480x800 16M https://www.dalipu.net/product/6-8-inch-800480-tft-lcd-module-touch-screen-dlc0675adp27rf-1
            /// </summary>
            SixPointEightInch_800x480x16_DLC0675ADP27RF_1 = 2,

            /// <summary>
            /// 6.8" 480x800 16M https://www.dalipu.net/product/6-8-inch-800480-tft-lcd-module-touch-screen-d680fpc930g-a
            /// </summary>
            SixPointEightInch_800x480x16_D680FPC930G_A = 7
        }

        public readonly IUsbDevice UsbDevice;
        public string SerialNumber;
        public LCDType Type;
        public int Version;
        public bool IsConnected;
        public bool FirstRun;


        /// <summary>
        /// Version is not a parameter, so it stays 0 until assigned after construction; UsbDevice
        /// is readonly and can only be set here.
        /// </summary>
        public LCDDevice(IUsbDevice usbDevice, string serialNumber, LCDType type, bool isConnected, bool firstRun)
        {
            UsbDevice = usbDevice;
            SerialNumber = serialNumber;
            Type = type;
            IsConnected = isConnected;
            FirstRun = firstRun;
        }
    }
}
