namespace RaceDirector.Views.Converters
{
    /// <summary>
    /// The name of a device as it is shown and logged: without the " (Demo)" mark of its virtual twin.
    /// </summary>
    public static class DeviceDisplayNameConverter
    {
        private const string DemoSuffix = " (Demo)";

        public static string Strip(string name)
        {
            if (name == null)
            {
                return null;
            }

            name = name.Trim();
            return name.EndsWith(DemoSuffix) ? name.Substring(0, name.Length - DemoSuffix.Length) : name;
        }
    }
}
