using System;
using System.Runtime.InteropServices;

namespace F25
{
    /// <summary>
    /// Packed: a 29-byte header, one count byte, 22 entries of 57 bytes, 1284 bytes in total.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketParticipantsData
    {
        public PacketHeader m_header;              // Header
        /// <summary>
        /// The array always holds 22 entries regardless of this count.
        /// </summary>
        public byte m_numActiveCars;               // Number of active cars in the data - should match number of cars on HUD

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public ParticipantData[] m_participants;   // Data for all cars
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ParticipantData
    {
        public byte m_aiControlled;                // Whether the vehicle is AI (1) or Human (0) controlled
        public byte m_driverId;                    // Driver id - see appendix, 255 if network human
        public byte m_networkId;                   // Network id - unique identifier for network players
        public byte m_teamId;                      // Team id - see appendix
        public byte m_myTeam;                      // My team flag - 1 = My Team, 0 = otherwise
        public byte m_raceNumber;                  // Race number of the car
        public byte m_nationality;                 // Nationality of the driver

        /// <summary>
        /// Same layout as the lobby name: 32 bytes of null-terminated UTF-8, at most 31 bytes of
        /// text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] m_name;                      // Name of participant in UTF-8 format - null terminated

        public byte m_yourTelemetry;               // The player's UDP setting, 0 = restricted, 1 = public
        public byte m_showOnlineNames;             // The player's show online names setting, 0 = off, 1 = on
        public ushort m_techLevel;                 // F1 World tech level
        public byte m_platform;                    // 1 = Steam, 3 = PlayStation, 4 = Xbox, 6 = Origin, 255 = unknown
        /// <summary>
        /// Only the first m_numColours of the four colours below apply.
        /// </summary>
        public byte m_numColours;                  // Number of colours valid for this car

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public LiveryColour[] m_liveryColours;     // Colours for the car
    }

    /// <summary>
    /// Three bytes with no padding, so the four colours take exactly 12 bytes.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LiveryColour
    {
        public byte red;                           // Red
        public byte green;                         // Green
        public byte blue;                          // Blue
    }
}
