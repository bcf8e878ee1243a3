using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Text.RegularExpressions;
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.Buttonbox
{
   /// <summary>
   /// Interaction logic for Buttonbox_leds.xaml
   /// </summary>
   internal partial class Buttonbox_leds : BaseButtonboxLedControl
   {
      /// <summary>
      /// Guard flag to prevent reverse feedback: combobox → page manager write loop
      /// and to prevent firmware → combobox → reverse write loop.
      /// </summary>
      private bool _syncingFromFirmware = false;

      /// <summary>
      /// The order matters: the device and LED control must exist before the effects control is set
      /// up and before drag-drop looks up its trash bin.
      /// </summary>
      public Buttonbox_leds(RaceDirector.Hardware.Miscellaneous.AlnonorButtonbox activeDevice)
      {
         InitializeComponent();
         Initialize(activeDevice);

         DataContext = this;

         // Subscribe to device state changes
         SubscribeToDeviceChanges();

         // Subscribe directly to this control's property changes (not device.PropertyChanged)
         // to avoid PropertyChanged bubbling from child devices re-triggering this handler.
         PropertyChanged += OnSelfPropertyChanged;

         // Initialize LED Effects Control
         SetupLedEffectsControl();

         // Initialize drag-drop for LED effects
         InitializeDragDrop(LedEffectsControl.FindName("TrashBinTarget") as Grid);

         // Track dirty flag from LED effects control
         LedEffectsControl.DirtyStateChanged += LedEffectsControl_DirtyStateChanged;

         // Wire up profile bar events
         profileBar.ProfileApplied += OnProfileApplied;
         profileBar.LedController = this;

         // Listen for page filter changes from the LED effects control
         LedEffectsControl.PropertyChanged += LedEffectsControl_PropertyChanged;

         this.Loaded += (s, e) =>
         {
            profileBar.Attach(ActiveDevice);
            SubscribeToDeviceChanges();
            // Re-attach self-subscription in Loaded in case it was detached in Unloaded
            PropertyChanged -= OnSelfPropertyChanged;
            PropertyChanged += OnSelfPropertyChanged;
            LedEffectsControl.PropertyChanged -= LedEffectsControl_PropertyChanged;
            LedEffectsControl.PropertyChanged += LedEffectsControl_PropertyChanged;
            LedEffectsControl.DirtyStateChanged -= LedEffectsControl_DirtyStateChanged;
            LedEffectsControl.DirtyStateChanged += LedEffectsControl_DirtyStateChanged;
            // Re-applying the current filter restores the LED page override and button labels that
            // Unloaded cleared.
            LedEffectsControl.RefreshPageFilter();
            OnPageFilterChanged(LedEffectsControl.SelectedPageFilter);
         };

         this.Unloaded += (s, e) =>
         {
            UnsubscribeFromDeviceChanges();
            LedEffectsControl.DirtyStateChanged -= LedEffectsControl_DirtyStateChanged;
            PropertyChanged -= OnSelfPropertyChanged;
            LedEffectsControl.PropertyChanged -= LedEffectsControl_PropertyChanged;
            // Clear LED page override and button labels when navigating away
            // and unblock the LEDs so custom events are no longer overwritten.
            if (ActiveDevice != null)
            {
               // A fresh 25-slot array with all null entries, so no labels from this tab stay on
               // the device view.
               ActiveDevice.ButtonLabels = new string[25];
               ActiveDevice.LedPageOverride = 0;
               ActiveDevice.LedDevice?.UnBlockLeds();
               ActiveDevice.LedDevice?.ResetShowLeds();
               ActiveDevice.LedDevice?.ForceFrameUpdate();
            }
            // These converter fields are shared through the type, not per view, so they must be
            // reset or other views would show this tab's joystick numbers.
            RaceDirector.Views.Converters.ButtonboxLedDisplay.JoystickNumbers = null;
            RaceDirector.Views.Converters.ButtonboxLedDisplay.IsButtonboxAdvanced = false;
         };
      }

      private void DecrementButton_Click(object sender, RoutedEventArgs e)
      {
         var button = sender as System.Windows.Controls.Button;
         // The button's Tag must hold the name of a slider in this control; an unknown name leaves
         // nothing changed.
         string sliderName = button.Tag.ToString();
         Slider slider = this.FindName(sliderName) as Slider;
         if (slider != null)
         {
            // Clamped to the range: with minimum 0, value 3 and tick 5 the result is 0, not -2.
            slider.Value = Math.Max(slider.Minimum, slider.Value - slider.TickFrequency);
         }
      }

      private void IncrementButton_Click(object sender, RoutedEventArgs e)
      {
         var button = sender as System.Windows.Controls.Button;
         string sliderName = button.Tag.ToString();
         Slider slider = this.FindName(sliderName) as Slider;
         if (slider != null)
         {
            slider.Value = Math.Min(slider.Maximum, slider.Value + slider.TickFrequency);
         }
      }
      private void NumericInput_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
      {
         // Only a single digit 0-9 gets through, so minus signs and decimal points never reach the
         // box.
         e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]$");
      }

      private bool _updatingBrightness = false;

      private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
      {
         // Either control can still be null while InitializeComponent is setting initial values.
         if (_updatingBrightness || BrightnessInput == null)
            return;
         _updatingBrightness = true;
         BrightnessInput.Text = ((int)e.NewValue).ToString();
         _updatingBrightness = false;
      }

      private void BrightnessInput_TextChanged(object sender, TextChangedEventArgs e)
      {
         if (_updatingBrightness || BrightnessSlider == null)
            return;
         var textBox = sender as System.Windows.Controls.TextBox;
         if (textBox != null && int.TryParse(textBox.Text, out int val))
         {
            _updatingBrightness = true;
            // Typing 250 against a maximum of 100 moves the slider to 100 but leaves "250" in the
            // box until focus is lost.
            BrightnessSlider.Value = Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, val));
            _updatingBrightness = false;
         }
      }
      private void BrightnessInput_LostFocus(object sender, RoutedEventArgs e)
      {
         var textBox = sender as System.Windows.Controls.TextBox;
         if (textBox != null)
         {
            // Text that does not parse falls back to the slider's value. An out-of-range number is
            // clamped and written back, so box and slider agree again.
            if (!int.TryParse(textBox.Text, out int val))
               val = (int)BrightnessSlider.Value;
            val = (int)Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, val));
            _updatingBrightness = true;
            BrightnessSlider.Value = val;
            textBox.Text = val.ToString();
            _updatingBrightness = false;
         }
      }

      // LedEffectsControl dirty state changed
      private void LedEffectsControl_DirtyStateChanged(object sender, EventArgs e)
      {
         // This only ever sets the flag; it is never cleared here.
         if (ActiveDevice != null && LedEffectsControl.IsDirty)
         {
            ActiveDevice.ProfileDirty = true;
         }
      }

      // Profile applied from Profile Manager
      private void OnProfileApplied(object sender, EventArgs e)
      {
         LedEffectsControl.RefreshPageFilter();
         LedEffectsControl.RefreshEffectsList();
         OnPageFilterChanged(LedEffectsControl.SelectedPageFilter);
      }

      // Watch for firmware page changes via direct subscription (not PropertyChanged bubbling
      // from child devices, which was causing OnPageFilterChanged to re-enter and
      // RefreshPageFilter to reset SelectedPageFilter after the user changed it).
      private void OnSelfPropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         if (e.PropertyName == "FirmwarePageChanged" && !_syncingFromFirmware)
         {
            var newPage = ActiveDevice?.LedPageOverride ?? 0;
            // Page 0 or below means no page. The current page is skipped to avoid a needless
            // refresh.
            if (newPage >= 1 && newPage != LedEffectsControl.SelectedPageFilter)
            {
               // Defer to avoid re-entrancy: firmware event is dispatched from hardware thread,
               // and directly setting SelectedPageFilter triggers PropertyChanged synchronously
               // which would reset ltv.ItemsSource while it's still being enumerated.
               Dispatcher.BeginInvoke(new Action(() =>
               {
                  // Checked again when the queued action runs, since another queued sync may be in
                  // progress by then.
                  if (_syncingFromFirmware) return;
                  // While set, OnPageFilterChanged returns early, so a page reported by the
                  // firmware is not written back to the device.
                  _syncingFromFirmware = true;
                  try
                  {
                     LedEffectsControl.SelectedPageFilter = newPage;
                     UpdateButtonLabelsForPage(newPage);
                     LedEffectsControl.RefreshEffectsList();
                  }
                  finally
                  {
                     _syncingFromFirmware = false;
                  }
               }));
            }
         }
      }

      // Main change handler for the page filter. When the user selects a different
      // page in the LedEffectsControl combobox, this applies that page filter.
      private void LedEffectsControl_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         if (e.PropertyName == "SelectedPageFilter")
         {
            OnPageFilterChanged(LedEffectsControl.SelectedPageFilter);
         }
      }

      /// <summary>
      /// Override, labels and preview update before the only await. The UI therefore switches pages
      /// even when the device write fails.
      /// </summary>
      private async void OnPageFilterChanged(int pageFilter)
      {
         if (ActiveDevice == null)
            return;

         if (_syncingFromFirmware)
            return;

         // Set LED page override so the LED manager can step through pages in the preview
         ActiveDevice.LedPageOverride = pageFilter > 0 ? pageFilter : 0;

         // Update button labels for the selected page
         UpdateButtonLabelsForPage(pageFilter);

         // Refresh the LED effects list
         LedEffectsControl.RefreshEffectsList();

         // Trigger LED preview refresh
         ActiveDevice.LedDevice?.ForceFrameUpdate();

         // Send the page change to the device if in Advanced Mode
         if (pageFilter > 0 && ActiveDevice.AdvancedMode)
         {
            try
            {
               var hidDevice = ActiveDevice.ButtonDevice?.GetHidDevice();
               if (hidDevice != null)
               {
                  await hidDevice.SetCurrentPage((byte)pageFilter);
               }
            }
            catch (Exception ex)
            {
               // Logged and not rethrown; the on-screen page stays changed.
               Logging.Error($"Buttonbox LED tab: Error setting device page: {ex.Message}");
            }
         }
      }

      private void UpdateButtonLabelsForPage(int pageFilter)
      {
         if (ActiveDevice == null)
            return;

         string[] labels = new string[25];
         int[] jsNums = null;

         if (pageFilter > 0 && ActiveDevice.AdvancedMode && ActiveDevice.PageMap != null)
         {
            // Pages are 1-based, map rows 0-based: page 3 reads row 2. Other values leave every
            // label empty and the joystick numbers null.
            int mapIndex = pageFilter - 1;
            if (mapIndex >= 0 && mapIndex < 8)
            {
               jsNums = new int[25];
               for (int i = 0; i < 25; i++)
               {
                  int joystickNum = ActiveDevice.PageMap[mapIndex, i];
                  jsNums[i] = joystickNum;
                  // Zero or negative entries keep a null label.
                  if (joystickNum > 0)
                     labels[i] = joystickNum.ToString();
               }
            }
         }

         RaceDirector.Views.Converters.ButtonboxLedDisplay.JoystickNumbers = jsNums;
         RaceDirector.Views.Converters.ButtonboxLedDisplay.IsButtonboxAdvanced = ActiveDevice.AdvancedMode;

         ActiveDevice.ButtonLabels = null;
         ActiveDevice.ButtonLabels = labels;
      }

      // Setup LedEffectsControl with device and effects
      private async void SetupLedEffectsControl()
      {
         try
         {
            if (ActiveDevice?.LedDevice != null)
            {
               LedEffectsControl.LedDevice = ActiveDevice.LedDevice;

               // Pass reference to this control for LED preview updates
               LedEffectsControl.LedController = this;

               // Reload both profiles and firmware effects from firmware
               await ReloadProfiles();

               // Set default profile when tab opens (after firmware load so events are correct)
               if (ActiveDevice.LedDevice.SelectedLedProfile == null && ActiveDevice.LedDevice.LedProfiles != null && ActiveDevice.LedDevice.LedProfiles.Any())
               {
                  string defaultProfileName = LedProfile.GetDefaultProfileName("Buttonbox");
                  LedProfile defaultProfile = ActiveDevice.LedDevice.LedProfiles.FirstOrDefault(p => p.Name == defaultProfileName);

                  if (defaultProfile != null)
                  {
                     ActiveDevice.LedDevice.SelectedLedProfile = defaultProfile;
                  }
                  else
                  {
                     // Fallback to first available profile
                     ActiveDevice.LedDevice.SelectedLedProfile = ActiveDevice.LedDevice.LedProfiles.First();
                  }
               }

               // Refresh the effects list to show current effects after reloading
               LedEffectsControl.RefreshEffectsList();
            }
         }
         catch (Exception ex)
         {
            Logging.Error($"{nameof(Buttonbox_leds)}: Error in SetupLedEffectsControl: {ex.Message}");
         }
      }

   }
}
