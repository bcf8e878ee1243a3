using System;
using System.Runtime.InteropServices;

// F1 24 UDP packet layouts (packed, little-endian; 22 cars). A per-car struct is complete, since it sets the stride
// of its array; a packet struct ends after the last field that F1_24 reads.
namespace F24
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketHeader
    {
        public ushort m_packetFormat;             // 2024
        public byte m_gameYear;                   // Game year - last two digits e.g. 24
        public byte m_gameMajorVersion;           // Game major version - "X.00"
        public byte m_gameMinorVersion;           // Game minor version - "1.XX"
        public byte m_packetVersion;              // Version of this packet type, all start from 1
        public byte m_packetId;                   // Identifier for the packet type
        public ulong m_sessionUID;                // Unique identifier for the session
        public float m_sessionTime;               // Session timestamp
        public uint m_frameIdentifier;            // Identifier for the frame the data was retrieved on
        public uint m_overallFrameIdentifier;     // Overall identifier for the frame, doesn't go back after flashbacks
        public byte m_playerCarIndex;             // Index of player's car in the array
        public byte m_secondaryPlayerCarIndex;    // Index of secondary player's car in the array (splitscreen), 255 if none
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketCarMotionData
    {
        public PacketHeader m_header;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public CarMotionData[] m_carMotionData;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CarMotionData
    {
        public float m_worldPositionX;            // World space X position - metres
        public float m_worldPositionY;            // World space Y position
        public float m_worldPositionZ;            // World space Z position
        public float m_worldVelocityX;            // Velocity in world space X - metres/s
        public float m_worldVelocityY;
        public float m_worldVelocityZ;
        public short m_worldForwardDirX;          // World space forward direction (normalised)
        public short m_worldForwardDirY;
        public short m_worldForwardDirZ;
        public short m_worldRightDirX;            // World space right direction (normalised)
        public short m_worldRightDirY;
        public short m_worldRightDirZ;
        public float m_gForceLateral;             // Lateral G-Force component
        public float m_gForceLongitudinal;        // Longitudinal G-Force component
        public float m_gForceVertical;            // Vertical G-Force component
        public float m_yaw;                       // Yaw angle in radians
        public float m_pitch;                     // Pitch angle in radians
        public float m_roll;                      // Roll angle in radians
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketSessionData
    {
        public PacketHeader m_header;
        public byte m_weather;                    // 0 = clear ... 5 = storm
        public sbyte m_trackTemperature;          // Track temp. in degrees celsius
        public sbyte m_airTemperature;            // Air temp. in degrees celsius
        public byte m_totalLaps;                  // Total number of laps in this race
        public ushort m_trackLength;              // Track length in metres
        public byte m_sessionType;                // 0 = unknown, see appendix
        public sbyte m_trackId;                   // -1 for unknown, see appendix
        public byte m_formula;                    // 0 = F1 Modern, 1 = F1 Classic, 2 = F2, ...
        public ushort m_sessionTimeLeft;          // Time left in session in seconds
        public ushort m_sessionDuration;          // Session duration in seconds
        public byte m_pitSpeedLimit;              // Pit speed limit in kilometres per hour
        public byte m_gamePaused;                 // Whether the game is paused - network game only
        public byte m_isSpectating;               // Whether the player is spectating
        public byte m_spectatorCarIndex;          // Index of the car being spectated
        public byte m_sliProNativeSupport;        // SLI Pro support, 0 = inactive, 1 = active
        public byte m_numMarshalZones;            // Number of marshal zones to follow

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        public MarshalZone[] m_marshalZones;      // List of marshal zones - max 21

        public byte m_safetyCarStatus;            // 0 = no safety car, 1 = full, 2 = virtual, 3 = formation lap
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MarshalZone
    {
        public float m_zoneStart;                 // Fraction (0..1) of way through the lap the marshal zone starts
        public sbyte m_zoneFlag;                  // -1 = invalid/unknown, 0 = none, 1 = green, 2 = blue, 3 = yellow
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketLapData
    {
        public PacketHeader m_header;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public LapData[] m_lapData;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LapData
    {
        public uint m_lastLapTimeInMS;            // Last lap time in milliseconds
        public uint m_currentLapTimeInMS;         // Current time around the lap in milliseconds
        public ushort m_sector1TimeMSPart;        // Sector 1 time milliseconds part
        public byte m_sector1TimeMinutesPart;     // Sector 1 whole minute part
        public ushort m_sector2TimeMSPart;        // Sector 2 time milliseconds part
        public byte m_sector2TimeMinutesPart;     // Sector 2 whole minute part
        public ushort m_deltaToCarInFrontMSPart;  // Time delta to car in front milliseconds part
        public byte m_deltaToCarInFrontMinutesPart;
        public ushort m_deltaToRaceLeaderMSPart;  // Time delta to race leader milliseconds part
        public byte m_deltaToRaceLeaderMinutesPart;
        public float m_lapDistance;               // Distance around current lap in metres - negative until the line is crossed
        public float m_totalDistance;             // Total distance travelled in session in metres
        public float m_safetyCarDelta;            // Delta in seconds for safety car
        public byte m_carPosition;                // Car race position
        public byte m_currentLapNum;              // Current lap number
        public byte m_pitStatus;                  // See PitStatus
        public byte m_numPitStops;
        public byte m_sector;                     // 0 = sector1, 1 = sector2, 2 = sector3
        public byte m_currentLapInvalid;
        public byte m_penalties;
        public byte m_totalWarnings;
        public byte m_cornerCuttingWarnings;
        public byte m_numUnservedDriveThroughPens;
        public byte m_numUnservedStopGoPens;
        public byte m_gridPosition;
        public byte m_driverStatus;               // See DriverStatus
        public byte m_resultStatus;
        public byte m_pitLaneTimerActive;
        public ushort m_pitLaneTimeInLaneInMS;
        public ushort m_pitStopTimerInMS;
        public byte m_pitStopShouldServePen;
        public float m_speedTrapFastestSpeed;     // Fastest speed through speed trap for this car in kmph
        public byte m_speedTrapFastestLap;        // Lap no the fastest speed was achieved, 255 = not set
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketEventData
    {
        public PacketHeader m_header;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_eventStringCode;          // Event string code, e.g. "SSTA", "LGOT", "RDFL"

        public EventDataDetails m_eventDetails;   // Interpreted differently for each event code
    }

    [StructLayout(LayoutKind.Explicit, Pack = 1)]
    public struct EventDataDetails
    {
        [FieldOffset(0)] public StartLights startLights;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct StartLights
    {
        public byte numLights;                    // Number of lights showing
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketCarSetupData
    {
        public PacketHeader m_header;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public CarSetupData[] m_carSetups;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CarSetupData
    {
        public byte m_frontWing;
        public byte m_rearWing;
        public byte m_onThrottle;                 // Differential adjustment on throttle (percentage)
        public byte m_offThrottle;                // Differential adjustment off throttle (percentage)
        public float m_frontCamber;
        public float m_rearCamber;
        public float m_frontToe;
        public float m_rearToe;
        public byte m_frontSuspension;
        public byte m_rearSuspension;
        public byte m_frontAntiRollBar;
        public byte m_rearAntiRollBar;
        public byte m_frontSuspensionHeight;
        public byte m_rearSuspensionHeight;
        public byte m_brakePressure;
        public byte m_brakeBias;
        public byte m_engineBraking;
        public float m_rearLeftTyrePressure;
        public float m_rearRightTyrePressure;
        public float m_frontLeftTyrePressure;
        public float m_frontRightTyrePressure;
        public byte m_ballast;
        public float m_fuelLoad;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketCarTelemetryData
    {
        public PacketHeader m_header;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public CarTelemetryData[] m_carTelemetryData;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CarTelemetryData
    {
        public ushort m_speed;                    // Speed of car in kilometres per hour
        public float m_throttle;                  // Amount of throttle applied (0.0 to 1.0)
        public float m_steer;                     // Steering (-1.0 (full lock left) to 1.0 (full lock right))
        public float m_brake;                     // Amount of brake applied (0.0 to 1.0)
        public byte m_clutch;                     // Amount of clutch applied (0 to 100)
        public sbyte m_gear;                      // Gear selected (1-8, N=0, R=-1)
        public ushort m_engineRPM;                // Engine RPM
        public byte m_drs;                        // 0 = off, 1 = on
        public byte m_revLightsPercent;           // Rev lights indicator (percentage)
        public ushort m_revLightsBitValue;        // Rev lights (bit 0 = leftmost LED, bit 14 = rightmost LED)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public ushort[] m_brakesTemperature;      // Brakes temperature (celsius), RL, RR, FL, FR

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_tyresSurfaceTemperature;  // Tyres surface temperature (celsius)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_tyresInnerTemperature;    // Tyres inner temperature (celsius)

        public ushort m_engineTemperature;        // Engine temperature (celsius)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] m_tyresPressure;           // Tyres pressure (PSI)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_surfaceType;              // Driving surface
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketCarStatusData
    {
        public PacketHeader m_header;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public CarStatusData[] m_carStatusData;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CarStatusData
    {
        public byte m_tractionControl;            // Traction control - 0 = off, 1 = medium, 2 = full
        public byte m_antiLockBrakes;             // 0 (off) - 1 (on)
        public byte m_fuelMix;                    // Fuel mix - 0 = lean, 1 = standard, 2 = rich, 3 = max
        public byte m_frontBrakeBias;             // Front brake bias (percentage)
        public byte m_pitLimiterStatus;           // See PitLimiterStatus
        public float m_fuelInTank;                // Current fuel mass
        public float m_fuelCapacity;              // Fuel capacity
        public float m_fuelRemainingLaps;         // Fuel remaining in terms of laps (value on MFD)
        public ushort m_maxRPM;
        public ushort m_idleRPM;
        public byte m_maxGears;
        public byte m_drsAllowed;                 // 0 = not allowed, 1 = allowed
        public ushort m_drsActivationDistance;    // 0 = DRS not available, non-zero - DRS will be available in [X] metres
        public byte m_actualTyreCompound;
        public byte m_visualTyreCompound;
        public byte m_tyresAgeLaps;
        public sbyte m_vehicleFiaFlags;           // See FiaFlags
        public float m_enginePowerICE;
        public float m_enginePowerMGUK;
        public float m_ersStoreEnergy;            // ERS energy store in Joules
        public byte m_ersDeployMode;              // See ERSDeployMode
        public float m_ersHarvestedThisLapMGUK;
        public float m_ersHarvestedThisLapMGUH;
        public float m_ersDeployedThisLap;
        public byte m_networkPaused;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketCarDamageData
    {
        public PacketHeader m_header;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public CarDamageData[] m_carDamageData;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CarDamageData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] m_tyresWear;               // Tyre wear (percentage)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_tyresDamage;              // Tyre damage (percentage)

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_brakesDamage;             // Brakes damage (percentage)

        public byte m_frontLeftWingDamage;
        public byte m_frontRightWingDamage;
        public byte m_rearWingDamage;
        public byte m_floorDamage;
        public byte m_diffuserDamage;
        public byte m_sidepodDamage;
        public byte m_drsFault;
        public byte m_ersFault;
        public byte m_gearBoxDamage;
        public byte m_engineDamage;               // Engine damage (percentage)
        public byte m_engineMGUHWear;
        public byte m_engineESWear;
        public byte m_engineCEWear;
        public byte m_engineICEWear;
        public byte m_engineMGUKWear;
        public byte m_engineTCWear;
        public byte m_engineBlown;
        public byte m_engineSeized;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketSessionHistoryData
    {
        public PacketHeader m_header;
        public byte m_carIdx;                     // Index of the car this lap data relates to
        public byte m_numLaps;                    // Num laps in the data (including current partial lap)
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketTyreSetsData
    {
        public PacketHeader m_header;
        public byte m_carIdx;                     // Index of the car this data relates to

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public TyreSetData[] m_tyreSetData;       // 13 (dry) + 7 (wet)
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TyreSetData
    {
        public byte m_actualTyreCompound;
        public byte m_visualTyreCompound;
        public byte m_wear;                       // Tyre wear (percentage)
        public byte m_available;
        public byte m_recommendedSession;
        public byte m_lifeSpan;
        public byte m_usableLife;
        public short m_lapDeltaTime;
        public byte m_fitted;                     // Whether the set is fitted or not
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketMotionExData
    {
        public PacketHeader m_header;
    }
}
