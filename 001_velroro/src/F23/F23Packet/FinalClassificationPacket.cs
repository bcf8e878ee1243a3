/*
 * Wraps a parsed final classification struct so the connector can pass it to
 * FinalClassificationsUpdated subscribers.
 */
namespace F23
{
    public class FinalClassificationPacket : HeaderPacket
    {
        public PacketFinalClassificationData FinalClassificationData { get; private set; }
        public FinalClassificationPacket(PacketFinalClassificationData finalClassificationData)
        {
            FinalClassificationData = finalClassificationData;
        }
    }
}
