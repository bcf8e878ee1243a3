/*
 * Wraps a parsed session struct as the payload of the SessionUpdated event.
 */
namespace F23
{
    public class SessionPacket : HeaderPacket
    {
        public PacketSessionData Session { get; private set; }

        public SessionPacket(PacketSessionData session)
        {
            Session = session;
        }
    }
}
