/*
 * Empty base class that adds no members, so subclasses share only the type.
 */
namespace F26;
public class HeaderPacket
{
}
