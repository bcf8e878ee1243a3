/*
 * Wraps a parsed car status struct as the payload for CarStatusUpdated subscribers.
 */
namespace F23
{
    public class CarStatusPacket
    {
        public PacketCarStatusData CarStatusData { get; private set; }
        public CarStatusPacket(PacketCarStatusData carStatusData)
        {
            CarStatusData = carStatusData;
        }
    }
}
