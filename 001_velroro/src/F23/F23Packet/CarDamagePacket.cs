/*
 * Wraps a parsed car damage struct so the connector can hand it to CarDamageUpdated subscribers.
 */
namespace F23
{
    public class CarDamagePacket : HeaderPacket
    {
        public PacketCarDamageData CarDamageData { get; private set; }
        public CarDamagePacket(PacketCarDamageData carDamageData)
        {
            CarDamageData = carDamageData;
        }
    }
}
