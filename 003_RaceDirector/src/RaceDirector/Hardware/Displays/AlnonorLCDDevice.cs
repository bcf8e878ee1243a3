/*
 * Drives USB LCD screens through LibUsbDotNet. SearchForAvailableDevices enumerates matching
 * devices on a shared static USB context, reads each one's serial, type and version through vendor
 * control transfers, and wraps each screen in a new AlnonorLCDDevice. Initialise then opens a
 * shared-memory channel named from the type and serial, mirrors simulator running or idle status
 * into it, and starts an external display plugin that is given the channel name. Disconnect
 * signals shutdown, stops the plugin and closes the channel. GetMatchingLcdSerial pairs an LED
 * controller with the LCD on the same USB hub by correlating WMI and registry data with the LibUSB
 * device list, and records claimed LCDs in a static set. One static lock serialises search,
 * matching and context cleanup; after CleanupUsbContext has run, searches return an empty list and
 * matching returns null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using Microsoft.Win32;
using RaceDirector.Classes;
using SimDataStruct;

namespace RaceDirector.Hardware.Displays
{
    /// <summary>
    /// An instance returned by SearchForAvailableDevices owns one screen, one plugin process and
    /// one shared-memory channel. An instance used only to call SearchForAvailableDevices or
    /// GetMatchingLcdSerial needs nothing but its VID/PID.
    /// </summary>
    internal class AlnonorLCDDevice : DisplayDevice
    {
        // Disposes the shared static USB context
        // Uses thread synchronization to prevent double-disposal from multiple UnloadScreens calls
        public static void CleanupUsbContext()
        {
            // Holding the same lock as search and matching means the context cannot be disposed
            // while another thread is enumerating devices or talking to them through it.
            lock (_usbAccessLock)
            {
                try
                {
                    if (_isDisposed)
                    {
                        Logging.Info("AlnonorLCDDevice: USB context already disposed, skipping cleanup");
                        return;
                    }
                    
                    // The flag is set before Dispose runs, so even if Dispose throws, later
                    // cleanup calls, searches and matches treat the context as gone and do not
                    // retry it.
                    _isDisposed = true;
                    UsbContext.Dispose();
                    GC.SuppressFinalize(UsbContext);
                    Logging.Info("AlnonorLCDDevice: Static USB context disposed successfully");
                }
                catch (Exception ex)
                {
                    Logging.Error($"AlnonorLCDDevice USB context cleanup error: {ex}");
                }
            }
        }

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private uint _vendorId;
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private uint _productId;
        // USB context and disposal state are static to prevent cross-contamination between device instances
        private static readonly UsbContext UsbContext = new ();
        /// <summary>
        /// Read and written only while _usbAccessLock is held. Nothing here sets it back to false,
        /// so a disposed context is never used again.
        /// </summary>
        private static bool _isDisposed = false;
        /// <summary>
        /// Guards the shared context, the disposed flag and _matchedDeviceKeys. CleanupUsbContext,
        /// SearchForAvailableDevices and GetMatchingLcdSerial each hold it for all of their USB
        /// work.
        /// </summary>
        private static readonly object _usbAccessLock = new object();
        
        // Track which LCD devices have already been matched to prevent multiple LED devices
        // from being assigned the same LCD display
        private static readonly HashSet<string> _matchedDeviceKeys = new HashSet<string>();


        /// <summary>
        /// Started by Initialise. Disconnect waits for it, kills it if needed, disposes it and then
        /// clears this field.
        /// </summary>
        private Process? _displayPlugin;
        /// <summary>
        /// Assigned only through the object initializer in SearchForAvailableDevices. Initialise
        /// and GetConnectedSerialNumber read it, so they need an instance that came from a search.
        /// </summary>
        private AlnonorLCDScreen? _screen;
        /// <summary>
        /// Kept so that Disconnect can remove the exact delegate instance Initialise added.
        /// Removing a newly built lambda would not match it, and the subscription would stay.
        /// </summary>
        private SimConnectorManager.SimulatorStatusChanged? _simulatorStatusChangedHandler;

        /// <summary>
        /// Used twice in Disconnect: once for the graceful wait and once after Kill. A plugin that
        /// will not exit can therefore hold Disconnect for about six seconds.
        /// </summary>
        private const int PluginShutdownTimeoutMs = 3000;

        /// <summary>
        /// The ids choose which USB devices SearchForAvailableDevices enumerates and which LCDs
        /// GetMatchingLcdSerial accepts.
        /// </summary>
        public AlnonorLCDDevice(uint vid, uint pid)
        {
            _vendorId = vid;
            _productId = pid;
        }

        /// <summary>
        /// Only sets the flag; no USB access happens here. It must run before Initialise, which
        /// copies IsConnected into the shared memory's connected flag.
        /// </summary>
        public override Task<bool> Connect()
        {
            IsConnected = true;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Each step has its own try/catch, so a failure in one does not skip the rest. The steps
        /// run in a fixed order: unsubscribe, signal shutdown, stop the plugin, close the channel.
        /// </summary>
        public override async Task Disconnect()
        {
            try
            {
                // Cleared first so that the connected value written to shared memory below reports
                // the device as disconnected.
                IsConnected = false;

                // Unsubscribing before signalling shutdown stops a late simulator event from
                // overwriting the Shutdown state with Running or Idle.
                if (_simulatorStatusChangedHandler != null)
                {
                    try
                    {
                        SimConnectorManager.OnSimulatorStatusChanged -= _simulatorStatusChangedHandler;
                        _simulatorStatusChangedHandler = null;
                        Logging.Info("AlnonorLCDDevice: Unsubscribed from simulator status changed event");
                    }
                    catch (Exception ex)
                    {
                        Logging.Error($"AlnonorLCDDevice: Error unsubscribing from event: {ex.Message}");
                    }
                }

                // Shutdown is written while the plugin is still running and before the channel
                // closes. The plugin was started with this channel's name, so it has a chance to
                // see the signal and exit by itself.
                if (SharedMemory != null)
                {
                    try
                    {
                        StaticData.connected = IsConnected;
                        SetDeviceState(DeviceStatus.Shutdown);
                    }
                    catch (Exception ex)
                    {
                        Logging.Error($"AlnonorLCDDevice: Error signalling shutdown: {ex.Message}");
                    }
                }
                else
                {
                    Logging.Warn("AlnonorLCDDevice: Disconnect called but SharedMemory was null (device may not have been fully initialized)");
                }

                if (_displayPlugin != null)
                {
                    try
                    {
                        var plugin = _displayPlugin;
                        if (!plugin.HasExited)
                        {
                            // WaitForExit blocks, so it runs on a pool thread and the caller's
                            // context stays free. If the plugin is still alive after the timeout,
                            // it is killed and waited on once more, this time inline.
                            var exited = await Task.Run(() => plugin.WaitForExit(PluginShutdownTimeoutMs));
                            if (!exited)
                            {
                                Logging.Warn($"AlnonorLCDDevice: Display plugin did not exit within {PluginShutdownTimeoutMs} ms, killing it (PID: {plugin.Id})");
                                plugin.Kill();
                                plugin.WaitForExit(PluginShutdownTimeoutMs);
                            }
                        }

                        Logging.Info("AlnonorLCDDevice: Display plugin process terminated");
                        plugin.Dispose();
                        // The field is cleared only when every step succeeds. If a step throws,
                        // the field keeps the process and a later Disconnect tries again.
                        _displayPlugin = null;
                    }
                    catch (Exception ex)
                    {
                        Logging.Error($"AlnonorLCDDevice: Error stopping display plugin: {ex.Message}");
                    }
                }

                // The channel is closed last, after the plugin is stopped, so it stays open for
                // the whole shutdown sequence.
                if (SharedMemory != null)
                {
                    try
                    {
                        SharedMemory.Close();
                    }
                    catch (Exception ex)
                    {
                        Logging.Error($"AlnonorLCDDevice: Error closing SharedMemory: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"AlnonorLCDDevice: Unexpected error in Disconnect: {ex.Message}");
            }
        }

        /// <summary>
        /// Works as a factory: the calling instance's VID/PID choose the devices, and each screen
        /// found becomes a fresh AlnonorLCDDevice. The caller itself gets no screen.
        /// </summary>
        public override Task<List<DisplayDevice>> SearchForAvailableDevices()
        {
            var displays = new List<AlnonorLCDScreen>();
            Logging.Info($"Start AlnonorLCD detection");
            lock (_usbAccessLock)
            {
                try
                {
                    // After CleanupUsbContext, an empty list is returned instead of touching the
                    // disposed context.
                    if (_isDisposed)
                    {
                        Logging.Info("AlnonorLCDDevice: USB context disposed, skipping device search");
                        return Task.FromResult(new List<DisplayDevice>());
                    }
                    
                    List<IUsbDevice> usbDevicesAsList = ResilientUsbFinder.SafeFindAll(UsbContext, (int)_vendorId, (int)_productId, "AlnonorLCD Search");
                    foreach (IUsbDevice usbDevice1 in usbDevicesAsList)
                    {
                        try
                        {
                            // The using declaration disposes each enumerated device at the end of
                            // its iteration, including a device whose Open threw.
                            using var usbDevice = usbDevice1;
                            usbDevice.Open();
                            // Serial, type and version are read in that order, each through its
                            // own three-step control exchange on the same open handle.
                            var foundScreen = new AlnonorLCDScreen(usbDevice, GetSerial(usbDevice), GetDeviceType(usbDevice), GetDeviceVersion(usbDevice));
                            usbDevice.Close();
                            Logging.Info($"Found Alnonor LCD USB device: {foundScreen.SerialNumber}");
                            displays.Add(foundScreen);
                        }
                        catch
                        {
                            // Any failure for one device, whether in Open or in one of the reads,
                            // is logged with this message. That device is left out and the loop
                            // moves on to the next one.
                            Logging.Warn($"Device already open");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error($"SearchForAvailableDevices AlnonorLCD error: {ex}");
                }

                // Runs after the try block, so screens collected before a failure in enumeration
                // are still returned.
                var devicesFound = displays.Select(display => new AlnonorLCDDevice(_vendorId, _productId)
                {
                    _screen = display
                }).ToList<DisplayDevice>();
                return Task.FromResult(devicesFound);
            }
        }

        public override async Task<bool> Initialise(string type)
        {
            // The type and the screen serial are joined with a dash. For example, type "X" and
            // serial "01-02-03-04-05-06-07-08" give "X-01-02-03-04-05-06-07-08", so each serial
            // gets its own channel.
            var uniqueChannel = type + "-" + _screen.SerialNumber;
            SharedMemory = new(uniqueChannel, false, true, false);
            // Copies the IsConnected value set by Connect. Calling Initialise without Connect
            // first writes false.
            StaticData.connected = IsConnected;
            SetDeviceState(DeviceStatus.Idle);

            // The state starts at Idle and then follows simulator start and stop events for as
            // long as the subscription lasts.
            _simulatorStatusChangedHandler = (running) =>
            {
                SetDeviceState(running ? DeviceStatus.Running : DeviceStatus.Idle);
            };
            SimConnectorManager.OnSimulatorStatusChanged += _simulatorStatusChangedHandler;

            // Applies the current simulator state right away instead of waiting for the next
            // event.
            SetDeviceState(SimConnectorManager.IsSimRunning ? DeviceStatus.Running : DeviceStatus.Idle);

            // When this returns false, the shared memory and the event subscription are already in
            // place; Disconnect tears both down.
            if (!File.Exists(DisplayPlugin))
            {
                Logging.Error($"AlnonorLCDDevice: Display plugin not found at: {DisplayPlugin}");
                return false;
            }

            Logging.Info($"AlnonorLCDDevice: Starting display plugin: {DisplayPlugin} {type} {uniqueChannel} {_screen.SerialNumber}");
            // The arguments are the type, the channel name and the serial, separated by spaces.
            // Process.Start can block, so it runs on a pool thread.
            _displayPlugin = await Task.Run(() =>
                Process.Start(DisplayPlugin, type + " " + uniqueChannel + " " + _screen.SerialNumber));

            if (_displayPlugin != null)
            {
                Logging.Info($"AlnonorLCDDevice: Display plugin started, PID: {_displayPlugin.Id}");
            }
            else
            {
                Logging.Error("AlnonorLCDDevice: Failed to start display plugin");
                return false;
            }

            // The result is the plugin's Responding value at this moment, not a check that the
            // plugin keeps running.
            return _displayPlugin.Responding;
        }

        /// <summary>
        /// Sends a fixed five-byte request, reads a one-byte reply, then reads nine bytes of
        /// payload. The first payload byte is dropped and the other eight become two-digit
        /// uppercase hex joined by dashes. For example, the payload 07 01 02 0A FF 00 10 20 30
        /// gives "01-02-0A-FF-00-10-20-30". The device must already be open.
        /// </summary>
        private static string GetSerial(IUsbDevice usbDevice)
        {
            byte[] buf = new byte[5] { 81, 2, 8, 31, 240 };
            byte[] id = new byte[9];

            UsbSetupPacket setup = new UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
            usbDevice.ControlTransfer(in setup, buf, 5, buf.Length);
            setup = new UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
            usbDevice.ControlTransfer(in setup, buf, 1, buf.Length);
            setup = new UsbSetupPacket(0xC0, 0xB7, 0, 0, 9);
            usbDevice.ControlTransfer(in setup, id, 9, id.Length);

            return string.Join("-", id.Skip(1).Select(x => x.ToString("X2")).ToArray());
        }

        /// <summary>
        /// Uses the same three-step exchange with a different request and reuses the request buffer
        /// for the reply. The reply's second byte is cast straight to AlnonorLCDType, so a value
        /// with no name becomes an unnamed enum value rather than an error.
        /// </summary>
        private static AlnonorLCDScreen.AlnonorLCDType GetDeviceType(IUsbDevice usbDevice)
        {
            byte[] buf = new byte[5] { 81, 2, 4, 31, 252 };

            UsbSetupPacket setup = new UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
            usbDevice.ControlTransfer(in setup, buf, 5, buf.Length);
            setup = new UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
            usbDevice.ControlTransfer(in setup, buf, 1, buf.Length);
            setup = new UsbSetupPacket(0xC0, 0xB7, 0, 0, 5);
            usbDevice.ControlTransfer(in setup, buf, 5, buf.Length);

            return (AlnonorLCDScreen.AlnonorLCDType)buf[1];
        }

        /// <summary>
        /// Reads reply bytes 1 to 4 as a 32-bit integer in the machine's byte order, which is
        /// little-endian on x86 and x64. For example, bytes 01 00 00 00 give version 1.
        /// </summary>
        private static int GetDeviceVersion(IUsbDevice usbDevice)
        {
            byte[] buf = new byte[5] { 81, 2, 4, 31, 248 };

            UsbSetupPacket setup = new UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
            usbDevice.ControlTransfer(in setup, buf, 5, buf.Length);
            setup = new UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
            usbDevice.ControlTransfer(in setup, buf, 1, buf.Length);
            setup = new UsbSetupPacket(0xC0, 0xB7, 0, 0, 5);
            usbDevice.ControlTransfer(in setup, buf, 5, buf.Length);

            return BitConverter.ToInt32(buf, 1);
        }

        /// <summary>
        /// Returns the serial of the LCD on the same USB hub as the LED device with the given
        /// VID/PID, or null. Step 1 finds the LED in WMI and builds a hub key. Step 2 walks the
        /// LibUSB devices with this instance's VID/PID, finds a WMI LCD on the same hub, checks the
        /// port, claims the LCD in _matchedDeviceKeys and reads its serial. Everything runs under
        /// the lock.
        /// </summary>
        public override async Task<string?> GetMatchingLcdSerial(uint ledVid, uint ledPid)
        {
            lock (_usbAccessLock)
            {
                try
                {
                    Logging.Info("=== SIMLABLCD DEVICE MATCHING START ===");
                    Logging.Info($"Searching for LCD matching LED device: VID:{ledVid:X4} PID:{ledPid:X4}");

                    // Step 1: Find the LED device in WMI to get its specific device instance identifier
                    string hubId = ""; // Hub identifier like "Hub_#0002&Port_#0009" or path-based "1.1.3" or "Path_1.1.3"
                    string? ledDeviceId = null;
                    var useLocationInfoFallback = false;
                    string? locationInfoHubId = null;
                    
                    // The LIKE pattern formats the ids as four-digit uppercase hex, the way
                    // Windows writes them in DeviceID; for example, 0x1A2B becomes VID_1A2B. The
                    // USB% clause keeps only entries under the USB enumerator.
                    string ledQuery =
                        $"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_{ledVid:X4}&PID_{ledPid:X4}%' AND DeviceID LIKE 'USB%'";
                    using (var searcher = new ManagementObjectSearcher("root\\CIMV2", ledQuery))
                    {
                        int ledDevicesFound = 0;
                        foreach (var queryObj in searcher.Get())
                        {
                            ledDevicesFound++;
                            var ledDeviceIdTemp = queryObj["DeviceID"]?.ToString();
                            Logging.Info($"  WMI LED Device {ledDevicesFound}: DeviceID = {ledDeviceIdTemp}");
                            
                            // HID child entries are skipped. If no entry produces a hub key,
                            // ledDeviceId ends up holding the last non-HID entry seen, and that is
                            // the entry the fallback uses.
                            if (!string.IsNullOrEmpty(ledDeviceIdTemp) && !ledDeviceIdTemp.StartsWith("HID"))
                            {
                                ledDeviceId = ledDeviceIdTemp;
                                
                                // Try original device instance format first (with '&' separators)
                                var parts = ledDeviceIdTemp.Split('\\');
                                // Takes the instance part after the second backslash. A DeviceID
                                // with fewer than two backslashes throws here, and the outer catch
                                // returns null.
                                var instanceParts = parts[2];
                                var splitParts = instanceParts.Split('&');
                                
                                Logging.Info($"    Device instance parts: {string.Join(" | ", splitParts)}");
                                Logging.Info($"    Split parts count: {splitParts.Length} (need >= 2 for hub ID extraction)");
                                
                                if (splitParts.Length >= 2)
                                {
                                    // The hub key is the first two '&'-separated fields. For
                                    // example, "USB\VID_…&PID_…\28040&889F&008&0000" gives
                                    // "28040&889F". The loop stops at the first entry that
                                    // produces a key.
                                    hubId = splitParts[0] + "&" + splitParts[1];
                                    Logging.Info($"    SUCCESS: Extracted hub ID from DeviceID: {hubId}");
                                    break;
                                }
                                else
                                {
                                    Logging.Info($"    NOTICE: DeviceID uses serial format (no '&' separators), will try LocationInformation fallback");
                                    // DeviceID uses serial number format instead of device instance format
                                    // We'll need to use LocationInformation fallback instead
                                    useLocationInfoFallback = true;
                                }
                            }
                        }
                        
                        Logging.Info($"Total WMI LED devices found: {ledDevicesFound}");
                    }

                    // Fallback: Try LocationInformation to get hub info (only if DeviceID parsing failed)
                    if (string.IsNullOrEmpty(hubId) && useLocationInfoFallback && !string.IsNullOrEmpty(ledDeviceId))
                    {
                        // Reached only when no entry had '&' separators. The device's registry
                        // LocationInformation gives a Hub_#, Path_ or Port_# key instead, which is
                        // later compared only with keys built the same way.
                        Logging.Info($"  FALLBACK: Attempting LocationInformation lookup for LED device");
                        locationInfoHubId = GetHubIdFromLocationInfo(ledDeviceId);
                        if (!string.IsNullOrEmpty(locationInfoHubId))
                        {
                            Logging.Info($"    SUCCESS: Got hub identifier from LocationInformation: {locationInfoHubId}");
                        }
                        else
                        {
                            Logging.Warn($"    FAILED: Could not extract hub info from LocationInformation");
                        }
                    }

                    // From here on, one key drives step 2: hubId when it is set, otherwise
                    // locationInfoHubId.
                    if (string.IsNullOrEmpty(hubId) && string.IsNullOrEmpty(locationInfoHubId))
                    {
                        Logging.Info("LED USB device not found and LocationInformation fallback failed - cannot match LCD");
                        Logging.Info("=== SIMLABLCD DEVICE MATCHING END (NO LED FOUND) ===");
                        return null;
                    }

                    // Step 2: Find LCD devices using LibUSB approach with hub filtering
                    string? result = null;

                    // Use LibUSB to get LCD device serials (this works for AlnonorLCDScreen)
                    if (_isDisposed)
                    {
                        Logging.Info("AlnonorLCD: USB context disposed, cannot search for LCDs");
                        Logging.Info("=== SIMLABLCD DEVICE MATCHING END (CONTEXT DISPOSED) ===");
                        return null;
                    }
                    
                    // Enumeration uses fixed VID/PID literals, but each device is accepted below
                    // only if it also equals this instance's VID/PID. An instance created with
                    // other ids therefore matches nothing.
                    var LCDDevices = ResilientUsbFinder.SafeFindAll(UsbContext, 0x2ADD, 0x1005, "AlnonorLCD Matching");
                    if (LCDDevices == null)
                    {
                        Logging.Info($"No USB LCD devices found via LibUSB");
                        Logging.Info("=== SIMLABLCD DEVICE MATCHING END (NO LCDS) ===");
                        return null;
                    }
                    
                    // Copied into a list so it can be counted for the log and then iterated.
                    var deviceList = LCDDevices.ToList();
                    Logging.Info($"LibUSB found {deviceList.Count} LCD device(s) to check (VID:2ADD PID:1005)");
                    
                    int deviceIndex = 0;
                    foreach (var dev in deviceList)
                    {
                        deviceIndex++;
                        if (dev == null)
                        {
                            Logging.Info($"  LCD Device {deviceIndex}: NULL device - skipping");
                        }
                        else
                        {
                            // Log device details
                            string devicePath = "unknown";
                            string busNum = "?", portNum = "?";
                            
                            try
                            {
                                // Bus and port are read by reflection only to label the device in
                                // the log. Any failure leaves the "unknown" and "?" placeholders
                                // in place.
                                devicePath = dev.ToString();
                                
                                // Try accessing device topology properties through reflection
                                var libUsbDevice = dev as LibUsbDotNet.LibUsb.UsbDevice;
                                if (libUsbDevice != null)
                                {
                                    var busNumberProp = libUsbDevice.GetType().GetProperty("BusNumber");
                                    var portNumberProp = libUsbDevice.GetType().GetProperty("PortNumber");
                                    
                                    busNum = busNumberProp?.GetValue(libUsbDevice)?.ToString() ?? "?";
                                    portNum = portNumberProp?.GetValue(libUsbDevice)?.ToString() ?? "?";
                                    
                                    devicePath = $"Bus{busNum}_Port{portNum}";
                                }
                            }
                            catch { /* Ignore property access errors */ }
                            
                            Logging.Info($"  LCD Device {deviceIndex}: VID:{dev.VendorId:X4} PID:{dev.ProductId:X4} Location:{devicePath}");
                            
                            if (dev.VendorId == this._vendorId && dev.ProductId == this._productId)
                            {
                                Logging.Info($"    LCD Device {deviceIndex} matches target VID/PID - checking hub correlation...");
                                
                                // Get the specific device instance identifier for hub correlation
                                string? specificDeviceInstance = null;
                                
                                // Look for this specific LCD device in WMI results
                                int hubMatches = 0;
                                
                                // The WMI queries below do not depend on which LibUSB device is
                                // being examined, so every LibUSB device is paired with the same
                                // WMI instance. The port comparison in
                                // DoesLibUsbDeviceMatchInstance is what tells the devices apart.
                                if (!string.IsNullOrEmpty(hubId))
                                {
                                    // Method 1: Hub ID from device instance parsing (original approach)
                                    string lcdQuery = $"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_{_vendorId:X4}&PID_{_productId:X4}%' AND DeviceID LIKE '%{hubId}%'";
                                    Logging.Info($"    WMI Query (Method 1 - DeviceID): Searching for LCD with hub ID '{hubId}'");
                                    
                                    using (var lcdSearcher = new ManagementObjectSearcher("root\\CIMV2", lcdQuery))
                                    {
                                        var searchResults = lcdSearcher.Get();
                                        // hubMatches counts every WMI LCD whose DeviceID contains
                                        // the hub key. Only the first of them with a three-part
                                        // path supplies the instance.
                                        hubMatches = searchResults.Count;
                                        Logging.Info($"    WMI Hub Matches: {hubMatches} LCD device(s) match hub ID '{hubId}'");
                                        
                                        foreach (var matchedDevice in searchResults)
                                        {
                                            var matchedDeviceId = matchedDevice["DeviceID"]?.ToString();
                                            Logging.Info($"      WMI Matched LCD: {matchedDeviceId}");
                                            
                                            if (matchedDeviceId != null)
                                            {
                                                var parts = matchedDeviceId.Split('\\');
                                                if (parts.Length >= 3)
                                                {
                                                    specificDeviceInstance = parts[2]; // e.g., "28040&889F&008&0000"
                                                    Logging.Info($"      Extracted device instance: {specificDeviceInstance}");
                                                    break; // Only need one match for correlation
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (!string.IsNullOrEmpty(locationInfoHubId))
                                {
                                    // Method 2: LocationInformation fallback - search all LCDs, check their hub
                                    Logging.Info($"    Using LocationInformation fallback (Method 2): LED hub = '{locationInfoHubId}'");
                                    
                                    // Lists every LCD with this VID/PID and compares each one's
                                    // registry-derived key for equality with the LED's. For
                                    // example, an LED key of Path_1.1.3 matches only an LCD that
                                    // also yields Path_1.1.3.
                                    string lcdQuery = $"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_{_vendorId:X4}&PID_{_productId:X4}%' AND DeviceID LIKE 'USB%'";
                                    Logging.Info($"    WMI Query (Method 2 - LocationInfo): Searching ALL LCD devices to compare LocationInformation");
                                    
                                    using (var lcdSearcher = new ManagementObjectSearcher("root\\CIMV2", lcdQuery))
                                    {
                                        var searchResults = lcdSearcher.Get();
                                        Logging.Info($"    Found {searchResults.Count} total LCD device(s) to check LocationInformation");
                                        
                                        foreach (var lcdDevice in searchResults)
                                        {
                                            var lcdDeviceId = lcdDevice["DeviceID"]?.ToString();
                                            Logging.Info($"      Checking LCD: {lcdDeviceId}");
                                            
                                            if (string.IsNullOrEmpty(lcdDeviceId) || lcdDeviceId.StartsWith("HID"))
                                                continue;
                                                
                                            var lcdLocationHubId = GetHubIdFromLocationInfo(lcdDeviceId);
                                            Logging.Info($"        LCD LocationInformation hub: '{lcdLocationHubId}'");
                                            
                                            // On this path, hubMatches increases only when the
                                            // keys are equal. The loop stops at the first equal
                                            // key that comes with a three-part DeviceID.
                                            if (!string.IsNullOrEmpty(lcdLocationHubId) && lcdLocationHubId == locationInfoHubId)
                                            {
                                                Logging.Info($"        ✓ MATCH! LCD hub '{lcdLocationHubId}' matches LED hub '{locationInfoHubId}'");
                                                hubMatches++;
                                                
                                                var parts = lcdDeviceId.Split('\\');
                                                if (parts.Length >= 3)
                                                {
                                                    specificDeviceInstance = parts[2];
                                                    Logging.Info($"        Extracted device instance: {specificDeviceInstance}");
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                Logging.Info($"        ✗ No match: LCD hub '{lcdLocationHubId}' != LED hub '{locationInfoHubId}'");
                                            }
                                        }
                                    }
                                }
                                
                                // Both conditions are needed. A count with no extracted instance,
                                // or an instance with no count, skips this LCD.
                                if (hubMatches > 0 && !string.IsNullOrEmpty(specificDeviceInstance))
                                {
                                    // Additional verification: Check if LibUSB device properties match the WMI device
                                    Logging.Info($"    Attempting to correlate LibUSB device with WMI instance...");
                                    
                                    // Check if this LibUSB device is likely the one connected to our hub
                                    var deviceMatches = DoesLibUsbDeviceMatchInstance(dev, specificDeviceInstance, deviceIndex);
                                    // Only an explicit port mismatch rejects the device here. When
                                    // data is missing, the helper allows the match.
                                    if (!deviceMatches)
                                    {
                                        Logging.Info($"    ✗ LibUSB/WMI correlation failed - this LCD does not match (Bus:{busNum} Port:{portNum})");
                                        continue; // Skip to next LCD device
                                    }
                                    else
                                    {
                                        Logging.Info($"    ✓ LibUSB/WMI correlation successful (Bus:{busNum} Port:{portNum})");
                                    }
                                    
                                    // Check if this specific LCD device has already been claimed by another LED device
                                    var deviceKey = $"{deviceIndex}_{specificDeviceInstance}";
                                    // The key joins the enumeration position and the WMI instance,
                                    // for example "2_28040&889F&008&0000". The set is static and
                                    // shared across instances and calls, so an LED matched later
                                    // skips an LCD that has already been handed out.
                                    if (_matchedDeviceKeys.Contains(deviceKey))
                                    {
                                        Logging.Warn($"    ✗ LCD Device already claimed by another LED device - deviceKey: {deviceKey}");
                                        Logging.Warn($"    This indicates multiple LED devices are trying to use the same LCD!");
                                        continue; // Skip to next LCD device
                                    }
                                    else
                                    {
                                        Logging.Info($"    LCD Device available (not yet claimed) - proceeding to retrieve serial...");
                                    }
                                    
                                    // Mark this device as claimed to prevent other LED devices from using it
                                    _matchedDeviceKeys.Add(deviceKey);
                                    
                                    // The claim is added before any device I/O and removed in the
                                    // finally below if no serial came back, so only a successful
                                    // read keeps an LCD claimed.
                                    try 
                                    {
                                        var device = dev;
                                        bool deviceOpened = false;
                                        
                                        if (device != null)
                                        {
                                            try
                                            {
                                                // Use TryOpen to avoid exceptions and manage state properly
                                                if (!device.TryOpen())
                                                {
                                                    // This continue still runs the finally below.
                                                    // deviceOpened is false, so nothing is closed, and
                                                    // the claim is released because result is null.
                                                    Logging.Info($"Could not open device");
                                                    continue;
                                                }
                                                
                                                deviceOpened = true;
                                                
                                                var wholeUsbDevice = device as IUsbDevice;
                                                if (wholeUsbDevice != null)
                                                {
                                                    try
                                                    {
                                                        // Configuration 1 is selected and interface 0 is
                                                        // claimed before the control transfers. The
                                                        // interface is released both after a successful
                                                        // exchange and after a failed one.
                                                        wholeUsbDevice.SetConfiguration(1);
                                                        wholeUsbDevice.ClaimInterface(0);
                                                        
                                                        byte[] buf = new byte[5] { 81, 2, 8, 31, 240 };
                                                        byte[] id = new byte[9];

                                                        UsbSetupPacket setup = new UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
                                                        device.ControlTransfer(in setup, buf, 5, buf.Length);
                                                        setup = new UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
                                                        device.ControlTransfer(in setup, buf, 1, buf.Length);
                                                        setup = new UsbSetupPacket(0xC0, 0xB7, 0, 0, 9);
                                                        device.ControlTransfer(in setup, id, 9, id.Length);

                                                        // Same protocol and formatting as GetSerial: nine
                                                        // bytes are read, the first is dropped, and the
                                                        // remaining eight hex pairs are joined with dashes.
                                                        result = string.Join("-", id.Skip(1).Select(x => x.ToString("X2")));
                                                        
                                                        Logging.Info($"    ✓ Successfully retrieved LCD serial: {result}");
                                                        
                                                        wholeUsbDevice.ReleaseInterface(0);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Logging.Error($"    ✗ Error during LCD device communication: {ex.Message}");
                                                        try
                                                        {
                                                            wholeUsbDevice.ReleaseInterface(0);
                                                        }
                                                        catch { /* Ignore release errors */ }
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                // Critical: Always close the USB device to prevent "device already open" errors
                                                if (deviceOpened && device != null)
                                                {
                                                    try
                                                    {
                                                        // The device is closed only if this code opened it
                                                        // and it is still open. Close errors are swallowed
                                                        // so that cleanup cannot replace the result.
                                                        if (device.IsOpen)
                                                        {
                                                            device.Close();
                                                        }
                                                    }
                                                    catch { /* Ignore close errors */ }
                                                }
                                                
                                                // Explicitly release device reference for garbage collection
                                                device = null;
                                                
                                                // Release the claim if no serial was retrieved so the LCD can be matched later
                                                if (result == null)
                                                {
                                                    // result can be null here only when this device gave
                                                    // no serial, because the loop breaks on the first
                                                    // success.
                                                    _matchedDeviceKeys.Remove(deviceKey);
                                                }
                                            }
                                            
                                            // If we got a result, we found our match and can stop searching
                                            if (result != null)
                                            {
                                                Logging.Info($"    Match complete - exiting search loop");
                                                // Breaking keeps the first LCD whose serial was
                                                // read; later devices are not examined.
                                                break;
                                            }
                                            else
                                            {
                                                Logging.Warn($"    Failed to retrieve serial from matched LCD device");
                                            }
                                        }
                                    }
                                    catch (Exception devEx)
                                    {
                                        Logging.Error($"    ✗ USB error during LCD matching: {devEx.Message}");
                                    }
                                }
                                else
                                {
                                    Logging.Info($"    ✗ No hub match or invalid device instance for LCD Device {deviceIndex}");
                                }
                                
                                // Clear device instance for next iteration
                                specificDeviceInstance = null;
                            }
                            else
                            {
                                Logging.Info($"    LCD Device {deviceIndex}: VID/PID mismatch (expected {_vendorId:X4}:{_productId:X4}) - skipping");
                            }
                        }
                    }
                    
                    // Log final result
                    if (result != null)
                    {
                        Logging.Info($"=== SIMLABLCD DEVICE MATCHING END (SUCCESS) ===");
                        Logging.Info($"Final result: LED VID:{ledVid:X4} PID:{ledPid:X4} -> LCD Serial: {result}");
                    }
                    else
                    {
                        // Logs whichever key drove step 2.
                        var hubInfo = !string.IsNullOrEmpty(hubId) ? hubId : locationInfoHubId;
                        Logging.Warn($"=== SIMLABLCD DEVICE MATCHING END (NO MATCH FOUND) ===");
                        Logging.Warn($"No LCD found for LED VID:{ledVid:X4} PID:{ledPid:X4} with hub ID: {hubInfo}");
                    }
                    
                    return result;
                }
                catch (Exception ex) 
                {
                    // An exception in either step ends up here and the method returns null.
                    // Diagnostics run only while the shared context is not yet disposed, and the
                    // lock is still held.
                    Logging.Error("=== SIMLABLCD DEVICE MATCHING END (EXCEPTION) ===");
                    Logging.Error($"Exception in GetMatchingLcdSerial: {ex.Message}");
                    Logging.Error($"Stack trace: {ex.StackTrace}");
                    
                    // Run USB diagnostics to help with debugging
                    try
                    {
                        if (!_isDisposed && UsbContext != null) ResilientUsbFinder.RunDiagnostics(UsbContext);
                    }
                    catch (Exception diagEx)
                    {
                        Logging.Error($"USB diagnostics also failed: {diagEx.Message}");
                    }
                    
                    return null;
                }
            }
        }
        
        /// <summary>
        /// Returns the serial read during the search, so it needs an instance created by
        /// SearchForAvailableDevices.
        /// </summary>
        public override string? GetConnectedSerialNumber()
        {
            return _screen.SerialNumber;
        }
        
        /// <summary>
        /// Compares the LibUSB PortNumber, as text, with the fourth '&amp;' field of the WMI
        /// instance. For "28040&amp;889F&amp;006&amp;0000" that field is "0000", so the LibUSB text
        /// must be exactly "0000" to match. The bus and hub fields are only logged. Returns false
        /// only on that mismatch; any other case returns true, including a device of another type,
        /// missing properties, fewer than four fields or an exception.
        /// </summary>
        private bool DoesLibUsbDeviceMatchInstance(IUsbDevice libUsbDevice, string wmiDeviceInstance, int deviceIndex)
        {
            try
            {
                Logging.Info($"      Correlating Device {deviceIndex}: WMI instance = {wmiDeviceInstance}");
                
                // Parse WMI device instance: "28040&889F&006&0000" -> "{Bus}&{HubID}&{Device}&{Port}"
                var lcdLibUsbDevice = libUsbDevice as LibUsbDotNet.LibUsb.UsbDevice;
                if (lcdLibUsbDevice != null)
                {
                    var busNumberProp = lcdLibUsbDevice.GetType().GetProperty("BusNumber");
                    var portNumberProp = lcdLibUsbDevice.GetType().GetProperty("PortNumber");
                    
                    if (busNumberProp != null && portNumberProp != null)
                    {
                        var lcdLibUsbBus = busNumberProp.GetValue(lcdLibUsbDevice)?.ToString();
                        var lcdLibUsbPort = portNumberProp.GetValue(lcdLibUsbDevice)?.ToString();
                        
                        Logging.Info($"      LibUSB topology: Bus={lcdLibUsbBus} Port={lcdLibUsbPort}");
                        
                        // Parse WMI components
                        var wmiParts = wmiDeviceInstance.Split('&');
                        if (wmiParts.Length >= 4)
                        {
                            var wmiBus = wmiParts[0];   // 28040
                            var wmiHub = wmiParts[1];   // 889F  
                            var wmiPort = wmiParts[3];  // 0000
                            
                            Logging.Info($"      WMI topology: Bus={wmiBus} Hub={wmiHub} Port={wmiPort}");
                            
                            // Primary check: Port must match
                            bool portMatches = (lcdLibUsbPort == wmiPort);
                            
                            if (portMatches)
                            {
                                Logging.Info($"      ✓ Port match: LibUSB port {lcdLibUsbPort} == WMI port {wmiPort}");
                                return true;
                            }
                            else
                            {
                                Logging.Info($"      ✗ Port mismatch: LibUSB port {lcdLibUsbPort} != WMI port {wmiPort}");
                                return false;
                            }
                        }
                        else
                        {
                            Logging.Warn($"      WMI instance parsing failed: Expected 4+ parts, got {wmiParts.Length}");
                        }
                    }
                    else
                    {
                        Logging.Warn($"      LibUSB reflection failed: Could not get BusNumber/PortNumber properties");
                    }
                }
                else
                {
                    Logging.Warn($"      LibUSB device type mismatch: Not a LibUsbDotNet.LibUsb.UsbDevice");
                }
                
                // If we get here, correlation failed somehow - fall back to allowing the match
                Logging.Warn($"      Fallback: Allowing device match (old behavior)");
                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"      Exception during correlation: {ex.Message} - Falling back to allow match");
                return true; // Fall back to old behavior if anything fails
            }
        }
        
        /// <summary>
        /// Reads LocationInformation for the device from
        /// HKLM\SYSTEM\CurrentControlSet\Enum\&lt;DeviceID&gt; and turns it into a key by trying
        /// three patterns in order. Returns null when the key or value is missing, when nothing
        /// parses, or when an exception occurs.
        /// </summary>
        private string GetHubIdFromLocationInfo(string deviceId)
        {
            try
            {
                Logging.Info($"        GetHubIdFromLocationInfo: Querying registry for DeviceID: {deviceId}");
                
                // Convert WMI DeviceID format to registry path under HKLM\SYSTEM\CurrentControlSet\Enum
                var registryPath = $@"SYSTEM\CurrentControlSet\Enum\{deviceId}";
                Logging.Info($"        Registry path: HKLM\\{registryPath}");
                
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (key == null)
                    {
                        Logging.Warn($"        Registry key not found");
                        return null;
                    }
                        
                    var locationInfoValue = key.GetValue("LocationInformation") as string;
                    Logging.Info($"        Raw LocationInformation: '{locationInfoValue}'");
                    
                    if (string.IsNullOrEmpty(locationInfoValue))
                    {
                        Logging.Warn($"        LocationInformation is empty or null");
                        return null;
                    }
                    
                    // Pattern 1: Hub format like "Port_#0009.Hub_#0002" - extract hub
                    System.Text.RegularExpressions.Match hubMatch = System.Text.RegularExpressions.Regex.Match(locationInfoValue, @"Hub_#(\d+)");
                    // Hub_# takes precedence even when a port is also present. For example,
                    // "Port_#0009.Hub_#0002" gives "Hub_#0002".
                    if (hubMatch.Success)
                    {
                        var resultHubId = $"Hub_#{hubMatch.Groups[1].Value}";
                        Logging.Info($"        Extracted hub from LocationInformation: {resultHubId}");
                        return resultHubId;
                    }
                    
                    // Pattern 2: Path format like "1.1.3.2.3.3" or "1.14.3" - extract first three parts as hub identifier
                    var directoryMatch = System.Text.RegularExpressions.Regex.Match(locationInfoValue, @"^(\d+\.\w+\.\d+)");
                    // Anchored at the start of the value and takes three dot-separated fields,
                    // because \w does not match a dot. "1.1.3.2.3.3" gives "Path_1.1.3" and
                    // "1.14.3" gives "Path_1.14.3". Devices deeper under the same first three
                    // levels therefore get equal keys.
                    if (directoryMatch.Success)
                    {
                        var pathBasedHubId = $"Path_{directoryMatch.Groups[1].Value}";
                        Logging.Info($"        Extracted path-based hub ID from LocationInformation: {pathBasedHubId}");
                        return pathBasedHubId;
                    }
                    
                    // Pattern 3: Port-only format like "Port_#0009" - use port as identifier
                    var portMatch = System.Text.RegularExpressions.Regex.Match(locationInfoValue, @"Port_#(\d+)");
                    // A port-only key such as "Port_#0009" compares equal for any devices with the
                    // same port number, whatever hub they sit on.
                    if (portMatch.Success)
                    {
                        Logging.Warn($"        LocationInformation only has Port (no Hub): Port_#{portMatch.Groups[1].Value}");
                        Logging.Warn($"        Cannot reliably match without hub info - will use port-only fallback");
                        return $"Port_#{portMatch.Groups[1].Value}";
                    }
                    
                    Logging.Warn($"        Could not parse LocationInformation format: '{locationInfoValue}'");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"        GetHubIdFromLocationInfo exception: {ex.Message}");
            }
            
            return null;
        }


    }
}
