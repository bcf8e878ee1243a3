using System;
using System.Runtime.InteropServices;

namespace F23
{
    /// <summary>
    /// Packed with no padding, so each field starts right after the previous one; for example
    /// m_trackLength begins directly after the one-byte m_totalLaps. Field order and widths must
    /// match the packet exactly.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketSessionData
    {
        public PacketHeader m_header;             // Header

        public byte m_weather;                    // 0 = clear, 1 = light cloud, 2 = overcast, 3 = light rain, 4 = heavy rain, 5 = storm
        /// <summary>
        /// Signed so that temperatures below zero fit, within -128 to 127.
        /// </summary>
        public sbyte m_trackTemperature;          // Track temp. in degrees celsius
        public sbyte m_airTemperature;            // Air temp. in degrees celsius
        public byte m_totalLaps;                  // Total number of laps in this race
        public UInt16 m_trackLength;              // Track length in metres
        public byte m_sessionType;                // 0 = unknown, 1 = P1, ..., 10 = R, 11 = R2, 12 = R3, 13 = Time Trial
        /// <summary>
        /// Signed so that -1 can be held.
        /// </summary>
        public sbyte m_trackId;                   // -1 for unknown
        public byte m_formula;                    // 0 = F1 Modern, 1 = F1 Classic, 2 = F2, 3 = F1 Generic, 4 = Beta, 5 = Supercars, 6 = Esports, 7 = F2 2021
        public UInt16 m_sessionTimeLeft;          // Time left in session in seconds
        public UInt16 m_sessionDuration;          // Session duration in seconds
        public byte m_pitSpeedLimit;              // Pit speed limit in kilometres per hour
        public byte m_gamePaused;                 // Whether the game is paused - network game only
        public byte m_isSpectating;               // Whether the player is spectating
        public byte m_spectatorCarIndex;          // Index of the car being spectated
        public byte m_sliProNativeSupport;        // SLI Pro support, 0 = inactive, 1 = active
        public byte m_numMarshalZones;            // Number of marshal zones to follow

        /// <summary>
        /// Always marshalled as 21 slots of 5 bytes each (float plus sbyte), 105 bytes in all; only
        /// the first m_numMarshalZones are meaningful.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 21)]
        public MarshalZone[] m_marshalZones;      // List of marshal zones - max 21

        public byte m_safetyCarStatus;            // 0 = no safety car, 1 = full, 2 = virtual, 3 = formation lap
        public byte m_networkGame;                // 0 = offline, 1 = online
        public byte m_numWeatherForecastSamples;  // Number of weather samples to follow

        /// <summary>
        /// Always marshalled as 56 slots of 8 bytes, 448 bytes in the packet;
        /// m_numWeatherForecastSamples gives how many are filled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 56)]
        public WeatherForecastSample[] m_weatherForecastSamples;   // Array of weather forecast samples

        public byte m_forecastAccuracy;           // 0 = Perfect, 1 = Approximate
        public byte m_aiDifficulty;               // AI Difficulty rating - 0-110
        public UInt32 m_seasonLinkIdentifier;     // Identifier for season - persists across saves
        public UInt32 m_weekendLinkIdentifier;    // Identifier for weekend - persists across saves
        public UInt32 m_sessionLinkIdentifier;    // Identifier for session - persists across saves
        public byte m_pitStopWindowIdealLap;      // Ideal lap to pit on for current strategy (player)
        public byte m_pitStopWindowLatestLap;     // Latest lap to pit on for current strategy (player)
        public byte m_pitStopRejoinPosition;      // Predicted position to rejoin at (player)
        public byte m_steeringAssist;             // 0 = off, 1 = on
        public byte m_brakingAssist;              // 0 = off, 1 = low, 2 = medium, 3 = high
        public byte m_gearboxAssist;              // 1 = manual, 2 = manual & suggested gear, 3 = auto
        public byte m_pitAssist;                  // 0 = off, 1 = on
        public byte m_pitReleaseAssist;           // 0 = off, 1 = on
        public byte m_ERSAssist;                  // 0 = off, 1 = on
        public byte m_DRSAssist;                  // 0 = off, 1 = on
        public byte m_dynamicRacingLine;          // 0 = off, 1 = corners only, 2 = full
        public byte m_dynamicRacingLineType;      // 0 = 2D, 1 = 3D
        public byte m_gameMode;                   // Game mode id
        public byte m_ruleSet;                    // Ruleset
        /// <summary>
        /// For example, 870 is 14:30.
        /// </summary>
        public UInt32 m_timeOfDay;                // Local time of day - minutes since midnight
        public byte m_sessionLength;              // 0 = None, 2 = Very Short, 3 = Short, 4 = Medium, 5 = Medium Long, 6 = Long, 7 = Full
        public byte m_speedUnitsLeadPlayer;       // 0 = MPH, 1 = KPH
        public byte m_temperatureUnitsLeadPlayer; // 0 = Celsius, 1 = Fahrenheit
        public byte m_speedUnitsSecondaryPlayer;  // 0 = MPH, 1 = KPH
        public byte m_temperatureUnitsSecondaryPlayer; // 0 = Celsius, 1 = Fahrenheit
        public byte m_numSafetyCarPeriods;        // Number of safety cars called during session
        public byte m_numVirtualSafetyCarPeriods; // Number of virtual safety cars called during session
        public byte m_numRedFlagPeriods;          // Number of red flags called during session
    }

    /// <summary>
    /// Takes 5 bytes with Pack = 1; default packing would pad it to 8 and misplace every zone after
    /// the first.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MarshalZone
    {
        public float m_zoneStart;                 // Fraction (0..1) of way through the lap the marshal zone starts
        public sbyte m_zoneFlag;                  // -1 = invalid/unknown, 0 = none, 1 = green, 2 = blue, 3 = yellow
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WeatherForecastSample
    {
        public byte m_sessionType;                // 0 = unknown, 1 = P1, ..., 13 = Time Trial
        public byte m_timeOffset;                 // Time in minutes the forecast is for
        public byte m_weather;                    // 0 = clear, 1 = light cloud, 2 = overcast, 3 = light rain, 4 = heavy rain, 5 = storm
        public sbyte m_trackTemperature;          // Track temp. in degrees Celsius
        /// <summary>
        /// Declared signed, but the codes used are 0 to 2.
        /// </summary>
        public sbyte m_trackTemperatureChange;    // Track temp. change - 0 = up, 1 = down, 2 = no change
        public sbyte m_airTemperature;            // Air temp. in degrees celsius
        public sbyte m_airTemperatureChange;      // Air temp. change - 0 = up, 1 = down, 2 = no change
        public byte m_rainPercentage;             // Rain percentage (0-100)
    }
}
