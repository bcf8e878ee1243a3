namespace RaceDirector.Views
{
    /// <summary>
    /// How a device's WheelUserControl is drawn: on its LED page (LEDs clickable), as a thumbnail
    /// of the device, or on its support page.
    /// </summary>
    public enum ControlStyle
    {
        Led,
        Thumbnail,
        Support
    }
}
