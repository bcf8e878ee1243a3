/*
 * Turns the DDS tuning panel into named profiles and back, handling the profile toolbar actions:
 * save, new, delete, export, import and the sharing hub. Every save, export or share starts from
 * CreateProfileFromSliders, which snapshots the current slider, toggle and FFBManager gain values.
 * Save, import and hub download then follow one pattern: persist the profile, record its name in
 * SettingsManager, rebuild the list with LoadProfilesSync and reselect the entry by name. While a
 * selection is made from code, _suppressProfileChange is set and then cleared, and _loadedProfile
 * is set to the new list entry. _isUpdatingSliders is held true while NewProfile_Click writes
 * defaults, and is reset in a finally block.
 */
using System;
using System.Linq;
using RaceDirector.Classes;
using RaceDirector.Views.popups;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace RaceDirector.Views.DDS
{
    internal partial class DDS_controller : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Build a snapshot <see cref="DDSProfile"/> from the current
        /// slider values (reverse of ApplyProfileToSliders).
        /// </summary>
        private DDSProfile CreateProfileFromSliders(string profileName)
        {
            // Reads each value straight from the controls or from FFBManager. CurrentLimit and
            // SlewRate go through their slider-to-real converters, so the profile stores real
            // units, not slider positions. TorqueSync is not read from TorqueSyncSlider; it takes
            // whatever value a newly constructed DDSProfile starts with.
            var profile = new DDSProfile
            {
                ProfileName = profileName,
                CurrentLimit = SliderToRealCurrentLimit(CurrentLimitSlider.Value),
                SmoothingFilter = SmoothingFilterSlider.Value,
                InertiaEffect = InertiaEffectSlider.Value,
                FrictionEffect = FrictionEffectSlider.Value,
                SpringCentering = SpringCenteringSlider.Value,
                NonlinearDamping = NonlinearDampingSlider.Value,
                CurrentControllerKp = TorqueControllerKpSlider.Value,
                CurrentControllerKi = TorqueControllerKiSlider.Value,
                Bumpstop = BumpstopSlider.Value,
                EndStop = EndStopSlider.Value,
                SpeedLimit = SpeedLimitSlider.Value,
                SlewRate = SliderToRealSlewRate(SlewRateSlider.Value),
                TorqueSync = new DDSProfile().TorqueSync,
                HidPositionResolution = 31.0,

                // TFB proprietary
                TfbMasterGain = Math.Round(FFBManager.TelemetryMasterGain * 100.0),
                TfbRoadGroupExpanded = IsGroupExpanded(RoadGroupPanel),
                TfbCarGroupExpanded = IsGroupExpanded(CarGroupPanel),
                TfbTireGroupExpanded = IsGroupExpanded(TireGroupPanel),
                TfbForceGroupExpanded = IsGroupExpanded(ForceGroupPanel),
                TfbRoadGroupGain = Math.Round(FFBManager.RoadGroupGain * 100.0),
                TfbCarGroupGain = Math.Round(FFBManager.CarGroupGain * 100.0),
                TfbTireGroupGain = Math.Round(FFBManager.TireGroupGain * 100.0),
                TfbForceGroupGain = Math.Round(FFBManager.ForceGroupGain * 100.0),
                TfbRoadTexture = Math.Round(FFBManager.RoadTextureBaseGain * 100.0),
                TfbEngineVibration = GainToSlider(FFBManager.EngineVibrationBaseGain, TfbEngineVibrationRealMax),
                TfbRumbleStrip = GainToSlider(FFBManager.RumbleStripBaseGain, TfbRumbleStripRealMax),
                TfbAbs = Math.Round(FFBManager.AbsBaseGain * 100.0),
                TfbAbsFreq = Math.Round((double)FFBManager.AbsFrequencyHz),
                TfbGearChange = GainToSlider(FFBManager.GearChangeBaseGain, TfbGearChangeRealMax),
                TfbRevLimiter = GainToSlider(FFBManager.RevLimiterBaseGain, TfbRevLimiterRealMax),
                TfbTractionControl = GainToSlider(FFBManager.TractionControlBaseGain, 40.0),
                TfbPitLimiter = GainToSlider(FFBManager.PitLimiterBaseGain, 15.0),
                TfbPitLimiterFreq = Math.Round((double)FFBManager.PitLimiterFreqHz),
                TfbLockup = GainToSlider(FFBManager.LockupBaseGain, 40.0),
                TfbWheelSpin = GainToSlider(FFBManager.WheelSpinBaseGain, 40.0),
                TfbUndersteer = GainToSlider(FFBManager.UndersteerBaseGain, 100.0),
                TfbOversteer = GainToSlider(FFBManager.OversteerBaseGain, 100.0),
                TfbCorneringForce = GainToSlider(FFBManager.CorneringForceBaseGain, 12.0),
                TfbSurfaceRumble = GainToSlider(FFBManager.SurfaceRumbleBaseGain, 40.0),
                TfbBottoming = GainToSlider(FFBManager.BottomingBaseGain, FFBManager.TfbBottomingRealMax),
                TfbClippingWarning = TfbClippingWarningToggle.IsChecked == true,
                TfbSoundEffects = TfbSoundEffectsToggle.IsChecked == true,
                TfbLedRing = TfbLedRingToggle.IsChecked == true,
                TfbLedShowFlags = TfbLedShowFlagsToggle.IsChecked == true,
                TfbLedShowForce = TfbLedShowForceToggle.IsChecked == true,
                TfbLedForceColor = TfbLedForceColorBrush != null
                    ? $"#{TfbLedForceColorBrush.Color.R:X2}{TfbLedForceColorBrush.Color.G:X2}{TfbLedForceColorBrush.Color.B:X2}"
                    : "#0000FF",
                OverlayNotifications = OverlayNotificationsToggle.IsChecked == true,
                OverlayGraph = popups.OverlayLiveGraph.IsOverlayVisible,
                OverlayPedals = OverlayPedalsToggle.IsChecked == true,
                OverlayTuning = popups.DDSTuningOverlay.IsShown,
                AdvancedMode = BasicAdvancedToggle.IsChecked == true
            };
            // Runs after the initializer, so any profile field that DdsLedRing.WriteTo assigns
            // overrides the values set above.
            RaceDirector.Classes.DdsLedRing.WriteTo(profile);
            return profile;
        }

        // -- Profile toolbar button handlers --

        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            // Create modal
            var saveModal = new Modals();
            // Builds the name prompt by hand on the shared Modals window: a hint line, a name box
            // and a hidden error line. All three go into popupContent in display order.
            saveModal.popupTitle.Text = "Save DDS profile";
            saveModal.popupContainer.Width = 300;
            saveModal.popupContainer.Height = 250;

            var explanation = new Wpf.Ui.Controls.TextBlock { Text = "Enter the name of the profile." };
            explanation.Style = (Style)FindResource("FontStyleDark");
            saveModal.popupContent.Children.Add(explanation);

            var profileNameBox = new Wpf.Ui.Controls.TextBox
            {
                PlaceholderText = "Profile name"
            };

            // Offers the currently loaded profile's name, so saving again defaults to an
            // overwrite. That overwrite still goes through the confirmation in DoSaveProfile.
            if (_loadedProfile != null)
            {
                profileNameBox.Text = _loadedProfile.ProfileName;
            }
            else
            {
                profileNameBox.Text = "New Profile";
            }

            profileNameBox.MinWidth = 270;
            profileNameBox.HorizontalAlignment = HorizontalAlignment.Left;
            profileNameBox.Margin = new Thickness(0, 30, 0, 0);
            saveModal.popupContent.Children.Add(profileNameBox);

            // Starts collapsed. DoSaveProfile reveals it with either the empty-name text or the
            // save-failure text.
            var fault = new Wpf.Ui.Controls.TextBlock
            {
                Text = "Please enter a profile name.",
                Foreground = (Brush)Application.Current.FindResource("ModalErrorTextBrush"),
                Visibility = Visibility.Collapsed
            };
            fault.Style = (Style)FindResource("FontStyleDark");
            saveModal.popupContent.Children.Add(fault);

            saveModal.button.Content = "Save";
            // The handler runs on the mouse press of the Save button. The modal stays open after a
            // validation or save failure, so the user can correct the name and press Save again.
            saveModal.button.PreviewMouseDown += (s, args) => DoSaveProfile(saveModal, profileNameBox, fault);

            saveModal.Owner = Application.Current.MainWindow;
            // ShowDialog blocks until the modal is closed. On success that is modal.Close() in
            // DoSaveProfile; otherwise the user closes the window.
            saveModal.ShowDialog();
        }

        /// <summary>
        /// Validates the typed name, confirms any overwrite, writes the snapshot through
        /// DDSProfileManager, and then makes it the active, selected profile. The modal, name box
        /// and error text come from SaveProfile_Click, and the modal is closed only when the write
        /// succeeds.
        /// </summary>
        private void DoSaveProfile(Modals modal, Wpf.Ui.Controls.TextBox nameBox, Wpf.Ui.Controls.TextBlock faultText)
        {
            // The name is trimmed before both the check and the file name. For example, "  Rally
            // " is checked and saved as "Rally". A null or all-blank entry stops here and shows
            // the error line.
            var name = nameBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                faultText.Text = "Please enter a profile name.";
                faultText.Visibility = Visibility.Visible;
                return;
            }

            // Check if name already exists
            var path = DDSProfileManager.GetProfilePath();
            // Duplicates are found by looking for "<name>.json" in the profile folder on disk, not
            // by searching the combo box entries.
            if (System.IO.File.Exists(System.IO.Path.Combine(path, name + ".json")))
            {
                // Create confirmation modal
                var confirmModal = new Modals();
                confirmModal.popupTitle.Text = "Profile Already Exists";
                confirmModal.popupContainer.Width = 450;
                confirmModal.popupContainer.Height = 250;

                var message = new Wpf.Ui.Controls.TextBlock
                {
                    Text = $"A profile with the name '{name}' already exists.\n\nDo you want to overwrite it?",
                    Style = (Style)FindResource("FontStyleDark"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 20, 0, 20)
                };
                confirmModal.popupContent.Children.Add(message);

                // Hide default button, add custom buttons
                confirmModal.button.Visibility = Visibility.Collapsed;

                // The Yes/No row is placed in row 2 of the popup's inner Grid, taking the place of
                // the default button, which is collapsed above.
                var grid = confirmModal.popupContainer.Child as Grid;

                var yesButton = RaceDirector.Views.popups.ModalButtons.Primary("Yes");
                var noButton  = RaceDirector.Views.popups.ModalButtons.Secondary("No");

                var buttonPanel = RaceDirector.Views.popups.ModalButtons.Row(noButton, yesButton);

                Grid.SetRow(buttonPanel, 2);
                grid.Children.Add(buttonPanel);

                // Captured by both button lambdas and read only after ShowDialog returns. If the
                // window is closed any other way, it stays false and the save is cancelled.
                bool shouldOverwrite = false;
                yesButton.Click += (s, args) =>
                {
                    shouldOverwrite = true;
                    confirmModal.Close();
                };

                noButton.Click += (s, args) =>
                {
                    shouldOverwrite = false;
                    confirmModal.Close();
                };

                confirmModal.Owner = Application.Current.MainWindow;
                confirmModal.ShowDialog();

                if (!shouldOverwrite)
                    return; // User cancelled
            }

            // Clears any earlier error before the write, so a later failure shows only the new
            // message.
            faultText.Visibility = Visibility.Collapsed;
            var profile = CreateProfileFromSliders(name);
            bool success = DDSProfileManager.SaveProfile(profile);
            if (success)
            {
                // Closes the name prompt first, then marks the saved profile active and queues it
                // for the device.
                modal.Close();

                // Set active profile pointer + push to device (fire-and-forget)
                DdsProfileSync.SetActive(profile, queueDeviceApply: true, reason: "saved from current values");
                // The name is kept in memory and also persisted, so the same profile can be
                // selected again after a restart.
                _lastSelectedProfileName = name;
                SettingsManager.ActiveSettings.DDSSelectedProfile = name;
                SettingsManager.Save();

                // Refresh profile list but preserve tuning slider values
                LoadProfilesSync();

                // Select the saved profile in the dropdown
                var savedProfile = FindProfileByName(name);
                if (savedProfile != null)
                {
                    // Set only for the duration of the programmatic selection and the
                    // _loadedProfile update, then cleared straight away.
                    _suppressProfileChange = true;
                    ProfileComboBox.SelectedItem = savedProfile;
                    _loadedProfile = savedProfile;
                    _suppressProfileChange = false;
                }

                // The sliders now match a stored profile, so the unsaved marker is hidden and the
                // sync indicators are refreshed.
                NotSavedText.Visibility = Visibility.Collapsed;
                UpdateSyncIndicators();
                UpdateStatus($"Profile '{name}' saved");
            }
            else
            {
                // The modal stays open with this message, so the user can retry or close it.
                faultText.Text = "Failed to save profile.";
                faultText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Find a profile in the ComboBox by name.
        /// </summary>
        private DDSProfile FindProfileByName(string name)
        {
            // A linear scan over the combo box entries, skipping anything that is not a
            // DDSProfile. The name match is exact and case-sensitive. The first match wins, and
            // null means no entry has that name.
            foreach (var item in ProfileComboBox.Items)
            {
                if (item is DDSProfile p && p.ProfileName == name)
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Resets the panel to fixed defaults, clears the selection and then opens the save prompt.
        /// If the user cancels the prompt, the defaults stay on the sliders, no profile is selected
        /// and "not saved" stays visible.
        /// </summary>
        private void NewProfile_Click(object sender, RoutedEventArgs e)
        {
            // Reset sliders to defaults. Setting values fires ValueChanged with
            // _isUpdatingSliders=true, so sync calls are skipped — we do a single
            // sync after all values are set.
            _isUpdatingSliders = true;
            try
            {
                // The current limit is given in real units and converted to a slider position. Its
                // label below is written directly as "(10.00)".
                CurrentLimitSlider.Value = RealToSliderCurrentLimit(10.0);
                SmoothingFilterSlider.Value = 0;
                InertiaEffectSlider.Value = 0;
                FrictionEffectSlider.Value = 0;
                SpringCenteringSlider.Value = 0;
                NonlinearDampingSlider.Value = 0;
                TorqueControllerKpSlider.Value = 0;
                TorqueControllerKiSlider.Value = 0;
                BumpstopSlider.Value = 67;
                EndStopSlider.Value = 900;
                SpeedLimitSlider.Value = 400;
                // The slew rate is set to its slider maximum, which the label below shows as
                // "(off)".
                SlewRateSlider.Value = SlewRateSliderMax;
                TorqueSyncSlider.Value = 50;

                // Update associated input boxes and text (no ValueChanged fires)
                if (CurrentLimitInput != null) CurrentLimitInput.Text = CurrentLimitSlider.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                if (CurrentLimitRealText != null) CurrentLimitRealText.Text = "(10.00)";
                if (SmoothingFilterInput != null) SmoothingFilterInput.Text = "0";
                if (SmoothingFilterText != null) SmoothingFilterText.Text = "(0)";
                if (InertiaEffectInput != null) InertiaEffectInput.Text = "0";
                if (InertiaEffectText != null) InertiaEffectText.Text = "(0.00)";
                if (FrictionEffectInput != null) FrictionEffectInput.Text = "0";
                if (FrictionEffectText != null) FrictionEffectText.Text = "(0.00)";
                if (SpringCenteringInput != null) SpringCenteringInput.Text = "0";
                if (SpringCenteringText != null) SpringCenteringText.Text = "(0.000)";
                if (NonlinearDampingInput != null) NonlinearDampingInput.Text = "0";
                if (NonlinearDampingText != null) NonlinearDampingText.Text = "(0.00)";
                if (TorqueControllerKpInput != null) TorqueControllerKpInput.Text = "0";
                if (TorqueControllerKpText != null) TorqueControllerKpText.Text = "(0.004)";
                if (TorqueControllerKiInput != null) TorqueControllerKiInput.Text = "0";
                if (TorqueControllerKiText != null) TorqueControllerKiText.Text = "(0.004)";
                if (BumpstopInput != null) BumpstopInput.Text = "67";
                if (BumpstopText != null) BumpstopText.Text = "(5.0)";
                if (EndStopInput != null) EndStopInput.Text = "900";
                if (EndStopText != null) EndStopText.Text = "(900)";
                if (SpeedLimitInput != null) SpeedLimitInput.Text = "400";
                if (SpeedLimitText != null) SpeedLimitText.Text = "(400)";
                if (SlewRateInput != null) SlewRateInput.Text = SlewRateInputText(SlewRateSliderMax);
                if (SlewRateText != null) SlewRateText.Text = "(off)";
                if (TorqueSyncInput != null) TorqueSyncInput.Text = "50";
                // The torque-sync label is computed from slider 50 through
                // DdsTorqueSync.SliderToReal and formatted to three decimals. The other labels use
                // fixed strings.
                if (TorqueSyncText != null) TorqueSyncText.Text = $"({DdsTorqueSync.SliderToReal(50):F3})";

                // TFB proprietary sliders defaults
                if (TfbMasterGainSlider != null) TfbMasterGainSlider.Value = 0;
                if (TfbMasterGainRealText != null) TfbMasterGainRealText.Text = "(0.00)";
                if (TfbRoadTextureSlider != null) TfbRoadTextureSlider.Value = 50;
                if (TfbEngineVibrationSlider != null) TfbEngineVibrationSlider.Value = 50;
                if (TfbRumbleStripSlider != null) TfbRumbleStripSlider.Value = 50;
                if (TfbAbsSlider != null) TfbAbsSlider.Value = 50;
                if (TfbAbsFreqSlider != null) TfbAbsFreqSlider.Value = 50;
                if (TfbGearChangeSlider != null) TfbGearChangeSlider.Value = 50;
                if (TfbRevLimiterSlider != null) TfbRevLimiterSlider.Value = 50;

                // Update TFB input boxes
                if (TfbMasterGainInput != null) TfbMasterGainInput.Text = "0";
                if (TfbRoadTextureInput != null) TfbRoadTextureInput.Text = "50";
                if (TfbEngineVibrationInput != null) TfbEngineVibrationInput.Text = "50";
                if (TfbRumbleStripInput != null) TfbRumbleStripInput.Text = "50";
                if (TfbAbsInput != null) TfbAbsInput.Text = "50";
                if (TfbAbsFreqInput != null) TfbAbsFreqInput.Text = "50";
                if (TfbGearChangeInput != null) TfbGearChangeInput.Text = "50";
                if (TfbRevLimiterInput != null) TfbRevLimiterInput.Text = "50";

                // Update TFB toggles
                if (TfbClippingWarningToggle != null) TfbClippingWarningToggle.IsChecked = true;
                if (TfbSoundEffectsToggle != null) TfbSoundEffectsToggle.IsChecked = true;
                if (TfbLedRingToggle != null) TfbLedRingToggle.IsChecked = true;
                if (TfbLedShowFlagsToggle != null) TfbLedShowFlagsToggle.IsChecked = true;
                if (TfbLedShowForceToggle != null) TfbLedShowForceToggle.IsChecked = true;
                // Resets the force colour to blue. This matches the "#0000FF" fallback that
                // CreateProfileFromSliders writes when no brush exists.
                if (TfbLedForceColorBrush != null) TfbLedForceColorBrush.Color = Colors.Blue;
                DdsLedRing.ResetDefaults();
                if (OverlayNotificationsToggle != null) OverlayNotificationsToggle.IsChecked = true;
                if (OverlayGraphToggle != null) OverlayGraphToggle.IsChecked = false;
                if (OverlayPedalsToggle != null) OverlayPedalsToggle.IsChecked = false;
            }
            finally
            {
                // In a finally block, so an exception while setting defaults cannot leave
                // _isUpdatingSliders stuck at true.
                _isUpdatingSliders = false;
            }

            // Runs after the flag is cleared, pushing the reset LED toggles to the runtime once
            // and refreshing which LED sub-options are shown.
            PushLedGatesToRuntime();
            UpdateLedRingChildVisibility();

            // Clear profile selection (this is a new unsaved profile)
            _suppressProfileChange = true;
            // The new values belong to no stored profile, so both the combo selection and
            // _loadedProfile are cleared. The flag is held while this happens.
            ProfileComboBox.SelectedItem = null;
            _loadedProfile = null;
            _suppressProfileChange = false;

            // Show "not saved" since values aren't persisted as a profile
            NotSavedText.Visibility = Visibility.Visible;

            // Prompt user to save with a name
            SaveProfile_Click(sender, e);
        }

        /// <summary>
        /// Deletes the selected profile after a confirmation. Protected profiles are refused, and
        /// nothing happens when there is no selection or the selection is not a DDSProfile.
        /// </summary>
        private void DeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            if (ProfileComboBox.SelectedItem == null)
                return;

            var profile = ProfileComboBox.SelectedItem as DDSProfile;
            if (profile == null)
                return;

            // Prevent deletion of protected profiles
            if (profile.IsProtected)
            {
                MessageBox.Show("The default profile cannot be deleted.",
                    "Cannot Delete Default Profile",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Are you sure you want to delete the profile '{profile.ProfileName}'?\n\nThis action cannot be undone.",
                "Delete Profile",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The file is deleted by profile name. The combo entry is removed only if that
                // succeeds, so the list and the disk stay in step.
                bool success = DDSProfileManager.DeleteProfile(profile.ProfileName);
                if (success)
                {
                    ProfileComboBox.Items.Remove(profile);
                    // The sliders still hold the deleted profile's values. With no profile loaded,
                    // the panel is now marked as not saved.
                    ProfileComboBox.SelectedItem = null;
                    _loadedProfile = null;
                    NotSavedText.Visibility = Visibility.Visible;
                    UpdateStatus($"Profile '{profile.ProfileName}' deleted");
                }
                else
                {
                    UpdateStatus("Failed to delete profile");
                }
            }
        }

        /// <summary>
        /// Exports a fresh snapshot of the current controls rather than the stored file, so edits
        /// not yet saved are included. The name comes from the loaded profile, or "DDS Profile"
        /// when none is loaded.
        /// </summary>
        private void ExportProfile_Click(object sender, RoutedEventArgs e)
        {
            var profileName = _loadedProfile?.ProfileName ?? "DDS Profile";
            var profile = CreateProfileFromSliders(profileName);

            // Use the default profile path like the rest of the profile system.
            // If that path doesn't exist on this PC, fall back to Documents.
            var profilePath = DDSProfileManager.GetProfilePath();

            // Suggests "<name>.json" as the file name. The dialog opens in the profile folder if
            // it exists, and in the user's Documents folder otherwise.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export DDS Profile",
                Filter = "JSON files (*.json)|*.json",
                DefaultExt = "json",
                FileName = $"{profileName}.json",
                InitialDirectory = System.IO.Directory.Exists(profilePath) ? profilePath : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            // ShowDialog returns bool?, so only an explicit true continues. Cancelling the dialog
            // does nothing and shows no status message.
            if (dialog.ShowDialog() == true)
            {
                bool success = DDSProfileManager.ExportProfile(profile, dialog.FileName);
                if (success)
                {
                    UpdateStatus($"Profile exported to {System.IO.Path.GetFileName(dialog.FileName)}");
                }
                else
                {
                    UpdateStatus("Failed to export profile");
                }
            }
        }

        /// <summary>
        /// Reads a profile JSON file, copies it into the profile folder and then makes it the
        /// active profile. A read failure and a copy failure each report their own status message.
        /// </summary>
        private void ImportProfile_Click(object sender, RoutedEventArgs e)
        {
            // Open to the same default profile path that the rest of the profile
            // system uses. If that folder doesn't exist on this PC, fall back to Documents.
            var profilePath = DDSProfileManager.GetProfilePath();

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import DDS Profile",
                Filter = "JSON files (*.json)|*.json",
                DefaultExt = "json",
                InitialDirectory = System.IO.Directory.Exists(profilePath) ? profilePath : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (dialog.ShowDialog() == true)
            {
                // A null result means the file could not be read as a profile. In that case
                // nothing is saved or changed.
                var profile = DDSProfileManager.ImportProfile(dialog.FileName);
                if (profile != null)
                {
                    // Save imported profile to the profiles folder
                    bool success = DDSProfileManager.SaveProfile(profile);
                    if (success)
                    {
                        // Track the loaded profile in memory
                        _lastSelectedProfileName = profile.ProfileName;

                        SettingsManager.ActiveSettings.DDSSelectedProfile = profile.ProfileName;
                        SettingsManager.Save();

                        // Refresh profile list but preserve tuning slider values
                        LoadProfilesSync();

                        // Select the imported profile in the dropdown
                        var importedProfile = FindProfileByName(profile.ProfileName);
                        if (importedProfile != null)
                        {
                            _suppressProfileChange = true;
                            ProfileComboBox.SelectedItem = importedProfile;
                            _loadedProfile = importedProfile;
                            _suppressProfileChange = false;
                        }

                        // Loads the sliders from the imported object itself, not the list entry.
                        // The sliders therefore match the file even if the name lookup above finds
                        // nothing.
                        ApplyProfileToSliders(profile);

                        NotSavedText.Visibility = Visibility.Collapsed;

                        if (SoloManager.IsConnected)
                        {
                            // Device apply is started only when SoloManager reports a connection.
                            // The returned task is discarded, so any device error does not reach
                            // this handler.
                            _ = ApplyProfileToDeviceAsync(profile);
                        }

                        UpdateStatus($"Profile '{profile.ProfileName}' imported");
                    }
                    else
                    {
                        UpdateStatus("Failed to save imported profile");
                    }
                }
                else
                {
                    UpdateStatus("Failed to import profile");
                }
            }
        }

        private void CommunityHub_Click(object sender, RoutedEventArgs e)
        {
            // Get current profile from sliders
            var currentProfile = CreateProfileFromSliders("Current Settings");

            // Open the Community Hub
            var sharingHub = new DDS_SharingHub(currentProfile);
            // Each click creates a new hub window and subscribes this handler to that instance
            // only.
            sharingHub.ProfileDownloaded += OnCommunityProfileDownloaded;
            sharingHub.OpenModal();
        }
        
        /// <summary>
        /// Event handler for when a profile is downloaded from the Community Hub.
        /// </summary>
        private void OnCommunityProfileDownloaded(DDSProfile downloadedProfile)
        {
            // Track the loaded profile in memory
            _lastSelectedProfileName = downloadedProfile.ProfileName;
            
            // Save as last selected profile
            SettingsManager.ActiveSettings.DDSSelectedProfile = _lastSelectedProfileName;
            SettingsManager.Save();
            
            // Refresh profile list but preserve tuning slider values
            LoadProfilesSync();
            
            // Select the downloaded profile in the dropdown
            var dropdownProfile = FindProfileByName(downloadedProfile.ProfileName);
            if (dropdownProfile != null)
            {
                _suppressProfileChange = true;
                ProfileComboBox.SelectedItem = dropdownProfile;
                _loadedProfile = dropdownProfile;
                _suppressProfileChange = false;
            }
            
            // Applied after the reselection, so the sliders match the downloaded values even when
            // no list entry was found.
            ApplyProfileToSliders(downloadedProfile);
            
            NotSavedText.Visibility = Visibility.Collapsed;

            // Shows the rating row, because a downloaded profile is normally tracked by the
            // download tracker.
            UpdateRatingStars(downloadedProfile);

            if (SoloManager.IsConnected)
            {
                _ = ApplyProfileToDeviceAsync(downloadedProfile);
            }
            
            UpdateStatus($"Profile '{downloadedProfile.ProfileName}' downloaded from Community Hub");
        }
        
        /// <summary>
        /// Updates the star rating display for a profile.
        /// </summary>
        private void UpdateRatingStars(DDSProfile profile)
        {
            if (profile == null)
            {
                RatingPanel.Visibility = Visibility.Collapsed;
                return;
            }

            int hubId = ProfileHubDownloadTracker.GetHubProfileId(profile.ProfileName);
            if (hubId == -1)
            {
                // Not a Community Hub profile - hide rating
                RatingPanel.Visibility = Visibility.Collapsed;
                return;
            }

            RatingPanel.Visibility = Visibility.Visible;

            int currentRating = ProfileHubDownloadTracker.GetUserRating(hubId);
            ApplyStarColors(currentRating);

            if (currentRating > 0)
                RatingStatusText.Text = $"Your rating: {currentRating}/5";
            else if (!ProfileHubDownloadTracker.CanRate(hubId))
            {
                int minutesLeft = ProfileHubDownloadTracker.MinutesUntilCanRate(hubId);
                RatingStatusText.Text = $"Rate in {minutesLeft} min";
            }
            else
                RatingStatusText.Text = "Click to rate";
        }

        /// <summary>
        /// Fills stars by index. With rating 3, stars 1 to 3 turn orange and stars 4 and 5 stay
        /// grey. A rating of 0 or below leaves all five grey, and 5 or above fills all five. New
        /// brushes are created on every call.
        /// </summary>
        private void ApplyStarColors(int rating)
        {
            // Filled = orange; empty = grey.
            var stars = new[] { Star1, Star2, Star3, Star4, Star5 };
            for (int i = 0; i < stars.Length; i++)
                stars[i].Foreground = i < rating
                    ? new SolidColorBrush(Color.FromRgb(255, 125, 0))
                    : new SolidColorBrush(Color.FromRgb(85, 85, 85));
        }
    }
}
