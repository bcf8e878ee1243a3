/*
 * Wraps a parsed car setup struct as the payload for CarSetupUpdated subscribers.
 */
namespace F23
{
    public class CarSetupPacket : HeaderPacket
    {
        public PacketCarSetupData CarSetupData { get; private set; }
        public CarSetupPacket(PacketCarSetupData carSetupData)
        {
            CarSetupData = carSetupData;
        }
    }
}
