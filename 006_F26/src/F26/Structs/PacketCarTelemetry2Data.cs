using System;
using System.Runtime.InteropServices;

namespace F26;

[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PacketCarTelemetry2Data
{
    public PacketHeader m_header;              // Header

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
    public CarTelemetry2Data[] m_carTelemetry2Data; // Active aero and overtake data for all cars on track
}

[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct CarTelemetry2Data
{
    public byte m_activeAeroMode;              // 0 = corner mode, 1 = straight mode
    public byte m_activeAeroAvailable;         // 0 = not available, 1 = available
    public ushort m_activeAeroActivationDistance; // 0 = not available, non-zero - available in [X] metres
    public byte m_overtakeAvailable;           // 0 = not available, 1 = available
    public byte m_overtakeActive;              // 0 = not active, 1 = active
    public ushort m_overtakeActivationDistance; // 0 = not available, non-zero - available in [X] metres
    public byte m_2026Regulations;             // 0 = vehicle conforms to pre-2026, 1 = 2026 regulations applicable
    public byte m_drivingWrongWay;             // Whether the car is driving the wrong way
}
