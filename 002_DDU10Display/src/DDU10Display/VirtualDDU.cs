/*
 * Drives the on-screen display window in place of a physical DDU: Initialise shows the logo and
 * marks the device connected, brightness becomes window opacity, and rendering, identify and
 * shutdown only write to the log.
 */
using System.Windows;
using System.Windows.Media;

namespace DDU10Display.DDUDrivers
{
    internal class VirtualDDU : DDUBase
    {
        public override void Initialise()
        {
            DisplayLogo();
            IsConnected = true;
        }

        public override void SetBrightness(byte brightness)
        {
            // WPF elements are changed through the dispatcher because callers may not be on the UI
            // thread; brightness 128 gives opacity 128/255, about 0.50.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Globals.display.Opacity = brightness / (float)255;
            });
        }

        public override void Render(Visual renderElement)
        {
            Logging.Info("Rendering");
        }

        public override void Identify()
        {
            Logging.Info("Identify");
        }

        public override void DisplayLogo()
        {
            // Display logo
            Logging.Info("Displaying logo");
            Application.Current.Dispatcher.Invoke(() =>
            {
                Globals.display.imgLogoW15.Visibility = Visibility.Visible;
            });

        }

        public override void Shutdown()
        {
            //Shutdown
            Logging.Info("Shutting down virtual device");
        }
    }
}
