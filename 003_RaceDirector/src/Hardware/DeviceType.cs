/*
 * Part kinds that firmware entries and bootloader resets choose between.
 */
namespace RaceDirector.Hardware
{
    public enum DeviceType
    {
        SingleHidLed,
        Serial,
        DualHidController,
        DualHidLed,
        SingleHidCombined,
        Handbrake,
        Handbrake2
    }
}
