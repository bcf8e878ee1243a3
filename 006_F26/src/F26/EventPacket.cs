/*
 * Holds a PacketEventData set only by the constructor, outside the HeaderPacket hierarchy.
 */
namespace F26;
public class EventPacket
{
    public EventPacket(PacketEventData eventData)
    {
        EventData = eventData;
    }
    public PacketEventData EventData { get; private set; }
}
