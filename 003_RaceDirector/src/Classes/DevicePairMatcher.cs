/*
 * Finds VoCore devices by a fixed VID/PID through LibUsbDotNet, reads each one's serial with
 * vendor control transfers and records its bus and port. LED devices of a given VID/PID are found
 * the same way and paired with a cached VoCore on the same bus whose port differs by a per-type
 * offset, or by ±1 for unknown types. All state is static: a lazily created UsbContext shared by
 * both discovery paths, the VoCore cache that each successful discovery replaces, and a disposed
 * flag. VoCore discovery must run before matching, because matching reads only the cache. After
 * Cleanup, discovery returns empty lists and no new context is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.LibUsb;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Discovers and matches VoCore + LED device pairs via USB port location analysis
    /// </summary>
    public static class DevicePairMatcher
    {
        #region Private Fields - Instance-Based USB Context Management

        /// <summary>
        /// Shared USB context used for discovery
        /// </summary>
        private static UsbContext _discoveryContext = null;


        /// <summary>
        /// Cached VoCore device information from discovery
        /// </summary>
        private static List<USBDeviceInfo> _discoveredVoCores = new List<USBDeviceInfo>();

        /// <summary>
        /// Thread safety guard to prevent usage after disposal
        /// </summary>
        private static bool _isDisposed = false;

        /// <summary>
        /// Known LED device types and the port offset of their VoCore
        /// </summary>
        private static readonly List<DevicePortPattern> _knownPatterns = new List<DevicePortPattern>
        {
            new DevicePortPattern { LedVid = 0x04D8u, LedPid = 0xE7FFu, DeviceName = "RSR", PortOffset = -1 },
            new DevicePortPattern { LedVid = 0x04D8u, LedPid = 0xE677u, DeviceName = "DDU5", PortOffset = 1 }
        };

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns the cached list itself, not a copy, so a caller that changes it changes what
        /// GetMatchingVoCoreSerial sees.
        /// </summary>
        public static List<USBDeviceInfo> DiscoveredVoCores => _discoveredVoCores ?? new List<USBDeviceInfo>();

        #endregion

        #region Device Discovery Methods

        /// <summary>
        /// Discovers VoCore devices using LibUSB for port information.
        /// Only devices matching the VoCore VID/PID are searched.
        /// </summary>
        public static async Task<List<USBDeviceInfo>> DiscoverVoCoresWithLibUsbPorts()
        {
            // The whole run is wrapped so that any unexpected failure yields an empty list instead
            // of an exception, after first trying USB diagnostics.
            try
            {
                // Check disposal state first to prevent acting on a disposed USB discovery context
                if (_isDisposed)
                {
                    Logging.Info("VoCore LibUSB Port Discovery: Skipping discovery - already disposed");
                    // Returning early leaves the existing cache untouched, so matching can still
                    // use the last results.
                    return new List<USBDeviceInfo>();
                }

                Logging.Info("=== VOCORE USB TOPOLOGY DISCOVERY START ===");
                Logging.Info("VoCore LibUSB Port Discovery: Starting discovery process");
                Logging.Info("Searching for VoCore devices: VID:C872 PID:1004");

                // Results are built locally and only published to the cache once the loop
                // finishes, so a fatal error leaves the previous cache in place.
                var discoveredVoCores = new List<USBDeviceInfo>();


                // Creates the shared context on first use; later calls and LED discovery reuse the
                // same instance.
                EnsureUsbContext();

                // Only search for VoCore devices (VID:C872 PID:1004)
                var usbDevices = ResilientUsbFinder.SafeFindAll(_discoveryContext, 0xC872, 0x1004, "VoCore Discovery");
                
                Logging.Info($"VoCore LibUSB Port Discovery: Found {usbDevices.Count} VoCore device(s) for analysis");
                
                for (int i = 0; i < usbDevices.Count; i++)
                {
                    var usbDevice = usbDevices[i];
                    // Tracks whether the finally block still owes a Close, so a device that never
                    // opened, or was already closed, is not closed again.
                    bool wasOpened = false;
                    Logging.Info($"  Processing VoCore Device {i + 1}/{usbDevices.Count}...");
                    
                    try
                    {
                        // The serial is read with control transfers, which need an open handle; a
                        // device that can't be opened is skipped, and only its failure is logged.
                        if (!usbDevice.TryOpen()) 
                        {
                            Logging.Error($"  ✗ VoCore {i + 1}: Could not open device");
                            continue;
                        }
                        wasOpened = true;

                        string serial = GetVoCoreSerial(usbDevice);

                        // The handle is released as soon as the serial is read, so bus and port
                        // are read afterwards from the closed device.
                        usbDevice.Close();
                        wasOpened = false;
 
                        // GetVoCoreSerial returns null when any transfer throws, so such a device
                        // is logged and left out of the cache.
                        if (!string.IsNullOrEmpty(serial))
                        {
                            // If reflection can't read the location, bus and port come back as 0,
                            // so the device is cached at Bus 0 Port 0.
                            var deviceInfo = ExtractDeviceInfo(usbDevice, 0xC872u, 0x1004u, serial);
                            if (deviceInfo != null)
                            {
                                discoveredVoCores.Add(deviceInfo);
                                Logging.Info($"  ✓ VoCore {i + 1}: Serial={deviceInfo.SerialNumber} " +
                                           $"Bus={deviceInfo.BusNumber} Port={deviceInfo.PortNumber}");
                            }
                            else
                            {
                                Logging.Warn($"  ✗ VoCore {i + 1}: Failed to extract device info for serial {serial}");
                            }
                        }
                        else
                        {
                            Logging.Error($"  ✗ VoCore {i + 1}: Could not retrieve serial number");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one device is logged and the loop moves on to the next, so
                        // one faulty VoCore doesn't stop the others from being found.
                        Logging.Error($"  ✗ VoCore {i + 1}: Discovery error: {ex.Message}");
                    }
                    finally
                    {
                        // Only reached with an open handle if an exception happened between
                        // TryOpen and the explicit Close; errors on this Close are swallowed.
                        if (wasOpened && usbDevice.IsOpen)
                        {
                            try { usbDevice.Close(); } catch { }
                        }
                    }
                }

                // The cache is replaced wholesale: unplugged VoCores drop out, and a run that
                // finds none leaves an empty cache.
                _discoveredVoCores = discoveredVoCores;

                Logging.Info($"VoCore LibUSB Port Discovery: Completed with {discoveredVoCores.Count} device(s)");
                
                if (discoveredVoCores.Count > 0)
                {
                    Logging.Info("Discovered VoCore Summary:");
                    foreach (var vc in discoveredVoCores)
                    {
                        Logging.Info($"  - Serial: {vc.SerialNumber}, Bus: {vc.BusNumber}, Port: {vc.PortNumber}");
                    }
                }
                else
                {
                    Logging.Warn("No VoCore devices discovered - port-based matching will fail");
                }
                
                Logging.Info("=== VOCORE USB TOPOLOGY DISCOVERY END ===");
                
                return discoveredVoCores;
            }
            catch (Exception ex)
            {
                // Logs the full exception, including the stack trace, rather than just the
                // message.
                Logging.Error($"VoCore discovery fatal error: {ex}");
                
                // Run diagnostics to understand the stack state
                try 
                {
                    // May create a fresh context here if the failure happened before one existed;
                    // nothing is created once disposed.
                    EnsureUsbContext();
                    if (_discoveryContext != null)
                        ResilientUsbFinder.RunDiagnostics(_discoveryContext);
                }
                catch (Exception diagEx)
                {
                    Logging.Error($"USB diagnostics also failed: {diagEx.Message}");
                }

                // The cache keeps whatever the last successful run stored.
                return new List<USBDeviceInfo>();
            }
        }

        /// <summary>
        /// Discovers LED devices of a specific VID/PID to get their USB port locations
        /// </summary>
        private static List<USBDeviceInfo> DiscoverLEDDevices(uint vid, uint pid)
        {
            try
            {
                // Check disposal state first to prevent acting on a disposed USB discovery context
                if (_isDisposed)
                {
                    // LED discovery stops after Cleanup as well, so
                    // GetMatchingVoCoreSerialByLEDType then reports that no LED devices were
                    // found.
                    Logging.Info("LED discovery: Skipping discovery - already disposed");
                    return new List<USBDeviceInfo>();
                }

                Logging.Info($"=== LED DEVICE DISCOVERY START (VID:{vid:X4} PID:{pid:X4}) ===");
                
                var ledDeviceInfo = new List<USBDeviceInfo>();

                EnsureUsbContext();

                // SafeFindAll takes int IDs, so the unsigned VID and PID are cast.
                var usbDevices = ResilientUsbFinder.SafeFindAll(_discoveryContext, (int)vid, (int)pid, "LED Discovery");

                Logging.Info($"LED discovery: Found {usbDevices.Count} device(s) with VID:{vid:X4} PID:{pid:X4}");

                for (int i = 0; i < usbDevices.Count; i++)
                {
                    var usbDevice = usbDevices[i];
                    Logging.Info($"  Processing LED Device {i + 1}/{usbDevices.Count}...");

                    try
                    {
                        // LED devices are never opened; only their bus and port are read, each
                        // falling back to 0 when unreadable.
                        byte bus = ExtractBusNumber(usbDevice);
                        byte port = ExtractPortNumber(usbDevice);
                        // No serial is read from LED devices, so a synthetic label stands in for
                        // one: VID 04D8, PID E7FF on bus 1, port 3 gives "04D8_E7FF_Bus001_Port3".
                        string identifier = $"{vid:X4}_{pid:X4}_Bus{bus:D3}_Port{port}";

                        // Bus and port are read a second time here and stored in the record; the
                        // label above is kept as its SerialNumber.
                        var deviceInfo = ExtractDeviceInfo(usbDevice, vid, pid, identifier);
                        if (deviceInfo != null)
                        {
                            ledDeviceInfo.Add(deviceInfo);
                            Logging.Info($"  ✓ LED {i + 1}: VID:{deviceInfo.Vid:X4} PID:{deviceInfo.Pid:X4} " +
                                       $"Bus={deviceInfo.BusNumber} Port={deviceInfo.PortNumber}");
                        }
                        else
                        {
                            Logging.Warn($"  ✗ LED {i + 1}: Failed to extract device info (Bus={bus} Port={port})");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one LED device is logged and the loop continues.
                        Logging.Error($"  ✗ LED {i + 1}: Discovery error: {ex.Message}");
                    }
                }

                Logging.Info($"LED discovery: Completed with {ledDeviceInfo.Count} device(s)");
                Logging.Info($"=== LED DEVICE DISCOVERY END (VID:{vid:X4} PID:{pid:X4}) ===");
                return ledDeviceInfo;
            }
            catch (Exception ex)
            {
                Logging.Error($"LED discovery fatal error: {ex}");
                return new List<USBDeviceInfo>();
            }
        }

        /// <summary>
        /// Attempts to determine the VoCore serial number that matches a specific LED device
        /// by analyzing USB port locations and finding the relationship
        /// </summary>
        public static string GetMatchingVoCoreSerial(USBDeviceInfo ledDevice)
        {
            // Returns a VoCore serial, or null when the cache is empty, no VoCore sits at the
            // target port, or anything throws. A null ledDevice throws at the first log line and
            // also ends as null.
            try
            {
                Logging.Info("=== PORT-BASED VOCORE MATCHING START ===");
                Logging.Info($"LED Device: VID:{ledDevice.Vid:X4} PID:{ledDevice.Pid:X4} Serial:{ledDevice.SerialNumber}");
                Logging.Info($"LED Location: Bus={ledDevice.BusNumber} Port={ledDevice.PortNumber}");

                // The property never returns null, so the empty-cache case is what fires when
                // VoCore discovery hasn't run or found nothing.
                if (DiscoveredVoCores == null || DiscoveredVoCores.Count == 0)
                {
                    Logging.Error("Port-based matching: No VoCores available for matching");
                    Logging.Error("=== PORT-BASED VOCORE MATCHING END (NO VOCORES) ===");
                    return null;
                }

                Logging.Info($"Available VoCores for matching: {DiscoveredVoCores.Count}");
                foreach (var vc in DiscoveredVoCores)
                {
                    Logging.Info($"  - Serial: {vc.SerialNumber}, Bus: {vc.BusNumber}, Port: {vc.PortNumber}");
                }

                // Apply the port offset known for this device type
                var pattern = _knownPatterns.FirstOrDefault(p => p.LedVid == ledDevice.Vid && p.LedPid == ledDevice.Pid);
                // Stays null until one of the two lookups below finds a VoCore on the LED's bus.
                USBDeviceInfo matchingVoCore = null;
                
                if (pattern != null)
                {
                    // Target port is the LED port plus the pattern offset: an RSR on port 4
                    // targets port 3, a DDU5 on port 4 targets port 5. The byte cast wraps, so
                    // port 0 with offset -1 targets 255.
                    byte targetVoCorePort = (byte)(ledDevice.PortNumber + pattern.PortOffset);

                    Logging.Info($"Matching pattern found: {pattern.DeviceName}");
                    // The custom format shows the sign explicitly: +1, -1 or 0.
                    Logging.Info($"Port offset: {pattern.PortOffset:+#;-#;0}");
                    Logging.Info($"Target VoCore port: Bus={ledDevice.BusNumber} Port={targetVoCorePort}");
                    
                    // Bus and port must both match; if several cached VoCores share that location,
                    // the first in discovery order wins.
                    matchingVoCore = DiscoveredVoCores.FirstOrDefault(vc => 
                        vc.BusNumber == ledDevice.BusNumber && vc.PortNumber == targetVoCorePort);
                    
                    if (matchingVoCore != null)
                    {
                        Logging.Info($"✓ Match found using pattern: VoCore Serial=" + matchingVoCore.SerialNumber);
                    }
                    else
                    {
                        // A known pattern that misses does not try the adjacent-port fallback;
                        // control falls through to the final null return.
                        Logging.Warn($"✗ No VoCore found at target Bus={ledDevice.BusNumber} Port={targetVoCorePort}");
                    }
                }
                else
                {
                    Logging.Warn($"Unknown device pattern VID:{ledDevice.Vid:X4} PID:{ledDevice.Pid:X4}");
                    Logging.Info("Attempting adjacent port fallback (±1)...");
                    
                    // Fallback: try adjacent ports (-1, +1)
                    byte[] portsToTry = { (byte)(ledDevice.PortNumber - 1), (byte)(ledDevice.PortNumber + 1) };
                    
                    foreach (var port in portsToTry)
                    {
                        Logging.Info($"  Checking adjacent port: Bus={ledDevice.BusNumber} Port={port}");
                        matchingVoCore = DiscoveredVoCores.FirstOrDefault(vc =>
                            vc.BusNumber == ledDevice.BusNumber && vc.PortNumber == port);
                        
                        if (matchingVoCore != null)
                        {
                            Logging.Info($"  ✓ Fallback successful - VoCore found on adjacent Port {port}");
                            break;
                        }
                        else
                        {
                            Logging.Info($"  ✗ No VoCore on Port {port}");
                        }
                    }
                    
                    // Unknown types return here on failure, so the final else below is only
                    // reached from a known pattern that missed.
                    if (matchingVoCore == null)
                    {
                        Logging.Error($"Fallback failed: No VoCore found on adjacent ports");
                        Logging.Error("=== PORT-BASED VOCORE MATCHING END (FAILED) ===");
                        return null;
                    }
                }
                
                // Any match found by either branch ends here.
                if (matchingVoCore != null)
                {
                    Logging.Info("=== PORT-BASED VOCORE MATCHING END (SUCCESS) ===");
                    Logging.Info($"Final result: LED {ledDevice.SerialNumber} → VoCore {matchingVoCore.SerialNumber}");
                    return matchingVoCore.SerialNumber;
                }
                else
                {
                    Logging.Error($"No VoCore match found for LED {ledDevice.SerialNumber}");
                    Logging.Error("=== PORT-BASED VOCORE MATCHING END (FAILED) ===");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Port-based matching error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Gets the matching VoCore serial for any LED device of a specific type by discovering the LED device first
        /// </summary>
        public static string GetMatchingVoCoreSerialByLEDType(uint ledVid, uint ledPid)
        {
            // A fresh LED scan runs on every call, but the VoCore side comes only from the cache
            // of the last VoCore discovery.
            try
            {
                // First discover the LED device to get its port information
                var ledDevices = DiscoverLEDDevices(ledVid, ledPid);
                // DiscoverLEDDevices returns empty, not null, on errors and after Cleanup, so this
                // is the branch those cases take.
                if (ledDevices == null || ledDevices.Count == 0)
                {
                    Logging.Error($"No LED devices found with VID:{ledVid:X4} PID:{ledPid:X4}");
                    return null;
                }

                // Use the first LED device found
                var ledDevice = ledDevices.First();
                // Only the first LED device in enumeration order is matched; any further devices
                // of the same type are ignored.
                return GetMatchingVoCoreSerial(ledDevice);
            }
            catch (Exception ex)
            {
                Logging.Error($"GetMatchingVoCoreSerialByLEDType error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// USB device discovery cleanup method for disposal
        /// </summary>
        public static void Cleanup()
        {
            try
            {
                // Repeated calls are harmless: after the first successful cleanup, later calls
                // only log and return.
                if (_isDisposed)
                {
                    Logging.Info("VoCore LibUSB Port Discovery: Already disposed, skipping cleanup");
                    return;
                }

                if (_discoveryContext != null)
                {
                    // Releases the shared context; SuppressFinalize then stops the context's
                    // finalizer from running on the already disposed object.
                    _discoveryContext.Dispose();
                    GC.SuppressFinalize(_discoveryContext);
                    // Clearing the reference means no other path can reach the disposed context.
                    _discoveryContext = null;
                    Logging.Info("VoCore LibUSB Port Discovery: Cleaned up persistent USB context");
                }

                // The flag is only set after the context is gone and is never reset here, so
                // discovery stays off for the rest of the process. The VoCore cache is not
                // cleared, so matching keeps working from the last results.
                _isDisposed = true;
            }
            catch (Exception ex)
            {
                // If Dispose throws, the flag stays false, so a later Cleanup call will try again.
                Logging.Error($"VoCore LibUSB Port Discovery cleanup error: {ex}");
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Extracts device info from LibUSB device (port info is only available from LibUSB)
        /// </summary>
        private static USBDeviceInfo ExtractDeviceInfo(IUsbDevice usbDevice, uint vid, uint pid, string serial)
        {
            // The bus and port helpers catch their own errors and return 0, so this catch mainly
            // guards object construction.
            try
            {
                return new USBDeviceInfo
                {
                    Vid = vid,
                    Pid = pid,
                    SerialNumber = serial,
                    BusNumber = ExtractBusNumber(usbDevice),
                    PortNumber = ExtractPortNumber(usbDevice)
                };
            }
            catch (Exception ex)
            {
                Logging.Error($"Device info extraction error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Extracts bus number from LibUSB device
        /// </summary>
        private static byte ExtractBusNumber(IUsbDevice usbDevice)
        {
            try
            {
                // Only a concrete UsbDevice is examined, and only through reflection on a property
                // named BusNumber; any other IUsbDevice gets 0.
                if (usbDevice is UsbDevice device)
                {
                    System.Reflection.PropertyInfo busProperty = device.GetType().GetProperty("BusNumber");
                    if (busProperty != null)
                    {
                        var val = busProperty.GetValue(device);
                        // The value goes through ToString and byte.TryParse, so a null,
                        // non-numeric or out-of-range value (above 255) yields 0.
                        if (byte.TryParse(val?.ToString(), out byte bus))
                            return bus;
                    }
                }
            }
            catch
            {
                // Fallback if reflection fails
            }
            
            // 0 is the "unknown" result and is stored as a real bus number, so it can still equal
            // another device's unknown bus during matching.
            return 0;
        }

        /// <summary>
        /// Extracts port number from LibUSB device
        /// </summary>
        private static byte ExtractPortNumber(IUsbDevice usbDevice)
        {
            try
            {
                // Same reflection approach as ExtractBusNumber, reading a property named
                // PortNumber.
                if (usbDevice is UsbDevice device)
                {
                    System.Reflection.PropertyInfo portProperty = device.GetType().GetProperty("PortNumber");
                    if (portProperty != null)
                    {
                        var val = portProperty.GetValue(device);
                        // Parsing through text accepts any property type whose string form is a
                        // number from 0 to 255.
                        if (byte.TryParse(val?.ToString(), out byte port))
                            return port;
                    }
                }
            }
            catch
            {
                // Fallback if reflection fails
            }
            
            // 0 is also the "unknown" port, which matching treats like any other port number.
            return 0;
        }


        /// <summary>
        /// Gets VoCore device serial number using vendor control command
        /// </summary>
        private static string GetVoCoreSerial(IUsbDevice usbDevice)
        {
            try
            {
                byte[] sendBuffer = { 0x51, 0x02, 0x08, 0x1F, 0xF0 };
                // Three vendor transfers run in a fixed order: a host-to-device request 0xB5 sends
                // the 5-byte command, a device-to-host request 0xB6 reads 1 byte into the command
                // buffer, then request 0xB7 reads 9 bytes into this buffer.
                byte[] recvBuffer = new byte[9];

                // Vendor request to get serial number
                var sendPacket = new LibUsbDotNet.Main.UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
                // The byte counts these transfers return are not checked, so any reply bytes the
                // device doesn't fill stay zero and still become part of the serial.
                usbDevice.ControlTransfer(sendPacket, sendBuffer, 5, sendBuffer.Length);

                sendPacket = new LibUsbDotNet.Main.UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
                usbDevice.ControlTransfer(sendPacket, sendBuffer, 1, sendBuffer.Length);

                sendPacket = new LibUsbDotNet.Main.UsbSetupPacket(0xC0, 0xB7, 0, 0, 9);
                // For a reply 00 01 02 03 04 05 06 07 08, skipping the first byte and joining the
                // rest as two-digit uppercase hex gives "01-02-03-04-05-06-07-08".
                usbDevice.ControlTransfer(sendPacket, recvBuffer, 9, recvBuffer.Length);

                // Skip the first byte, remaining bytes are the serial
                return string.Join("-", recvBuffer.Skip(1).Select(x => x.ToString("X2")));
            }
            catch (Exception ex)
            {
                // The caller logs a missing serial and leaves the device out.
                Logging.Error($"VoCore serial extraction error: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Ensures USB context is available and not disposed
        /// </summary>
        private static void EnsureUsbContext()
        {
            // Once disposed, the context stays null; both discovery paths check the flag first, so
            // they never reach SafeFindAll with it.
            if (_isDisposed)
            {
                Logging.Error("VoCore LibUSB Port Discovery: Cannot create USB context - already disposed");
                return;
            }

            // The context is created once and shared by VoCore discovery, LED discovery and
            // diagnostics until Cleanup disposes it.
            if (_discoveryContext == null)
            {
                _discoveryContext = new UsbContext();
            }
        }

        #endregion
    }

}
