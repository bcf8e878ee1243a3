/*
 * Holds a PacketLapData set only by its constructor; not a HeaderPacket subclass.
 */
namespace F26;
public class LapDataPacket
{
    public LapDataPacket(PacketLapData lapData)
    {
        LapData = lapData;
    }
    public PacketLapData LapData { get; private set; }
}
