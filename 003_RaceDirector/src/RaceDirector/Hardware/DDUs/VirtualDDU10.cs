/*
 * Models a demo member of the DDU10 family that needs no physical hardware. It pairs a 24-LED
 * VirtualLedDevice with a VirtualDisplayDevice keyed to this type. Initialise first marks the unit
 * connected, then awaits the LED device's initialisation, and only then initialises the display if
 * one is set.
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
    // DDU devices which are part of the DDU10 list 
    // GRIDHDMI - Porsche 911 GT3 Cup Display Unit (Demo)
    internal class VirtualDDU10 : DDU10
    {
        public override string Name { get; set; } = "Porsche 911 GT3 Cup Display Unit (Demo)";

        public override string ShortName { get; set; } = "911 GT3 Cup DDU (Demo)";

        /// <summary>
        /// Passed to the VirtualLedDevice constructor as the LED count.
        /// </summary>
        private const ushort NumLeds = 24;

        private const uint Vid = 0x4D8;

        private const uint Pid = 0xE761;
        
        public override LedDevice LedDevice { get; set; } = new VirtualLedDevice(NumLeds, Vid, Pid, false);
        /// <summary>
        /// Each instance builds its own LED and display devices when constructed, including through
        /// JSON deserialization.
        /// </summary>
        public override DisplayDevice DisplayDevice { get; set; } = new VirtualDisplayDevice(typeof(VirtualDDU10));

        // JSON deserialization requires a parameterless constructor
        public VirtualDDU10()
        {
        }

        public override async Task<bool> Initialise()
        {
            // Set before either awaited call, so it stays true even if one of them throws.
            IsConnected = true;
            await LedDevice.Initialise();
            
            // Virtual displays don't require external plugins
            if (DisplayDevice != null)
            {
                // Passes "VirtualDDU10" unless a subclass is used.
                await DisplayDevice.Initialise(GetType().Name);
            }
            
            // Success is reported without checking either device's result.
            return true;
        }
    }
}
