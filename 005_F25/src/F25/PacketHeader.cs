using System;
using System.Runtime.InteropServices;

namespace F25
{
    /// <summary>
    /// 29 bytes packed: 2 + five single bytes + 8 + 4 + 4 + 4 + two single bytes. Each packet
    /// struct here begins with it.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketHeader
    {
        public ushort m_packetFormat;              // 2025
        public byte m_gameYear;                    // Game year - last two digits
        public byte m_gameMajorVersion;            // Game major version - "X.00"
        public byte m_gameMinorVersion;            // Game minor version - "1.XX"
        public byte m_packetVersion;               // Version of this packet type, all start from 1
        public byte m_packetId;                    // Identifier for the packet type
        public ulong m_sessionUID;                 // Unique identifier for the session
        public float m_sessionTime;                // Session timestamp
        public uint m_frameIdentifier;             // Identifier for the frame the data was retrieved on
        public uint m_overallFrameIdentifier;      // Overall identifier for the frame, doesn't go back after flashbacks
        public byte m_playerCarIndex;              // Index of player's car in the array
        /// <summary>
        /// 255 lies outside the 22-slot car arrays, so check for it before using this as an index.
        /// </summary>
        public byte m_secondaryPlayerCarIndex;     // Index of secondary player's car in the array (splitscreen), 255 if none
    }
}
