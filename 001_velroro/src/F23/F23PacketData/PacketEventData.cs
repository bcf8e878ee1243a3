/*
 * Describes the event packet: the common header, a four-byte event code, and a details block.
 * Every member of the details block starts at offset zero, so all of them overlay the same bytes.
 */
using System.Runtime.InteropServices;
using F23;

namespace F23
{
    public struct PacketEventData
    {
        public PacketHeader m_header;              // Header

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] m_eventStringCode;
        public EventDataDetails m_eventDetails;
    }

    /// <summary>
    /// Acts as a union whose size is that of its largest member. Reading one member interprets the
    /// shared bytes as that type, and nothing in this struct records which member is meaningful.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct EventDataDetails
    {
        [FieldOffset(0)] public FastestLap fastestLap;
        [FieldOffset(0)] public Retirement retirement;
        [FieldOffset(0)] public TeamMateInPits teamMateInPits;
        [FieldOffset(0)] public RaceWinner raceWinner;
        [FieldOffset(0)] public Penalty penalty;
        [FieldOffset(0)] public SpeedTrap sppedTrap;
        [FieldOffset(0)] public StartLights startLights;
        [FieldOffset(0)] public DriveThroughPenaltyServed driveThroughPenaltyServed;
        [FieldOffset(0)] public StopGoPenaltyServed stopGoPenaltyServed;
        [FieldOffset(0)] public Flashback flashback;
        [FieldOffset(0)] public Buttons buttons;
        [FieldOffset(0)] public Overtake overtake;
    };
}
