/*
 * Wraps a parsed event struct for subscribers of the EventDataUpdated event.
 */
namespace F23

{
    public class EventPacket
    {
        public PacketEventData EventData { get; private set; }
        public EventPacket(PacketEventData eventData)
        {
            EventData = eventData;
        }
    }
}
