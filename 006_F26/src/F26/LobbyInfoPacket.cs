/*
 * Wraps a PacketLobbyInfoData as a HeaderPacket; only the constructor assigns it, unchecked.
 */
namespace F26;
public class LobbyInfoPacket : HeaderPacket
{
    public LobbyInfoPacket(PacketLobbyInfoData lobbyInfoData)
    {
        LobbyInfoData = lobbyInfoData;
    }
    public PacketLobbyInfoData LobbyInfoData { get; private set; }
}
