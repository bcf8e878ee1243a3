using RaceDirector.Hardware;

namespace RaceDirector.Views
{
    /// <summary>
    /// A device's LED page: the effect views find it up the visual tree to reach the LED device.
    /// </summary>
    public interface ILedControl
    {
        LedDevice GetLedDevice();
    }
}
