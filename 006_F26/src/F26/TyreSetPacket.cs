/*
 * Holds a PacketTyreSetsData set only at construction; it does not extend HeaderPacket.
 */
namespace F26;
public class TyreSetPacket
{
    public TyreSetPacket(PacketTyreSetsData tyreSetsData)
    {
        TyreSetsData = tyreSetsData;
    }
    public PacketTyreSetsData TyreSetsData { get; private set; }
}
