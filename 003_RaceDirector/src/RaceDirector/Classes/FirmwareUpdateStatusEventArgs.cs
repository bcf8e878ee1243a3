/*
 * Carries one firmware update status report, naming the device and component, with a message and a
 * success flag.
 */
using System;

namespace RaceDirector.Classes;

internal class FirmwareUpdateStatusEventArgs : EventArgs
{
    public FirmwareUpdateStatus Status { get; set; }
    public string               DeviceName { get; set; }
    public string               ComponentName { get; set; }
    public string               Message { get; set; }
    public bool                 Success { get; set; }
}
