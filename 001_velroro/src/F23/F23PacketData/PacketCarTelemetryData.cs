using System;
using System.Runtime.InteropServices;

namespace F23
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketCarTelemetryData
    {
        public PacketHeader m_header;             // Header

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public CarTelemetryData[] m_carTelemetryData;

        /// <summary>
        /// These three bytes follow the 22 telemetry entries directly.
        /// </summary>
        public byte m_mfdPanelIndex;              // Index of MFD panel open - 255 = MFD closed
        public byte m_mfdPanelIndexSecondaryPlayer; // See above
        /// <summary>
        /// Signed byte. Only 0 means "no suggestion".
        /// </summary>
        public sbyte m_suggestedGear;             // Suggested gear for the player (1-8), 0 if no gear suggested
    }
}
