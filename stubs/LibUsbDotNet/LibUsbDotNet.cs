// Stand-in for LibUsbDotNet 3.x (libusb-1.0 wrapper, not served here): the context, device, endpoint-writer and
// setup-packet types that RaceDirector and the display plugin call. There is no libusb device layer behind it:
// a context lists no devices, and a device's transfers and writes report failure.
using System;
using System.Collections.Generic;
using System.Linq;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    /// <summary>libusb return codes (libusb_error).</summary>
    public enum Error
    {
        Success = 0,
        NoDevice = -4,
        NotFound = -5
    }
}

namespace LibUsbDotNet.Info
{
    /// <summary>Descriptor information of a device.</summary>
    public class UsbDeviceInfo
    {
    }
}

namespace LibUsbDotNet.Main
{
    [Flags]
    public enum UsbCtrlFlags : byte
    {
        Direction_Out = 0x00,
        Recipient_Device = 0x00,
        RequestType_Vendor = 0x40,
        Direction_In = 0x80
    }

    public enum WriteEndpointID : byte
    {
        Ep02 = 0x02
    }

    public enum EndpointType : byte
    {
        Bulk = 2
    }

    /// <summary>The eight-byte setup stage of a control transfer.</summary>
    public readonly struct UsbSetupPacket
    {
        public readonly byte RequestType;
        public readonly byte Request;
        public readonly int Value;
        public readonly int Index;
        public readonly int Length;

        public UsbSetupPacket(byte requestType, byte request, int value, int index, int length)
        {
            RequestType = requestType;
            Request = request;
            Value = value;
            Index = index;
            Length = length;
        }
    }

    /// <summary>Matches devices by vendor and product id.</summary>
    public class UsbDeviceFinder
    {
        public int Vid { get; }
        public int Pid { get; }

        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }
    }
}

namespace LibUsbDotNet.LibUsb
{
    public interface IUsbDevice : IDisposable
    {
        ushort VendorId { get; }
        ushort ProductId { get; }
        UsbDeviceInfo Info { get; }
        bool IsOpen { get; }
        bool TryOpen();
        void Open();
        void Close();
        void SetConfiguration(int config);
        bool ClaimInterface(int interfaceId);
        bool ReleaseInterface(int interfaceId);
        int ControlTransfer(in UsbSetupPacket setupPacket, byte[] buffer, int offset, int length);
        UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpointId, EndpointType endpointType);
    }

    /// <summary>The libusb session: lists the devices on the bus. No device layer here, so the list is empty.</summary>
    public class UsbContext : IDisposable
    {
        public List<IUsbDevice> List()
        {
            return new List<IUsbDevice>();
        }

        public List<IUsbDevice> FindAll(UsbDeviceFinder finder)
        {
            return List().Where(device => device.VendorId == finder.Vid && device.ProductId == finder.Pid).ToList();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A device on the bus. Without a device layer it cannot be opened and its transfers fail.</summary>
    public class UsbDevice : IUsbDevice
    {
        public ushort VendorId { get; }
        public ushort ProductId { get; }
        public byte BusNumber { get; }
        public byte Address { get; }
        public byte PortNumber { get; }
        public UsbDeviceInfo Info { get; } = new UsbDeviceInfo();
        public bool IsOpen => false;

        public bool TryOpen()
        {
            return false;
        }

        public void Open()
        {
            throw new InvalidOperationException("No libusb device layer: the device cannot be opened.");
        }

        public void Close()
        {
        }

        public void SetConfiguration(int config)
        {
        }

        public bool ClaimInterface(int interfaceId)
        {
            return false;
        }

        public bool ReleaseInterface(int interfaceId)
        {
            return false;
        }

        public int ControlTransfer(in UsbSetupPacket setupPacket, byte[] buffer, int offset, int length)
        {
            return 0;
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpointId, EndpointType endpointType)
        {
            return new UsbEndpointWriter();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A bulk OUT endpoint. Without a device layer every write reports NoDevice.</summary>
    public class UsbEndpointWriter
    {
        public virtual Error Write(IntPtr buffer, int offset, int count, int timeout, out int transferLength)
        {
            transferLength = 0;
            return Error.NoDevice;
        }

        public virtual Error Write(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            transferLength = 0;
            return Error.NoDevice;
        }
    }
}
