// Stand-in for SharpDX.DirectInput (package SharpDX.DirectInput, not served here; DirectInput is a Windows
// component): the types and members DirectInputManager calls. It finds no game controller, so
// DirectInputManager's controller list stays empty; a Joystick can't be opened for a device that isn't attached.
using System;
using System.Collections.Generic;

namespace SharpDX.DirectInput
{
    /// <summary>DirectInput device types (DI8DEVTYPE values).</summary>
    public enum DeviceType
    {
        Keyboard = 19,
        Joystick = 20,
        Gamepad = 21,
        Driving = 22,
        Flight = 23,
        FirstPerson = 24,
        ControlDevice = 25,
        Remote = 27,
        Supplemental = 28
    }

    [Flags]
    public enum DeviceObjectTypeFlags
    {
        AbsoluteAxis = 0x02
    }

    /// <summary>Offsets into the DIJOYSTATE2 record.</summary>
    public enum JoystickOffset
    {
        PointOfViewControllers0 = 32,
        Buttons0 = 48
    }

    public class DirectInput
    {
        /// <summary>The attached game controllers: none in this stand-in.</summary>
        public IList<DeviceInstance> GetDevices() => new List<DeviceInstance>();

        public bool IsDeviceAttached(Guid instanceGuid) => false;
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public Guid ProductGuid { get; set; }
        public string ProductName { get; set; }
        public DeviceType Type { get; set; }
    }

    public struct InputRange
    {
        public InputRange(int minimum, int maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public int Minimum { get; }
        public int Maximum { get; }
    }

    public class Capabilities
    {
        public int ButtonCount { get; set; }
        public int PovCount { get; set; }
    }

    public class DeviceProperties
    {
        public string InterfacePath { get; set; }
        public int BufferSize { get; set; }
    }

    public class ObjectProperties
    {
        public InputRange Range { get; set; }
    }

    public class DeviceObjectInstance
    {
        public int ObjectId { get; set; }
        public string Name { get; set; }
    }

    public class JoystickState
    {
        public bool[] Buttons { get; } = new bool[128];
        public int[] PointOfViewControllers { get; } = new int[4];
        public int[] Sliders { get; } = new int[2];
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int RotationX { get; set; }
        public int RotationY { get; set; }
        public int RotationZ { get; set; }
    }

    public struct JoystickUpdate
    {
        public JoystickOffset Offset { get; set; }
        public int Value { get; set; }
    }

    public class Joystick : IDisposable
    {
        /// <summary>
        /// IsDeviceAttached always gives false in this stub, so this constructor always throws and
        /// no Joystick is ever made. The library's constructor opens the attached device instead.
        /// </summary>
        public Joystick(DirectInput directInput, Guid deviceGuid)
        {
            if (!directInput.IsDeviceAttached(deviceGuid))
                throw new InvalidOperationException("DirectInput device " + deviceGuid + " is not attached");
        }

        public Capabilities Capabilities { get; } = new Capabilities();
        public DeviceProperties Properties { get; } = new DeviceProperties();

        public void Acquire()
        {
        }

        public void Unacquire()
        {
        }

        /// <summary>
        /// Leaves the passed state untouched, where the library fills it with the device's
        /// readings.
        /// </summary>
        public void GetCurrentState(ref JoystickState joystickState)
        {
        }

        /// <summary>
        /// Always empty here, where the library returns the buffered input events.
        /// </summary>
        public JoystickUpdate[] GetBufferedData() => new JoystickUpdate[0];

        public IList<DeviceObjectInstance> GetObjects(DeviceObjectTypeFlags deviceObjectTypeFlag) => new List<DeviceObjectInstance>();

        public ObjectProperties GetObjectPropertiesById(int objectId) => new ObjectProperties();

        public void Dispose()
        {
        }
    }
}
