using System;
using System.Runtime.InteropServices;

namespace F26;

[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PacketEventData
{
    public PacketHeader m_header;              // Header

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
    public byte[] m_eventStringCode;           // Event string code

    public EventDataDetails m_eventDetails;    // Event details - interpreted differently for each type
}
