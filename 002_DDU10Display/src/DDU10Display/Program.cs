using System;
using System.Diagnostics;
using System.Windows;
using DDU10Display.DDUDrivers;

namespace DDU10Display
{
    /// <summary>
    /// The plugin's start. RaceDirector runs one instance per screen with
    ///   "&lt;type&gt; &lt;serial&gt;"                   a VoCore screen (VoCoreDevice),
    ///   "&lt;type&gt; &lt;type&gt;-&lt;serial&gt; &lt;serial&gt;"   an Alnonor LCD (AlnonorLCDDevice),
    ///   "type &lt;display name&gt;"              an HDMI screen (HDMIDevice),
    /// where the second argument names the StaticData channel and &lt;type&gt; is a DDUDevice name ("DDU5", "DDU5V2",
    /// "W15", "MK3") or a device class name ending in one ("Mercedes_W15").
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: VELDENIX.DDU10.display <type> <channel> [<lcd serial>]");
                return;
            }

            Globals.dduName = args[1];
            Globals.lcdSerial = args.Length > 2 ? args[2] : null;
            DDUDevice? device = GetDevice(args[0]);
            if (device != null)
            {
                Globals.device = device.Value;
            }

            Logging.Initialise();
            Logging.Info($"Display plugin started: {string.Join(" ", args)} ({device?.ToString() ?? "unknown type, virtual display"})");

            var app = new Application();
            var driver = CreateDriver(device);
            var window = new MainWindow(driver);

            try
            {
                driver.Initialise();
            }
            catch (Exception ex)
            {
                Logging.Error("Display initialisation failed: " + ex);
            }

            WatchParentProcess(window);
            window.Start();
            app.Run(window);
        }

        internal static DDUDevice? GetDevice(string type)
        {
            // HDMIDevice passes the word "type" itself
            if (type == "type")
            {
                return DDUDevice.DDU10;
            }

            foreach (DDUDevice device in Enum.GetValues(typeof(DDUDevice)))
            {
                if (type.EndsWith(device.ToString()))
                {
                    return device;
                }
            }

            return null;
        }

        internal static DDUBase CreateDriver(DDUDevice? device)
        {
            switch (device)
            {
                case DDUDevice.DDU5:
                case DDUDevice.P911:
                    return new DDU5();
                case DDUDevice.DDU10:
                    return new DDU10();
                case null:
                    return new VirtualDDU();
                default:
                    return new DDUDrivers.AlnonorLCD();
            }
        }

        // The plugin ends with RaceDirector, also when RaceDirector ends without telling it
        private static void WatchParentProcess(MainWindow window)
        {
            try
            {
                int parentId = NativeMethods.GetParentProcessId(Process.GetCurrentProcess().Handle);
                var parent = Process.GetProcessById(parentId);
                parent.EnableRaisingEvents = true;
                parent.Exited += (sender, e) =>
                {
                    Logging.Warn("RaceDirector has exited, shutting down");
                    window.Shutdown();
                };
            }
            catch (Exception ex)
            {
                Logging.Error("Cannot watch the RaceDirector process: " + ex.Message);
            }
        }
    }
}
