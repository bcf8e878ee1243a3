/*
 * Holds a PacketCarMotionData as a HeaderPacket, set only by its constructor.
 */
namespace F26;
public class CarMotionPacket : HeaderPacket
{
    public CarMotionPacket(PacketCarMotionData motion)
    {
        Motion = motion;
    }
    public PacketCarMotionData Motion { get; private set; }
}
