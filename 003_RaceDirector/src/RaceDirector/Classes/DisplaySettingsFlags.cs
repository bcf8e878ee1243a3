/*
 * Bit flags for a native display-settings change. Each value is a single bit, so they can be
 * combined with bitwise OR.
 */
using System;

namespace RaceDirector.Classes
{
    [Flags]
    enum DisplaySettingsFlags
    {
        CDS_UPDATEREGISTRY = 0x01,
        CDS_TEST = 0x02,
        CDS_FULLSCREEN = 0x04,
        CDS_GLOBAL = 0x08,
        CDS_SET_PRIMARY = 0x10,       // this device should become primary device.
        CDS_RESET = 0x40000000,
        CDS_NORESET = 0x10000000,
    }

}
