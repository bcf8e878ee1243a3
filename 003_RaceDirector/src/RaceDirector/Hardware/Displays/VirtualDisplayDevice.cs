using System;
using System.Diagnostics;
using System.Threading.Tasks;
using SimDataStruct;
using RaceDirector.Classes;

namespace RaceDirector.Hardware.Displays
{
    /// <summary>
    /// Virtual display device that doesn't require any external plugin to be running.
    /// </summary>
    internal class VirtualDisplayDevice : DisplayDevice, IDisposable
    {
        public VirtualDisplayDevice(Type deviceType)
        {
            _deviceType = deviceType;
            _disposed = false;
        }

        public override Task<bool> Connect()
        {
            IsConnected = true;
            
            // Virtual device is always "connected" since it doesn't need external communication
            return Task.FromResult(true);
        }

        public override Task Disconnect()
        {
            IsConnected = false;
            StaticData.connected = IsConnected;
            SetDeviceState(DeviceStatus.Shutdown);

            // Unsubscribe from simulator status changes
            if (_simulatorStatusChangedHandler != null)
            {
                SimConnectorManager.OnSimulatorStatusChanged -= _simulatorStatusChangedHandler;
                _simulatorStatusChangedHandler = null;
            }

            return Task.CompletedTask;
        }

        public override Task<System.Collections.Generic.List<DisplayDevice>> SearchForAvailableDevices()
        {
            // Virtual device is always "available" since it doesn't require physical hardware
            var devices = new System.Collections.Generic.List<DisplayDevice>(1);
            devices.Add(new VirtualDisplayDevice(null));
            return Task.FromResult(devices);
        }

        public override async Task<bool> Initialise(string type)
        {
            // Skip creating SharedMemory for virtual devices since we don't need real data exchange
            SharedMemory = null;
            
            StaticData.connected = IsConnected;
            
            // Subscribe to simulator status changes to update device state accordingly
            _simulatorStatusChangedHandler = (bool running) =>
            {
                SetDeviceState(running ? DeviceStatus.Running : DeviceStatus.Idle);
            };
            SimConnectorManager.OnSimulatorStatusChanged += _simulatorStatusChangedHandler;
            
            // Set initial state based on current simulator status
            SetDeviceState(SimConnectorManager.IsSimRunning ? DeviceStatus.Running : DeviceStatus.Idle);
            
            var deviceName = _deviceType?.Name ?? "VirtualDisplay";
            Logging.Info($"{deviceName}: Virtual display initialized without external plugin (no MMF created)");
            return true;
        }

        public override string GetConnectedSerialNumber()
        {
            // A virtual display has no hardware serial number
            return null;
        }

        public override Task<string> GetMatchingLcdSerial(uint ledVid, uint ledPid)
        {
            // A virtual display has no USB LCD to match to an LED device
            return Task.FromResult<string>(null);
        }

        // IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Unsubscribe from events
                if (_simulatorStatusChangedHandler != null)
                {
                    SimConnectorManager.OnSimulatorStatusChanged -= _simulatorStatusChangedHandler;
                    _simulatorStatusChangedHandler = null;
                }

                // Clean up connection state
                IsConnected = false;
            }

            _disposed = true;
        }

        // Private fields
        private Type _deviceType;
        private Process _displayPlugin;
        private SimConnectorManager.SimulatorStatusChanged _simulatorStatusChangedHandler;
        private bool _disposed;
    }
}
