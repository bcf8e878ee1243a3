namespace DDU10Display
{
    /// <summary>
    /// The state of this plugin instance, set from its start arguments.
    /// </summary>
    public static class Globals
    {
        // StaticData channel name: the VoCore serial, "<type>-<serial>" for an Alnonor LCD, the display name for HDMI
        public static string dduName;

        // Serial number of the Alnonor LCD to drive (third argument)
        public static string lcdSerial;

        public static MainWindow display;

        public static DDUDevice device;

        public static bool shuttingDown;
    }

    /// <summary>
    /// The hardware a plugin instance draws for, named by the type argument RaceDirector passes.
    /// </summary>
    public enum DDUDevice
    {
        DDU5,
        DDU5V2,
        DDU10,
        P911,
        P911V2,
        P963,
        MK3,
        GTSL_Ultimate,
        W15
    }
}
