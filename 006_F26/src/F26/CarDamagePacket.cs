/*
 * Wraps one PacketCarDamageData as a HeaderPacket; only the constructor assigns it, unchecked.
 */
namespace F26;
public class CarDamagePacket : HeaderPacket
{
    public CarDamagePacket(PacketCarDamageData carDamageData)
    {
        CarDamageData = carDamageData;
    }
    public PacketCarDamageData CarDamageData { get; private set; }
}
