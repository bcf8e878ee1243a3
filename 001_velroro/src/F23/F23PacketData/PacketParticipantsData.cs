using System;
using System.Runtime.InteropServices;

namespace F23
{
    /// <summary>
    /// Pack = 1 with sequential layout maps the fields byte for byte onto the packet with no
    /// padding, so adding, removing or reordering a field shifts every field after it.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketParticipantsData
    {
        public PacketHeader m_header;             // Header

        public byte m_numActiveCars;              // Number of active cars in the data

        /// <summary>
        /// Always marshalled as 22 slots; only the first m_numActiveCars of them describe cars in
        /// the data.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public ParticipantData[] m_participants;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ParticipantData
    {
        public byte m_aiControlled;               // Whether the vehicle is AI (1) or Human (0) controlled
        public byte m_driverId;                   // Driver id, 255 if network human
        public byte m_networkId;                  // Network id - unique identifier for network players
        public byte m_teamId;                     // Team id
        public byte m_myTeam;                     // My team flag - 1 = My Team, 0 = otherwise
        public byte m_raceNumber;                 // Race number of the car
        public byte m_nationality;                // Nationality of the driver

        /// <summary>
        /// Always 48 bytes; decode only up to the first zero byte.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public byte[] m_name;                     // Name of participant in UTF-8 format - null terminated

        public byte m_yourTelemetry;              // The player's UDP setting, 0 = restricted, 1 = public
        public byte m_showOnlineNames;            // The player's show online names setting, 0 = off, 1 = on
        public byte m_platform;                   // 1 = Steam, 3 = PlayStation, 4 = Xbox, 6 = Origin, 255 = unknown
    }
}
