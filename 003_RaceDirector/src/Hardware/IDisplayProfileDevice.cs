namespace RaceDirector.Hardware
{
    /// <summary>
    /// A device with a wheel display whose dashes the display pages choose.
    /// </summary>
    public interface IDisplayProfileDevice
    {
    }
}
