using System;
using System.Runtime.InteropServices;

namespace F23
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketCarMotionData
    {
        /// <summary>
        /// 29 + 22 × 60 = 1349 bytes.
        /// </summary>
        public PacketHeader m_header;             // Header

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public CarMotionData[] m_carMotionData;   // Data for all cars on track
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CarMotionData
    {
        public float m_worldPositionX;            // World space X position - metres
        public float m_worldPositionY;            // World space Y position
        public float m_worldPositionZ;            // World space Z position
        public float m_worldVelocityX;            // Velocity in world space X - metres/s
        public float m_worldVelocityY;            // Velocity in world space Y
        public float m_worldVelocityZ;            // Velocity in world space Z
        /// <summary>
        /// The direction components are 16-bit integers, not floats. This struct does not scale
        /// them to unit length.
        /// </summary>
        public Int16 m_worldForwardDirX;          // World space forward X direction (normalised)
        public Int16 m_worldForwardDirY;          // World space forward Y direction (normalised)
        public Int16 m_worldForwardDirZ;          // World space forward Z direction (normalised)
        public Int16 m_worldRightDirX;            // World space right X direction (normalised)
        public Int16 m_worldRightDirY;            // World space right Y direction (normalised)
        public Int16 m_worldRightDirZ;            // World space right Z direction (normalised)
        /// <summary>
        /// Each car entry is 60 bytes: 24 bytes of position and velocity floats, 12 bytes of
        /// direction integers, and 24 bytes of g-force and angle floats.
        /// </summary>
        public float m_gForceLateral;             // Lateral G-Force component
        public float m_gForceLongitudinal;        // Longitudinal G-Force component
        public float m_gForceVertical;            // Vertical G-Force component
        public float m_yaw;                       // Yaw angle in radians
        public float m_pitch;                     // Pitch angle in radians
        public float m_roll;                      // Roll angle in radians
    }
}
