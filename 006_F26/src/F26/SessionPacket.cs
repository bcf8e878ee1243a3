/*
 * Wraps a PacketSessionData as a HeaderPacket, assigned only by the constructor.
 */
namespace F26;
public class SessionPacket : HeaderPacket
{
    public SessionPacket(PacketSessionData session)
    {
        Session = session;
    }
    public PacketSessionData Session { get; private set; }
}
