/*
 * Wraps a parsed tyre sets struct as the payload for TyreSetUpdated.
 */
namespace F23
{
    public class TyreSetPacket
    {
        public PacketTyreSetsData TyreSetsData { get; private set; }
        public TyreSetPacket(PacketTyreSetsData tyreSetsData)
        {
            TyreSetsData = tyreSetsData;
        }
    }
}
