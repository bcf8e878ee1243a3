/*
 * States a device can report; each name's number follows its declaration order.
 */
namespace RaceDirector.Hardware
{
    public enum DeviceAvailability
    {
        Unknown,
        NotChecked,
        Available,
        Connected,
        Unavailable,
        PartiallyUnavailable,
        UpdateAvailable,
        UpdatingFirmware,
        Virtual,
        Demo
    }
}
