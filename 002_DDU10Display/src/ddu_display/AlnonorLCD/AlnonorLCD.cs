/*
 * Finds USB devices that match one fixed vendor and product ID pair, opens each one, and stores it
 * as an LCDDevice in lcdDevices. For each device it reads a serial string and a type byte through
 * a three-step vendor control exchange. The constructor runs the scan at once, so the list is
 * filled before any caller can index it. Other code reaches the screens by their position in
 * Globals.alnonorLCDConnect.lcdDevices and sends 8-byte vendor request 176 packets for backlight,
 * reset and effect. The IsConnected flags, which the caller sets, decide which devices
 * DisconnectUnused closes and which DisconnectAllUsed dims. Check polls the USB device count every
 * five seconds and rescans when it changes.
 */
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DDU10Display.AlnonorLCD
{
    public class AlnonorLCD
    {
        /// <summary>
        /// USB device count from the last check, used as the baseline that Check compares against
        /// to notice a plug or unplug.
        /// </summary>
        private int usbCount;
        public bool _busy = false;

        /// <summary>
        /// Static context that only GetUsbCount uses; the scan itself enumerates through the
        /// per-instance _context.
        /// </summary>
        private static readonly UsbContext UsbContext = new UsbContext();
        private UsbContext _context;
        /// <summary>
        /// The order here is enumeration order, and callers use the index as the screen number;
        /// every rescan clears and rebuilds the list, so indices can shift.
        /// </summary>
        public List<LCDDevice> lcdDevices = new List<LCDDevice>();
        public AlnonorLCD()
        {
            _context = new UsbContext();
            Initialise();
        }

        private void Initialise()
        {
            // The baseline count is taken before the scan so the first Check only rescans if the
            // bus changes afterwards.
            usbCount = GetUsbCount();
            Console.WriteLine("START USB WATCH");
            SearchForDevices();
        }

        private void Check()
        {
            // Once the shared config reports shutdown, polling ends here; a null config falls
            // through and keeps polling.
            if (SimConnector.StaticData.staticData != null && SimConnector.StaticData.staticData.Value.shuttingDown)
            {
                return;
            }
            else
            {
                for (int i = 0; i < lcdDevices.Count; i++)
                {
                    if (lcdDevices[i].IsConnected)
                    {
                        // Each device gets its own try, so a type query that fails on one screen
                        // is printed and the loop goes on to the rest.
                        try
                        {
                            Console.WriteLine(GetDeviceType(lcdDevices[i].UsbDevice));
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                        }
                    }
                }

                int trueUsbCount = GetUsbCount();
                // A count change in either direction triggers a full rescan; the rescan also runs
                // Connect on every matching device.
                if (trueUsbCount != usbCount)
                {
                    SearchForDevices();
                    // Only the first entry that is not flagged connected is connected again here.
                    var device = lcdDevices.Find(a => !a.IsConnected);
                    if (device != null)
                    {
                        Globals.logging.LogAlways("New Alnonor LCD detected, start connecting");
                        Connect(device);
                    }
                }
                // The baseline is updated whether or not a rescan happened, so one change causes
                // one rescan.
                usbCount = trueUsbCount;

                // Blocks for five seconds, then repeats through recursion; the method only returns
                // once the shutdown flag is seen.
                Task.Delay(5000).Wait();
                Check();
            }
        }

        private static int GetUsbCount()
        {
            var usbDevices = UsbContext.List();
            return usbDevices.Count;
        }

        private void SearchForDevices()
        {
            Globals.logging.LogLine("Start AlnoNor find");
            // Clearing first keeps repeated scans from adding duplicate entries; the earlier
            // LCDDevice objects, and any IsConnected flags on them, are dropped.
            lcdDevices.Clear();
            
            try
            {
                foreach (IUsbDevice usbDevice in _context.List())
                {
                    // Per-device try: a device that cannot be opened or queried is logged and
                    // skipped, and the scan continues.
                    try
                    {
                        // Get vendor ID and product ID from device descriptor
                        ushort vendorId = usbDevice.VendorId;
                        ushort productId = usbDevice.ProductId;

                        // Only devices with exactly this vendor/product pair are kept; all others
                        // are ignored.
                        if (vendorId == 0x2ADD && productId == 0x1005)
                        {
                            // The handle must be open before the control transfers in GetSerial
                            // and GetDeviceType.
                            usbDevice.Open();
                            Globals.logging.LogLine("ALNONOR LCD SERIAL: " + GetSerial(usbDevice));
                            Globals.logging.LogLine("ALNONOR LCD type: " + GetDeviceType(usbDevice).ToString());

                            // The serial and type are queried again for the entry, and Connect
                            // queries them once more and overwrites both fields.
                            LCDDevice data = new LCDDevice(usbDevice, GetSerial(usbDevice), GetDeviceType(usbDevice), false, false);

                            lcdDevices.Add(data);
                            Connect(data);
                        }
                    }

                    catch (Exception ex)
                    {
                        Globals.logging.LogLine($"Error reading device: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Globals.logging.LogLine($"Error scanning devices: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a 5-byte command with request 181, reads 1 byte with request 182, then reads 9
        /// bytes with request 183. The first reply byte is dropped and the other eight become
        /// two-digit hex joined by dashes. For example, reply {any, 0x01, 0xAB, 0, 0, 0, 0, 0,
        /// 0x0F} gives "01-AB-00-00-00-00-00-0F". Bytes the device leaves unwritten stay zero and
        /// show as "00".
        /// </summary>
        private string GetSerial(IUsbDevice usbDevice)
        {
            byte[] sendBuffer = new byte[] { 81, 02, 08, 31, 240 };
            byte[] readBuffer = new byte[9];

            UsbSetupPacket SendConfigurationPacket =
                new UsbSetupPacket(
                    (byte)(LibUsbDotNet.Main.UsbCtrlFlags.RequestType_Vendor |
                           LibUsbDotNet.Main.UsbCtrlFlags.Recipient_Device |
                           LibUsbDotNet.Main.UsbCtrlFlags.Direction_Out),
                           181, 0, 0, 5);

            usbDevice.ControlTransfer(SendConfigurationPacket, sendBuffer, 5, sendBuffer.Length);

            UsbSetupPacket ResponsePacket =
                new UsbSetupPacket(
                    (byte)(LibUsbDotNet.Main.UsbCtrlFlags.RequestType_Vendor |
                           LibUsbDotNet.Main.UsbCtrlFlags.Recipient_Device |
                           LibUsbDotNet.Main.UsbCtrlFlags.Direction_In),
                    182, 0, 0, 0x01);
            // This 1-byte read writes into sendBuffer[0], and that byte is not read afterwards.
            usbDevice.ControlTransfer(ResponsePacket, sendBuffer, 1, sendBuffer.Length);

            UsbSetupPacket SendDataRequestPacket =
                new UsbSetupPacket(
                    (byte)(LibUsbDotNet.Main.UsbCtrlFlags.RequestType_Vendor |
                           LibUsbDotNet.Main.UsbCtrlFlags.Recipient_Device |
                           LibUsbDotNet.Main.UsbCtrlFlags.Direction_In),
                    183, 0, 0, 9);

            usbDevice.ControlTransfer(SendDataRequestPacket, readBuffer, 9, readBuffer.Length);


            return string.Join("-", readBuffer.Skip(1).Select(x => x.ToString("X2")).ToArray());
        }

        /// <summary>
        /// Uses the same three-request exchange as GetSerial with a different command, but the
        /// final 5-byte reply lands in sendBuffer and byte 1 becomes the type. A C# enum cast does
        /// not validate, so an unexpected byte yields an undefined LCDType value rather than an
        /// error.
        /// </summary>
        private LCDDevice.LCDType GetDeviceType(IUsbDevice usbDevice)
        {
            byte[] sendBuffer = new byte[] { 81, 02, 04, 31, 252 };

            UsbSetupPacket SendConfigurationPacket =
                new UsbSetupPacket(
                    (byte)(LibUsbDotNet.Main.UsbCtrlFlags.RequestType_Vendor |
                           LibUsbDotNet.Main.UsbCtrlFlags.Recipient_Device |
                           LibUsbDotNet.Main.UsbCtrlFlags.Direction_Out),
                           181, 0, 0, 5);
            usbDevice.ControlTransfer(SendConfigurationPacket, sendBuffer, 5, sendBuffer.Length);

            UsbSetupPacket ResponsePacket =
                new UsbSetupPacket(
                    (byte)(LibUsbDotNet.Main.UsbCtrlFlags.RequestType_Vendor |
                           LibUsbDotNet.Main.UsbCtrlFlags.Recipient_Device |
                           LibUsbDotNet.Main.UsbCtrlFlags.Direction_In),
                    182, 0, 0, 0x01);
            usbDevice.ControlTransfer(ResponsePacket, sendBuffer, 1, sendBuffer.Length);

            UsbSetupPacket SendDataRequestPacket =
                new UsbSetupPacket(
                    (byte)(LibUsbDotNet.Main.UsbCtrlFlags.RequestType_Vendor |
                           LibUsbDotNet.Main.UsbCtrlFlags.Recipient_Device |
                           LibUsbDotNet.Main.UsbCtrlFlags.Direction_In),
                    183, 0, 0, 5);

            usbDevice.ControlTransfer(SendDataRequestPacket, sendBuffer, 5, sendBuffer.Length);

            return (LCDDevice.LCDType)sendBuffer[1];

        }

        /// <summary>
        /// Goes through the global instance's list, not necessarily this object's, and opens the
        /// handle before writing. Brightness sits at byte 6 of the 8-byte request 176 packet.
        /// Errors, including an out-of-range screenNumber, are printed and then rethrown.
        /// </summary>
        public void SetBackLight(int screenNumber, byte brightness)
        {
            
            Console.WriteLine("start set bl "+ Globals.alnonorLCDConnect.lcdDevices.Count.ToString()+ " "+ lcdDevices.Count.ToString());
            try
            {
                Globals.alnonorLCDConnect.lcdDevices[screenNumber].UsbDevice.Open();
            }
            catch(Exception ee) {
                Console.WriteLine(ee);
                throw;
            }

                try
            {
                byte[] sendBuffer = new byte[] { 00, 81, 02, 00, 00, 00, brightness, 00 };
                UsbSetupPacket setupPacket =
                new UsbSetupPacket(
                    (byte)(LibUsbDotNet.Main.UsbCtrlFlags.RequestType_Vendor |
                           LibUsbDotNet.Main.UsbCtrlFlags.Recipient_Device |
                           LibUsbDotNet.Main.UsbCtrlFlags.Direction_Out),
                           176, 0, 0, 8);
                Globals.alnonorLCDConnect.lcdDevices[screenNumber].UsbDevice.ControlTransfer(setupPacket, sendBuffer, 8, 8);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Sends the same backlight packet straight to the given device, without opening it or
        /// looking it up by index.
        /// </summary>
        public void SetBackLight2(IUsbDevice usbDevice, int screenNumber, byte brightness)
        {
            byte[] sendBuffer = new byte[] { 00, 81, 02, 00, 00, 00, brightness, 00 };
            UsbSetupPacket setupPacket =
            new UsbSetupPacket(
                (byte)(LibUsbDotNet.Main.UsbCtrlFlags.RequestType_Vendor |
                       LibUsbDotNet.Main.UsbCtrlFlags.Recipient_Device |
                       LibUsbDotNet.Main.UsbCtrlFlags.Direction_Out),
                       176, 0, 0, 8);
            usbDevice.ControlTransfer(setupPacket, sendBuffer, 8, 8);
        }

        /// <summary>
        /// Same request 176 packet shape as the backlight, with 04 in byte 2 and no value byte; the
        /// device is not opened here, so it must already be open.
        /// </summary>
        public void resetScreen(int screenNumber)
        {
            byte[] sendBuffer = new byte[] { 00, 81, 04, 00, 00, 00, 00, 00 };
            UsbSetupPacket setupPacket =
            new UsbSetupPacket(
        (byte)(LibUsbDotNet.Main.UsbCtrlFlags.RequestType_Vendor |
               LibUsbDotNet.Main.UsbCtrlFlags.Recipient_Device |
               LibUsbDotNet.Main.UsbCtrlFlags.Direction_Out),
               176, 0, 0, 8);
            Globals.alnonorLCDConnect.lcdDevices[screenNumber].UsbDevice.ControlTransfer(setupPacket, sendBuffer, 8, 8);
        }

        /// <summary>
        /// The command byte is 0x36 instead of 81, and the flip value goes in byte 6.
        /// </summary>
        public void SetEffect(int screenNumber, byte flip)
        {
            byte[] sendBuffer = new byte[] { 00, 0x36, 02, 00, 00, 00, flip, 00 };
            UsbSetupPacket setupPacket =
            new UsbSetupPacket(
        (byte)(LibUsbDotNet.Main.UsbCtrlFlags.RequestType_Vendor |
               LibUsbDotNet.Main.UsbCtrlFlags.Recipient_Device |
               LibUsbDotNet.Main.UsbCtrlFlags.Direction_Out),
               176, 0, 0, 0x08);
            Globals.alnonorLCDConnect.lcdDevices[screenNumber].UsbDevice.ControlTransfer(setupPacket, sendBuffer, 8, sendBuffer.Length);
        }

        /// <summary>
        /// Selects configuration 1 and claims interface 0 before re-reading serial and type. Any
        /// failure is printed and swallowed, so the entry stays in the list with the values it was
        /// created with.
        /// </summary>
        private void Connect(LCDDevice device)
        {
            try
            {
                Console.WriteLine("Start Alnonor LCD Connect");
                if (device.UsbDevice == null)
                    throw new Exception("Device Not Found.");
                IUsbDevice wholeUsbDevice = device.UsbDevice;

                if (!ReferenceEquals(wholeUsbDevice, null))
                {
                    // Select config #1
                    Globals.logging.LogAlways("WHOLE DEVIC");
                    wholeUsbDevice.SetConfiguration(1);

                    // Claim interface #0.
                    wholeUsbDevice.ClaimInterface(0);
                }

                var serial = GetSerial(device.UsbDevice);
                Console.WriteLine("Serial: " + serial);
                device.SerialNumber = serial;
                device.Type = GetDeviceType(device.UsbDevice);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Closes the handles of entries not flagged connected but leaves them in the list, so the
        /// chosen screen's index does not change.
        /// </summary>
        public void DisconnectUnused()
        {
            Console.WriteLine($"TURN OFF UNUSED VOCORES: {lcdDevices.Count}");
            for (int i = 0; i < lcdDevices.Count; i++)
            {
                Console.WriteLine($"Connected devices: {lcdDevices[i].IsConnected}");
                if (!lcdDevices[i].IsConnected)
                {
                    Console.WriteLine($"Disconnect from screen: {i}");
                    lcdDevices[i].UsbDevice.Close();
                }
            }
        }
        /// <summary>
        /// Sets backlight 0 on each connected screen with 50 ms gaps. Because it is async void, the
        /// caller cannot await it, and control returns at the first delay while the rest runs on.
        /// </summary>
        public async void DisconnectAllUsed()
        {

            for (int i = 0; i < lcdDevices.Count; i++)
            {
                if (lcdDevices[i].IsConnected)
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
