/*
 * Empty base class that several event payload wrappers derive from.
 */
namespace F23
{
    public class HeaderPacket
    {
    }
}
