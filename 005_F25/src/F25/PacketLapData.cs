using System;
using System.Runtime.InteropServices;

namespace F25
{
    /// <summary>
    /// Packed: a 29-byte header, 22 entries of 57 bytes, then two index bytes, 1285 bytes in total.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketLapData
    {
        public PacketHeader m_header;              // Header

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public LapData[] m_lapData;                // Lap data for all cars on track

        /// <summary>
        /// Check both indices against 255 before indexing m_lapData, which has only 22 slots.
        /// </summary>
        public byte m_timeTrialPBCarIdx;           // Index of Personal Best car in time trial (255 if invalid)
        public byte m_timeTrialRivalCarIdx;        // Index of Rival car in time trial (255 if invalid)
    }

    /// <summary>
    /// Each entry is 57 bytes with no padding. The split time pairs fill offsets 8 to 19, so
    /// m_lapDistance starts at offset 20.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LapData
    {
        public uint m_lastLapTimeInMS;             // Last lap time in milliseconds
        public uint m_currentLapTimeInMS;          // Current time around the lap in milliseconds
        /// <summary>
        /// Split times give total ms = minutes part × 60000 + ms part. Minutes 1 and an ms part of
        /// 23456 give 83456 ms, i.e. 1:23.456. The sector 2 and both delta pairs below follow the
        /// same rule.
        /// </summary>
        public ushort m_sector1TimeMSPart;         // Sector 1 time milliseconds part
        public byte m_sector1TimeMinutesPart;      // Sector 1 whole minute part
        public ushort m_sector2TimeMSPart;         // Sector 2 time milliseconds part
        public byte m_sector2TimeMinutesPart;      // Sector 2 whole minute part
        public ushort m_deltaToCarInFrontMSPart;   // Time delta to car in front milliseconds part
        public byte m_deltaToCarInFrontMinutesPart; // Time delta to car in front whole minute part
        public ushort m_deltaToRaceLeaderMSPart;   // Time delta to race leader milliseconds part
        public byte m_deltaToRaceLeaderMinutesPart; // Time delta to race leader whole minute part
        public float m_lapDistance;                // Distance around current lap in metres - negative until the line is crossed
        public float m_totalDistance;              // Total distance travelled in session in metres
        public float m_safetyCarDelta;             // Delta in seconds for safety car
        public byte m_carPosition;                 // Car race position
        public byte m_currentLapNum;               // Current lap number
        public byte m_pitStatus;                   // 0 = none, 1 = pitting, 2 = in pit area
        public byte m_numPitStops;                 // Number of pit stops taken in this race
        public byte m_sector;                      // 0 = sector1, 1 = sector2, 2 = sector3
        public byte m_currentLapInvalid;           // Current lap invalid - 0 = valid, 1 = invalid
        public byte m_penalties;                   // Accumulated time penalties in seconds to be added
        public byte m_totalWarnings;               // Accumulated number of warnings issued
        public byte m_cornerCuttingWarnings;       // Accumulated number of corner cutting warnings issued
        public byte m_numUnservedDriveThroughPens; // Num drive through pens left to serve
        public byte m_numUnservedStopGoPens;       // Num stop go pens left to serve
        public byte m_gridPosition;                // Grid position the vehicle started the race in
        public byte m_driverStatus;                // 0 = in garage, 1 = flying lap, 2 = in lap, 3 = out lap, 4 = on track
        public byte m_resultStatus;                // 0 = invalid, 1 = inactive, 2 = active, 3 = finished, 4 = dnf, 5 = dsq, 6 = not classified, 7 = retired
        public byte m_pitLaneTimerActive;          // Pit lane timing, 0 = inactive, 1 = active
        /// <summary>
        /// A ushort caps this at 65,535 ms, about 65.5 seconds.
        /// </summary>
        public ushort m_pitLaneTimeInLaneInMS;     // If active, the current time spent in the pit lane in ms
        public ushort m_pitStopTimerInMS;          // Time of the actual pit stop in ms
        public byte m_pitStopShouldServePen;       // Whether the car should serve a penalty at this stop
        public float m_speedTrapFastestSpeed;      // Fastest speed through speed trap for this car in kmph
        public byte m_speedTrapFastestLap;         // Lap no the fastest speed was achieved, 255 = not set
    }
}
