/*
 * Wraps a PacketMotionExData as a HeaderPacket; the property is assigned only in the constructor.
 */
namespace F26;
public class ExMotionPacket : HeaderPacket
{
    public ExMotionPacket(PacketMotionExData motionExData)
    {
        MotionExData = motionExData;
    }
    public PacketMotionExData MotionExData { get; private set; }
}
