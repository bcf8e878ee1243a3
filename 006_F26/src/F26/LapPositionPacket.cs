/*
 * Wraps one decoded lap-position packet so it can be passed as event data.
 */
namespace F26;
public class LapPositionPacket
{
    public LapPositionPacket(PacketLapPositionData lapPositionData)
    {
        LapPositionData = lapPositionData;
    }
    public PacketLapPositionData LapPositionData { get; private set; }
}
