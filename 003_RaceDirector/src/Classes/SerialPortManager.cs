/*
 * Finds and drives serial ports for USB devices. GetCOMPortsFromVIDPID walks the Windows
 * device-enumeration registry for keys whose name starts with a given VID and PID, reads each
 * instance's PortName, and keeps only names the serial library currently lists. Connect opens a
 * caller-owned SerialPortStream and applies 8N1 settings, and Disconnect closes it. ReadString and
 * SendBytes then work on a port that is already open. The class holds no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using RJCP.IO.Ports;

namespace RaceDirector.Classes;

static class SerialPortManager
{
    internal static List<string> GetCOMPortsFromVIDPID(uint VID, uint PID)
    {
        // formatted vid pid
        string FormattedVIDPID = $@"^VID_{VID:X4}.PID_{PID:X4}";
        Regex rx = new Regex(FormattedVIDPID, RegexOptions.IgnoreCase);

        List<string> comports = new List<string>();

        try
        {
            using (RegistryKey rk1 = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum"))
            {
                // A missing Enum key gives an empty list, not an error.
                if (rk1 == null) return comports;

                // SerialPortStream.GetPortNames() is expensive; call it at most once per invocation.
                string[] availablePorts = null;

                // Walks four levels: enumerator, hardware-id key, device instance, then its Device
                // Parameters subkey, which holds PortName.
                foreach (string s1 in rk1.GetSubKeyNames())
                {
                    using (RegistryKey rk2 = rk1.OpenSubKey(s1))
                    {
                        if (rk2 == null) continue;
                        foreach (string s2 in rk2.GetSubKeyNames())
                        {
                            // The hardware-id filter is applied before opening the subkey, so
                            // unrelated devices are never opened.
                            if (!rx.IsMatch(s2)) continue;
                            using (RegistryKey rk3 = rk2.OpenSubKey(s2))
                            {
                                if (rk3 == null) continue;
                                foreach (string s3 in rk3.GetSubKeyNames())
                                {
                                    using (RegistryKey rk4 = rk3.OpenSubKey(s3))
                                    {
                                        if (rk4 == null) continue;
                                        using (RegistryKey rk5 = rk4.OpenSubKey("Device Parameters"))
                                        {
                                            if (rk5 == null) continue;
                                            string portName = rk5.GetValue("PortName") as string;
                                            if (string.IsNullOrEmpty(portName)) continue;
                                            // The port list is fetched only once a candidate
                                            // PortName turns up. If nothing matches, it is never
                                            // requested.
                                            if (availablePorts == null) availablePorts = SerialPortStream.GetPortNames();
                                            // Names the serial library does not currently report
                                            // are skipped, so registry entries for a device that
                                            // is not attached are dropped. Duplicates are not
                                            // removed.
                                            if (availablePorts.Contains(portName)) comports.Add(portName);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Whatever ports were collected before the exception are still returned.
            Logging.Error($"SerialPortManager: Error enumerating COM ports: {e.Message}");
        }

        return comports;
    }

    /// <summary>
    /// Returns true only if the port reports open after configuration. Any exception is logged with
    /// its stack trace and gives false. The caller must have set PortName beforehand.
    /// </summary>
    internal static bool Connect(SerialPortStream serialPort, int baudRate)
    {
        try
        {
            // Always close first to clean up stale state from previous failed connections
            if (serialPort.IsOpen)
            {
                Logging.Warn($"SerialPortManager: Port {serialPort.PortName} already open, closing first to reset state");
                try
                {
                    // A failure here is only logged, and Open is still attempted afterwards.
                    serialPort.Close();
                    // Give the COM driver time to fully release the port
                    System.Threading.Thread.Sleep(300);
                }
                catch (Exception ex)
                {
                    Logging.Warn($"SerialPortManager: Error closing port before reconnect: {ex.Message}");
                }
            }
            serialPort.Open();
            
            // set serial port settings
            serialPort.BaudRate = baudRate;
            serialPort.Parity = Parity.None;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Handshake = Handshake.None;
            // ReadString depends on this limit: a line not finished within three seconds ends the
            // read with an exception.
            serialPort.ReadTimeout = 3000;
            serialPort.WriteTimeout = 100;
            serialPort.RtsEnable = true;
            serialPort.DtrEnable = true;
            // ReadLine in ReadString splits lines on CR LF, so a device ending lines with LF alone
            // will not complete a line.
            serialPort.NewLine = "\r\n";

            return serialPort.IsOpen;
        }
        catch (Exception ex)
        {
            Logging.Error(ex.ToString());
            return false;
        }
    }

    /// <summary>
    /// A null port or an already-closed one is just logged and skipped, so repeated calls do no
    /// harm. Close errors are logged, not thrown.
    /// </summary>
    internal static void Disconnect(SerialPortStream serialPort)
    {
        try
        {
            if (serialPort == null)
            {
                Logging.Warn("SerialPortManager: Disconnect called with null serial port");
                return;
            }
            
            if (!serialPort.IsOpen)
            {
                Logging.Info($"SerialPortManager: Port {serialPort.PortName} already closed");
                return;
            }
            
            Logging.Info($"SerialPortManager: Closing port {serialPort.PortName}");
            serialPort.Close();
            Logging.Info($"SerialPortManager: Port {serialPort.PortName} closed successfully");
        }
        catch (Exception e)
        {
            Logging.Error($"SerialPortManager: Error disconnecting port: {e.Message}");
        }
    }

    internal static async Task<string> ReadString(SerialPortStream serialPort)
    {
        // ReadLine blocks, so it runs on a thread-pool thread. A timeout or closed-port exception
        // comes back to the caller through the await.
        var data = Task.Run(() => serialPort.ReadLine());
        return await data;
    }

    internal static async Task SendBytes(SerialPortStream serialPort, byte[] data)
    {
        // Writes the whole array. Errors are not caught here and reach the caller.
        await serialPort.WriteAsync(data, 0, data.Length);
    }
}
