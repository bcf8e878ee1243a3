using System;
using System.Runtime.InteropServices;

namespace F23
{
    // The variants of EventDataDetails. Pack = 1 keeps the union (and so the details) at byte 33 of the event packet.
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FastestLap
    {
        /// <summary>
        /// With Pack = 1 this struct is 5 bytes, and lapTime starts at offset 1. Default packing
        /// would give 8 bytes and misread the time.
        /// </summary>
        public byte vehicleIdx;                   // Vehicle index of car achieving fastest lap
        public float lapTime;                     // Lap time is in seconds
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Retirement
    {
        public byte vehicleIdx;                   // Vehicle index of car retiring
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TeamMateInPits
    {
        public byte vehicleIdx;                   // Vehicle index of team mate
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct RaceWinner
    {
        public byte vehicleIdx;                   // Vehicle index of the race winner
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Penalty
    {
        /// <summary>
        /// Seven single bytes, so no packing applies. The struct is 7 bytes.
        /// </summary>
        public byte penaltyType;                  // Penalty type
        public byte infringementType;             // Infringement type
        public byte vehicleIdx;                   // Vehicle index of the car the penalty is applied to
        public byte otherVehicleIdx;              // Vehicle index of the other car involved
        public byte time;                         // Time gained, or time spent doing action in seconds
        public byte lapNum;                       // Lap the penalty occurred on
        public byte placesGained;                 // Number of places gained by this
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SpeedTrap
    {
        public byte vehicleIdx;                   // Vehicle index of the vehicle triggering speed trap
        /// <summary>
        /// SpeedTrap is 12 bytes with Pack = 1. Both floats sit at unaligned offsets 1 and 8.
        /// </summary>
        public float speed;                       // Top speed achieved in kilometres per hour
        public byte isOverallFastestInSession;    // Overall fastest speed in session = 1, otherwise 0
        public byte isDriverFastestInSession;     // Fastest speed for driver in session = 1, otherwise 0
        public byte fastestVehicleIdxInSession;   // Vehicle index of the vehicle that is the fastest in this session
        public float fastestSpeedInSession;       // Speed of the vehicle that is the fastest in this session
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StartLights
    {
        public byte numLights;                    // Number of lights showing
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DriveThroughPenaltyServed
    {
        public byte vehicleIdx;                   // Vehicle index of the vehicle serving drive through
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StopGoPenaltyServed
    {
        public byte vehicleIdx;                   // Vehicle index of the vehicle serving stop go
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Flashback
    {
        /// <summary>
        /// 8 bytes. The frame identifier can be compared with PacketHeader.m_frameIdentifier.
        /// </summary>
        public UInt32 flashbackFrameIdentifier;   // Frame identifier flashed back to
        public float flashbackSessionTime;        // Session time flashed back to
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Buttons
    {
        /// <summary>
        /// Test individual bits. Several buttons can be set in one value.
        /// </summary>
        public UInt32 buttonStatus;               // Bit flags specifying which buttons are being pressed currently
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Overtake
    {
        public byte overtakingVehicleIdx;         // Vehicle index of the vehicle overtaking
        public byte beingOvertakenVehicleIdx;     // Vehicle index of the vehicle being overtaken
    }
}
