using System;
using System.Runtime.InteropServices;

namespace F25
{
    /// <summary>
    /// Packed layout: a 29-byte header plus 22 entries of 55 bytes, 1239 bytes in total.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketCarStatusData
    {
        public PacketHeader m_header;              // Header

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public CarStatusData[] m_carStatusData;    // Status data for all cars on track
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CarStatusData
    {
        public byte m_tractionControl;             // Traction control - 0 = off, 1 = medium, 2 = full
        public byte m_antiLockBrakes;              // 0 (off) - 1 (on)
        public byte m_fuelMix;                     // Fuel mix - 0 = lean, 1 = standard, 2 = rich, 3 = max
        public byte m_frontBrakeBias;              // Front brake bias (percentage)
        public byte m_pitLimiterStatus;            // Pit limiter status - 0 = off, 1 = on
        public float m_fuelInTank;                 // Current fuel mass
        public float m_fuelCapacity;               // Fuel capacity
        public float m_fuelRemainingLaps;          // Fuel remaining in terms of laps (value on MFD)
        /// <summary>
        /// RPM values are unsigned 16-bit, so they top out at 65,535.
        /// </summary>
        public ushort m_maxRPM;                    // Cars max RPM, point of rev limiter
        public ushort m_idleRPM;                   // Cars idle RPM
        public byte m_maxGears;                    // Maximum number of gears
        public byte m_drsAllowed;                  // 0 = not allowed, 1 = allowed
        /// <summary>
        /// An unsigned 16-bit count of metres, so it cannot exceed 65,535. Check for zero before
        /// treating the value as a distance, since zero has its own meaning.
        /// </summary>
        public ushort m_drsActivationDistance;     // 0 = DRS not available, non-zero - DRS will be available in [X] metres
        public byte m_actualTyreCompound;          // Actual tyre compound, see appendix
        public byte m_visualTyreCompound;          // Visual tyre compound (can be different from actual compound)
        public byte m_tyresAgeLaps;                // Age in laps of the current set of tyres
        /// <summary>
        /// Signed so that -1 survives. Reading this field as a byte would turn -1 into 255.
        /// </summary>
        public sbyte m_vehicleFiaFlags;            // -1 = invalid/unknown, 0 = none, 1 = green, 2 = blue, 3 = yellow
        public float m_enginePowerICE;             // Engine power output of ICE (W)
        public float m_enginePowerMGUK;            // Engine power output of MGU-K (W)
        public float m_ersStoreEnergy;             // ERS energy store in Joules
        public byte m_ersDeployMode;               // ERS deployment mode, 0 = none, 1 = medium, 2 = hotlap, 3 = overtake
        public float m_ersHarvestedThisLapMGUK;    // ERS energy harvested this lap by MGU-K
        public float m_ersHarvestedThisLapMGUH;    // ERS energy harvested this lap by MGU-H
        public float m_ersDeployedThisLap;         // ERS energy deployed this lap
        public byte m_networkPaused;               // Whether the car is paused in a network game
    }
}
