using System;
using System.Runtime.InteropServices;

namespace F26;

[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PacketLobbyInfoData
{
    public PacketHeader m_header;              // Header
    public byte m_numPlayers;                  // Number of players in the lobby data

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
    public LobbyInfoData[] m_lobbyPlayers;     // Players in the lobby
}
