/*
 * Builds the DDU5 LED page on the shared DDU LED base. The constructor loads the XAML, hands the
 * device to the base control, makes the page its own data context, wires the effects panel and
 * profile bar, then sets up drag and drop. SetupControls is async void, so the constructor carries
 * on once it reaches its first await. Failures there are logged, not thrown.
 */
using System;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware.DDUs;

namespace RaceDirector.Views.DDU
{
    /// <summary>
    /// Interaction logic for DDU_leds.xaml: the LED page of the DDU5.
    /// </summary>
    internal partial class DDU_leds : BaseDDULedControl
    {
        public DDU_leds(DDU5 activeDevice)
        {
            InitializeComponent();
            Initialize(activeDevice);
            DataContext = this;
            SetupControls();

            // The trash bin sits inside the effects control's own XAML, so it is looked up there
            // by name; if it is missing or not a Grid, null is passed.
            InitializeDragDrop(LedEffectsControl.FindName("TrashBinTarget") as Grid);
        }

        private async void SetupControls()
        {
            try
            {
                // Without a LED device, neither view gets a device or controller and profiles are
                // never loaded.
                if (ActiveDevice?.LedDevice != null)
                {
                    LedEffectsControl.LedDevice = ActiveDevice.LedDevice;
                    LedEffectsControl.LedController = this;

                    LedProfileBar.LedDevice = ActiveDevice.LedDevice;
                    LedProfileBar.LedController = this;

                    // Profiles are loaded before either view refreshes, so both views read the
                    // freshly loaded list.
                    await ReloadProfiles();
                    LedEffectsControl.RefreshProfilesExternal();
                    LedProfileBar.RefreshProfiles();
                }
                else
                {
                    Logging.Error("DDU_leds: ActiveDevice or LedDevice is null - cannot setup controls");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDU_leds: Error in SetupControls: {ex.Message}");
            }
        }
    }
}
