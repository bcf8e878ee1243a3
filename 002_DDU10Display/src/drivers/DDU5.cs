/*
 * Drives a USB display found by vendor and product id through LibUsbDotNet. Initialise picks the
 * device whose serial equals Globals.dduName, configures it and hands it to a VocoreManager that
 * sends frames and control transfers. Detection reads serial, version and type from each opened
 * device with a three-step control-transfer exchange. Brightness and the wake command go through
 * the manager's synchronized control transfer. Brightness changes are throttled to one every 200
 * ms, with the latest pending value sent later. Shutdown stops the send loop, blanks the screen,
 * then releases the device, context and manager in that order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace DDU10Display.DDUDrivers
{
    internal class DDU5 : DDUBase
    {
        /// <summary>
        /// Single libusb context: FindDevice enumerates through it and Shutdown disposes it.
        /// </summary>
        private readonly UsbContext _usbContext = new UsbContext();
        /// <summary>
        /// Matched device, left open after Connect; null when no serial matched.
        /// </summary>
        private VocoreDevice _vocoreDevice;

        /// <summary>
        /// Created in Initialise after a match; SetBrightnessImmediate, QuitSleep, Render and
        /// GetBufferStats skip their work while it is null.
        /// </summary>
        private DDU10Display.Vocore.VocoreManager _vocoreManager;

        // Brightness throttling
        private DateTime _lastBrightnessChange = DateTime.MinValue;
        /// <summary>
        /// Most recent requested level. A scheduled delayed update sends whatever is stored here
        /// when it fires, so only the last of several quick requests reaches the device.
        /// </summary>
        private byte _pendingBrightness = 255;
        /// <summary>
        /// Guards the throttle fields, which both callers of SetBrightness and the Task
        /// continuation on a thread-pool thread read and write.
        /// </summary>
        private readonly object _brightnessLock = new object();
        /// <summary>
        /// True while a delayed update is waiting; it stops a second continuation from being
        /// queued.
        /// </summary>
        private bool _brightnessChangeScheduled = false;

        /// <summary>
        /// When no device matches, the method returns with the manager null and IsConnected
        /// untouched. Otherwise the manager is created first because SetBrightness and QuitSleep
        /// send through it. A stored brightness of 0 is replaced by 255, then wake, logo and
        /// rendering start in that order.
        /// </summary>
        public override void Initialise()
        {
            var serial = Globals.dduName;

            _vocoreDevice = FindDevice(serial);

            if (_vocoreDevice == null)
            {
                Logging.Error("Vocore device not found or could not be opened: " + serial);
                return;
            }

            _vocoreManager = new DDU10Display.Vocore.VocoreManager(_vocoreDevice.UsbDevice);

            // start screen
            SetBrightness(DDU10Display.SimConnector.IPCManager.StaticData.brightness != 0 ? DDU10Display.SimConnector.IPCManager.StaticData.brightness : (byte)255);
            QuitSleep();

            DisplayLogo();

            _vocoreManager.InitialiseRendering();

            IsConnected = true;
        }

        /// <summary>
        /// Returns the first device whose serial matches, even if Connect failed, because Connect
        /// only logs errors. Non-matching devices are closed. An exception while opening or reading
        /// one device skips it, and an exception from enumeration ends the search with null.
        /// </summary>
        private VocoreDevice FindDevice(string serial)
        {
            Logging.Info("Start Vocore detection");

            try
            {
                // Use resilient device finder that handles access violations
                var devices = ResilientUsbFinder.SafeFindAll(_usbContext, 0xC872, 0x1004, "VoCore FindDevice");

                foreach (var usbDevice in devices)
                {
                    try
                    {
                        // Opening is required before the identity reads, which are control
                        // transfers on the device.
                        usbDevice.Open();

                        var device = new VocoreDevice(
                                usbDevice,
                                GetSerial(usbDevice),
                                GetDeviceVersion(usbDevice),
                                GetDeviceType(usbDevice),
                                isConnected: false,
                                firstRun: false);

                        if (device.SerialNumber == serial)
                        {
                            Connect(device);
                            return device;
                        }
                        else
                        {
                            usbDevice.Close();
                        }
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
        /// Selects configuration 1 and claims interface 0. A null handle or libusb error is only
        /// logged, so the caller cannot tell success from failure.
        /// </summary>
        private void Connect(VocoreDevice device)
        {
            try
            {
                Logging.Info("Start Vocore Connect");

                if (device.UsbDevice == null)
                    throw new Exception("Device Not Found.");

                device.UsbDevice?.SetConfiguration(1);
                device.UsbDevice?.ClaimInterface(0); // claim the first interface of the USB device
            }
            catch (Exception ex)
            {
                Logging.Error(ex.ToString()); // surface driver/binding errors
            }
        }

        /// <summary>
        /// Identity and open handle of one detected device, filled in during FindDevice.
        /// </summary>
        public class VocoreDevice
        {
            public readonly IUsbDevice UsbDevice;
            public string SerialNumber;
            public VocoreType Type;
            public int Version;
            public bool IsConnected;
            public bool FirstRun = true;

            public VocoreDevice(IUsbDevice usbDevice, string serialNumber, int version, VocoreType type, bool isConnected, bool firstRun)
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
            public enum VocoreType : ushort
            {
                Unknown = 0

                , Disconnected = 2
                , ThreePointFourInch = 0x403
                , FourInch_TOSHIBA_2122 = 0x04 // LTL035AT01-001

                , FourInch = 0x104
                , FourInch_D397FPC9367_B = 0xB04
                , FourPointThreeInch_D430FPC9316_A = 0x304

                , FourPointThreeInch = 0xFF

                , FiveInch = 0x05

                , FiveInchOLED = 0x1005
                , SixPointEightInch = 0x007

            }

        }

        /// <summary>
        /// Limits transfers to at most one per 200 ms. Example: a call at t=0 ms is sent at once. A
        /// call at t=50 stores its level and schedules a continuation after 150 ms, and a call at
        /// t=120 only overwrites _pendingBrightness. At t=200 the continuation sends the t=120
        /// level, stamps the time and clears the flag. The first call always goes straight through
        /// because _lastBrightnessChange starts at DateTime.MinValue.
        /// </summary>
        public override void SetBrightness(byte brightness)
        {
            lock (_brightnessLock)
            {
                _pendingBrightness = brightness;

                // Check if we need to throttle
                var timeSinceLastChange = DateTime.Now - _lastBrightnessChange;
                if (timeSinceLastChange.TotalMilliseconds >= 200) // 5Hz = 200ms between changes
                {
                    SetBrightnessImmediate(brightness);
                    _lastBrightnessChange = DateTime.Now;
                }
                else if (!_brightnessChangeScheduled)
                {
                    // Schedule delayed update for pending brightness change
                    _brightnessChangeScheduled = true;
                    // The wait is the rest of the 200 ms window. Elapsed time is below 200 on this
                    // branch, so after truncation the delay is at least 1 ms, e.g. 199.9 ms
                    // elapsed gives 200 - 199 = 1.
                    Task.Delay(200 - (int)timeSinceLastChange.TotalMilliseconds).ContinueWith(_ =>
                    {
                        lock (_brightnessLock)
                        {
                            // The flag is rechecked inside the lock; only this continuation clears
                            // it, so the queued update sends once and then allows the next one to
                            // be scheduled.
                            if (_brightnessChangeScheduled)
                            {
                                SetBrightnessImmediate(_pendingBrightness);
                                _lastBrightnessChange = DateTime.Now;
                                _brightnessChangeScheduled = false;
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Sends an eight-byte buffer with request 0xB0 and the level at index 6 through the
        /// manager's synchronized control transfer. Errors are logged and swallowed, so callers
        /// never see a failed transfer.
        /// </summary>
        private void SetBrightnessImmediate(byte brightness)
        {
            try
            {
                var bytes = new byte[] { 0x00, 0x51, 0x02, 0x00, 0x00, 0x00, brightness, 0x00 };

                var request = new UsbSetupPacket(0x40, 0xB0, 0x00, 0x00, 0x08);
                _vocoreManager?.SendSynchronizedControlTransfer(request, bytes);
            }
            catch (Exception ex)
            {
                Logging.Error("SetBrightnessImmediate error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a fixed two-byte buffer with request 0xB0 through the manager, doing nothing while
        /// the manager is null. It is not wrapped in a try, so any exception reaches Initialise.
        /// </summary>
        private void QuitSleep()
        {
            var bytes = new byte[] { 0x00, 0x29 };

            var request = new UsbSetupPacket(0x40, 0xB0, 0x00, 0x00, 0x02);

            _vocoreManager?.SendSynchronizedControlTransfer(request, bytes);
        }

        #region Display Rendering

        /// <summary>
        /// Frames requested before the manager exists are dropped.
        /// </summary>
        public override void Render(Visual renderElement)
        {
            _vocoreManager?.SendFrame(renderElement);
        }

        #endregion

        #region Diagnostics

        /// <summary>
        /// Needs both the manager and the device set by a successful Initialise.
        /// </summary>
        public override void Identify()
        {
            _vocoreManager.SendIdentifyScreen(_vocoreDevice.SerialNumber);
        }

        #endregion

        /// <summary>
        /// Only DDU5 and P911 have a logo here; any other Globals.device throws
        /// ArgumentOutOfRangeException out through Initialise.
        /// </summary>
        public override void DisplayLogo()
        {
            Logging.Info("Displaying logo");
            switch (Globals.device)
            {
                case DDUDevice.DDU5:
                    Render(Globals.display.imgLogoDDU5);
                    break;
                case DDUDevice.P911:
                    Render(Globals.display.imgLogoP911);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// async void, so callers cannot await it, and control returns to them at the first await.
        /// Stopping the send loop and sending the black screen sit only in the outer try, so an
        /// exception there, including from a null manager, skips every later step. The remaining
        /// steps each log their own errors and continue.
        /// </summary>
        public override async void Shutdown()
        {
            try
            {
                Logging.Info("DDU5 Shutdown: Starting shutdown sequence");
                
                // First stop all timers and threads
                Logging.Info("DDU5 Shutdown: Stopping VoCore timers");
                _vocoreManager.StopSendLoop();
                await Task.Delay(100);

                // Send black screen
                Logging.Info("DDU5 Shutdown: Sending black screen");
                _vocoreManager.SendBlackScreen();

                // Set brightness to zero
                Logging.Info("DDU5 Shutdown: Setting brightness to 0");
                try
                {
                    // Goes through the throttle, so the zero is sent at once only if 200 ms have
                    // passed since the last change; otherwise the scheduled continuation sends it.
                    SetBrightness(0);
                }
                catch (Exception ex)
                {
                    Logging.Error("DDU5 Shutdown: Error setting brightness: " + ex.Message);
                }

                await Task.Delay(100);

                // Close USB device
                Logging.Info("DDU5 Shutdown: Closing USB device");
                try
                {
                    // Close is skipped when the handle is null or already closed.
                    if (_vocoreDevice?.UsbDevice != null && _vocoreDevice.UsbDevice.IsOpen)
                    {
                        _vocoreDevice.UsbDevice.Close();
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error("DDU5 Shutdown: Error closing USB device: " + ex.Message);
                }

                // Dispose resources properly
                Logging.Info("DDU5 Shutdown: Disposing resources");
                try
                {
                    _vocoreDevice?.UsbDevice?.Dispose();
                }
                catch (Exception ex)
                {
                    Logging.Error("DDU5 Shutdown: Error disposing USB device: " + ex.Message);
                }
                
                try
                {
                    _usbContext?.Dispose();
                }
                catch (Exception ex)
                {
                    Logging.Error("DDU5 Shutdown: Error disposing USB context: " + ex.Message);
                }
                
                try
                {
                    _vocoreManager?.Dispose();
                }
                catch (Exception ex)
                {
                    Logging.Error("DDU5 Shutdown: Error disposing VoCore manager: " + ex.Message);
                }
                
                Logging.Info("DDU5 Shutdown: Shutdown sequence completed");
            }
            catch (Exception ex)
            {
                Logging.Error("DDU5.Shutdown() Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Request 0xB5 writes the five-byte setvalAddr buffer, 0xB6 reads one byte back into it,
        /// and 0xB7 reads nine bytes into snBytes. Byte 0 is dropped and bytes 1 to 8 become
        /// uppercase hex pairs joined by dashes, e.g. AB 01 … gives "AB-01-…", the form FindDevice
        /// compares with Globals.dduName.
        /// </summary>
        private string GetSerial(IUsbDevice usbDevice)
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
        /// The final five-byte reply overwrites setvalAddr, and its byte 1 becomes the type.
        /// </summary>
        private VocoreDevice.VocoreType GetDeviceType(IUsbDevice usbDevice)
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
            return (VocoreDevice.VocoreType)setvalAddr[1];
        }

        /// <summary>
        /// Bytes 1 to 4 of the final reply form the version in machine byte order, e.g. 03 00 00 00
        /// is 3 on a little-endian machine.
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
        /// Null while the manager is null, as after a failed Initialise.
        /// </summary>
        public override string GetBufferStats()
        {
            return _vocoreManager?.GetBufferStats();
        }
    }
}
