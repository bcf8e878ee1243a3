using System;
using System.Runtime.InteropServices;

namespace F23
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FinalClassificationData
    {  
        /// <summary>
        /// Each entry is 45 bytes with Pack = 1.
        /// </summary>
        public byte m_position;                    // Finishing position
        public byte m_numLaps;                     // Number of laps completed
        public byte m_gridPosition;                // Grid position of the car
        public byte m_points;                      // Number of points scored
        public byte m_numPitStops;                 // Number of pit stops made
        public byte m_resultStatus;                // Result status - 0 = invalid, 1 = inactive, 2 = active, 3 = finished, 4 = didnotfinish, 5 = disqualified, 6 = not classified, 7 = retired
        /// <summary>
        /// For example, 83456 is 1 minute 23.456 seconds.
        /// </summary>
        public UInt32 m_bestLapTimeInMS;           // Best lap time of the session in milliseconds
        /// <summary>
        /// 8 bytes, unlike the float times elsewhere.
        /// </summary>
        public Double m_totalRaceTime;              // Total race time in seconds without penalties
        public byte m_penaltiesTime;               // Total penalties accumulated in seconds
        public byte m_numPenalties;                // Number of penalties applied to this driver
        /// <summary>
        /// Only this many leading entries of the three stint arrays are meaningful. The marshaller
        /// fills all 8 regardless.
        /// </summary>
        public byte m_numTyreStints;             // Number of tyres stints up to maximum

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] m_tyreStintsActual;          // Actual tyres used by this driver

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] m_tyreStintsVisual;          // Visual tyres used by this driver

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] m_tyreStintsEndLaps;         // The lap number stints end on

    }
}
