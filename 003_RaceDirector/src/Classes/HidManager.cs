/*
 * Wraps HidSharp to find HID interfaces for a vendor and product id, open a stream to one, write
 * byte buffers to it and dispose it. Failures are logged and returned as null or false rather than
 * thrown, so callers must check the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;
using System.Threading.Tasks;

namespace RaceDirector.Classes;

static class HidManager
{
    /// <summary>
    /// The uint ids are cast to int for HidSharp, and the Where filter runs only when the result is
    /// iterated.
    /// </summary>
    public static IEnumerable<HidDevice> SearchForAvailableDevices(uint vid, uint pid)
    {
        // Keep only the HID interfaces with 64-byte output reports.
        return DeviceList.Local.GetHidDevices((int)vid, (int)pid)
            .Where(d => d.GetMaxOutputReportLength() == 64);
    }

    public static HidStream Connect(HidDevice hidDevice)
    {
        HidStream usbStream = null;
        // Returns null when the device is null or cannot be opened.
        if (hidDevice != null && hidDevice.TryOpen(out usbStream))
        {
            //Setting the HID Stream ReadTimeout to 10 seconds
            usbStream.ReadTimeout = 10000;
            Logging.Info($"Opened device: {hidDevice.GetFriendlyName()} ({hidDevice.VendorID:X4} {hidDevice.ProductID:X4})");
        }
        else
        {
            Logging.Error("Failed to open HID device");
        }

        return usbStream;
    }

    internal static void Disconnect(HidDevice hidDevice, HidStream stream)
    {
        // Only the stream is disposed; the device argument is not used.
        stream?.Dispose();
    }

    /// <summary>
    /// Returns false for a null stream, null or empty data, or any write exception, logging which
    /// case occurred; true means WriteAsync completed.
    /// </summary>
    internal static async Task<bool> SendBytes(HidStream usbStream, byte[] data)
    {
        try
        {
            if (usbStream == null)
            {
                Logging.Error("HidManager: USB stream is null, command ignored");
                return false;
            }

            if (data == null || data.Length == 0)
            {
                Logging.Error("HidManager: Invalid command data, command ignored");
                return false;
            }

            await usbStream.WriteAsync(data, 0, data.Length);
            return true;
        }
        catch (IOException ex)
        {
            Logging.Error($"HidManager: USB I/O error - device may be disconnected: {ex.Message}");
            return false;
        }
        catch (ObjectDisposedException ex)
        {
            Logging.Error($"HidManager: USB stream disposed - device disconnected: {ex.Message}");
            return false;
        }
        catch (TimeoutException ex)
        {
            Logging.Error($"HidManager: USB write timeout - device may be busy: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            Logging.Error($"HidManager: Unexpected USB write error: {ex.Message}");
            return false;
        }
    }

}
