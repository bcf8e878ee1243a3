using LibUsbDotNet;
using LibUsbDotNet.LibUsb;
using LibUsbDotNet.Main;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DDU10Display
{
    /// <summary>
    /// Provides resilient USB device discovery that falls back to manual enumeration
    /// when the standard device search fails.
    /// </summary>
    public static class ResilientUsbFinder
    {
        /// <summary>
        /// Safely finds all USB devices matching the given VID/PID.
        /// First attempts standard enumeration; falls back to manual per-device
        /// probing if the library throws.
        /// </summary>
        public static List<IUsbDevice> SafeFindAll(UsbContext context, int vid, int pid, string callerName = "")
        {
            try
            {
                var finder = new UsbDeviceFinder(vid, pid);
                return context.FindAll(finder).ToList();
            }
            catch (Exception ex)
            {
                // Any exception from FindAll triggers the slower scan, with the caller name logged
                // so the failure can be traced.
                Logging.Warn($"[ResilientUsbFinder] {callerName}: FindAll failed ({ex.Message}), falling back to manual enumeration");
                return ManualFindAll(context, vid, pid, callerName);
            }
        }

        /// <summary>
        /// Manually enumerates all USB devices and checks each one individually,
        /// skipping devices that throw on descriptor access.
        /// </summary>
        private static List<IUsbDevice> ManualFindAll(UsbContext context, int vid, int pid, string callerName)
        {
            var results = new List<IUsbDevice>();

            try
            {
                var allDevices = context.List();
                Logging.Info($"[ResilientUsbFinder] {callerName}: Manual scan of {allDevices.Count} USB device(s) for VID:{vid:X4} PID:{pid:X4}");

                int skipped = 0;
                foreach (var device in allDevices)
                {
                    try
                    {
                        // Read VID/PID from the device via reflection.
                        int deviceVid = 0;
                        int devicePid = 0;

                        // VID and PID stay 0 for devices that are not UsbDevice or lack these
                        // properties, so such devices match only when 0/0 is requested.
                        if (device is UsbDevice usbDevice)
                        {
                            var type = usbDevice.GetType();
                            var vidProp = type.GetProperty("VendorId");
                            var pidProp = type.GetProperty("ProductId");

                            // Convert.ToInt32 accepts whichever integer type the property returns,
                            // e.g. a ushort.
                            if (vidProp != null) deviceVid = Convert.ToInt32(vidProp.GetValue(usbDevice));
                            if (pidProp != null) devicePid = Convert.ToInt32(pidProp.GetValue(usbDevice));
                        }

                        if (deviceVid == vid && devicePid == pid)
                        {
                            results.Add(device);
                        }
                    }
                    catch (Exception)
                    {
                        // Skip devices that throw on descriptor access (e.g., security errors)
                        skipped++;
                    }
                }

                if (skipped > 0)
                {
                    Logging.Warn($"[ResilientUsbFinder] {callerName}: Skipped {skipped} device(s) with unreadable descriptors");
                }

                Logging.Info($"[ResilientUsbFinder] {callerName}: Found {results.Count} matching device(s) via manual scan");
            }
            catch (Exception ex)
            {
                // Never throws. The caller gets an empty or partial list instead.
                Logging.Error($"[ResilientUsbFinder] {callerName}: Manual enumeration also failed: {ex.Message}");
            }

            return results;
        }
    }
}
