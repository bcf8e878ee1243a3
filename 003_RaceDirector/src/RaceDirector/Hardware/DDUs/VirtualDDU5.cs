/*
 * Builds a demo DDU5 unit from virtual parts only: the constructor pairs a VirtualLedDevice with a
 * VirtualDisplayDevice, and Initialise marks the unit connected, starts the LED device and then
 * the display.
 */
using RaceDirector.Classes;
using RaceDirector.Hardware.Displays;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Drawing.Brushes;
using Controls = System.Windows.Controls;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using Label = System.Windows.Controls.Label;

namespace RaceDirector.Hardware.DDUs
{
    // DDU devices which are part of the DDU5 list 
    // GRIDHDMI - DDU5 Display Unit (Demo)
    internal class VirtualDDU5 : DDU5
    {
        public override string Name { get; set; } = "GRID DDU5 Display Unit (Demo)";

        public override string ShortName { get; set; } = "GRID DDU5 (Demo)";

        private const uint VidLeds = 0x4D8;

        private const uint PidLeds = 0xE677;

        public VirtualDDU5()
        {
            // Initialize virtual devices directly
            LedDevice = new VirtualLedDevice(NumLeds, VidLeds, PidLeds, isHidDevice: false);
            // Passing typeof(VirtualDDU5) lets the display name itself in its log line; with a
            // null type it falls back to a generic name.
            DisplayDevice = new VirtualDisplayDevice(typeof(VirtualDDU5));
        }

        public override async Task<bool> Initialise()
        {
            // Set before either device starts, so the unit stays marked connected even if a later
            // await throws.
            IsConnected = true;
            await LedDevice.Initialise();
            
            // Virtual displays don't require external plugins
            if (DisplayDevice != null)
            {
                // The virtual display's Initialise never reads this argument; its log uses the
                // type given to its constructor.
                await DisplayDevice.Initialise(GetType().Name);
            }
            
            // Always reports true; a device failure reaches the caller as an exception from the
            // awaits, not as false.
            return true;
        }
    }
}
