/*
 * Finds USB devices and works out which hub each one hangs from. A WMI query returns the Plug and
 * Play device IDs whose text contains a given VID and PID as four-digit hex. For objects from a
 * USB library, USBTopologyDiscovery reads public properties by reflection and matches them by
 * name. It fills a UsbDeviceTopology with bus, address, port bytes and a parent hub object, then
 * builds port path and hub ID strings from these. FindRelatedDevicesOnSameHub runs that extraction
 * over a device array, takes the last entry matching the target VID and PID, and keeps every
 * device that AreDevicesOnSameHub pairs with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Management;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Reflection;
using System.Diagnostics;

namespace RaceDirector.Classes
{
    internal static class UsbManager
    {
        /// <summary>
        /// The LIKE pattern holds vid and pid as uppercase four-digit hex, so VID 0x1234 and PID
        /// 0xAB give '%1234%00AB%', matching any present device whose DeviceID contains both in
        /// that order.
        /// </summary>
        public static string[] FindDevicesByVidPid(uint vid, uint pid)
        {
            // Use WMI to find devices with matching VID/PID
            string wmiQuery = $"SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE '%{vid:X4}%{pid:X4}%' AND Present = true";

            using (var searcher = new ManagementObjectSearcher(wmiQuery))
            using (var collection = searcher.Get())
            {
                // The array is sized from the collection count so each returned object fills one
                // slot; no match yields an empty array rather than null.
                var devicePaths = new string[collection.Count];
                int index = 0;

                foreach (ManagementObject device in collection)
                {
                    devicePaths[index] = device["DeviceID"].ToString();
                    index++;
                }

                return devicePaths;
            }
        }
    }

    // USB Topology Discovery for LibUsb devices
    public class UsbDeviceTopology
    {
        public ushort VendorId { get; set; }
        public ushort ProductId { get; set; }
        public int BusNumber { get; set; }
        public int DeviceAddress { get; set; }
        /// <summary>
        /// Taken from a byte-array property whose name contains Port; the fallback hub ID uses all
        /// but the last entry.
        /// </summary>
        public byte[] PortNumbers { get; set; }
        /// <summary>
        /// Set only when both bus and address are above zero, in the form Bus001:Addr005.
        /// </summary>
        public string PortPath { get; set; }
        /// <summary>
        /// Compared case-insensitively by AreDevicesOnSameHub; stays null when neither a parent hub
        /// nor a positive bus number was found.
        /// </summary>
        public string HubId { get; set; }
        /// <summary>
        /// Holds the value of the last non-null property named with Parent or Hub, and is compared
        /// with Equals as the last resort when matching hubs.
        /// </summary>
        public object ParentHub { get; set; }
        public object LibUsbDevice { get; set; }
    }

    public class USBTopologyDiscovery
    {
        // Extract topology information from LibUsbDevice object using reflection
        public static UsbDeviceTopology ExtractTopologyFromLibUsbDevice(object libUsbDevice, ushort targetVid, ushort targetPid)
        {
            // Null input gives null rather than an empty topology.
            if (libUsbDevice == null) return null;

            // VID and PID are copied from the arguments, not read from the object, so the result
            // reports whatever the caller passed.
            var topology = new UsbDeviceTopology
            {
                VendorId = targetVid,
                ProductId = targetPid,
                LibUsbDevice = libUsbDevice
            };

            var libUsbType = libUsbDevice.GetType();

            // Properties to look for in LibUsbDevice
            var properties = libUsbType.GetProperties();

            Debug.WriteLine($"Discovering topology for VID:0x{targetVid:X4}, PID:0x{targetPid:X4}");
            Debug.WriteLine($"Found {properties.Length} properties on LibUsbDevice");

            // Each property goes through the if chain in order, so a name that matches an earlier
            // branch never reaches a later one; a HubPort property holding a byte array becomes
            // port numbers, not the parent hub.
            foreach (var prop in properties)
            {
                // The per-property try means a throwing getter, or a value Convert cannot turn
                // into an int, skips only that property.
                try
                {
                    var value = prop.GetValue(libUsbDevice);

                    Debug.WriteLine($"Property: {prop.Name} = {value}");

                    if (value == null) continue;

                    // Extract USB bus topology information
                    if (prop.Name == "BusNumber")
                    {
                        topology.BusNumber = Convert.ToInt32(value);
                        Debug.WriteLine($"  -> BusNumber: {topology.BusNumber}");
                    }
                    else if (prop.Name == "Address")
                    {
                        topology.DeviceAddress = Convert.ToInt32(value);
                        Debug.WriteLine($"  -> DeviceAddress: {topology.DeviceAddress}");
                    }
                    else if (prop.Name.Contains("Port") && value is byte[] portBytes)
                    {
                        topology.PortNumbers = portBytes;
                        Debug.WriteLine($"  -> PortNumbers: [{string.Join(", ", portBytes)}]");
                    }
                    else if (prop.Name.Contains("Parent") || prop.Name.Contains("Hub"))
                    {
                        // A later matching property overwrites an earlier one, so the last
                        // non-null Parent or Hub value wins.
                        topology.ParentHub = value;
                        Debug.WriteLine($"  -> ParentHub: {value}");

                        // If parent is available, try to extract more details
                        if (value != null)
                        {
                            // Only writes the hub's port arrays to debug output; no topology field
                            // changes.
                            ExtractParentHubDetails(value);
                        }
                    }
                    else if (prop.Name.Contains("Path") || prop.Name.Contains("Tree") ||
                             prop.Name.Contains("Descriptor") || prop.Name.Contains("Config"))
                    {
                        // Explore nested objects for topology info
                        if (value != null && value.GetType().IsClass && value.GetType() != typeof(string))
                        {
                            Debug.WriteLine($"  -> Exploring nested object: {value.GetType().Name}");
                            // Starts at depth 1; like the hub walk, this only produces debug
                            // output and sets nothing on the topology.
                            ExploreNestedObject(value, prop.Name, 1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"  -> Error reading property {prop.Name}: {ex.Message}");
                }
            }

            // Construct port path and hub ID from available info
            if (topology.BusNumber > 0 && topology.DeviceAddress > 0)
            {
                // Both numbers are zero-padded to three digits, so bus 1 and address 5 give
                // Bus001:Addr005; a zero in either leaves PortPath null.
                topology.PortPath = $"Bus{topology.BusNumber:D3}:Addr{topology.DeviceAddress:D3}";
            }

            // Try to extract hub ID from parent hub object
            if (topology.ParentHub != null)
            {
                // A parent object decides the hub ID even when BusNumber is still 0, which then
                // shows as Bus000 in the result.
                topology.HubId = ExtractHubIdFromParent(topology.ParentHub, topology.BusNumber);
            }
            else
            {
                // Fallback: use bus number as hub ID
                if (topology.BusNumber > 0)
                {
                    // The last port byte is dropped, so bus 2 with ports [1, 4, 3] gives
                    // Bus002_Hub_Port[1.4], while a single port gives Bus002_Hub_Port[].
                    topology.HubId = topology.PortNumbers != null && topology.PortNumbers.Length > 0
                        ? $"Bus{topology.BusNumber:D3}_Hub_Port[{string.Join(".", topology.PortNumbers.Take(topology.PortNumbers.Length - 1))}]"
                        : $"Bus{topology.BusNumber:D3}_Hub";
                }
            }

            Debug.WriteLine($"Constructed Topology: PortPath={topology.PortPath}, HubId={topology.HubId}");

            return topology;
        }

        // Explore nested objects recursively to find port-related information
        private static void ExploreNestedObject(object obj, string propertyName, int depth)
        {
            // Depths 1 to 3 are read, so at most three nested levels are visited, which also
            // bounds the walk when objects refer back to each other.
            if (obj == null || depth > 3) return; // Limit recursion depth

            try
            {
                var objType = obj.GetType();
                var nestedProperties = objType.GetProperties();

                foreach (var prop in nestedProperties)
                {
                    try
                    {
                        var value = prop.GetValue(obj);

                        // Every property is read, but only names containing Port, Path, Parent or
                        // Hub are logged or followed.
                        if (prop.Name.Contains("Port") || prop.Name.Contains("Path") || prop.Name.Contains("Parent") || prop.Name.Contains("Hub"))
                        {
                            Debug.WriteLine($"{new string(' ', depth * 2)}Nested Property: {prop.Name} = {value}");

                            if (value is byte[] portPath)
                            {
                                Debug.WriteLine($"{new string(' ', depth * 2)}FOUND PORT PATH BYTES: [{string.Join(", ", portPath)}]");
                            }
                            else if (value != null && value.GetType().IsClass && value.GetType() != typeof(string))
                            {
                                // Recurses into any class-typed value other than a string; byte
                                // arrays were already caught and logged by the branch above.
                                ExploreNestedObject(value, prop.Name, depth + 1);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore reflection errors for nested properties
                    }
                }
            }
            catch (Exception)
            {
                // Ignore reflection errors
            }
        }

        // Extract detailed information from parent hub object
        private static void ExtractParentHubDetails(object parentHub)
        {
            // Failures are only logged, so the caller's property loop carries on.
            try
            {
                var hubType = parentHub.GetType();
                var hubProperties = hubType.GetProperties();

                Debug.WriteLine($"  Exploring Parent Hub: {hubType.Name}");

                foreach (var prop in hubProperties)
                {
                    try
                    {
                        var value = prop.GetValue(parentHub);

                        if (prop.Name.Contains("Port") && value is byte[] portArray)
                        {
                            Debug.WriteLine($"    Hub Port Numbers: [{string.Join(", ", portArray)}]");
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"    Error exploring parent hub: {ex.Message}");
            }
        }

        // Extract hub ID from parent hub object
        private static string ExtractHubIdFromParent(object hubObject, int busNumber)
        {
            // Null yields the plain form, e.g. Bus003_Hub.
            if (hubObject == null) return $"Bus{busNumber:D3}_Hub";

            // With no integral Address property, the ID falls back to the hub object's hash code
            // reduced to 0–999, so two devices match only when their hub objects give the same
            // hash; if GetHashCode returns int.MinValue, Math.Abs throws and the catch returns the
            // plain form.
            try
            {
                var hubType = hubObject.GetType();
                var props = hubType.GetProperties();

                // Look for common hub identification properties
                foreach (var prop in props)
                {
                    // A getter that throws here is not caught per property; it ends the scan and
                    // the catch returns the plain Bus###_Hub form.
                    var value = prop.GetValue(hubObject);
                    if (value == null) continue;

                    // The first integral Address-named property decides the ID, padded to two
                    // digits: bus 1 with hub address 7 gives Bus001_Hub07.
                    if (prop.Name.Contains("Address"))
                    {
                        if (IsNumericType(value))
                        {
                            return $"Bus{busNumber:D3}_Hub{Convert.ToInt32(value):D2}";
                        }
                    }
                }

                // Fallback: use hub object hash
                return $"Bus{busNumber:D3}_Hub{(Math.Abs(hubObject.GetHashCode()) % 1000):D3}";
            }
            catch
            {
                return $"Bus{busNumber:D3}_Hub";
            }
        }

        /// <summary>
        /// Only integral types count; floating-point values, decimals and strings are rejected, so
        /// such properties are skipped.
        /// </summary>
        private static bool IsNumericType(object value)
        {
            return value is byte || value is sbyte || value is short || value is ushort ||
                   value is int || value is uint || value is long || value is ulong;
        }

        // Check whether two devices are connected to the same hub
        public static bool AreDevicesOnSameHub(UsbDeviceTopology device1, UsbDeviceTopology device2)
        {
            // A missing device never matches.
            if (device1 == null || device2 == null) return false;

            // Compare hub IDs first (most reliable)
            if (!string.IsNullOrEmpty(device1.HubId) && !string.IsNullOrEmpty(device2.HubId))
            {
                // When both have a hub ID, that comparison alone decides, so Bus001_Hub07 and
                // Bus001_Hub_Port[1] differ even though they share a bus.
                return device1.HubId.Equals(device2.HubId, StringComparison.OrdinalIgnoreCase);
            }

            // Fallback: compare bus numbers
            if (device1.BusNumber > 0 && device2.BusNumber > 0)
            {
                // Reached when either hub ID is empty; a shared positive bus number alone is then
                // enough.
                return device1.BusNumber == device2.BusNumber;
            }

            // Last resort: Compare parent hubs
            if (device1.ParentHub != null && device2.ParentHub != null)
            {
                // Uses the library object's Equals, which is reference identity unless its type
                // overrides it.
                return device1.ParentHub.Equals(device2.ParentHub);
            }

            return false;
        }

        // Scan all USB devices to discover topology relationships
        public static List<UsbDeviceTopology> FindRelatedDevicesOnSameHub(object[] libUsbDevices, ushort targetVid, ushort targetPid)
        {
            // Collects every extracted topology; the filter below narrows it.
            var relatedDevices = new List<UsbDeviceTopology>();
            UsbDeviceTopology targetDevice = null;

            // First pass: extract topology for all LibUsb-discovered devices
            foreach (var device in libUsbDevices)
            {
                // Here VID and PID come from the device's own properties, so matching the target
                // depends on those reads.
                var topology = ExtractTopologyFromAnyDevice(device);
                if (topology != null)
                {
                    relatedDevices.Add(topology);

                    // Identify our target device
                    if (topology.VendorId == targetVid && topology.ProductId == targetPid)
                    {
                        // Later matches overwrite earlier ones, so with two identical devices the
                        // last one becomes the target.
                        targetDevice = topology;
                    }
                }
            }

            // The target itself stays in the result whenever it has a hub ID or a positive bus
            // number, since it then compares equal to itself.
            if (targetDevice != null)
            {
                // Second pass: find devices on the same hub
                return relatedDevices.Where(t => AreDevicesOnSameHub(targetDevice, t)).ToList();
            }

            // No target among the devices gives an empty list, not null.
            return new List<UsbDeviceTopology>();
        }

        // Helper to extract topology from any device type
        private static UsbDeviceTopology ExtractTopologyFromAnyDevice(object libUsbDevice)
        {
            if (libUsbDevice == null) return null;

            // Try to extract VID/PID first
            ushort vid = 0, pid = 0;

            try
            {
                var libUsbType = libUsbDevice.GetType();
                var properties = libUsbType.GetProperties();

                // For each pair the last integral property whose name contains Vendor/VID or
                // Product/PID wins; a missing one leaves 0, and a value above 65535 makes Convert
                // throw so the device is dropped.
                foreach (var prop in properties)
                {
                    var value = prop.GetValue(libUsbDevice);
                    if (value == null) continue;

                    if ((prop.Name.Contains("Vendor") || prop.Name.Contains("VID")) && IsNumericType(value))
                    {
                        vid = Convert.ToUInt16(value);
                    }
                    else if ((prop.Name.Contains("Product") || prop.Name.Contains("PID")) && IsNumericType(value))
                    {
                        pid = Convert.ToUInt16(value);
                    }
                }

                return ExtractTopologyFromLibUsbDevice(libUsbDevice, vid, pid);
            }
            catch
            {
                // Any reflection or conversion failure drops this device from the scan.
                return null;
            }
        }

        // Format topology info for display
        public static string GetTopologyInfoString(UsbDeviceTopology topology)
        {
            if (topology == null) return "Invalid topology";

            // Newline-separated text; a missing path or hub ID shows as Unknown, and the port line
            // appears only when ports were found.
            return $"VID: 0x{topology.VendorId:X4}, PID: 0x{topology.ProductId:X4}\n" +
                   $"Port Path: {topology.PortPath ?? "Unknown"}\n" +
                   $"Hub ID: {topology.HubId ?? "Unknown"}\n" +
                   $"Bus: {topology.BusNumber}, Address: {topology.DeviceAddress}" +
                   (topology.PortNumbers != null && topology.PortNumbers.Length != 0 ? $"\nPort Numbers: [{string.Join(", ", topology.PortNumbers)}]" : "");
        }
    }

    // Information about a USB device
    public class UsbDeviceInfo
    {
        public string DeviceInstanceId { get; set; }

        public string DevicePath { get; set; }

        public string HardwareId { get; set; }

        public string Description { get; set; }

        public uint Vid { get; set; }

        public uint Pid { get; set; }

        public string HubId { get; set; }

        /// <summary>
        /// Single-line summary with VID and PID as at least four uppercase hex digits; null HubId
        /// or Description print as empty.
        /// </summary>
        public override string ToString()
        {
            return $"VID:{Vid:X4} PID:{Pid:X4} Hub:{HubId} Desc:{Description}";
        }
    }
}
