/*
 * Drives an LCD panel over USB through LibUsbDotNet. Initialise finds the panel whose serial
 * matches the configured one, claims it, wakes it, sets its brightness and shows a logo, then
 * hands frame sending to a manager object. Detection opens each candidate device and reads its
 * serial, version and type through a three-step control-transfer exchange. A named system mutex
 * keyed by bus and address stops a second process from taking the same panel. The USB context,
 * device and manager are shared by all methods. Render, Identify and GetBufferStats rely on
 * Initialise having set the manager, and Shutdown releases everything in a fixed order.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using System.Diagnostics;

namespace DDU10Display.DDUDrivers
{
    internal class AlnonorLCD : DDUBase
    {
        /// <summary>
        /// One libusb context for the life of this driver: FindDevice enumerates through it and
        /// Shutdown disposes it.
        /// </summary>
        private readonly UsbContext _usbContext = new UsbContext();
        /// <summary>
        /// Set by Initialise to the matched, opened and claimed panel; null when no panel matched.
        /// </summary>
        private AlnonorLCDDevice _alnonorLCDDevice;

        /// <summary>
        /// Created only after a panel is found; Render and GetBufferStats check it for null, so
        /// they do nothing before a successful Initialise.
        /// </summary>
        private DDU10Display.AlnonorLCD.AlnonorLCDManager _alnonorLCDManager;

        /// <summary>
        /// Holds the named mutex taken in TryLockPanel while this driver uses the panel; null when
        /// no lock is held.
        /// </summary>
        private Mutex _panelLock;

        /// <summary>
        /// When no panel matches, IsConnected is set false and the manager stays null. Otherwise
        /// brightness is set first, with a stored value of 0 replaced by 255 so the panel does not
        /// start dark. The wake command follows; brightness and wake use the device directly. The
        /// logo is then sent through the new manager, and rendering starts last.
        /// </summary>
        public override void Initialise()
        {
            // A configured LCD serial takes precedence; the display name is used only when
            // lcdSerial is null.
            var serial = Globals.lcdSerial ?? Globals.dduName;

            _alnonorLCDDevice = FindDevice(serial);

            if (_alnonorLCDDevice == null)
            {
                Logging.Error("AlnonorLCD: Could not find LCD device with serial " + serial);
                IsConnected = false;
                return;
            }

            _alnonorLCDManager = new DDU10Display.AlnonorLCD.AlnonorLCDManager(_alnonorLCDDevice.UsbDevice);

            // start screen
            SetBrightness(DDU10Display.SimConnector.IPCManager.StaticData.brightness != 0 ? DDU10Display.SimConnector.IPCManager.StaticData.brightness : (byte)255);
            QuitSleep();

            DisplayLogo();

            _alnonorLCDManager.InitialiseRendering();

            IsConnected = true;
        }

        /// <summary>
        /// Returns the first device with the given serial that can be both locked and claimed; that
        /// device stays open and its lock stays in _panelLock. Non-matching devices are closed
        /// again. Any exception while opening or reading a device skips it, and an exception from
        /// enumeration itself ends the search with null.
        /// </summary>
        private AlnonorLCDDevice FindDevice(string serial)
        {
            Logging.Info("Start AlnonorLCD detection");

            try
            {
                // Use resilient device finder that handles access violations
                var devices = ResilientUsbFinder.SafeFindAll(_usbContext, 0x2ADD, 0x1005, "AlnonorLCD FindDevice");

                foreach (var usbDevice in devices)
                {
                    try
                    {
                        // The device must be open before GetSerial, GetDeviceVersion and
                        // GetDeviceType, which all issue control transfers on it.
                        usbDevice.Open();

                        var device = new AlnonorLCDDevice(
                                usbDevice,
                                GetSerial(usbDevice),
                                GetDeviceVersion(usbDevice),
                                GetDeviceType(usbDevice),
                                isConnected: false,
                                firstRun: false);

                        if (device.SerialNumber == serial)
                        {
                            // Short-circuit order: Connect runs only once this process holds the
                            // lock, so a panel locked elsewhere is never reconfigured or claimed.
                            if (TryLockPanel(usbDevice) && Connect(device))
                            {
                                return device;
                            }

                            // Reached when either the lock or the claim failed; the lock is
                            // dropped so the next candidate starts with _panelLock null, and
                            // execution falls through to close this device.
                            ReleasePanelLock();
                            Logging.Info("Panel with serial " + serial + " already in use by another display plugin, trying next device");
                        }
                        
                        usbDevice.Close();
                    }
                    catch
                    {
                        // open failed, device busy, etc. → skip it
                        Logging.Error("Device already open");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("FindDevice error: " + ex);
            }

            // no device with matching serial found
            return null;
        }

        /// <summary>
        /// Creates a named mutex owned by the calling thread. createdNew is false when a mutex with
        /// that name already exists, for example one held by another process driving the same
        /// panel; the handle is then dropped and false returned. An exception while creating it is
        /// logged and counted as success, so the panel is still used without a lock.
        /// </summary>
        private bool TryLockPanel(IUsbDevice usbDevice)
        {
            try
            {
                string lockName = "VELDENIX-AlnonorLCD";
                if (usbDevice is LibUsbDotNet.LibUsb.UsbDevice libUsbDevice)
                {
                    // For a LibUsb device the name gets the bus number and address appended, e.g.
                    // bus 1, address 5 adds "-1-5", so separate panels get separate locks; other
                    // device types share the base name.
                    lockName = $"VELDENIX-AlnonorLCD-{libUsbDevice.BusNumber}-{libUsbDevice.Address}";
                }

                _panelLock = new Mutex(true, lockName, out bool createdNew);
                if (createdNew)
                {
                    return true;
                }

                ReleasePanelLock();
                return false;
            }
            catch (Exception ex)
            {
                Logging.Error("TryLockPanel: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Any error from Dispose is ignored, and the field is cleared in every case so
        /// TryLockPanel can create a fresh mutex.
        /// </summary>
        private void ReleasePanelLock()
        {
            try
            {
                _panelLock?.Dispose();
            }
            catch
            {
            }
            _panelLock = null;
        }

        /// <summary>
        /// Selects configuration 1 and claims interface 0, returning true only when the claim
        /// reports success. A null UsbDevice or any libusb exception is logged and gives false.
        /// </summary>
        private bool Connect(AlnonorLCDDevice device)
        {
            try
            {
                Logging.Info("Start AlnonorLCD Connect");

                if (device.UsbDevice == null)
                    throw new Exception("Device Not Found.");

                device.UsbDevice?.SetConfiguration(1);
                return device.UsbDevice?.ClaimInterface(0) == true;
            }
            catch (Exception ex)
            {
                Logging.Error(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Data holder for one detected panel: the open USB handle plus the identity read from it
        /// during FindDevice.
        /// </summary>
        public class AlnonorLCDDevice
        {
            public readonly IUsbDevice UsbDevice;
            public string SerialNumber;
            public AlnonorLCDType Type;
            public int Version;
            public bool IsConnected;
            public bool FirstRun = true;

            public AlnonorLCDDevice(IUsbDevice usbDevice, string serialNumber, int version, AlnonorLCDType type, bool isConnected, bool firstRun)
            {
                UsbDevice = usbDevice;
                SerialNumber = serialNumber;
                Version = version;
                Type = type;
                IsConnected = isConnected;
            }

            /// <summary>
            /// Matched against the single byte at offset 1 of the reply in GetDeviceType; a byte
            /// with no matching member still casts without error.
            /// </summary>
            public enum AlnonorLCDType : ushort
            {
                FourPointThreeInch_800x480x16_DLC0430DDP10RF_2 = 0

                , FiveInch_800x480x16_DLC0500ACP12RF_2 = 1

                , SixPointEightInch_800x480x16_DLC0675ADP27RF_1 = 2

                , SixPointEightInch_800x480x16_D680FPC930G_A = 0x07
            }
        }

        /// <summary>
        /// Sends a fixed two-byte buffer as a control transfer with request 0xB0, directly on the
        /// device rather than through the manager.
        /// </summary>
        private void QuitSleep()
        {
            byte[] packetBytes = new byte[] { 0x00, 0x29 };

            var packet = new UsbSetupPacket(0x40, 0xB0, 0x00, 0x00, 2);
            _alnonorLCDDevice.UsbDevice.ControlTransfer(packet, packetBytes, 2, packetBytes.Length);
        }

        /// <summary>
        /// Uses the same 0xB0 request as QuitSleep but with eight bytes, the requested level
        /// sitting at index 6. It is sent straight to the device with no throttling and no try, so
        /// a failed transfer throws to the caller; Shutdown catches it.
        /// </summary>
        public override void SetBrightness(byte brightness)
        {
            byte[] packetBytes = new byte[] { 0x00, 0x51, 0x02, 0x00, 0x00, 0x00, brightness, 0x00 };

            var packet = new UsbSetupPacket(0x40, 0xB0, 0x00, 0x00, 8);
            _alnonorLCDDevice.UsbDevice.ControlTransfer(packet, packetBytes, 8, packetBytes.Length);
        }

        #region Display Rendering

        /// <summary>
        /// Null-conditional, so frames requested before a successful Initialise are dropped.
        /// </summary>
        public override void Render(Visual renderElement)
        {
            _alnonorLCDManager?.SendFrame(renderElement);
        }

        #endregion

        #region Diagnostics

        /// <summary>
        /// Passes the serial to the manager for an identification screen; both the manager and the
        /// device must have been set by a successful Initialise.
        /// </summary>
        public override void Identify()
        {
            _alnonorLCDManager.SendIdentifyScreen(_alnonorLCDDevice.SerialNumber);
        }

        #endregion

        /// <summary>
        /// Chooses the logo image from Globals.device, with several devices sharing one: DDU5V2
        /// reuses the DDU5 logo, and P963, MK3 and GTSL_Ultimate share one image. Any other device
        /// value throws ArgumentOutOfRangeException, which neither this method nor Initialise
        /// catches.
        /// </summary>
        public override void DisplayLogo()
        {
            Logging.Info("Show logo");
            switch (Globals.device)
            {
                case DDUDevice.DDU5:
                    Render(Globals.display.imgLogoDDU5);
                    break;
                case DDUDevice.P911:
                    Render(Globals.display.imgLogoP911);
                    break;
                case DDUDevice.P911V2:
                    Render(Globals.display.imgLogoP911V2);
                    break;
                case DDUDevice.W15:
                    Render(Globals.display.imgLogoW15);
                    break;
                case DDUDevice.P963:
                case DDUDevice.MK3:
                case DDUDevice.GTSL_Ultimate:
                    Render(Globals.display.imgLogoP963);
                    break;
                case DDUDevice.DDU5V2:
                    Render(Globals.display.imgLogoDDU5);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        
        /// <summary>
        /// async void: the caller regains control at the first await and can neither await
        /// completion nor see exceptions, so every step logs its own errors. Each step has its own
        /// try, so a failure, including a null manager, does not stop later steps. The send loop is
        /// stopped before the black screen and zero brightness are sent, and the device is closed
        /// and disposed before the context. The 100 ms pauses space the steps apart.
        /// </summary>
        public override async void Shutdown()
        {
            try
            {
                // First stop all timers and threads
                try
                {
                    _alnonorLCDManager.StopSendLoop();
                    await Task.Delay(100);
                }
                catch (Exception ex)
                {
                    Logging.Error("AlnonorLCD Shutdown: Error stopping timers: " + ex.Message);
                }

                // Send black screen
                try
                {
                    _alnonorLCDManager.SendBlackScreen();
                }
                catch (Exception ex)
                {
                    Logging.Error("AlnonorLCD Shutdown: Error sending black screen: " + ex.Message);
                }

                // Set brightness to zero
                try
                {
                    SetBrightness(0);
                }
                catch (Exception ex)
                {
                    Logging.Error("AlnonorLCD Shutdown: Error setting brightness: " + ex.Message);
                }
                
                await Task.Delay(100);
                
                // Close USB device
                try
                {
                    _alnonorLCDDevice?.UsbDevice?.Close();
                }
                catch (Exception ex)
                {
                    Logging.Error("AlnonorLCD Shutdown: Error closing USB device: " + ex.Message);
                }
                
                await Task.Delay(100);
                
                // Dispose resources properly
                try
                {
                    _alnonorLCDDevice?.UsbDevice?.Dispose();
                }
                catch (Exception ex)
                {
                    Logging.Error("AlnonorLCD Shutdown: Error disposing USB device: " + ex.Message);
                }
                
                await Task.Delay(100);
                
                try
                {
                    _usbContext?.Dispose();
                }
                catch (Exception ex)
                {
                    Logging.Error("AlnonorLCD Shutdown: Error disposing USB context: " + ex.Message);
                }
                
                await Task.Delay(100);
                
                try
                {
                    _alnonorLCDManager?.Dispose();
                }
                catch (Exception ex)
                {
                    Logging.Error("AlnonorLCD Shutdown: Error disposing LCD manager: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Logging.Error("AlnonorLCD.Shutdown() Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs three control transfers. Request 0xB5 writes the five-byte setvalAddr buffer, 0xB6
        /// reads one byte back into it, and 0xB7 reads nine bytes into snBytes. Byte 0 is dropped
        /// and the other eight become uppercase hex pairs joined by dashes, e.g. 01 AB 00 … gives
        /// "01-AB-00-…", a 23-character string that FindDevice compares with the configured serial.
        /// </summary>
        private static string GetSerial(IUsbDevice usbDevice)
        {
            byte[] setvalAddr = { 0x51, 0x02, 0x08, 0x1F, 0xF0 };
            byte[] snBytes = new byte[9];

            // Setup the packet to the required layout
            UsbSetupPacket packet = new UsbSetupPacket(0x40, 0xB5, 0x00, 0x00, 5);

            // Send the packet to the device & receive the reply
            usbDevice.ControlTransfer(packet, setvalAddr, 5, setvalAddr.Length);

            // Setup the Get Value packet
            packet = new UsbSetupPacket(0xC0, 0xB6, 0x00, 0x00, 1);

            // Send the Get Value packet to the device
            usbDevice.ControlTransfer(packet, setvalAddr, 1, setvalAddr.Length);

            // Setup the Set Value packet
            packet = new UsbSetupPacket(0xC0, 0xB7, 0x00, 0x00, 9);

            // Send the Set Value packet to the device
            usbDevice.ControlTransfer(packet, snBytes, 9, snBytes.Length);

            // Process the response

            // Convert to dash-separated hex
            return string.Join("-", snBytes.Skip(1).Select(x => x.ToString("X2")).ToArray());
        }

        /// <summary>
        /// Same exchange as GetSerial, except that the final five-byte read goes back into
        /// setvalAddr and overwrites the request bytes; byte 1 of that reply is cast to the enum.
        /// </summary>
        private AlnonorLCDDevice.AlnonorLCDType GetDeviceType(IUsbDevice usbDevice)
        {
            byte[] setvalAddr = { 0x51, 0x02, 0x04, 0x1F, 0xFC };

            // Setup the packet to the required layout
            var packet = new UsbSetupPacket(0x40, 0xB5, 0x00, 0x00, 5);

            // Send the packet to the device & receive the reply
            usbDevice.ControlTransfer(packet, setvalAddr, 5, setvalAddr.Length);

            // Setup the Get Value packet
            packet = new UsbSetupPacket(0xC0, 0xB6, 0x00, 0x00, 1);

            // Send the Get Value packet to the device
            usbDevice.ControlTransfer(packet, setvalAddr, 1, setvalAddr.Length);

            // Setup the Set Value packet
            packet = new UsbSetupPacket(0xC0, 0xB7, 0x00, 0x00, 5);

            // Send the Set Value packet to the device
            usbDevice.ControlTransfer(packet, setvalAddr, 5, setvalAddr.Length);

            // Process the response
            return (AlnonorLCDDevice.AlnonorLCDType)setvalAddr[1];
        }

        /// <summary>
        /// Same exchange as GetDeviceType; bytes 1 to 4 of the reply are read as an Int32 in
        /// machine byte order, e.g. 02 00 00 00 gives 2 on a little-endian machine.
        /// </summary>
        private int GetDeviceVersion(IUsbDevice usbDevice)
        {
            byte[] setvalAddr = { 0x51, 0x02, 0x04, 0x1F, 0xF8 };

            // Setup the packet to the required layout
            var packet = new UsbSetupPacket(0x40, 0xB5, 0x00, 0x00, 5);

            // Send the packet to the device & receive the reply
            usbDevice.ControlTransfer(packet, setvalAddr, 5, setvalAddr.Length);

            // Setup the Get Value packet
            packet = new UsbSetupPacket(0xC0, 0xB6, 0x00, 0x00, 1);

            // Send the Get Value packet to the device
            usbDevice.ControlTransfer(packet, setvalAddr, 1, setvalAddr.Length);

            // Setup the Set Value packet
            packet = new UsbSetupPacket(0xC0, 0xB7, 0x00, 0x00, 5);

            // Send the Set Value packet to the device
            usbDevice.ControlTransfer(packet, setvalAddr, 5, setvalAddr.Length);

            // Process the response
            return BitConverter.ToInt32(setvalAddr, 1);
        }

        /// <summary>
        /// Null when Initialise found no panel.
        /// </summary>
        public override string GetBufferStats()
        {
            return _alnonorLCDManager?.GetBufferStats();
        }
    }
}
