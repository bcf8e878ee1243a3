/*
 * Wraps a PacketSessionHistoryData as a HeaderPacket. The constructor stores the argument
 * unchecked, and nothing else assigns it.
 */
namespace F26;
public class SessionHistoryPacket : HeaderPacket
{
    public SessionHistoryPacket(PacketSessionHistoryData sessionHistoryData)
    {
        SessionHistoryData = sessionHistoryData;
    }
    public PacketSessionHistoryData SessionHistoryData { get; private set; }
}
