/*
 * Wraps a PacketTimeTrialData as a HeaderPacket; only the constructor sets it, with no checks.
 */
namespace F26;
public class TimeTrialPacket : HeaderPacket
{
    public TimeTrialPacket(PacketTimeTrialData timeTrialData)
    {
        TimeTrialData = timeTrialData;
    }
    public PacketTimeTrialData TimeTrialData { get; private set; }
}
