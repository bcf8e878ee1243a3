using System;
using System.Runtime.InteropServices;

namespace F23
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketLapData
    {
        /// <summary>
        /// 29 + 22 × 50 + 2 = 1131 bytes.
        /// </summary>
        public PacketHeader m_header;             // Header

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public LapData[] m_lapData;               // Lap data for all cars on track

        public byte m_timeTrialPBCarIdx;          // Index of Personal Best car in time trial (255 if invalid)
        public byte m_timeTrialRivalCarIdx;       // Index of Rival car in time trial (255 if invalid)
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LapData
    {
        public UInt32 m_lastLapTimeInMS;          // Last lap time in milliseconds
        public UInt32 m_currentLapTimeInMS;       // Current time around the lap in milliseconds
        /// <summary>
        /// Each sector time is split across a millisecond field and a minute field. For example, 1
        /// minute and 23456 ms gives 60000 + 23456 = 83456 ms in total.
        /// </summary>
        public UInt16 m_sector1TimeInMS;          // Sector 1 time in milliseconds
        public byte m_sector1TimeMinutes;         // Sector 1 whole minute part
        public UInt16 m_sector2TimeInMS;          // Sector 2 time in milliseconds
        public byte m_sector2TimeMinutes;         // Sector 2 whole minute part
        public UInt16 m_deltaToCarInFrontInMS;    // Time delta to car in front in milliseconds
        public UInt16 m_deltaToRaceLeaderInMS;    // Time delta to race leader in milliseconds
        /// <summary>
        /// Can be negative, so don't treat it as an unsigned distance or an index.
        /// </summary>
        public float m_lapDistance;               // Distance around current lap in metres - negative until the line is crossed
        public float m_totalDistance;             // Total distance travelled in session in metres
        public float m_safetyCarDelta;            // Delta in seconds for safety car
        public byte m_carPosition;                // Car race position
        public byte m_currentLapNum;              // Current lap number
        public byte m_pitStatus;                  // 0 = none, 1 = pitting, 2 = in pit area
        public byte m_numPitStops;                // Number of pit stops taken in this race
        public byte m_sector;                     // 0 = sector1, 1 = sector2, 2 = sector3
        public byte m_currentLapInvalid;          // Current lap invalid - 0 = valid, 1 = invalid
        public byte m_penalties;                  // Accumulated time penalties in seconds to be added
        public byte m_totalWarnings;              // Accumulated number of warnings issued
        public byte m_cornerCuttingWarnings;      // Accumulated number of corner cutting warnings issued
        public byte m_numUnservedDriveThroughPens;// Num drive through pens left to serve
        public byte m_numUnservedStopGoPens;      // Num stop go pens left to serve
        public byte m_gridPosition;               // Grid position the vehicle started the race in
        public byte m_driverStatus;               // 0 = in garage, 1 = flying lap, 2 = in lap, 3 = out lap, 4 = on track
        public byte m_resultStatus;               // 0 = invalid, 1 = inactive, 2 = active, 3 = finished, 4 = dnf, 5 = dsq, 6 = not classified, 7 = retired
        public byte m_pitLaneTimerActive;         // Pit lane timing, 0 = inactive, 1 = active
        /// <summary>
        /// Only meaningful while m_pitLaneTimerActive is 1.
        /// </summary>
        public UInt16 m_pitLaneTimeInLaneInMS;    // If active, the current time spent in the pit lane in ms
        public UInt16 m_pitStopTimerInMS;         // Time of the actual pit stop in ms
        public byte m_pitStopShouldServePen;      // Whether the car should serve a penalty at this stop
    }
}
