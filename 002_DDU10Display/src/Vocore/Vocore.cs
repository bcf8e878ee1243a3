/*
 * Finds, tracks and configures USB displays with vendor 0xC872 and product 0x1004. The constructor
 * scans the bus, opens and connects each match into vocores, and starts a thread that every 5
 * seconds probes entries marked connected and rescans when the number of USB devices changes.
 * Device information comes from a three-step vendor control exchange: write a 5-byte request with
 * 0xB5, read 1 byte with 0xB6, then read the reply with 0xB7. GetSerial, GetDeviceType and
 * GetDeviceVersion each repeat it with different request bytes. SearchForDevices rebuilds vocores
 * from scratch, so indices into it can change after a rescan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using System.Threading;
using Timer = System.Timers.Timer;
using System.Threading.Tasks;
using DDU10Display.SimConnector;

namespace DDU10Display.Vocore
{
    public class Vocore
    {

        /// <summary>
        /// Per-screen record holding the open USB handle plus what was read from the device;
        /// SearchForDevices creates each one with IsConnected and FirstRun both false.
        /// </summary>
        public class VocoreDevice
        {
            /// <summary>
            /// GetDeviceType casts a single reply byte to this type, and Check treats Disconnected
            /// (2) as a lost device.
            /// </summary>
            public enum VocoreType : ushort
            {
                Unknown = 0x0000,
                Disconnected = 0x0002,
                FourInch_TOSHIBA_2122 = 0x0004,
                FourInch = 0x0104,
                FourInch_D397FPC9367_B = 0x0B04,
                FourPointThreeInch_D430FPC9316_A = 0x0304,
                FourPointThreeInch = 0x00FF,
                FiveInch = 0x0005,
                SixPointEightInch = 0x0007
            }

            public readonly IUsbDevice UsbDevice;
            public string SerialNumber;
            public VocoreType Type;
            public int Version;
            public bool IsConnected;
            /// <summary>
            /// Vocore_Wrap sets this true after its first send, once the backlight and QuitSleep
            /// transfers have gone out.
            /// </summary>
            public bool FirstRun;
            public VocoreDevice(IUsbDevice usbDevice, string serialNumber, VocoreType type, bool isConnected, bool firstRun)
            {
                UsbDevice = usbDevice;
                SerialNumber = serialNumber;
                Type = type;
                IsConnected = isConnected;
                FirstRun = firstRun;
            }
        }

        /// <summary>
        /// Static context used only by GetUsbCount; device handles come from the instance _context
        /// instead.
        /// </summary>
        private static readonly UsbContext UsbContext = new UsbContext();
        /// <summary>
        /// Last seen count of USB devices; Check compares the current count against it to decide
        /// whether to rescan.
        /// </summary>
        private int usbCount;
        public bool connected = false;
        private readonly UsbContext _context;
        public List<VocoreDevice> vocores = new List<VocoreDevice>();
        /// <summary>
        /// Scanning and connecting happen synchronously in the constructor, and only then is the
        /// watch thread started.
        /// </summary>
        public Vocore()
        {

            _context = new UsbContext();
            Initialise();
        }

        private void Initialise()
        {
            usbCount = GetUsbCount();
            Console.WriteLine("START USB WATCH");
            SearchForDevices();
            // A new Thread is a foreground thread, so it keeps the process alive until Check sees
            // the shutdown flag.
            new Thread(Check).Start();
        }

        /// <summary>
        /// Returns at once if shutdown is already flagged. Otherwise it loops, checking the flag
        /// only after each 5-second sleep, so exit can lag by up to 5 seconds.
        /// </summary>
        private void Check()
        {
            if (StaticData.staticData != null && StaticData.staticData.Value.shuttingDown == true)
            {

            }
            else while (true)
            {
                // Only entries with IsConnected set are probed. A reply type of Disconnected marks
                // the entry and removes it from vocores, while a USB error from the probe is
                // printed and the entry kept.
                for (int i = 0; i < vocores.Count; i++)
                {
                    if (vocores[i].IsConnected)
                    {


                        try
                        {
                            if (GetDeviceType(vocores[i].UsbDevice) == VocoreDevice.VocoreType.Disconnected)
                            {
                                vocores[i].IsConnected = false;
                                Globals.logging.LogAlways("Remove Vocore " + vocores[i].SerialNumber + ", Connection lost");
                                vocores.RemoveAt(i);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }
                }

                // A change in the total number of USB devices, in either direction, triggers a
                // full rescan.
                var number = GetUsbCount();
                if (number != usbCount)
                {
                    SearchForDevices();

                    // The rescan creates every entry with IsConnected false, so this picks the
                    // first device in the new list and runs Connect on it again.
                    var newUnconnectedDevice = vocores.Find(a => !a.IsConnected);
                    if (newUnconnectedDevice != null)
                    {
                        Globals.logging.LogAlways("New Vocore detected, start connecting");
                        Connect(newUnconnectedDevice);
                    }
                }

                // Stored after any rescan so the next poll compares against the current bus.
                usbCount = number;
                Thread.Sleep(5000);
                if (StaticData.staticData != null && StaticData.staticData.Value.shuttingDown == true) break;
            }
            
        }

        private static int GetUsbCount()
        {
            return UsbContext.List().Count;
        }

        /// <summary>
        /// Clears vocores and rebuilds it from every matching device, opening, querying, adding and
        /// connecting each one. A failure on one device is logged and the loop moves on; a failure
        /// listing the bus is logged and leaves whatever entries were already added.
        /// </summary>
        private void SearchForDevices()
        {
            Console.WriteLine("Start Vocore find");
            vocores.Clear();
            try
            {
                foreach (var d in _context.List())
                {
                    try
                    {

                        Console.WriteLine($"vidpid: {d.VendorId} {d.ProductId}");
                        var vendorId = d.VendorId;
                        var productId = d.ProductId;

                        if (vendorId == 0xC872 && productId == 0x1004) // VOCORE
                        {

                            d.Open();

                            Globals.logging.LogLine("Vocore SERIAL: " + GetSerial(d));
                            // GetSerial and GetDeviceType each run their full control exchange
                            // again for the log, and once more for the new entry.
                            Globals.logging.LogLine("Vocore type: " + GetDeviceType(d).ToString());

                            var newDevice = new VocoreDevice(d, GetSerial(d), GetDeviceType(d), false, false);
                            vocores.Add(newDevice);
                            Connect(newDevice);

                        }
                    }
                    catch (Exception ex)
                    {
                        Globals.logging.LogLine("Error reading device: " + ex.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Globals.logging.LogLine("Error scanning devices: " + e.Message);
            }
        }

        /// <summary>
        /// Runs the request, status and reply exchange, then formats reply bytes 1 to 8 as
        /// two-digit uppercase hex joined by hyphens, skipping byte 0. Example: a reply of 00 12 34
        /// 56 78 9A BC DE F0 gives 12-34-56-78-9A-BC-DE-F0.
        /// </summary>
        private string GetSerial(IUsbDevice usbDevice)
        {
            byte[] buffer = { 0x51, 0x02, 0x08, 0x1F, 0xF0 };
            byte[] readBuf = new byte[9];
            var packet = new UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
            usbDevice.ControlTransfer(
                in packet,
                buffer,
                buffer.Length,
                buffer.Length);

            // The one-byte read goes into buffer, overwriting its first byte, and its value is not
            // used.
            packet = new UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
            usbDevice.ControlTransfer(
                in packet,
                buffer,
                1,
                buffer.Length);

            packet = new UsbSetupPacket(0xC0, 0xB7, 0, 0, 9);
            usbDevice.ControlTransfer(
                in packet,
                readBuf,
                readBuf.Length,
                readBuf.Length);
            return string.Join("-", readBuf.Skip(1).Select(x => x.ToString("X2")).ToArray());
        }

        /// <summary>
        /// Same exchange with a different request; the reply overwrites buffer, and only byte 1 is
        /// kept and cast to VocoreType, so a reply byte of 0x05 gives FiveInch and 0x02 gives
        /// Disconnected.
        /// </summary>
        private VocoreDevice.VocoreType GetDeviceType(IUsbDevice usbDevice)
        {
            byte[] buffer = { 0x51, 0x02, 0x04, 0x1F, 0xFC };
            var packet = new UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
            usbDevice.ControlTransfer(
                in packet,
                buffer,
                buffer.Length,
                buffer.Length);

            packet = new UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
            usbDevice.ControlTransfer(
                in packet,
                buffer,
                1,
                buffer.Length);

            packet = new UsbSetupPacket(0xC0, 0xB7, 0, 0, 5);
            usbDevice.ControlTransfer(
                in packet,
                buffer,
                buffer.Length,
                buffer.Length);
            return (VocoreDevice.VocoreType)buffer[1];
        }

        /// <summary>
        /// Same exchange again; bytes 1 to 4 of the 5-byte reply are read as one Int32 in the
        /// machine's byte order, so 01 00 00 00 gives 1 on a little-endian machine.
        /// </summary>
        private int GetDeviceVersion(IUsbDevice usbDevice)
        {
            byte[] buffer = { 0x51, 0x02, 0x04, 0x1F, 0xF8 };
            var packet = new UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
            usbDevice.ControlTransfer(
                in packet,
                buffer,
                buffer.Length,
                buffer.Length);

            packet = new UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
            usbDevice.ControlTransfer(
                in packet,
                buffer,
                1,
                buffer.Length);

            packet = new UsbSetupPacket(0xC0, 0xB7, 0, 0, 5);
            usbDevice.ControlTransfer(
                in packet,
                buffer,
                buffer.Length,
                buffer.Length);

            return BitConverter.ToInt32(buffer, 1);
        }

        /// <summary>
        /// Sends brightness as byte 6 of an eight-byte vendor OUT transfer; callers here pass 0 to
        /// turn it off and 255 on a first frame. The device is looked up in
        /// Globals.vocoreConnect.vocores, not in this instance's list, so screenNumber must be a
        /// valid index there.
        /// </summary>
        public void SetBackLight(int screenNumber, byte brightness)
        {
            byte[] buffer = { 0x00, 0x51, 0x02, 0x00, 0x00, 0x00, brightness, 0x00 };
            var packet = new UsbSetupPacket(0x40, 0xB0, 0, 0, 8);
            Globals.vocoreConnect.vocores[screenNumber].UsbDevice.ControlTransfer(
                in packet,
                buffer,
                buffer.Length,
                buffer.Length);
        }

        /// <summary>
        /// Selects configuration 1 and claims interface 0, which libusb requires before transfers
        /// on that interface's endpoints, then reads serial, type and version into device. Every
        /// error, including a null handle, is only printed, and IsConnected is never changed here.
        /// </summary>
        private void Connect(VocoreDevice device)
        {


            try
            {
                Console.WriteLine("Start Vocore Connect");

                if (device.UsbDevice == null)
                {
                    throw new Exception("Device Not Found.");
                }

                var wholeUsbDevice = device.UsbDevice;
                if (!ReferenceEquals(wholeUsbDevice, null))
                {
                    wholeUsbDevice.SetConfiguration(1);
                    wholeUsbDevice.ClaimInterface(0);
                }

                // read serial Number
                var serialNumber = GetSerial(device.UsbDevice);
                device.SerialNumber = serialNumber;

                device.Type = GetDeviceType(device.UsbDevice);

                device.Version = GetDeviceVersion(device.UsbDevice);

                Globals.logging.LogLine($"Connect to serial: {serialNumber} Type: {device.Type} Version: {device.Version}");


            }


            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }



        }

        /// <summary>
        /// Closes the handle of every entry whose IsConnected is false, but leaves those entries in
        /// vocores.
        /// </summary>
        public void DisconnectUnused()
        {
            Console.WriteLine($"TURN OFF UNUSED VOCORES: {vocores.Count}");
            for (var i = 0; i < vocores.Count; i++)
            {
                Console.WriteLine($"Connected devices: {vocores[i].IsConnected}");
                if (!vocores[i].IsConnected)
                {
                    Console.WriteLine($"Disconnect from screen: {i}");
                    vocores[i].UsbDevice.Close();
                }
            }
        }

        /// <summary>
        /// Turns the backlight to 0 on each entry marked connected, with 50 ms on either side of
        /// each transfer; the devices are not closed. Being async void, it returns to its caller at
        /// the first delay.
        /// </summary>
        public async void DisconnectAllUsed()
        {
            for (var i = 0; i < vocores.Count; i++)
            {
                if (vocores[i].IsConnected)
                {
                    Console.WriteLine($"Disconnect from screen: {i}");
                    await Task.Delay(50);
                    SetBackLight(i, 0);
                    await Task.Delay(50);
                }
            }
        }

    }
}
