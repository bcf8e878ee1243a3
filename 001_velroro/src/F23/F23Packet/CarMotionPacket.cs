/*
 * Wraps a parsed car motion struct as the payload of the MotionUpdated event.
 */
namespace F23
{
    public class CarMotionPacket : HeaderPacket
    {
        public PacketCarMotionData Motion {get; private set; }

        public CarMotionPacket(PacketCarMotionData motion)
        {
            Motion = motion;
        }
    }
}
