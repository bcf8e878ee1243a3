/*
 * Wraps a parsed lap data struct for LapDataUpdated subscribers.
 */
namespace F23
{
    public class LapDataPacket
    {
        public PacketLapData LapData { get; private set; }
        public LapDataPacket(PacketLapData lapData)
        {
            LapData = lapData;
        }
    }
}
