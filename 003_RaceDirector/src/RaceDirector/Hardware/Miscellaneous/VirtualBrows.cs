/*
 * Demo variant of the brows device. Its constructor swaps in a VirtualLedDevice sized from the
 * loaded module count, and Initialise marks it connected and loads profiles without searching for
 * hardware or starting a watchdog.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Views;

// ReSharper disable once CheckNamespace
namespace RaceDirector.Hardware.Miscellaneous
{
    internal class VirtualBrows : Brows
    {
        private const uint Vid = 0x04D8; //Microchip VID as brows is based on Pixie
        private const uint Pid = 0xE690;

        public override string Name { get; set; } = "GRID Brows (Demo)";
        public override string ShortName { get; set; } = "GRID Brows (Demo)";

        public VirtualBrows()
        {
            // The local is sized from BrowsEnabled, which the base constructor has already loaded
            // from settings; for example, 2 modules give 18 LEDs.
            ushort NumLeds = (ushort)(BrowsEnabled * 9);
            LedDevice = new VirtualLedDevice(NumLeds, Vid, Pid);
        }

        public override async Task<bool> Initialise()
        {
            if (LedDevice == null) return false;

            IsConnected = true;

            LedDevice.ParentDevice = this;

            LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath);
            await LedDevice.Initialise();

            return true;
        }
    }
}
