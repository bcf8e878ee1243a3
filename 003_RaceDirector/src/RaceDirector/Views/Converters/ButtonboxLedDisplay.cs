namespace RaceDirector.Views.Converters
{
    /// <summary>
    /// What the buttonbox LED page shows on its buttons: the joystick number of each button on the
    /// page in view (advanced mode), or null.
    /// </summary>
    public static class ButtonboxLedDisplay
    {
        public static int[] JoystickNumbers { get; set; }

        public static bool IsButtonboxAdvanced { get; set; }
    }
}
