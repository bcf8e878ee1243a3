using System;
using System.Runtime.InteropServices;

namespace F23
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketTyreSetsData
    {
        public PacketHeader m_header;             // Header

        public byte m_carIdx;                     // Index of the car this data relates to

        /// <summary>
        /// Always 20 sets, dry ones first; m_fittedIdx indexes into this array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public TyreSetData[] m_tyreSetData;       // 13 (dry) + 7 (wet)

        public byte m_fittedIdx;                  // Index into array of fitted tyre
    }

    /// <summary>
    /// 10 bytes per set with Pack = 1: eight one-byte fields plus the Int16.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TyreSetData
    {
        public byte m_actualTyreCompound;         // Actual tyre compound used
        public byte m_visualTyreCompound;         // Visual tyre compound used
        public byte m_wear;                       // Tyre wear (percentage)
        public byte m_available;                  // Whether this set is currently available
        public byte m_recommendedSession;         // Recommended session for tyre set
        public byte m_lifeSpan;                   // Laps left in this tyre set
        public byte m_usableLife;                 // Max number of laps recommended for this compound
        /// <summary>
        /// Signed, so the delta can lie on either side of the fitted set, within ±32767 ms.
        /// </summary>
        public Int16 m_lapDeltaTime;              // Lap delta time in milliseconds compared to fitted set
        public byte m_fitted;                     // Whether the set is fitted or not
    }
}
