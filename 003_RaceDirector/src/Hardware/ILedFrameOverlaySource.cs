namespace RaceDirector.Hardware
{
    /// <summary>
    /// A parent device that lays frame-time colours over the profile frame before it reaches the LEDs.
    /// </summary>
    public interface ILedFrameOverlaySource
    {
        System.Windows.Media.Color[] GetFrameOverlay(LedDevice ledDevice);
    }
}
