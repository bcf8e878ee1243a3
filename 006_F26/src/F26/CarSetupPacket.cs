/*
 * Carries a PacketCarSetupData as a HeaderPacket; only the constructor assigns it, without checks.
 */
namespace F26;
public class CarSetupPacket : HeaderPacket
{
    public CarSetupPacket(PacketCarSetupData carSetupData)
    {
        CarSetupData = carSetupData;
    }
    public PacketCarSetupData CarSetupData { get; private set; }
}
