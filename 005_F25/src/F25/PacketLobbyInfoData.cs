using System;
using System.Runtime.InteropServices;

namespace F25
{
    /// <summary>
    /// Packed: a 29-byte header, one count byte, 22 entries of 42 bytes, 954 bytes in total.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketLobbyInfoData
    {
        public PacketHeader m_header;              // Header
        public byte m_numPlayers;                  // Number of players in the lobby data

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public LobbyInfoData[] m_lobbyPlayers;     // Players in the lobby
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LobbyInfoData
    {
        public byte m_aiControlled;                // Whether the vehicle is AI (1) or Human (0) controlled
        public byte m_teamId;                      // Team id - see appendix (255 if no team currently selected)
        public byte m_nationality;                 // Nationality of the driver
        public byte m_platform;                    // 1 = Steam, 3 = PlayStation, 4 = Xbox, 6 = Origin, 255 = unknown

        /// <summary>
        /// 32 bytes of UTF-8 including the terminating zero, so at most 31 bytes of name. Decode
        /// only up to the first zero byte. A non-ASCII name has fewer than 31 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] m_name;                      // Name of participant in UTF-8 format - null terminated

        public byte m_carNumber;                   // Car number of the player
        public byte m_yourTelemetry;               // The player's UDP setting, 0 = restricted, 1 = public
        public byte m_showOnlineNames;             // The player's show online names setting, 0 = off, 1 = on
        public ushort m_techLevel;                 // F1 World tech level
        public byte m_readyStatus;                 // 0 = not ready, 1 = ready, 2 = spectating
    }
}
