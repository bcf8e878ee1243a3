/*
 * Holds a PacketCarStatusData set once by the constructor; does not derive from HeaderPacket.
 */
namespace F26;
public class CarStatusPacket
{
    public CarStatusPacket(PacketCarStatusData carStatusData)
    {
        CarStatusData = carStatusData;
    }
    public PacketCarStatusData CarStatusData { get; private set; }
}
