/*
 * Wraps a PacketFinalClassificationData as a HeaderPacket. The constructor stores its argument
 * without checks, and the private setter leaves no other writer.
 */
namespace F26;
public class FinalClassificationPacket : HeaderPacket
{
    public FinalClassificationPacket(PacketFinalClassificationData finalClassificationData)
    {
        FinalClassificationData = finalClassificationData;
    }
    public PacketFinalClassificationData FinalClassificationData { get; private set; }
}
