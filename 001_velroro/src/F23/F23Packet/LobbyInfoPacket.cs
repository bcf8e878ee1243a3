/*
 * Wraps a parsed lobby info struct so the connector can pass it to LobbyInfoUpdated subscribers.
 */
namespace F23
{
    public class LobbyInfoPacket : HeaderPacket
    {
        public PacketLobbyInfoData LobbyInfoData { get; private set; }
        public LobbyInfoPacket(PacketLobbyInfoData lobbyInfoData)
        {
            LobbyInfoData = lobbyInfoData;
        }
    }
}
