/*
 * Fixed-size recording header with a sequential Unicode layout, so its field order and SizeConst
 * values set its byte size.
 */
using System;
using System.Runtime.InteropServices;

namespace RaceDirector.Classes
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    public struct RecordingHeader
    {
        /// <summary>
        /// Longer strings are cut to 31 characters when marshalled, which leaves room for the null
        /// terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string runningSim;
        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string version;
        public long recordingDate;
    }
}
