/*
 * Builds the Brows LED page. The constructor loads the XAML, takes the device, binds the page to
 * itself and wires the effects panel and profile bar to the device's LEDs before loading profiles.
 * SetupControls is async void, so the constructor returns before profiles load.
 */
using System;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.Miscellaneous;

namespace RaceDirector.Views
{
    /// <summary>
    /// Interaction logic for Brows_leds.xaml: the LED page of the Brows.
    /// </summary>
    internal partial class Brows_leds : BaseBrowsLedControl
    {
        public Brows_leds(Brows activeDevice)
        {
            InitializeComponent();
            // Comes before SetupControls, which reads ActiveDevice.
            Initialize(activeDevice);
            DataContext = this;
            SetupControls();

            // The cast gives null when no element named TrashBinTarget is a Grid.
            InitializeDragDrop(LedEffectsControl.FindName("TrashBinTarget") as Grid);
        }

        private async void SetupControls()
        {
            try
            {
                if (ActiveDevice?.LedDevice != null)
                {
                    LedEffectsControl.LedDevice = ActiveDevice.LedDevice;
                    LedEffectsControl.LedController = this;

                    LedProfileBar.LedDevice = ActiveDevice.LedDevice;
                    LedProfileBar.LedController = this;

                    // Both views refresh only after the reload, so they show the new list.
                    await ReloadProfiles();
                    LedEffectsControl.RefreshProfilesExternal();
                    LedProfileBar.RefreshProfiles();
                }
                else
                {
                    Logging.Error("Brows_leds: ActiveDevice or LedDevice is null - cannot setup controls");
                }
            }
            catch (Exception ex)
            {
                // Async void cannot pass errors to the constructor, so they are only logged.
                Logging.Error($"Brows_leds: Error in SetupControls: {ex.Message}");
            }
        }
    }
}
