/*
 * Finds USB devices by vendor and product ID, and logs a USB diagnostic report. SafeFindAll tries
 * the library's FindAll first. If that throws, ManualFindAll lists every device and reads each
 * one's IDs on its own, so one unreadable device does not hide the rest. RunDiagnostics runs five
 * independent sections, each in its own try block, so a failure in one still lets the later
 * sections log their output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Provides resilient USB device enumeration that falls back to manual
    /// scanning when UsbContext.FindAll() fails due to corrupted device
    /// descriptors on one or more hub ports.
    /// </summary>
    public static class ResilientUsbFinder
    {
        /// <summary>
        /// Safely finds all USB devices matching the specified VID/PID, falling
        /// back to a resilient manual enumeration if the primary search fails.
        /// </summary>
        public static List<IUsbDevice> SafeFindAll(UsbContext context, int vid, int pid, string callerName = "")
        {
            // ToList stays inside the try so that errors raised while the results are built also
            // trigger the fallback, not only errors from FindAll itself.
            try
            {
                var finder = new UsbDeviceFinder(vid, pid);
                var collection = context.FindAll(finder);
                return collection.ToList();
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and callerName only tags the log line; the
                // fallback then gets the same context and IDs.
                Logging.Warn($"[ResilientUsbFinder] {callerName}: FindAll failed ({ex.Message}), falling back to manual enumeration");
                return ManualFindAll(context, vid, pid, callerName);
            }
        }

        /// <summary>
        /// Manually enumerates all USB devices and filters by VID/PID,
        /// skipping any devices with corrupted or unreadable descriptors.
        /// </summary>
        private static List<IUsbDevice> ManualFindAll(UsbContext context, int vid, int pid, string callerName)
        {
            // Created before the outer try so the method returns a list, possibly empty, even when
            // listing the devices throws.
            var results = new List<IUsbDevice>();
            try
            {
                var allDevices = context.List();
                Logging.Info($"[ResilientUsbFinder] {callerName}: Manual scan of {allDevices.Count} USB device(s) for VID:{vid:X4} PID:{pid:X4}");

                // Counts devices whose ID reads threw; it is logged once after the loop rather
                // than once per device.
                int skippedCount = 0;
                foreach (IUsbDevice deviceInCollection in allDevices)
                {
                    try
                    {
                        // Attempt to read device descriptor info via the UsbDevice base class
                        int deviceVid = 0;
                        // Both IDs default to 0. A device that is not a UsbDevice, or lacks these
                        // properties, stays at 0/0, so it can match only a request for VID 0 and
                        // PID 0.
                        int devicePid = 0;

                        // Read VendorId/ProductId via reflection when the properties are present
                        var usbBase = deviceInCollection as UsbDevice;
                        if (usbBase != null)
                        {
                            // The properties are looked up by name at run time, so a missing
                            // property gives null here instead of a compile error.
                            Type iface = usbBase.GetType();
                            var vidProp = iface.GetProperty("VendorId");
                            var pidProp = iface.GetProperty("ProductId");
                            // Convert.ToInt32 turns the boxed property value into an int for the
                            // comparison; a null value becomes 0.
                            if (vidProp != null) deviceVid = Convert.ToInt32(vidProp.GetValue(usbBase));
                            if (pidProp != null) devicePid = Convert.ToInt32(pidProp.GetValue(usbBase));
                        }

                        // Both IDs must match; a device with the right vendor but another product
                        // is left out.
                        if (deviceVid == vid && devicePid == pid)
                        {
                            results.Add(deviceInCollection);
                        }
                    }
                    catch (Exception)
                    {
                        // Device descriptor is corrupted — skip it gracefully
                        skippedCount++;
                    }
                }

                // Skipped devices are only reported. They are never added to the results, so
                // callers see just the readable matches.
                if (skippedCount > 0)
                {
                    Logging.Warn($"[ResilientUsbFinder] {callerName}: Skipped {skippedCount} device(s) with unreadable descriptors");
                }

                Logging.Info($"[ResilientUsbFinder] {callerName}: Found {results.Count} matching device(s) via manual scan");
            }
            catch (Exception ex)
            {
                // Reached when listing the devices fails; the caller then gets the matches
                // collected so far, or an empty list if none were collected.
                Logging.Error($"[ResilientUsbFinder] {callerName}: Manual enumeration also failed: {ex.Message}");
            }
            return results;
        }

        /// <summary>
        /// Runs comprehensive USB diagnostics to identify connected AlnoNor
        /// devices, their driver status, port health, and any enumeration issues.
        /// </summary>
        public static string RunDiagnostics(UsbContext context)
        {
            var report = new System.Text.StringBuilder();
            Logging.Info("=== USB DEVICE DIAGNOSTICS START ===");

            // --- 1. System information ---
            try
            {
                Logging.Info($"[UsbDiagnostics] OS: {Environment.OSVersion}");
                // OS bitness and process bitness are logged separately, so a 32-bit process on a
                // 64-bit system shows as "x64, Process: x86".
                Logging.Info($"[UsbDiagnostics] Platform: {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}, Process: {(Environment.Is64BitProcess ? "x64" : "x86")}");
                Logging.Info($"[UsbDiagnostics] CLR: {Environment.Version}");
            }
            catch (Exception ex)
            {
                Logging.Error($"[UsbDiagnostics] System info error: {ex.Message}");
            }

            // --- 2. WMI-based USB controller listing ---
            try
            {
                // The searcher is disposed when this try block ends; every controller's Name,
                // DriverVersion and Status is logged, with "Unknown" or "?" when a field is null.
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_USBController");
                Logging.Info("[UsbDiagnostics] --- USB Host Controllers ---");
                foreach (ManagementObject controller in searcher.Get())
                {
                    string name = controller["Name"]?.ToString() ?? "Unknown";
                    string driver = controller["DriverVersion"]?.ToString() ?? "?";
                    string status = controller["Status"]?.ToString() ?? "?";
                    Logging.Info($"[UsbDiagnostics]   Controller: {name} | Driver: {driver} | Status: {status}");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"[UsbDiagnostics] USB controller query error: {ex.Message}");
            }

            // --- 3. WMI search for known AlnoNor hardware ---
            try
            {
                Logging.Info("[UsbDiagnostics] --- Known AlnoNor Devices (WMI) ---");
                // Each entry is a vendor ID, a product ID (both as four-digit hex text) and a
                // label used only in the log lines.
                var knownDevices = new[] {
                    ("04D8", "E5D3", "RSR LED"),
                    ("04D8", "E5D4", "RSR Button"),
                    ("04D8", "E5DA", "W15 LED"),
                    ("04D8", "E5DB", "W15 Button"),
                    ("04D8", "E677", "DDU5 LED"),
                    ("2ADD", "1005", "AlnonorLCD"),
                    ("C872", "1004", "VoCore"),
                };
                // Each device gets its own try, so a failed query for one entry still lets the
                // others run.
                foreach (var (vid, pid, label) in knownDevices)
                {
                    try
                    {
                        // The % wildcards match the VID/PID pair anywhere in the PnP device ID,
                        // and LIKE 'USB%' keeps only entries under the USB enumerator.
                        string query = $"SELECT DeviceID, Status, Service FROM Win32_PnPEntity WHERE DeviceID LIKE '%VID_{vid}&PID_{pid}%' AND DeviceID LIKE 'USB%'";
                        using var searcher = new ManagementObjectSearcher("root\\CIMV2", query);
                        var results = searcher.Get();
                        // Zero results are logged as "Not connected"; otherwise every matching
                        // instance is logged, so a device plugged in twice shows two lines.
                        if (results.Count == 0)
                        {
                            Logging.Info($"[UsbDiagnostics]   {label} (VID:{vid} PID:{pid}): Not connected");
                        }
                        else
                        {
                            foreach (ManagementObject device in results)
                            {
                                string deviceId = device["DeviceID"]?.ToString() ?? "?";
                                string deviceStatus = device["Status"]?.ToString() ?? "?";
                                // A null Service value is logged as "no driver" rather than "?",
                                // marking a device that has no bound service.
                                string driver = device["Service"]?.ToString() ?? "no driver";
                                Logging.Info($"[UsbDiagnostics]   {label} (VID:{vid} PID:{pid}): {deviceStatus} | Driver: {driver} | {deviceId}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Error($"[UsbDiagnostics]   {label}: WMI query error: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"[UsbDiagnostics] Known device query error: {ex.Message}");
            }

            // --- 4. USB hub information ---
            try
            {
                Logging.Info("[UsbDiagnostics] --- USB Hubs ---");
                // Only the three selected columns are fetched, and only Name and Status are
                // logged.
                using var hubSearcher = new ManagementObjectSearcher("SELECT DeviceID, Name, Status FROM Win32_USBHub");
                foreach (ManagementObject hub in hubSearcher.Get())
                {
                    string name = hub["Name"]?.ToString() ?? "Unknown";
                    string status = hub["Status"]?.ToString() ?? "?";
                    Logging.Info($"[UsbDiagnostics]   Hub: {name} | Status: {status}");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"[UsbDiagnostics] USB hub query error: {ex.Message}");
            }

            // --- 5. LibUsb device enumeration with descriptor health check ---
            try
            {
                var allDevices = context.List();
                Logging.Info($"[UsbDiagnostics] --- LibUSB Device Scan ({allDevices.Count} devices) ---");

                int healthyCount = 0;
                int problematicCount = 0;

                // An index loop is used so each line can show a one-based position, such as
                // "Device 3/7".
                for (int i = 0; i < allDevices.Count; i++)
                {
                    var device = allDevices[i];
                    string deviceLabel = $"Device {i + 1}/{allDevices.Count}";
                    try
                    {
                        // Access device info — this triggers descriptor reading
                        int vid_val = 0, pid_val = 0;
                        string busNum = "?", portNum = "?";

                        var usbDev = device as UsbDevice;
                        // The same name-based reflection as in ManualFindAll, plus bus and port
                        // numbers. Bus and port stay "?" when absent or null.
                        if (usbDev != null)
                        {
                            Type t = usbDev.GetType();
                            var vProp = t.GetProperty("VendorId");
                            var pProp = t.GetProperty("ProductId");
                            var bProp = t.GetProperty("BusNumber");
                            var prtProp = t.GetProperty("PortNumber");
                            if (vProp != null) vid_val = Convert.ToInt32(vProp.GetValue(usbDev));
                            if (pProp != null) pid_val = Convert.ToInt32(pProp.GetValue(usbDev));
                            if (bProp != null) busNum = bProp.GetValue(usbDev)?.ToString() ?? "?";
                            if (prtProp != null) portNum = prtProp.GetValue(usbDev)?.ToString() ?? "?";
                        }

                        // Additional health check: attempt to read device info
                        bool infoOk = false;
                        string? infoError = null;
                        try
                        {
                            // Reading Info is the health test: a device counts as OK only if this
                            // returns a non-null value without throwing.
                            var info = device.Info;
                            infoOk = info != null;
                        }
                        catch (Exception infoEx)
                        {
                            infoError = infoEx.Message;
                        }

                        if (infoOk)
                        {
                            healthyCount++;
                            Logging.Info($"[UsbDiagnostics]   OK   {deviceLabel}: VID:{vid_val:X4} PID:{pid_val:X4} Bus:{busNum} Port:{portNum}");
                        }
                        else
                        {
                            // A null Info with no exception also lands here, and infoError then
                            // stays null, so nothing follows the dash in the log line.
                            problematicCount++;
                            Logging.Error($"[UsbDiagnostics]   FAIL {deviceLabel}: VID:{vid_val:X4} PID:{pid_val:X4} Bus:{busNum} Port:{portNum} - {infoError}");
                        }
                    }
                    catch (Exception descEx)
                    {
                        // Errors from the reflection reads above land here instead, and also count
                        // as problematic.
                        problematicCount++;
                        Logging.Error($"[UsbDiagnostics]   FAIL {deviceLabel}: Cannot read device properties - {descEx.Message}");
                    }
                }

                Logging.Info($"[UsbDiagnostics] LibUSB summary: {healthyCount} healthy, {problematicCount} problematic device(s)");

                // The advice line is written only when at least one device failed either check.
                if (problematicCount > 0)
                {
                    Logging.Warn("[UsbDiagnostics] ADVICE: Problematic device(s) detected. Try unplugging USB devices one at a time to isolate the issue, or run the application as Administrator.");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"[UsbDiagnostics] LibUSB scan error: {ex.Message}");
            }

            Logging.Info("=== USB DEVICE DIAGNOSTICS END ===");
            return report.ToString();
        }
    }
}
