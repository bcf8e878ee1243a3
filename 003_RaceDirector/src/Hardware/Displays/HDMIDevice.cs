/*
 * Finds attached monitors whose display-adapter ID contains "MST0011" and runs each one as a
 * display device served by a separate plugin process. SearchForAvailableDevices asks Win32 for
 * every screen's adapter record and current mode, keeps them as HardwareDisplay snapshots, and
 * wraps each matching one in an HDMIDevice. Initialise then opens shared memory named after the
 * screen, follows simulator start and stop events to set the device state, and launches the plugin
 * with that same name. Disconnect undoes this in reverse: it unsubscribes, writes a Shutdown
 * status, kills the plugin and closes the shared memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DDU10Display;
using RaceDirector.Classes;
using static RaceDirector.Classes.MemoryMappedFileManager;
using SimDataStruct;
using Screen = System.Windows.Forms.Screen;

namespace RaceDirector.Hardware.Displays
{
    /// <summary>
    /// Instances are meant to come from SearchForAvailableDevices, which sets _screen; Initialise
    /// and GetConnectedSerialNumber dereference it, so an instance built any other way throws
    /// NullReferenceException there.
    /// </summary>
    internal class HDMIDevice : DisplayDevice
    {
        private HardwareDisplay _screen;
        private Process _displayPlugin;
        /// <summary>
        /// The handler is kept because removing an event subscription with -= only works with the
        /// same delegate instance; a fresh lambda would not match.
        /// </summary>
        private SimConnectorManager.SimulatorStatusChanged _simulatorStatusChangedHandler;

        /// <summary>
        /// Does no hardware work. Initialise copies IsConnected into StaticData, so calling Connect
        /// first makes the plugin see connected as true.
        /// </summary>
        public override Task<bool> Connect()
        {
            this.IsConnected = true;
            return Task.FromResult(true);
        }

        public override Task Disconnect()
        {
            this.IsConnected = false;
            
            // Unsubscribe from events
            if (_simulatorStatusChangedHandler != null)
            {
                try
                {
                    SimConnectorManager.OnSimulatorStatusChanged -= _simulatorStatusChangedHandler;
                    _simulatorStatusChangedHandler = null;
                    Logging.Info("HDMIDevice: Unsubscribed from simulator status changed event");
                }
                catch (Exception ex)
                {
                    Logging.Error("HDMIDevice: Error unsubscribing from event: " + ex.Message);
                }
            }
            
            // Notify plugin that device is disconnecting
            if (this.SharedMemory != null)
            {
                // The Shutdown status is written before the plugin is killed so that it can still
                // read it, and before the shared memory is closed and set to null below.
                try
                {
                    StaticData.connected = this.IsConnected;
                    StaticData.deviceStatus = DeviceStatus.Shutdown;
                    this.SharedMemory.Write(StaticData);
                }
                catch (Exception ex)
                {
                    Logging.Error("HDMIDevice: Error notifying plugin: " + ex.Message);
                }
            }
            
            // Kill plugin process
            if (_displayPlugin != null && !_displayPlugin.HasExited)
            {
                try
                {
                    // Waits at most one second for the exit; if the process is still running,
                    // disconnect carries on anyway.
                    _displayPlugin.Kill();
                    _displayPlugin.WaitForExit(1000);
                }
                catch (Exception ex)
                {
                    Logging.Error("HDMIDevice: Error killing plugin process: " + ex.Message);
                }
            }
            
            // Close the memory-mapped file properly
            if (this.SharedMemory != null)
            {
                try
                {
                    this.SharedMemory.Close();
                    this.SharedMemory = null;
                }
                catch (Exception ex)
                {
                    Logging.Error("HDMIDevice: Error closing SharedMemory: " + ex.Message);
                }
            }
            
            return Task.CompletedTask;
        }

        public override Task<List<DisplayDevice>> SearchForAvailableDevices()
        {
            var screens = Screen.AllScreens;
            var displayDevices = new List<HardwareDisplay>();

            foreach (var screen in screens)
            {
                DISPLAY_DEVICE d;
                d = new DISPLAY_DEVICE();
                // Win32 requires cb to hold the struct size before EnumDisplayDevices is called.
                // The return value is not checked, so on failure the fields keep their defaults.
                d.cb = Marshal.SizeOf(d);
                    
                NativeMethods.EnumDisplayDevices(screen.DeviceName, 0, ref d, 0);

                var devMode = new DEVMODE();
                // dmSize has to be set the same way for EnumDisplaySettings, which here reads the
                // mode currently in use.
                devMode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
                NativeMethods.EnumDisplaySettings(screen.DeviceName, NativeMethods.ENUM_CURRENT_SETTINGS, ref devMode);
                var displayDevice = new HardwareDisplay()
                {
                    DeviceName = screen.DeviceName,
                    Width = devMode.dmPelsWidth,
                    Height = devMode.dmPelsHeight,
                    X = devMode.dmPositionX,
                    Y = devMode.dmPositionY,
                    RefreshRate = devMode.dmDisplayFrequency,
                    IsPrimary = screen.Primary,
                    Device = d
                };

                displayDevices.Add(displayDevice);
            }

            // Only screens whose adapter DeviceID contains the substring are kept, and each one
            // becomes an HDMIDevice that owns its snapshot.
            var list = displayDevices
                .Where(d => d.Device.DeviceID.Contains("MST0011"))
                .Select(display => new HDMIDevice
                {
                    _screen = display
                })
                .Cast<DisplayDevice>()
                .ToList();
            
            return Task.FromResult(list);
        }

        public override async Task<bool> Initialise(String type)
        {
            SharedMemory = new SharedMemoryObject<StaticDataStruct>(_screen.DeviceName.Replace('\\', '_'), false, true, false);
            StaticData.connected = this.IsConnected;
            
            // Subscribe to simulator status changes
            _simulatorStatusChangedHandler = (isRunning) => {
                this.SetDeviceState(isRunning ? DeviceStatus.Running : DeviceStatus.Idle);
            };
            // The subscription is made before the initial state is set, so later changes are
            // tracked from this point on.
            SimConnectorManager.OnSimulatorStatusChanged += _simulatorStatusChangedHandler;
            
            // Initial state based on current simulator status
            this.SetDeviceState(SimConnectorManager.IsSimRunning ? DeviceStatus.Running : DeviceStatus.Idle);
            
            // Process.Start runs on the thread pool, and the arguments are the literal word "type"
            // followed by the converted screen name.
            _displayPlugin = await Task.Run(() => Process.Start(DisplayPlugin, "type " + _screen.DeviceName.Replace('\\', '_')));
            // The check runs right after launch, so a plugin that has already quit makes
            // Initialise return false.
            return _displayPlugin.Responding && !_displayPlugin.HasExited;
        }

        public override string GetConnectedSerialNumber()
        {
            // This is the same adapter DeviceID string that the search filtered on.
            return _screen.Device.DeviceID;
        }

        public override Task<string> GetMatchingLcdSerial(uint ledVid, uint ledPid)
        {
            // An HDMI screen has no USB LCD to match to an LED device
            return Task.FromResult<string>(null);
        }
    }
    
    /// <summary>
    /// Holds one screen's current resolution, desktop position, refresh rate and adapter record, as
    /// captured during the search.
    /// </summary>
    internal class HardwareDisplay
    {
        public string DeviceName { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int RefreshRate { get; set; }
        public bool IsPrimary { get; set; }
        public DISPLAY_DEVICE Device { get; set; }
    }
}
