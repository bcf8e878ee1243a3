namespace RaceDirector.Classes
{
    /// <summary>
    /// When the FIXED preset should be active on the LED ring.
    /// </summary>
    internal enum LedFixedWhen
    {
        Always,
        SimRunning,
        SimNotRunning,
    }
}
