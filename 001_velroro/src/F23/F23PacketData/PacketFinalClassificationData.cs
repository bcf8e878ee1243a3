/*
 * Lays out the final classification packet as a header, a car count and then a fixed 22-entry
 * array, packed with no padding between fields.
 */
using System;
using System.Runtime.InteropServices;

namespace F23
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct PacketFinalClassificationData
    {
        public PacketHeader m_header;             // Header

        public byte m_numCars;                    // Number of cars in the final classification

        /// <summary>
        /// Always marshalled as 22 entries, whatever m_numCars holds.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 22)]
        public FinalClassificationData[] m_classificationData;
    }
}
