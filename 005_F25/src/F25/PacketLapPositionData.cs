using System;
using System.Runtime.InteropServices;

namespace F25
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketLapPositionData
    {
        public PacketHeader m_header;              // Header
        public byte m_numLaps;                     // Number of laps in the data
        public byte m_lapStart;                    // Index of the lap where the data starts, 0 indexed

        /// <summary>
        /// A flat 1100 = 50 × 22 bytes, read as [lap][car]. Car c on lap l sits at l × 22 + c; lap
        /// 3, car 5 is index 71.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1100)]
        public byte[] m_positionForVehicleIdx;     // Position of each car at the start of each lap, [50 laps][22 cars], 0 if no record
    }
}
