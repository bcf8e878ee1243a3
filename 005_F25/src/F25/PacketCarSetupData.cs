using System;
using System.Runtime.InteropServices;

namespace F25
{
    /// <summary>
    /// No padding: the 29-byte header, then 22 setups of 50 bytes (1100), then the front wing float
    /// at offset 1129. That makes 1133 bytes in all.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketCarSetupData
    {
        public PacketHeader m_header;              // Header

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public CarSetupData[] m_carSetups;         // Setups for all cars

        public float m_nextFrontWingValue;         // Value of front wing after next pit stop - player only
    }

    /// <summary>
    /// Bytes and floats alternate, so Pack = 1 leaves the floats unaligned: m_frontCamber starts at
    /// offset 4 and m_rearLeftTyrePressure at offset 29. Default packing would insert padding and
    /// break the match with the wire data.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CarSetupData
    {
        public byte m_frontWing;                   // Front wing aero
        public byte m_rearWing;                    // Rear wing aero
        public byte m_onThrottle;                  // Differential adjustment on throttle (percentage)
        public byte m_offThrottle;                 // Differential adjustment off throttle (percentage)
        public float m_frontCamber;                // Front camber angle (suspension geometry)
        public float m_rearCamber;                 // Rear camber angle (suspension geometry)
        public float m_frontToe;                   // Front toe angle (suspension geometry)
        public float m_rearToe;                    // Rear toe angle (suspension geometry)
        public byte m_frontSuspension;             // Front suspension
        public byte m_rearSuspension;              // Rear suspension
        public byte m_frontAntiRollBar;            // Front anti-roll bar
        public byte m_rearAntiRollBar;             // Rear anti-roll bar
        public byte m_frontSuspensionHeight;       // Front ride height
        public byte m_rearSuspensionHeight;        // Rear ride height
        public byte m_brakePressure;               // Brake pressure (percentage)
        public byte m_brakeBias;                   // Brake bias (percentage)
        public byte m_engineBraking;               // Engine braking (percentage)
        public float m_rearLeftTyrePressure;       // Rear left tyre pressure (PSI)
        public float m_rearRightTyrePressure;      // Rear right tyre pressure (PSI)
        public float m_frontLeftTyrePressure;      // Front left tyre pressure (PSI)
        public float m_frontRightTyrePressure;     // Front right tyre pressure (PSI)
        public byte m_ballast;                     // Ballast
        public float m_fuelLoad;                   // Fuel load
    }
}
