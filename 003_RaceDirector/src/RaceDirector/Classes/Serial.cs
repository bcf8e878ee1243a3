/*
 * Finds the COM ports of a USB device by matching its vendor and product IDs against the Windows
 * device registry, then opens one port, writes raw bytes to it and closes it. It holds two port
 * objects. Type 1 uses the RJCP SerialPortStream and type 2 the System.IO.Ports SerialPort.
 * openSerial stores the type that sendByte and stopSerial later switch on, so it must be called
 * first. A successful open sets serialFound and serialPortNumber for callers to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.IO.Ports;
using RJCP.IO.Ports;

namespace RaceDirector.Classes
{
    public class Serial
    {
        public bool serialReconnected = false;
        public bool serialFound = false;
        public string serialPortNumber = "";
        public string serialData = "";
        public SerialPort serialPort1 = new SerialPort();

        private SerialPortStream serialPort = new SerialPortStream();

        public bool firstConnection = true;

        /// <summary>
        /// This is 0 until openSerial runs, and with any value other than 1 or 2, sendByte and
        /// stopSerial do nothing.
        /// </summary>
        public int type = 0;

        /// <summary>
        /// Walks HKLM\SYSTEM\CurrentControlSet\Enum as bus, then device ID, then instance, and
        /// reads PortName from each matching instance's Device Parameters key. Only names also
        /// reported by SerialPort.GetPortNames are kept, so registry entries for ports not
        /// currently present drop out.
        /// </summary>
        private static List<string> ComPortNames(string VID, string PID)
        {
            // The unescaped dot matches any single character, so VID "2341" and PID "0043" match a
            // key such as "VID_2341&PID_0043". The pattern is anchored only at the start.
            var reg = new Regex(string.Format("^VID_{0}.PID_{1}", VID, PID), RegexOptions.IgnoreCase);
            var comports = new List<string>();
            RegistryKey rk1 = Registry.LocalMachine;
            RegistryKey rk2 = rk1.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");
            foreach (var s3 in rk2.GetSubKeyNames())
            {
                RegistryKey rk3 = rk2.OpenSubKey(s3);
                foreach (var s in rk3.GetSubKeyNames())
                {
                    if (reg.Match(s).Success)
                    {
                        RegistryKey rk4 = rk3.OpenSubKey(s);
                        foreach (var s2 in rk4.GetSubKeyNames())
                        {
                            RegistryKey rk5 = rk4.OpenSubKey(s2);
                            RegistryKey rk6 = rk5.OpenSubKey("Device Parameters");
                            var port = (string)rk6.GetValue("PortName");
                            if (!string.IsNullOrEmpty(port) && SerialPort.GetPortNames().Contains(port))
                                comports.Add((string)rk6.GetValue("PortName"));
                               
                        }
                    }
                }
            }

            return comports;
        }

        public string lookupSerial(string vid, string pid)
        {
            List<string> ports = ComPortNames(vid, pid);
            if (ports.Count > 0)
            {
                // The choice follows registry enumeration order when a device exposes several
                // ports.
                return ports[0];
            }
            else
            {
                Logging.Info("No COM ports found");
                return null;
            }
        }

        public string[] lookupSerials(string vid, string pid)
        {
            var arrSerial = new string[]{};

            List<string> ports = ComPortNames(vid, pid);
            if (ports.Count > 0)
            {
                // Iterates the system port list rather than the matches, so the result follows
                // GetPortNames order. An empty array, never null, comes back when nothing matches.
                foreach (var port in SerialPort.GetPortNames())
                {
                    if (ports.Contains(port))
                        arrSerial = arrSerial.Concat(new string[] { port }).ToArray();
                }
            }
            else
            {
                Logging.Info("No COM ports found");
            }
            return arrSerial;
        }

        public void openSerial(string comPort, int myType)
        {
            type = myType;
            switch (type)
            {
                // For type 1, an exception from Open reaches the caller, and serialFound is set
                // only after Open returns.
                case 1:
                    serialPort.PortName = comPort;
                    serialPort.BaudRate = 115200;
                    serialPort.Open();
                    serialFound = true;
                    serialPortNumber = comPort;
                    break;
                // Type 2 uses 115200 baud, 8N1, no handshaking, and raises RTS and DTR. A failed
                // Open is swallowed and leaves serialFound and serialPortNumber unchanged, so
                // callers must check serialFound.
                case 2:
                    serialPort1.PortName = comPort;
                    serialPort1.BaudRate = 115200;
                    serialPort1.Parity = System.IO.Ports.Parity.None;
                    serialPort1.StopBits = System.IO.Ports.StopBits.One;
                    serialPort1.DataBits = 8;
                    serialPort1.Handshake = System.IO.Ports.Handshake.None;
                    serialPort1.RtsEnable = true;
                    serialPort1.DtrEnable = true;
                    serialPort1.ReadTimeout = 3000;
                    // A write that cannot finish within 5 ms throws, and sendByte then drops it
                    // silently.
                    serialPort1.WriteTimeout = 5;
                    try
                    {
                        serialPort1.Open();
                        serialFound = true;
                        serialPortNumber = comPort;
                    }
                    catch (Exception)
                    {
                        //ignored
                    }
                    break;
            }
            
        }

        public void sendByte(byte[] data)
        {
            // Orange Pi device
            switch (type)
            {
                case 1:
                    // Type 1 checks serialFound rather than whether the port is open, and every
                    // write error is swallowed.
                    if(serialFound)
                    {
                        try
                        {
                            try
                            {
                                serialPort.Write(data, 0, data.Length);
                            }
                            catch (Exception)
                            {
                               // ignored
                            }
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                    break;
                // Arduino device
                case 2:
                    //  Send the binary data out the port
                    if (serialPort1.IsOpen)
                    {
                        //The following line will send a byte array as a sequence
                        //of bytes starting from element 0 till the last element.
                        try
                        {
                            serialPort1.Write(data, 0, data.Length);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                    break;
            }

        }

        /// <summary>
        /// Closes only the port for the stored type; serialFound and serialPortNumber keep their
        /// values afterwards.
        /// </summary>
        public void stopSerial()
        {
            switch (type)
            {
                case 1:
                    serialPort.Close();
                    break;
                
                case 2:
                    serialPort1.Close();
                    break;
            }
        }
    }
}
