/*
 * Wraps one button or pedal controller that is reached through two channels at once. A DirectInput
 * controller supplies buttons, axes and hat state, and either a HID interface or a serial COM port
 * carries configuration. The channel is picked by the isHidDevice flag given to the constructor.
 * SearchForAvailableDevices acts as a factory: one instance built with just VID/PID finds the
 * matching hardware and returns new, fully wired instances. Callers then run Connect, which calls
 * Initialise, before using the settings methods. Nearly every settings method branches on the same
 * flag and sends its call to _hidInterface or _serialInterface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RaceDirector.Classes;
using static RaceDirector.Views.PedalGraph;
using ChartPoints = RaceDirector.Views.PedalGraph.ChartPoints;
using ControllerDevice = RaceDirector.Classes.DirectInputManager.ControllerDevice;

namespace RaceDirector.Hardware
{
    public class ButtonDevice : IDeviceComponent
    {
        private readonly uint _VID;
        private readonly uint _PID;
        /// <summary>
        /// Fixed at construction; every transport branch below tests this field, never which
        /// interface object happens to be non-null.
        /// </summary>
        private readonly bool _isHidDevice;
        
        public enum PedalType
        {
            Clutch,
            Brake,
            Throttle,
            Handbrake
        }

        public string DevicePath => _directInputDevice.DevicePath;
        
        /// <summary>
        /// Set only by SearchForAvailableDevices through an object initializer, so an instance
        /// built directly with the constructor has no controller, and Connect returns false for it.
        /// </summary>
        private ControllerDevice _directInputDevice; // Common to hid and serialDevice
        /// <summary>
        /// Public copy of _isHidDevice, set once in the constructor; the methods here read the
        /// private field.
        /// </summary>
        public bool IsHidDevice;
        private HidDevice _hidInterface;
        private SerialDevice _serialInterface;
        private string _serialNumber;
        public Task<IEnumerable<PedalProfile>> PedalProfiles { get; set; }

        protected bool IsConnected { get; set; }

        public enum PresetType
        {
            Linear,
            Aggressive,
            Progressive
        }

        public ButtonDevice(uint vid, uint pid, bool isHidDevice = false)
        {
            _VID = vid;
            _PID = pid;
            _isHidDevice = isHidDevice;
            IsHidDevice = _isHidDevice;
        }

        /// <summary>
        /// Search for available devices matching VID/PID
        /// </summary>
        internal virtual Task<List<ButtonDevice>> SearchForAvailableDevices()
        {
            var returnDevices = new List<ButtonDevice>();
            // Keeps only controllers whose ProductGuid text starts with PID then VID, each as four
            // uppercase hex digits, compared ignoring case; for example PID 0x5678 and VID 0x1234
            // give the prefix "56781234".
            var directInputDevices = DirectInputManager.Controllers.Where(d => d.ProductGuid.ToString().StartsWith($"{_PID:X4}{_VID:X4}",true,System.Globalization.CultureInfo.InvariantCulture)).ToList();
            
            if (_isHidDevice)
            {
                var hidDevices = new List<HidSharp.HidDevice>();
                hidDevices = HidManager.SearchForAvailableDevices(_VID, _PID).ToList();
                
                if (hidDevices.Count > 0 && directInputDevices.Count > 0)
                {
                    // Pairs the DirectInput controllers with the HID devices by list position, and
                    // stops at the shorter list, so any extra entries in the longer list are
                    // dropped.
                    var count = Math.Min(directInputDevices.Count, hidDevices.Count);
                    for (var i = 0; i < count; i++)
                    {
                        var directInput = directInputDevices[i];
                        var returnDevice = new ButtonDevice(_VID, _PID, true)
                        {
                            _directInputDevice = directInput,
                            _hidInterface = new HidDevice(hidDevices[i])
                        };
                        returnDevices.Add(returnDevice);
                    }
                }
            }
            else
            {
                var comPorts = SerialPortManager.GetCOMPortsFromVIDPID(_VID, _PID);
                if (comPorts.Count > 0)
                {
                    // Same positional pairing with COM ports; when no DirectInput controller
                    // matched, count is 0 and no serial device is created, even if ports exist.
                    var count = Math.Min(directInputDevices.Count, comPorts.Count);
                    for (var i = 0; i < count; i++)
                    {
                        var dev = directInputDevices[i];
                        var returnDevice = new ButtonDevice(_VID, _PID)
                        {
                            _directInputDevice = dev,
                            _serialInterface = new SerialDevice(comPorts[i], 32)
                        };
                        returnDevices.Add(returnDevice);
                    }
                }
            }

            // All the work above is synchronous; the Task only satisfies the async signature.
            return Task.FromResult(returnDevices);
        }
        
        /// <summary>
        /// Connect to the device
        /// </summary>
        public virtual async Task<bool> Connect()
        {
            try
            {
                Logging.Info($"{GetType().Name}: Attempting connection to device");
        
                // CRITICAL: Ensure _directInputDevice is not null before access
                if (_directInputDevice == null)
                {
                    Logging.Error($"{GetType().Name}: _directInputDevice is null - cannot connect");
                    return false;
                }
        
                // DirectInput is connected first, so every later failure path must undo it by
                // disconnecting and removing the controller from DirectInputManager; otherwise the
                // manager keeps a stale entry.
                if(!_directInputDevice.Connect())
                {
                    Logging.Error($"{GetType().Name}: Failed to connect to DirectInput");
                    return false;
                }

                // For serial devices, verify serial interface is valid
                if (!_isHidDevice)
                {
                    if (_serialInterface == null)
                    {
                        Logging.Error($"{GetType().Name}: Serial interface is null - COM port disappeared");
                        _directInputDevice.Disconnect();
                        DirectInputManager.SafeRemoveController(_directInputDevice.Guid);
                        return false;
                    }
            
                    if (_serialInterface.SerialPort == null)
                    {
                        Logging.Error($"{GetType().Name}: Serial port not initialized");
                        _directInputDevice.Disconnect();
                        DirectInputManager.SafeRemoveController(_directInputDevice.Guid);
                        return false;
                    }
                }

                // Initialise runs last, after both channels are known to exist; IsConnected
                // becomes true only when all three steps succeed.
                if(!await Initialise())
                {
                    Logging.Error($"{GetType().Name}: Device initialization failed - device may be communicating on wrong port");
                    _directInputDevice.Disconnect();
                    DirectInputManager.SafeRemoveController(_directInputDevice.Guid);
                    return false;
                }

                IsConnected = true;
                Logging.Info($"{GetType().Name}: Successfully connected and initialized");
                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"{GetType().Name}: Connection failed with exception: {ex.Message}");
                
                // Cleanup on failure
                try
                {
                    _directInputDevice?.Disconnect();
                    // If the controller is null, Guid.Empty is passed so the removal call still
                    // gets a value; any error during cleanup is swallowed so that the method still
                    // returns false.
                    DirectInputManager.SafeRemoveController(_directInputDevice?.Guid ?? Guid.Empty);
                }
                catch
                {
                    // Ignore cleanup errors
                }
                
                return false;
            }
        }

        /// <summary>
        /// Disconnect from the device
        /// </summary>
        public virtual Task Disconnect()
        {
            // Tear-down runs in reverse of Connect: input channel, then the transport for this
            // mode, then removal from the manager. It always completes synchronously.
            _directInputDevice?.Disconnect();
            
            if (_isHidDevice)
                _hidInterface?.Disconnect();
            else
                _serialInterface?.Disconnect();
           
            if (_directInputDevice != null)
                DirectInputManager.SafeRemoveController( _directInputDevice.Guid);
            
            IsConnected = false;
            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Initialise the device and verify connection
        /// </summary>
        public virtual async Task<bool> Initialise()
        {
            try
            {
                if (_isHidDevice)
                {
                    if (_hidInterface == null)
                    {
                        return false;
                    }
                    await _hidInterface.GetDeviceProperties();
                }
                else
                {
                    if (_serialInterface == null)
                    {
                        return false;
                    }
                    
                    await _serialInterface.GetDeviceProperties();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Get button states from DirectInput
        /// </summary>
        public virtual bool[] GetButtonsState()
        {
            try
            {
                return _directInputDevice?.GetButtons() ?? new bool[0];
            }
            catch (Exception)
            {
                return new bool[0];
            }
        }
        
        /// <summary>
        /// Get axis value from DirectInput
        /// </summary>
        public virtual int GetAxisState(ControllerDevice.Axis axis)
        {
            try
            {
                return _directInputDevice?.GetAxis(axis) ?? 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }
        
        /// <summary>
        /// Get hat switch state from DirectInput
        /// </summary>
        public virtual bool[] GetHatState()
        {
            try
            {
                return _directInputDevice?.GetHat() ?? new bool[0];
            }
            catch (Exception)
            {
                return new bool[0];
            }
        }

        /// <summary>
        /// Get current wheel mode
        /// </summary>
        public virtual DeviceProperties.WheelMode GetWheelMode()
        {
            return _hidInterface.GetWheelMode();
        }

        /// <summary>
        /// Set wheel mode
        /// </summary>
        public virtual async void SetWheelMode(DeviceProperties.WheelMode value)
        {
            await _hidInterface.SetWheelMode(value);
        }

        /// <summary>
        /// Get current dual clutch mode
        /// </summary>
        public virtual async Task<DeviceProperties.DualClutchMode> GetDualClutchModeAsync()
        {
            if(_isHidDevice) return _hidInterface.DeviceProperties.ClutchMode;
            return await _serialInterface.GetDualClutchModeV1();
        }        
        
        /// <summary>
        /// Synchronous form for callers that cannot await. The serial query is waited on for at
        /// most 1000 ms; a timeout or any exception, including one raised by the task itself,
        /// returns None, so None also means "no answer".
        /// </summary>
        public virtual DeviceProperties.DualClutchMode GetDualClutchMode()
        {
            if(_isHidDevice) return _hidInterface.DeviceProperties.ClutchMode; // Already sync
            else
            {
                try
                {
                    // Use a task with timeout to prevent UI freeze
                    var task = _serialInterface.GetDualClutchModeV1();
                    if (task.Wait(1000))
                    {
                        return task.Result;
                    }
                    else
                    {
                        return DeviceProperties.DualClutchMode.None;
                    }
                }
                catch (Exception)
                {
                    return DeviceProperties.DualClutchMode.None;
                }
            }
        }

        /// <summary>
        /// Set dual clutch mode
        /// </summary>
        public virtual async void SetDualClutchMode(DeviceProperties.DualClutchMode value)
        {
            if (_isHidDevice && _hidInterface != null)
                await _hidInterface.SetDualClutchMode(value);
            else if (!_isHidDevice && _serialInterface != null)
                await _serialInterface.SetDualClutchMode(value);
        }

        /// <summary>
        /// Get encoder settings (legacy method)
        /// </summary>
        public virtual DeviceProperties.EncoderSetting[] GetEncoderSettings()
        {
            return _hidInterface?.GetEncoderSettings() ?? new DeviceProperties.EncoderSetting[0];
        }

        /// <summary>
        /// Get current bite point for both HID and Serial devices
        /// </summary>
        public virtual double GetBitePoint()
        {
            if (_isHidDevice && _hidInterface?.DeviceProperties != null)
                return _hidInterface.DeviceProperties.BitePoint;
            else if (!_isHidDevice && _serialInterface != null)
                return _serialInterface.GetClutchBitePoint().GetAwaiter().GetResult();
            else
                return 50d; // Default value if not found
        }

        /// <summary>
        /// Get current bite point async for both HID and Serial devices
        /// </summary>
        public virtual async Task<double> GetBitePointAsync()
        {
            // HID devices: Return cached value immediately
            if (_isHidDevice && _hidInterface?.DeviceProperties != null)
            {
                return _hidInterface.DeviceProperties.BitePoint;
            }
            
            // Serial devices: Query device
            if (!_isHidDevice && _serialInterface != null)
            {
                return await _serialInterface.GetClutchBitePoint();
            }
            
            return 50d; // Default value if not found
        }
        
        /// <summary>
        /// Get serial device for direct serial communication
        /// </summary>
        public virtual SerialDevice GetSerialDevice()
        {
            return _serialInterface;
        }

        /// <summary>
        /// Set bite point for both HID and Serial devices
        /// </summary>
        public virtual async Task<bool> SetBitePoint(double value)
        {
            if (_isHidDevice && _hidInterface != null)
            {
                return await _hidInterface.SetClutchBitePoint(value);
            }
            
            if (!_isHidDevice && _serialInterface != null)
            {
                return await _serialInterface.SetClutchBitePoint(value);
            }

            return true;
        }

        /// <summary>
        /// Set encoder mode (legacy)
        /// </summary>
        public virtual async Task<bool> SetEncoderMode(DeviceProperties.EncoderSetting[] value)
        {
            // Unlike most methods here, this tests only whether _hidInterface exists, not the mode
            // flag; serial instances have none and return true.
            if (_hidInterface != null)
                return await _hidInterface.SetEncoderMode(value);
            return true;
        }

        /// <summary>
        /// Get encoder position (legacy)
        /// </summary>
        public virtual int[] GetEncoderPosition(bool refresh = false)
        {
            return _hidInterface?.GetEncoderPosition(refresh) ?? new int[0];
        }

        /// <summary>
        /// Reset device into bootloader mode for firmware updating
        /// </summary>
        public virtual async Task<bool> ResetInBootloaderMode()
        {
            Logging.FirmwareInfo($"{GetType().Name}: ResetInBootloaderMode - resetting into the bootloader");

            if (_isHidDevice && _hidInterface != null)
            {
                return await _hidInterface.ResetInBootLoader();
            }

            if (!_isHidDevice && _serialInterface != null)
            {
                return await _serialInterface.ResetInBootLoader();
            }

            return true;
        }

        /// <summary>
        /// Get HID device interface
        /// </summary>
        internal HidDevice GetHidDevice()
        {
            return _hidInterface;
        }

        /// <summary>
        /// Get firmware version
        /// </summary>
        public virtual Version GetFirmwareVersion()
        {
            if (_isHidDevice && _hidInterface?.DeviceProperties != null)
            {
                var version = _hidInterface.DeviceProperties.FirmwareVersion;
                if (version == null)
                {
                    return null;
                }
                else return version;
            }
            else if (!_isHidDevice && _serialInterface?.DeviceProperties != null)
            {
                var version = _serialInterface.DeviceProperties.FirmwareVersion;
                if (version == null)
                {
                    return null;
                }
                else return version;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Get serial number
        /// </summary>
        internal virtual string GetSerialNumber()
        {
            if (_isHidDevice && _hidInterface != null)
                _serialNumber = _hidInterface.GetSerialNumber();
            else if (!_isHidDevice && _serialInterface != null)
                _serialNumber = _serialInterface.GetSerialNumber();
            else
                _serialNumber = "VIRTUAL-DEVICE";
            
            return _serialNumber;
        }

        /// <summary>
        /// Check device pulse (heartbeat)
        /// </summary>
        public virtual bool CheckIfConnected()
        {
            if (_isHidDevice)
            {
                return _hidInterface.WatchDog(_serialNumber);
            }
            else
            {
                return _serialInterface.WatchDog(_serialNumber);
            }
        }
        
        /// <summary>
        /// Explicit interface implementation, so this method and the protected IsConnected property
        /// can share a name. It wraps the synchronous watchdog check in a completed task.
        /// </summary>
        Task<bool> IDeviceComponent.IsConnected()
        {
            return Task.FromResult(CheckIfConnected());
        }
        
        /// <summary>
        /// The device returns one profile per call, which is wrapped in a single-element list to
        /// fit the IEnumerable signature.
        /// </summary>
        public virtual async Task<IEnumerable<PedalProfile>> GetPedalProfile()
        {
            if(_isHidDevice) {
                var profile = await _hidInterface.GetPedalCurvePoints();
                return new List<PedalProfile>() {profile};
            }
            else {
                var profile = await _serialInterface.GetPedalCurvePoints();
                return new List<PedalProfile>() {profile};
            }
        }

        /// <summary>
        /// Get handbrake profile from device
        /// </summary>
        public virtual async Task<IEnumerable<HandbrakeProfile>> GetHandbrakeProfile()
        {
            if(_isHidDevice) {
                var profile = await _hidInterface.GetHandbrakeCurvePoints();
                return new List<HandbrakeProfile>() {profile};
            }
            else {
                var profile = await _serialInterface.GetHandbrakeCurvePoints();
                return new List<HandbrakeProfile>() {profile};
            }
        }

        /// <summary>
        /// Set pedal curve/profile
        /// </summary>
        public virtual void SetPedalProfile(PedalType pedalType, List<ChartPoints> curvePoints)
        {
            if (!_isHidDevice)
            {
                // Serial device
                byte headerByte = 0;
                switch (pedalType)
                {
                    case PedalType.Clutch:
                        headerByte = 9;
                        break;
                    case PedalType.Brake:
                        headerByte = 10;
                        break;
                    case PedalType.Throttle:
                        headerByte = 11;
                        break;
                    case PedalType.Handbrake:
                        headerByte = 9; // Handbrake uses command 9 for curve update
                        break;
                }

                var byteArray = ToByteArray(curvePoints, headerByte);
                _serialInterface.setPedalCurvePoints(byteArray);
            }
            else
            {
                // HID device
                var headerBytes = new byte[3];
                switch (pedalType)
                {
                    case PedalType.Clutch:
                        headerBytes = new byte[] { 0x02, 0x02, 0x25 };
                        break;
                    case PedalType.Brake:
                        headerBytes = new byte[] { 0x02, 0x02, 0x26 };
                        break;
                    case PedalType.Throttle:
                        headerBytes = new byte[] { 0x02, 0x02, 0x27 };
                        break;
                    case PedalType.Handbrake:
                        headerBytes = new byte[] { 0x02, 0x02, 0x29 };
                        break;
                }

                var byteArray = ToByteArrayHid(curvePoints, headerBytes);
                _hidInterface.setPedalCurvePoints(byteArray);
            }
        }

        /// <summary>
        /// Get brake raw value
        /// </summary>
        public virtual string GetBrakeRawValue()
        {
            if (_isHidDevice)
            {
                return _hidInterface.DeviceProperties.BrakeRawValue;
            }
            return null;
        }

        /// <summary>
        /// Calibrate pedal (start or stop)
        /// </summary>
        public virtual void CalibratePedal(PedalType pedalType, bool calibrate)
        {
            if (!_isHidDevice)
            {
                byte[] toSend = null;
                if (calibrate)
                {
                    switch (pedalType)
                    {
                        case PedalType.Clutch:
                            toSend = new byte[] { 4, 1 };
                            break;
                        case PedalType.Brake:
                            toSend = new byte[] { 4, 2 };
                            break;
                        case PedalType.Throttle:
                            toSend = new byte[] { 4, 3 };
                            break;
                        case PedalType.Handbrake:
                            toSend = new byte[] { 4 };
                            break;
                    }
                }
                else
                {
                    toSend = new byte[] { 5 };
                }
                _serialInterface.setPedalCurvePoints(toSend);
            }
            else
            {
                byte[] toSend = null;
                if (calibrate)
                {
                    switch (pedalType)
                    {
                        case PedalType.Clutch:
                            toSend = new byte[] { 0x02, 0x02, 0x21 };
                            break;
                        case PedalType.Brake:
                            toSend = new byte[] { 0x02, 0x02, 0x22 };
                            break;
                        case PedalType.Throttle:
                            toSend = new byte[] { 0x02, 0x02, 0x23 };
                            break;
                        case PedalType.Handbrake:
                            toSend = new byte[] { 0x02, 0x02, 0x22 };
                            break;
                    }
                }
                else
                {
                    toSend = new byte[] { 0x02, 0x02, 0x24 };
                }
                _hidInterface.setPedalCurvePoints(toSend);
            }
        }
        
        /// <summary>
        /// Convert curve points to serial device byte array
        /// </summary>
        public static byte[] ToByteArray(List<ChartPoints> chartPoints, byte headerByte)
        {
            var totalLength = (chartPoints.Count * 2) + 1;
            var byteArray = new byte[totalLength];
            byteArray[0] = headerByte;
            
            var index = 1;
            foreach (var point in chartPoints)
            {
                byteArray[index++] = (byte)point.X;
                byteArray[index++] = (byte)point.Y;
            }

            return byteArray;
        }
    
        /// <summary>
        /// Convert curve points to HID device byte array
        /// </summary>
        public static byte[] ToByteArrayHid(List<ChartPoints> chartPoints, byte[] headerBytes)
        {
            var totalLength = (chartPoints.Count * 2) + headerBytes.Length;
            var byteArray = new byte[totalLength];

            for (var i = 0; i < headerBytes.Length; i++)
            {
                byteArray[i] = headerBytes[i];
            }

            var index = headerBytes.Length;
            foreach (var point in chartPoints)
            {
                byteArray[index++] = (byte)point.X;
                byteArray[index++] = (byte)point.Y;
            }

            return byteArray;
        }
    }
}
