/*
 * Wraps a parsed session history struct, which may come from a zero-padded short datagram.
 */
namespace F23
{
    public class SessionHistoryPacket : HeaderPacket
    {
        public PacketSessionHistoryData SessionHistoryData { get; private set; }

        public SessionHistoryPacket(PacketSessionHistoryData sessionHistoryData)
        {
            SessionHistoryData = sessionHistoryData;
        }
    }

}
