/*
 * Driver that ties one Alnonor LCD to the application's display pipeline. Initialise picks the
 * expected screen serial from static config by device model, creates the global USB scanner and a
 * wrapper, then blocks in a 100 ms poll until config reports connected and at least one screen was
 * found. It then locates the screen by serial, flags it connected, closes the others, queues full
 * brightness, renders the logo and starts the wrapper's timers. Rendering, brightness and identify
 * calls forward to the wrapper with the stored index. Shutdown stops the timers, dims the used
 * screens and then shuts the screen down.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using DDU10Display.SimConnector;
using DDU10Display.AlnonorLCD;
using DDU10Display.Vocore;

namespace DDU10Display.DDUDrivers
{
    class AlnoNor : DDUBase
    {
        /// <summary>
        /// Created in Initialise; every other override goes through it, so they depend on
        /// Initialise having run.
        /// </summary>
        private AlnonorLCD_Wrap _alnonorLCD = null;
        /// <summary>
        /// Index into Globals.alnonorLCDConnect.lcdDevices, fixed once in Initialise.
        /// </summary>
        private int _screenIndex;

        public override void Initialise()
        {
            Globals.logging.LogAlways("Start inistialising Alnonor LCD");

            // For models other than the three checked below, this keeps its initial value.
            String displayID = "";

            //get serial and device from the static config
            if (Globals.device == DDUDevice.W15)
            {
                displayID = StaticData.staticData.Value.W15screenID;

                Globals.logging.LogLine("found serial to connect to: " + displayID);
            }

            if (Globals.device == DDUDevice.P911V2)
            {
                displayID = StaticData.staticData.Value.P911screenID;
                Console.WriteLine("found serila to connect to: " + displayID);
            }

            if (Globals.device == DDUDevice.DDU5V2)
            {
                displayID = StaticData.staticData.Value.DDU5screenID;
                Console.WriteLine("found serila to connect to: " + displayID);

            }
            //Start the search for connected screens
            Globals.alnonorLCDConnect = new AlnonorLCD.AlnonorLCD();
            //set the data for the screen
            _alnonorLCD = new AlnonorLCD_Wrap();


            //if config does not say we should be connected, or we dont have a list of connceted screens - block this method
            while (StaticData.staticData.Value.connected == false || Globals.alnonorLCDConnect.lcdDevices.Count <= 0)
            {
                // There is no timeout: the thread waits here until both conditions hold.
                Globals.logging.LogLine("waiting for connection " + StaticData.staticData.Value.connected.ToString() + " " + Globals.alnonorLCDConnect.lcdDevices.Count.ToString());
                System.Threading.Thread.Sleep(100);
            }
            Console.WriteLine(displayID);

            // FindIndex returns -1 when no serial matches, and indexing with -1 on the next line
            // throws ArgumentOutOfRangeException.
            _screenIndex = Globals.alnonorLCDConnect.lcdDevices.FindIndex(a => a.SerialNumber == displayID);
            Globals.logging.LogLine($"screen no. {_screenIndex} : StaticData.staticData.Value.SLscreenID");

            // Must be set before DisconnectUnused, or that call would close this screen's handle
            // too.
            Globals.alnonorLCDConnect.lcdDevices[_screenIndex].IsConnected = true;

            //once "connected" - disconnect the unused screens
            Globals.logging.LogAlways("Start disconnect unused screen");

            Globals.alnonorLCDConnect.DisconnectUnused();


            //set to max brightness then display the logo
            Globals.logging.LogAlways("Start display logo");
            // SetBrightness only stores the value on the wrapper and raises writeBrightness;
            // nothing is sent to the device here.
            SetBrightness(255);
            DisplayLogo();


            Globals.logging.LogAlways($"Start initialise timers fr screen with index {_screenIndex}");
            //Initialise the timer that writes the screen
            _alnonorLCD.InitialiseLCDTimers(_screenIndex);

        }

        public override void SetBrightness(byte brightness)
        {
            Globals.logging.LogAlways($"Set screen {_screenIndex} brightness to {brightness}");
            _alnonorLCD.brightness = brightness;
            //send true to the brightness writeable incase the "image" is not updating
            _alnonorLCD.writeBrightness = true;
        }

        public override void Render(Visual renderElement)
        {
            _alnonorLCD.SendFrame(renderElement);
        }

        public override void Identify()
        {
            _alnonorLCD.SendIdentifyScreen(_screenIndex);
        }
        /// <summary>
        /// Takes any screen index from the caller instead of this driver's own _screenIndex.
        /// </summary>
        public override void IdentifyAll(int id)
        {
            _alnonorLCD.SendIdentifyScreen(id);
        }

        /// <summary>
        /// Renders the model's logo visual through the normal frame path; other models render
        /// nothing.
        /// </summary>
        public override void DisplayLogo()
        {
            //overwrite the render window with the logo
            if (Globals.device == DDUDevice.W15)
            {
                Render(Globals.display.imgLogoW15);
            }

            if (Globals.device == DDUDevice.P911V2)
            {
                Render(Globals.display.imgLogoP911V2);
            }

            if (Globals.device == DDUDevice.DDU5V2)
            {
                Render(Globals.display.imgLogoDDU5);
            }
            

        }

        /// <summary>
        /// The order matters: timers stop first, then the used screens are dimmed.
        /// DisconnectAllUsed is async void, so the following 100 ms delay is the only wait before
        /// ShutDownScreen runs, and its 50 ms per-screen steps may still be in progress.
        /// </summary>
        public override async void Shutdown()
        {
            _alnonorLCD.StopAlnonorLCDTimers();
            await Task.Delay(100);

            Globals.alnonorLCDConnect.DisconnectAllUsed();
            await Task.Delay(100);

            _alnonorLCD?.ShutDownScreen();
        }
    }
}
