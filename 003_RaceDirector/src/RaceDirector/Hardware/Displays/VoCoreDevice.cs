using LibUsbDotNet;
using LibUsbDotNet.Main;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using LibUsbDotNet.LibUsb;
using Newtonsoft.Json;
using SimDataStruct;
using RaceDirector.Classes;

namespace RaceDirector.Hardware.Displays
{
    /// <summary>
    /// One instance per screen. Only instances from SearchForAvailableDevices or
    /// CreateFromCachedSerial carry a _screen, which Initialise and GetConnectedSerialNumber need.
    /// </summary>
    internal class VoCoreDevice : DisplayDevice
    {
        /// <summary>
        /// Shared by all instances. Once CleanupUsbContext disposes it, _isDisposed makes searches
        /// return an empty list instead of touching the disposed context.
        /// </summary>
        private static readonly UsbContext UsbContext = new UsbContext();
        private static bool _isDisposed = false;

        private uint _vid;
        private uint _pid;
        private Process _displayPlugin;
        private VocoreScreen _screen;

        public VoCoreDevice(uint vid, uint pid)
        {
            _vid = vid;
            _pid = pid;

            // Note: We don't set SharedMemory here because we don't have the serial number yet.
            // It will be set in Initialise() after device search when we have the serial number.
        }

        public override Task<bool> Connect()
        {
            // Only sets the flag and never touches USB, so it always reports success.
            IsConnected = true;

            // Note: We don't call SetDeviceState here to avoid duplicate memory access
            // The device state will be set properly in Initialise() and by SimConnectorManager

            return Task.FromResult<bool>(true);
        }

        public override Task Disconnect()
        {
            try
            {
                IsConnected = false;

                // Shared memory exists only after Initialise ran. Shutdown is written before Close
                // so the final state still reaches the mapping.
                if (SharedMemory != null)
                {
                    StaticData.connected = IsConnected;

                    SetDeviceState(DeviceStatus.Shutdown);

                    SharedMemory.Close();
                }
                else
                {
                    Logging.Warn("VoCoreDevice: Disconnect called but SharedMemory was null (device may not have been fully initialized)");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"VoCoreDevice: Unexpected error in Disconnect: {ex.Message}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Search for VoCore devices and loaded plugins
        /// </summary>
        public override Task<List<DisplayDevice>> SearchForAvailableDevices()
        {
            var deviceList = new List<VocoreScreen>();
            Logging.Info("Start Vocore detection");

            try
            {
                // Stops enumeration on the shared context after CleanupUsbContext has disposed it.
                if (_isDisposed)
                {
                    Logging.Info("VoCoreDevice: USB context disposed, skipping device search");
                    return Task.FromResult(new List<DisplayDevice>());
                }

                var usbDevices = ResilientUsbFinder.SafeFindAll(UsbContext, (int)_vid, (int)_pid, "VoCore Search");
                foreach (var usbDevice in usbDevices)
                {
                    try
                    {
                        // The device must be open for the control transfers below. A device whose
                        // reads throw is logged and left out of the result.
                        usbDevice.Open();

                        // Serial, type and version each run their own three-step transfer
                        // sequence, one after another on the same open device.
                        var serial = GetSerial(usbDevice);
                        var vocoreScreen = new VocoreScreen(usbDevice, serial, GetDeviceType(usbDevice), GetDeviceVersion(usbDevice));

                        usbDevice.Close();

                        Logging.Info("Found Vocore USB device: " + vocoreScreen.SerialNumber);
                        deviceList.Add(vocoreScreen);
                    }
                    catch (Exception x)
                    {
                        Logging.Warn("VoCoreDevice discovery error: " + x.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("SearchForAvailableDevices Vocore error: " + ex);
            }

            // Each readable screen becomes a new instance with the same VID/PID. The list is empty
            // when nothing was found or enumeration failed.
            var devicesFound = deviceList.Select(display => new VoCoreDevice(_vid, _pid)
            {
                _screen = display
            }).Cast<DisplayDevice>().ToList();

            return Task.FromResult(devicesFound);
        }

        /// <summary>
        /// Create a VoCoreDevice from a cached serial number without USB enumeration
        /// This is used when a device needs to be reactivated (e.g., toggled back on)
        /// </summary>
        /// <param name="vid">VID of the device</param>
        /// <param name="pid">PID of the device</param>
        /// <param name="serial">Cached serial number</param>
        /// <returns>VoCoreDevice instance or null if serial not found</returns>
        public static VoCoreDevice CreateFromCachedSerial(uint vid, uint pid, string serial)
        {
            try
            {
                Logging.Info($"VoCoreDevice: Creating device from cached serial {serial}");
                
                // Check the discovered VoCores for the serial number
                var monitoredDevice = DevicePairMatcher.DiscoveredVoCores.FirstOrDefault(vc => vc.SerialNumber == serial);
                // Only serials already in DevicePairMatcher.DiscoveredVoCores can be recreated;
                // any other serial returns null.
                if (monitoredDevice == null)
                {
                    Logging.Error($"VoCoreDevice: No cached VoCore found with serial {serial}");
                    return null;
                }

                // Create a VocoreScreen with the cached information
                // Note: We don't have access to the UsbDevice here, but that's OK for virtual/plugin use
                var vocoreScreen = new VocoreScreen(
                    null, // UsbDevice is not needed for plugin communication
                    serial,
                    VocoreScreen.VocoreType.Unknown, // Will be determined later if needed
                    0 // Version will be determined later if needed
                );

                // Create the VoCoreDevice instance
                var device = new VoCoreDevice(vid, pid)
                {
                    _screen = vocoreScreen
                };
                
                Logging.Info($"VoCoreDevice: Successfully created device for serial {serial}");
                return device;
            }
            catch (Exception ex)
            {
                Logging.Error($"VoCoreDevice: Error creating device from cached serial {serial}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Start plugin to initialise Vocore device
        /// </summary>
        /// <param name="type">Plugin name</param>
        public override async Task<bool> Initialise(string type)
        {
            try
            {
                // Validate screen is initialized
                if (_screen == null || string.IsNullOrEmpty(_screen.SerialNumber))
                {
                    // Instances built by the constructor alone have no _screen. An empty serial
                    // would also give the shared memory no name.
                    Logging.Error("VoCoreDevice: Cannot initialize - screen or serial number is null");
                    return false;
                }

                // Create Shared Memory with proper serial number
                SharedMemory = new MemoryMappedFileManager.SharedMemoryObject<SimDataStruct.StaticDataStruct>(_screen.SerialNumber, false, true, false);
                
                // Set only after SharedMemory is created, matching Disconnect, which touches
                // StaticData only when SharedMemory is non-null.
                StaticData.connected = IsConnected;

                // Subscribe to simulator status changes to update device state
                SimConnectorManager.OnSimulatorStatusChanged += (bool running) =>
                {
                    // Update device state based on simulator status
                    SetDeviceState(running ? DeviceStatus.Running : DeviceStatus.Idle);
                };

                // Set initial device state based on current simulator status
                SetDeviceState(SimConnectorManager.IsSimRunning ? DeviceStatus.Running : DeviceStatus.Idle);

                // Check if the plugin file exists before trying to start it
                if (!System.IO.File.Exists(DisplayPlugin))
                {
                    // Checked before Process.Start so a missing plugin returns false with a log
                    // rather than an exception.
                    Logging.Error($"VoCoreDevice: Display plugin not found at: {DisplayPlugin}");
                    return false;
                }

                Logging.Info($"VoCoreDevice: Starting display plugin: {DisplayPlugin} {type} {_screen.SerialNumber}");

                // Arguments are the plugin type, a space, then the serial, for example "X
                // 01-23-45-67-89-AB-CD-EF". A type containing spaces would split into extra
                // arguments.
                _displayPlugin = await Task.Run(() => Process.Start(DisplayPlugin, type + " " + _screen.SerialNumber));

                // Process.Start can return null when no new process is started.
                if (_displayPlugin == null)
                {
                    Logging.Error("VoCoreDevice: Failed to start display plugin - Process.Start returned null");
                    return false;
                }

                Logging.Info($"VoCoreDevice: Display plugin started, PID: {_displayPlugin.Id}");
                // Responding is sampled once, right after start, so the result reflects only that
                // moment.
                return _displayPlugin.Responding;
            }
            catch (Exception ex)
            {
                Logging.Error($"VoCoreDevice: Initialise failed with exception: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Read the device serial number
        /// </summary>
        /// <param name="usbDevice">Device to query</param>
        private static string GetSerial(IUsbDevice usbDevice)
        {
            // Fixed sequence: a vendor host-to-device request 0xB5 sends this 5-byte command, then
            // vendor device-to-host requests 0xB6 (1 byte) and 0xB7 (9 bytes) read the reply. The
            // order must be kept.
            var buf = new byte[] { 0x51, 0x2, 0x08, 0x1F, 0xF0 };
            var id = new byte[9];

            var setup = new UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
            usbDevice.ControlTransfer(setup, buf, 5, buf.Length);

            setup = new UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
            usbDevice.ControlTransfer(setup, buf, 1, buf.Length);

            setup = new UsbSetupPacket(0xC0, 0xB7, 0, 0, 9);
            usbDevice.ControlTransfer(setup, id, 9, id.Length);

            // The first reply byte is dropped and the other 8 become uppercase hex joined by
            // dashes, for example "01-23-45-67-89-AB-CD-EF".
            return string.Join("-", id.Skip(1).Select(x => x.ToString("X2")));
        }

        /// <summary>
        /// Read the device screen type
        /// </summary>
        /// <param name="usbDevice">Device to query</param>
        private static VocoreScreen.VocoreType GetDeviceType(IUsbDevice usbDevice)
        {
            var buf = new byte[] { 0x51, 0x2, 0x04, 0x1F, 0xFC };
            
            var setup = new UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
            usbDevice.ControlTransfer(setup, buf, 5, buf.Length);

            setup = new UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
            usbDevice.ControlTransfer(setup, buf, 1, buf.Length);

            setup = new UsbSetupPacket(0xC0, 0xB7, 0, 0, 5);
            usbDevice.ControlTransfer(setup, buf, 5, buf.Length);

            // Byte 1 of the reply is cast directly, so values with no named member pass through
            // unchanged.
            return (VocoreScreen.VocoreType)buf[1];
        }

        /// <summary>
        /// Read the device version
        /// </summary>
        /// <param name="usbDevice">Device to query</param>
        private static int GetDeviceVersion(IUsbDevice usbDevice)
        {
            var buf = new byte[] { 0x51, 0x2, 0x04, 0x1F, 0xF8 };
            
            var setup = new UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
            usbDevice.ControlTransfer(setup, buf, 5, buf.Length);

            setup = new UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
            usbDevice.ControlTransfer(setup, buf, 1, buf.Length);

            setup = new UsbSetupPacket(0xC0, 0xB7, 0, 0, 5);
            usbDevice.ControlTransfer(setup, buf, 5, buf.Length);

            // Reads the 4 bytes at indexes 1 to 4 in machine byte order. On little-endian, 01 00
            // 00 00 gives 1.
            return BitConverter.ToInt32(buf, 1);
        }

        /// <summary>
        /// Get connected LCD screen serial number
        /// </summary>
        /// <returns>Get connected screen serial number</returns>
        public override string GetConnectedSerialNumber()
        {
            // Requires _screen; it throws NullReferenceException on an instance built by the
            // constructor alone.
            return _screen.SerialNumber;
        }

        public override async Task<string> GetMatchingLcdSerial(uint ledVid, uint ledPid)
        {
            try
            {
                // Use provided VID/PID directly, with remapping only for DDU5
                uint searchVid = ledVid;
                uint searchPid = ledPid;
                
                if (ledVid == 0x04D8 && ledPid == 0xE5D3)
                {
                    // DDU5 LED device (VID_04D8&PID_E5D3) - remap LCD search to DDU5's known LCD device
                    searchVid = 0x04D8;
                    searchPid = 0xE7FF;
                }
                
                var parentHubId = "";
                
                // Find the device's composite name using the hardware path
                // First, look for any device with PID_E7FF to find the hub prefix
                string anyV1Query = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_04D8&PID_E7FF%' AND DeviceID LIKE 'USB%'";
                // Matches only DeviceIDs starting with USB that contain VID_04D8&PID_E7FF,
                // whatever VID/PID was passed in.
                using (var anySearcher = new ManagementObjectSearcher("root\\CIMV2", anyV1Query))
                {
                    var anyResults = anySearcher.Get();

                    // Look for the primary device first (no MI_ in hardware path)
                    // If found, use it. Only use interface devices if no primary device found.
                    string mainDeviceHubId = "";
                    string interfaceHubId = "";

                    // A later main device overwrites an earlier one, while only the first
                    // interface device is kept as fallback.
                    foreach (ManagementObject anyDevice in anyResults)
                    {
                        var anyDeviceId = anyDevice["DeviceID"]?.ToString();
                        var anyName = anyDevice["Name"]?.ToString();
                        
                        if (!string.IsNullOrEmpty(anyDeviceId))
                        {
                            // Extract hardware path and determine if it's a main device or interface
                            var parts = anyDeviceId.Split('\\');
                            // DeviceID looks like USB\VID_xxxx&PID_xxxx\instance. IDs with fewer
                            // than three segments, or an instance with fewer than two &-fields,
                            // are skipped.
                            if (parts.Length >= 3)
                            {
                                var devicePath = parts[2];
                                var pathParts = devicePath.Split('&');
                                if (pathParts.Length >= 2)
                                {
                                    // The first two &-fields of the instance, for example
                                    // 6&2aa568f4&0&3 gives 6&2aa568f4. This prefix is used below
                                    // to find the VoCore under the same parent.
                                    var hubId = pathParts[0] + "&" + pathParts[1]; // e.g., "6&2aa568f4"
                                    
                                    // Check if this is a main device (no MI_ in path) or interface
                                    if (!anyDeviceId.Contains("&MI_"))
                                    {
                                        // Main device found - use this hub ID
                                        mainDeviceHubId = hubId;
                                    }
                                    else if (string.IsNullOrEmpty(interfaceHubId))
                                    {
                                        // Store the first interface device hub ID as fallback
                                        interfaceHubId = hubId;
                                    }
                                }
                            }
                        }
                    }
                    
                    // Use main device hub ID if available, otherwise use interface device hub ID
                    parentHubId = !string.IsNullOrEmpty(mainDeviceHubId) ? mainDeviceHubId : interfaceHubId;
                }
                
                // No usable E7FF device means null without any USB access.
                if (string.IsNullOrEmpty(parentHubId))
                {
                    return null;
                }
                
                // Search for V2 device with the same hub - simplified query
                string result = null;
                // VID/PID are formatted as four uppercase hex digits, for example 0xC872 gives
                // C872. The hub prefix may appear anywhere in the DeviceID.
                string vocoreQuery = $"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_{_vid:X4}&PID_{_pid:X4}%' AND DeviceID LIKE '%{parentHubId}%'";
                using (var vocoreSearcher = new ManagementObjectSearcher("root\\CIMV2", vocoreQuery))
                {
                    var vocoreResults = vocoreSearcher.Get();
                    // WMI only decides whether to look. The serial returned comes from the first
                    // VoCore enumerated through libusb that opens and answers.
                    if (vocoreResults.Count > 0)
                    {
                        // A local context disposed with this block, independent of the shared
                        // static context and of _isDisposed.
                        using (var context = new UsbContext())
                        {
                            // Use LibUsbDotNet search which returns a list of IUsbDevice
                            var vocoreDevices = ResilientUsbFinder.SafeFindAll(context, (int)_vid, (int)_pid, "VoCore Matching");
                            if (vocoreDevices != null)
                            {
                                foreach (var dev in vocoreDevices)
                                {
                                    if (dev == null) continue;
                                    
                                    try
                                    {
                                        // Open (returns IUsbDevice which is ILibUsbDevice here)
                                        using var device = dev;
                                        // A device that fails to open is skipped. The using
                                        // declaration disposes each device at the end of its
                                        // iteration, including on continue and break.
                                        if (!device.TryOpen())
                                        {
                                            Logging.Info("Could not open device");
                                            continue;
                                        }
                                        
                                        var wholeUsbDevice = device as IUsbDevice;
                                        if (wholeUsbDevice != null)
                                        {
                                            try
                                            {
                                                // Configuration 1 and interface 0 are claimed before
                                                // the transfers. The interface is released on both
                                                // the success and the error path.
                                                wholeUsbDevice.SetConfiguration(1);
                                                wholeUsbDevice.ClaimInterface(0);
                                                
                                                // Same sequence as GetSerial, so the string has the
                                                // same format as serials from device search.
                                                var buf = new byte[] { 0x51, 0x2, 0x08, 0x1F, 0xF0 };
                                                var id = new byte[9];

                                                var setup = new UsbSetupPacket(0x40, 0xB5, 0, 0, 5);
                                                device.ControlTransfer(setup, buf, 5, buf.Length);

                                                setup = new UsbSetupPacket(0xC0, 0xB6, 0, 0, 1);
                                                device.ControlTransfer(setup, buf, 1, buf.Length);

                                                setup = new UsbSetupPacket(0xC0, 0xB7, 0, 0, 9);
                                                device.ControlTransfer(setup, id, 9, id.Length);
                                                
                                                result = string.Join("-", id.Skip(1).Select(x => x.ToString("X2")));
                                                Logging.Info("Found LCD device with serial: " + result);
                                                
                                                wholeUsbDevice.ReleaseInterface(0);
                                                // Stops at the first successful read. result stays
                                                // null if no device answers.
                                                break; // Found our device, exit the loop
                                            }
                                            catch (Exception e)
                                            {
                                                Logging.Info($"Error during device communication: {e}");
                                                try { wholeUsbDevice.ReleaseInterface(0); } catch { }
                                                // Continue to next device on error
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logging.Info($"USB error: {e}");
                                        // Continue to next device
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // No matching device found
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including WMI errors, returns null and is logged at Info level.
                Logging.Info($"Error in GetMatchingLcdSerial: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Cleanup the shared static USB context to prevent app hanging on exit
        /// Call this when the application is shutting down
        /// </summary>
        public static void CleanupUsbContext()
        {
            try
            {
                // Repeated calls do nothing, so the context is never disposed twice.
                if (_isDisposed)
                {
                    Logging.Info("VoCoreDevice: USB context already disposed, skipping cleanup");
                    return;
                }

                // Dispose the static USB context (shared by all VoCoreDevice instances)
                UsbContext.Dispose();
                GC.SuppressFinalize(UsbContext);

                Logging.Info("VoCoreDevice: Static USB context disposed successfully");
                // Set only after Dispose succeeds. If Dispose throws, the flag stays false and
                // later searches still use the context.
                _isDisposed = true;
            }
            catch (Exception e)
            {
                Logging.Error($"VoCoreDevice USB context cleanup error: {e}");
            }
        }
    }
}
