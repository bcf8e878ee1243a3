using System;
using System.Runtime.InteropServices;

namespace F23
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CarTelemetryData
    {
        public UInt16 m_speed;            // Speed of car in kilometres per hour
        public float m_throttle;           // Amount of throttle applied (0.0 to 1.0)
        public float m_steer;              // Steering (-1.0 (full lock left) to 1.0 (full lock right))
        public float m_brake;              // Amount of brake applied (0.0 to 1.0)
        public byte m_clutch;             // Amount of clutch applied (0 to 100)
        /// <summary>
        /// Signed, so reverse can be stored as -1.
        /// </summary>
        public sbyte m_gear;               // Gear selected (1-8, N=0, R=-1)
        public UInt16 m_engineRPM;        // Engine RPM
        public byte m_drs;                // 0 = off, 1 = on
        public byte m_revLightsPercent;   // Rev lights indicator (percentage)
        public UInt16 m_revLightsBitValue;// Rev lights (bit 0 = leftmost LED, bit 14 = rightmost LED)

        /// <summary>
        /// Each ByValArray marshals four values inline, one per wheel, so four UInt16 brake
        /// temperatures take 8 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public UInt16[] m_brakesTemperature;  // Brakes temperature (celsius)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_tyresSurfaceTemperature; // Tyres surface temperature (celsius)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_tyresInnerTemperature;   // Tyres inner temperature (celsius)

        public UInt16 m_engineTemperature;        // Engine temperature (celsius)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] m_tyresPressure;           // Tyres pressure (PSI)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_surfaceType;              // Driving surface
    }
}
