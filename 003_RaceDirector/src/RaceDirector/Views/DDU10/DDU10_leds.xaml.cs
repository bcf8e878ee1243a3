/*
 * Fills the DDU10's LED page by binding the effects control and the profile bar to the active
 * device's LED device and this page, then loading profiles into both. The page is also its own
 * data context, and the effects control's trash bin grid is set up as a drag-and-drop target.
 */
using System;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.DDUs;

namespace RaceDirector.Views
{
    /// <summary>
    /// Interaction logic for DDU10_leds.xaml: the LED page of the DDU10.
    /// </summary>
    internal partial class DDU10_leds : BaseDDU10LedControl
    {
        /// <summary>
        /// Initialize gets the device before SetupControls reads ActiveDevice.
        /// </summary>
        public DDU10_leds(DDU10 activeDevice)
        {
            InitializeComponent();
            Initialize(activeDevice);
            DataContext = this;
            // SetupControls is async void, so the constructor moves on at its first await, before
            // the profiles are loaded.
            SetupControls();

            // The cast yields null if no element named TrashBinTarget exists or if that element is
            // not a Grid.
            InitializeDragDrop(LedEffectsControl.FindName("TrashBinTarget") as Grid);
        }

        private async void SetupControls()
        {
            try
            {
                // If either is null, neither control is bound and only an error is logged.
                if (ActiveDevice?.LedDevice != null)
                {
                    LedEffectsControl.LedDevice = ActiveDevice.LedDevice;
                    LedEffectsControl.LedController = this;

                    LedProfileBar.LedDevice = ActiveDevice.LedDevice;
                    LedProfileBar.LedController = this;

                    // Both refreshes run only after ReloadProfiles completes.
                    await ReloadProfiles();
                    LedEffectsControl.RefreshProfilesExternal();
                    LedProfileBar.RefreshProfiles();
                }
                else
                {
                    Logging.Error("DDU10_leds: ActiveDevice or LedDevice is null - cannot setup controls");
                }
            }
            catch (Exception ex)
            {
                // The exception is caught here because nothing awaits an async void method. Only
                // the message is logged.
                Logging.Error($"DDU10_leds: Error in SetupControls: {ex.Message}");
            }
        }
    }
}
