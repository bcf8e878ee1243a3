/*
 * Wraps a parsed participants struct so the connector can pass it to ParticipantsUpdated handlers.
 */
namespace F23

{
    public class ParticipantsPacket : HeaderPacket
    {
        public PacketParticipantsData ParticipantsData { get; private set; }
        public ParticipantsPacket(PacketParticipantsData participantsData)
        {
            ParticipantsData = participantsData;
        }
    }
}
