using System;
using System.Runtime.InteropServices;

namespace F25
{
    /// <summary>
    /// Packed: a 29-byte header, 22 entries of 60 bytes, then three single-byte fields, 1352 bytes
    /// in total.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketCarTelemetryData
    {
        public PacketHeader m_header;

        // Car telemetry data (repeated for 22 cars)
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public CarTelemetryData[] m_carTelemetryData;

        // MFD panel information (Updated at 10 Hz)
        public byte m_mfdPanelIndex;

        public byte m_mfdPanelIndexSecondaryPlayer;

        /// <summary>
        /// Signed byte. Read unsigned, a negative value would show as a number above 127.
        /// </summary>
        public sbyte m_suggestedGear;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CarTelemetryData
    {
        public ushort m_speed;                      // 0-500 km/h
        public float m_throttle;                    // 0.0 to 1.0
        public float m_steer;                       // -1.0 (full lock left) to 1.0 (full lock right)
        public float m_brake;                       // 0.0 to 1.0
        public byte m_clutch;                       // 0 (released) to 100 (fully clutched)
        public sbyte m_gear;                        // 1-8 gears
        public ushort m_engineRPM;                  // 0 to 15,000 rpm
        public byte m_drs;                          // 0 = off, 1 = on
        public byte m_revLightsPercent;             // 0 to 100
        public ushort m_revLightsBitValue;          // Rev light indicator bits

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public ushort[] m_brakesTemperature;        // Brakes temperature (front left, front right, rear left, rear right)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_tyresSurfaceTemperature;    // Surface temperature of tyres (degrees Celsius)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_tyresInnerTemperature;      // Inner temperature of tyres (degrees Celsius)

        public ushort m_engineTemperature;          // Engine temperature (degrees Celsius)

        /// <summary>
        /// The only float array in the entry, 16 bytes. It puts the surface types at offset 56 of
        /// each 60-byte entry.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] m_tyresPressure;             // Tyres pressure (PSI for each tyre)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_surfaceType;                // Driving surface (Tarmac, Gravel, Grass, etc.)
    }
}
