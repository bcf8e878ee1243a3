using System;
using System.Runtime.InteropServices;

namespace F23
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketCarDamageData
    {
        /// <summary>
        /// 29 + 22 × 42 = 953 bytes.
        /// </summary>
        public PacketHeader m_header;             // Header

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public CarDamageData[] m_carDamageData;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CarDamageData
    {
        /// <summary>
        /// Wear is a float per wheel, while the damage arrays below are one byte per wheel, so they
        /// can't share a conversion.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] m_tyresWear;               // Tyre wear (percentage)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_tyresDamage;              // Tyre damage (percentage)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_brakesDamage;             // Brakes damage (percentage)

        /// <summary>
        /// These 18 single bytes end the 42-byte per-car entry.
        /// </summary>
        public byte m_frontLeftWingDamage;        // Front left wing damage (percentage)
        public byte m_frontRightWingDamage;       // Front right wing damage (percentage)
        public byte m_rearWingDamage;             // Rear wing damage (percentage)
        public byte m_floorDamage;                // Floor damage (percentage)
        public byte m_diffuserDamage;             // Diffuser damage (percentage)
        public byte m_sidepodDamage;              // Sidepod damage (percentage)
        public byte m_drsFault;                   // Indicator for DRS fault, 0 = OK, 1 = fault
        public byte m_ersFault;                   // Indicator for ERS fault, 0 = OK, 1 = fault
        public byte m_gearBoxDamage;              // Gear box damage (percentage)
        public byte m_engineDamage;               // Engine damage (percentage)
        public byte m_engineMGUHWear;             // Engine wear MGU-H (percentage)
        public byte m_engineESWear;               // Engine wear ES (percentage)
        public byte m_engineCEWear;               // Engine wear CE (percentage)
        public byte m_engineICEWear;              // Engine wear ICE (percentage)
        public byte m_engineMGUKWear;             // Engine wear MGU-K (percentage)
        public byte m_engineTCWear;               // Engine wear TC (percentage)
        public byte m_engineBlown;                // Engine blown, 0 = OK, 1 = fault
        public byte m_engineSeized;               // Engine seized, 0 = OK, 1 = fault
    }
}
