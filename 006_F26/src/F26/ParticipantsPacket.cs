/*
 * Wraps a PacketParticipantsData as a HeaderPacket; the constructor is its sole writer, storing it
 * unchecked.
 */
namespace F26;
public class ParticipantsPacket : HeaderPacket
{
    public ParticipantsPacket(PacketParticipantsData participantsData)
    {
        ParticipantsData = participantsData;
    }
    public PacketParticipantsData ParticipantsData { get; private set; }
}
