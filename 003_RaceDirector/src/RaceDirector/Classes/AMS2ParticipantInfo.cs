/*
 * Describes one participant record to be marshalled from unmanaged memory. Sequential layout with
 * 4-byte packing keeps the fields in their declared order, so reordering them changes every later
 * offset.
 */
using System;
using System.Runtime.InteropServices;

namespace RaceDirector.Classes.Sims
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct AMS2ParticipantInfo
    {
            public byte mIsActive;
            /// <summary>
            /// Inline 64-byte buffer kept as raw bytes rather than a string.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public Byte[] mName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public float[] mWorldPosition;
            public float mCurrentLapDistance;
            public uint mRacePosition;
            public uint mLapsCompleted;
            public uint mCurrentLap;
            public int mCurrentSector;
    }
}
