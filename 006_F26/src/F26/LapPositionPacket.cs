namespace F26;
public class LapPositionPacket
{
    public LapPositionPacket(PacketLapPositionData lapData)
    {
        LapPositionData = lapData;
    }
    public PacketLapPositionData LapPositionData { get; private set; }
}
