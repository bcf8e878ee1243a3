/*
 * Stages of a firmware update, with implicit values 0 to 3 in declared order.
 */
using System;

namespace RaceDirector.Classes
{
    enum FirmwareUpdateStatus
    {
        Started,
        Progress,
        Anomaly,
        Finished
    }
}
