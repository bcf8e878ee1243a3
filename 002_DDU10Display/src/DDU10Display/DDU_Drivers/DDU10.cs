/*
 * Binds the display window to the HDMI monitor named in Globals.dduName. Initialise looks the
 * device up through Win32 display enumeration, rejects it unless its device ID contains the
 * expected hardware string, and moves Globals.display to the monitor's desktop position. The other
 * overrides only switch logo visibility, hide the window on shutdown, or log that brightness is
 * unsupported.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Runtime.InteropServices;

namespace DDU10Display.DDUDrivers
{
    internal class DDU10 : DDUBase
    {
        public override void Initialise()
        {
            // Underscores become backslashes, so a name "x_y" is looked up as "x\y".
            string displayName = Globals.dduName.Replace('_', '\\');

            DEVMODE dm = new DEVMODE();
            // The size fields must be set before the Win32 calls, which use them to tell which
            // structure version is being passed.
            dm.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));

            DISPLAY_DEVICE d = new DISPLAY_DEVICE();
            d.cb = Marshal.SizeOf(d);

            Logging.Info("Starting screen with id: " + displayName);

            NativeMethods.EnumDisplayDevices(displayName, 0, ref d, 0);
            Logging.Info(string.Format("Display enumerated: {0}\n", d));
            // A zero return means the settings could not be read; the exception is thrown before
            // the window is moved.
            if (NativeMethods.EnumDisplaySettings(displayName, NativeMethods.ENUM_CURRENT_SETTINGS, ref dm) == 0)
            {
                throw new Exception("Failed to enumerate display details");
            }
            Logging.Info(string.Format("Display settings enumerated: {0}\n", dm));

            // If either check throws, IsConnected stays false and the exception reaches the
            // caller.
            if (!d.DeviceID.Contains("MST0011"))
            {
                throw new Exception("Selected screen device doesn't match expected hardware type");
            }

            // The monitor's position in the virtual desktop becomes the window's top-left corner.
            Globals.display.Left = dm.dmPositionX;
            Globals.display.Top = dm.dmPositionY;
            IsConnected = true;
        }

        public override void SetBrightness(byte brightness)
        {
            Logging.Warn("Cannot set brightness of DDU10 as command unsupported on HDMI device");
        }

        public override void Render(Visual renderElement)
        {
        }

        public override void Identify()
        {
        }

        public override void DisplayLogo()
        {
            //Display logo
            Logging.Info("Displaying logo");
            Application.Current.Dispatcher.Invoke(() =>
            {
                Globals.display.imgLogoDDU5.Visibility = Visibility.Hidden;
                Globals.display.imgLogoP911.Visibility = Visibility.Hidden;
                Globals.display.imgLogoDDU10.Visibility = Visibility.Visible;
            });
        }

        public override void Shutdown()
        {
            Logging.Info("DDU10 Shutdown: Starting shutdown sequence for HDMI display");
            try
            {
                Logging.Info("DDU10 Shutdown: Hiding display window");
                // If the dispatcher call throws, the error is only logged and IsConnected remains
                // true.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (Globals.display != null)
                    {
                        Globals.display.Hide();
                    }
                });
                IsConnected = false;
                Logging.Info("DDU10 Shutdown: HDMI display shutdown completed");
            }
            catch (Exception ex)
            {
                Logging.Error("DDU10 Shutdown error: " + ex.Message);
            }
        }
    }
}
