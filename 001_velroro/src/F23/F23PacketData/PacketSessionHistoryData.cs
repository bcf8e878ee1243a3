using System;
using System.Runtime.InteropServices;

namespace F23
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketSessionHistoryData
    {
        public PacketHeader m_header;             // Header

        public byte m_carIdx;                     // Index of the car this lap data relates to
        public byte m_numLaps;                    // Num laps in the data (including current partial lap)
        public byte m_numTyreStints;              // Number of tyre stints in the data
        public byte m_bestLapTimeLapNum;          // Lap the best lap time was achieved on
        public byte m_bestSector1LapNum;          // Lap the best Sector 1 time was achieved on
        public byte m_bestSector2LapNum;          // Lap the best Sector 2 time was achieved on
        public byte m_bestSector3LapNum;          // Lap the best Sector 3 time was achieved on

        /// <summary>
        /// Always 100 slots of 14 bytes; only the first m_numLaps are used, and the last of those
        /// may be the lap in progress.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public LapHistoryData[] m_lapHistoryData; // 100 laps of data max

        /// <summary>
        /// Always 8 slots of 3 bytes; m_numTyreStints gives how many are filled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public TyreStintHistoryData[] m_tyreStintsHistoryData;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LapHistoryData
    {
        public UInt32 m_lapTimeInMS;              // Lap time in milliseconds
        /// <summary>
        /// A UInt16 holds at most 65535 ms, so whole minutes sit in the next byte: 1 minute plus
        /// 12345 ms makes 72345 ms.
        /// </summary>
        public UInt16 m_sector1TimeInMS;          // Sector 1 time in milliseconds
        public byte m_sector1TimeMinutes;         // Sector 1 whole minute part
        public UInt16 m_sector2TimeInMS;          // Sector 2 time in milliseconds
        public byte m_sector2TimeMinutes;         // Sector 2 whole minute part
        public UInt16 m_sector3TimeInMS;          // Sector 3 time in milliseconds
        public byte m_sector3TimeMinutes;         // Sector 3 whole minute part
        /// <summary>
        /// Test each bit on its own; 0x0B means the lap, sector 1 and sector 3 are valid and sector
        /// 2 is not.
        /// </summary>
        public byte m_lapValidBitFlags;           // 0x01 lap valid, 0x02 sector 1 valid, 0x04 sector 2 valid, 0x08 sector 3 valid
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TyreStintHistoryData
    {
        public byte m_endLap;                     // Lap the tyre usage ends on (255 if current tyre)
        public byte m_tyreActualCompound;         // Actual tyres used by this driver
        public byte m_tyreVisualCompound;         // Visual tyres used by this driver
    }
}
