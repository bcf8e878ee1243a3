/*
 * Wraps a parsed extended motion struct as the payload of MotionExUpdated.
 */
namespace F23
{
    public class ExMotionPacket : HeaderPacket
    {
        public PacketMotionExData MotionExData { get; private set; }
        public ExMotionPacket(PacketMotionExData motionExData)
        {
            MotionExData = motionExData;
        }
    }
}
