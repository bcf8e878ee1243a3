/*
 * Lets the user pick, save, create, delete, export and import device profiles through the profile
 * store, and keeps a "not saved" marker in step with the device. Attach binds a device and
 * subscribes to its property changes. Refresh rebuilds the combo list and selects the device's
 * stored profile name, or failing that the first structurally matching profile, while a suppress
 * flag keeps that programmatic selection from applying anything. Choosing an item applies it to
 * the device and raises ProfileApplied. Saving, deleting and importing each write through the
 * store and then call Refresh so the list and marker show the result. Dialogs use the shared modal
 * window, and the static Inform and Confirm helpers can be called from other pages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RaceDirector.Classes;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.popups;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.Buttonbox
{
    /// <summary>
    /// Load / Save / New / Delete / Export / Import toolbar for the buttonbox page, backed by the
    /// shared ButtonboxProfile store.
    /// </summary>
    internal partial class ButtonboxProfileBar : UserControl
    {
        /// <summary>
        /// Device whose profile is managed; null until Attach is called, and every action handler
        /// returns early while it is null.
        /// </summary>
        private AlnonorButtonbox _device;
        /// <summary>
        /// True only inside Refresh, so clearing and refilling the combo does not run
        /// LoadProfile_Click and reapply a profile.
        /// </summary>
        private bool _suppressSelection;
        /// <summary>
        /// Raised after a profile has been applied to the device, both from a combo selection and
        /// from a new-profile reset.
        /// </summary>
        public event EventHandler ProfileApplied;

        private ILedControllerBase _ledController;
        /// <summary>
        /// Optional LED controller; assigning it also shows the LED test panel, or hides it when
        /// set to null.
        /// </summary>
        public ILedControllerBase LedController
        {
            get => _ledController;
            set
            {
                _ledController = value;
                LedTestPanel.Visibility = value != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void TestLeds_Click(object sender, RoutedEventArgs e)
        {
            if (_ledController == null)
            {
                Logging.Warn("ButtonboxProfileBar: 'Test all LEDs' clicked but no LedController is wired", "C:\\Users\\Developer\\RiderProjects\\RD\\RaceDirector\\Views\\Buttonbox\\ButtonboxProfileBar.xaml.cs");
                return;
            }

            // Passes this button as sender and no event args into the controller's test routine.
            _ledController.TestLeds(sender, null);
        }

        public ButtonboxProfileBar()
        {
            InitializeComponent();
            // Reattaches the last device on every load, which also reruns Refresh; Attach detaches
            // first, so repeated loads don't stack subscriptions.
            Loaded += (s, e) => Attach(_device);
            // Unsubscribes on unload so the device's event no longer holds a reference to this
            // control.
            Unloaded += (s, e) => Detach();
        }

        /// <summary>Binds this toolbar to the device whose profile it manages.</summary>
        public void Attach(AlnonorButtonbox device)
        {
            // Unhooks the previous device before swapping, so only one device's events reach this
            // bar.
            Detach();
            _device = device;
            if (_device != null) _device.PropertyChanged += DevicePropertyChanged;
            Refresh();
        }

        private void Detach()
        {
            // Leaves _device set, which is what lets the Loaded handler attach the same device
            // again.
            if (_device != null) _device.PropertyChanged -= DevicePropertyChanged;
        }

        /// <summary>
        /// Keeps the "not saved" indicator current when the device changes after page load.
        /// </summary>
        private void DevicePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AlnonorButtonbox.ProfileDirty)
                || e.PropertyName == nameof(AlnonorButtonbox.ActiveProfileName))
            {
                // Queued on this control's dispatcher, so the marker is updated on the UI thread
                // whatever thread raised the event.
                Dispatcher.BeginInvoke((Action)UpdateSavedState);
            }
        }

        /// <summary>Fills the load-profile combo from the store and reflects the active profile.</summary>
        public void Refresh()
        {
            if (_device == null) return;

            // Without the flag, clearing and re-adding items would change the selection and
            // trigger LoadProfile_Click; finally resets it even if the store throws.
            _suppressSelection = true;
            try
            {
                loadProfileSelect.Items.Clear();
                foreach (ButtonboxProfile profile in ButtonboxProfileStore.LoadAll())
                    loadProfileSelect.Items.Add(profile);

                // The device's stored profile name first: when several profiles
                // share one layout, a structural match alone can't tell them apart
                // and would mark the wrong one.
                loadProfileSelect.SelectedItem = FindItem(_device.ActiveProfileName) ?? FindMatchingItem();
            }
            finally
            {
                _suppressSelection = false;
            }

            // Runs after the flag is reset and after FindMatchingItem may have written a new
            // ActiveProfileName.
            UpdateSavedState();
        }

        private ButtonboxProfile FindItem(string name)
        {
            // A null or empty name matches nothing.
            if (string.IsNullOrEmpty(name)) return null;
            // Names are compared exactly and case-sensitively.
            foreach (var item in loadProfileSelect.Items)
                if (item is ButtonboxProfile profile && profile.ProfileName == name)
                    return profile;
            return null;
        }

        private ButtonboxProfile FindMatchingItem()
        {
            foreach (var item in loadProfileSelect.Items)
            {
                // The first structural match in list order wins.
                if (item is ButtonboxProfile profile && _device.MatchesProfile(profile))
                {
                    // Writing the name back means later refreshes find this profile by name
                    // instead of by layout.
                    _device.ActiveProfileName = profile.ProfileName;
                    return profile;
                }
            }
            return null;
        }

        /// <summary>
        /// Shows the "not saved" marker while the device has unsaved changes or carries no
        /// profile name.
        /// </summary>
        private void UpdateSavedState()
        {
            // Example: not dirty with name "Race" collapses the marker; not dirty with a null
            // name, or dirty with any name, shows it. No device collapses it.
            notSaved.Visibility = _device != null && (_device.ProfileDirty || string.IsNullOrEmpty(_device.ActiveProfileName))
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void LoadProfile_Click(object sender, SelectionChangedEventArgs e)
        {
            // Skips selections made by Refresh and selections cleared to nothing.
            if (_suppressSelection || _device == null) return;

            if (loadProfileSelect.SelectedItem is not ButtonboxProfile selected) return;
            try
            {
                // Failures from ApplyProfile are logged here and ProfileApplied is skipped, so
                // this async void handler does not rethrow.
                await _device.ApplyProfile(selected);
                ProfileApplied?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logging.Error($"Buttonbox: Error applying profile '{selected.ProfileName}': {ex.Message}", "C:\\Users\\Developer\\RiderProjects\\RD\\RaceDirector\\Views\\Buttonbox\\ButtonboxProfileBar.xaml.cs");
            }
            // Runs whether the apply succeeded or failed.
            UpdateSavedState();
        }

        /// <summary>"Save as…" — names the current configuration and stores it as a profile.</summary>
        private void SaveProfileAs(object sender, RoutedEventArgs e)
        {
            if (_device == null) return;

            Modals saveAs = new Modals();
            saveAs.popupTitle.Text = "Save device profile";
            saveAs.popupContainer.Width = 300;
            saveAs.popupContainer.Height = 250;

            saveAs.popupContent.Children.Add(new TextBlock
            {
                Text = "Enter the name of the profile.",
                Style = (Style)FindResource("FontStyleDark")
            });

            // A protected profile can't be overwritten, so it doesn't suggest its own name.
            var current = loadProfileSelect.SelectedItem as ButtonboxProfile;
            // Example: with unprotected "Race" selected the box suggests "Race"; with the
            // protected profile or nothing selected it suggests "New Profile".
            var nameBox = new Wpf.Ui.Controls.TextBox
            {
                PlaceholderText = "Profile name",
                Text = current != null && !current.IsProtected ? current.ProfileName : "New Profile",
                MinWidth = 270,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 30, 0, 0)
            };
            // Child order matters: SaveNewProfile reads the TextBox at index 1 and the error
            // TextBlock at index 2.
            saveAs.popupContent.Children.Add(nameBox);

            // Hidden error line at index 2; SaveNewProfile fills in its text and shows it.
            saveAs.popupContent.Children.Add(new TextBlock
            {
                Text = "Please enter a profile name.",
                Style = (Style)FindResource("FontStyleDark"),
                Foreground = (Brush)FindResource("ModalErrorTextBrush"),
                Visibility = Visibility.Collapsed
            });

            saveAs.button.Content = "Save";
            // Each press tries to save; on a validation or store failure the dialog stays open
            // with the error shown so the user can retry.
            saveAs.button.PreviewMouseDown += (s, args) => SaveNewProfile(saveAs);

            saveAs.Owner = Application.Current.MainWindow;
            // Blocks until the modal closes.
            saveAs.ShowDialog();
        }

        private void SaveNewProfile(Modals save)
        {
            // Indices depend on the order in which SaveProfileAs added the children.
            string name = ((Wpf.Ui.Controls.TextBox)save.popupContent.Children[1]).Text?.Trim();
            var error = (TextBlock)save.popupContent.Children[2];

            if (string.IsNullOrWhiteSpace(name))
            {
                error.Text = "Please enter a profile name.";
                error.Visibility = Visibility.Visible;
                return;
            }

            // Sanitized before the default-name check, so the comparison sees the name that would
            // be stored; case is ignored, so any casing of the default name is refused.
            name = ButtonboxProfileStore.SanitizeName(name);
            if (string.Equals(name, "DBX Dashboard Box", StringComparison.OrdinalIgnoreCase))
            {
                error.Text = "The default profile can't be overwritten. Choose another name.";
                error.Visibility = Visibility.Visible;
                return;
            }

            // CaptureProfile snapshots the current device configuration under the new name; a
            // false return from Save keeps the dialog open.
            if (!ButtonboxProfileStore.Save(_device.CaptureProfile(name)))
            {
                error.Text = "Could not save the profile.";
                error.Visibility = Visibility.Visible;
                return;
            }

            // The name is set on the device and the page config is persisted before the dirty flag
            // is cleared, so Refresh then selects this profile by name and hides the marker.
            save.Close();
            _device.ActiveProfileName = name;
            _device.SavePageConfigToFile();
            _device.ProfileDirty = false;
            Refresh();
            Logging.Info($"Buttonbox: Profile saved as '{name}'", "C:\\Users\\Developer\\RiderProjects\\RD\\RaceDirector\\Views\\Buttonbox\\ButtonboxProfileBar.xaml.cs");
        }

        private void NewProfile(object sender, RoutedEventArgs e)
        {
            if (_device == null) return;

            // Confirm blocks until the user answers; No or closing the window leaves the device
            // untouched.
            if (!Confirm("New device profile",
                    "This starts a clean profile: simple mode, one page and no LED effects.\n\n" +
                    "The current configuration is replaced. Save it first if you want to keep it.\n\nContinue?")) return;

            // The user wants a fresh profile, not a leftover simple/complex mix, so
            // start from the built-in defaults rather than the current layout.
            ApplyDefaultsThenSave(sender, e);
        }

        private async void ApplyDefaultsThenSave(object sender, RoutedEventArgs e)
        {
            try
            {
                // Awaited so the defaults are fully applied before the name is cleared and the
                // list is refreshed.
                await _device.ApplyProfile(_device.CreateDefaultProfile("New Profile"));
                // Until it is saved under its own name it is a fresh, unsaved profile.
                _device.ActiveProfileName = null;
                ProfileApplied?.Invoke(this, EventArgs.Empty);
                Refresh();
            }
            catch (Exception ex)
            {
                Logging.Error($"Buttonbox: Error creating new profile: {ex.Message}", "C:\\Users\\Developer\\RiderProjects\\RD\\RaceDirector\\Views\\Buttonbox\\ButtonboxProfileBar.xaml.cs");
                // A failed reset returns without opening the save dialog.
                return;
            }

            // Opens the save dialog for the fresh configuration; its suggested name follows
            // whatever Refresh selected.
            SaveProfileAs(sender, e);
        }

        private void DeleteProfile(object sender, RoutedEventArgs e)
        {
            if (_device == null) return;
            if (loadProfileSelect.SelectedItem is not ButtonboxProfile selected) return;
            // Protected profiles are refused before the confirmation is shown.
            if (selected.IsProtected)
            {
                Inform("Delete Profile", $"'{selected.ProfileName}' is the default profile and can't be deleted.");
                return;
            }
            if (!Confirm("Delete Profile",
                    $"Are you sure you want to delete the profile '{selected.ProfileName}'?\n\nThis action cannot be undone.")) return;

            // If the store refuses the delete, nothing else changes and no message is shown.
            if (!ButtonboxProfileStore.Delete(selected.ProfileName)) return;

            // Only clears the device's name if it pointed at the deleted profile, which makes the
            // marker show the configuration as unsaved; the config file is rewritten so the old
            // name is not reloaded.
            if (_device.ActiveProfileName == selected.ProfileName)
            {
                _device.ActiveProfileName = null;
                _device.SavePageConfigToFile();
            }

            Refresh();
            Logging.Info($"Buttonbox: Profile '{selected.ProfileName}' deleted", "C:\\Users\\Developer\\RiderProjects\\RD\\RaceDirector\\Views\\Buttonbox\\ButtonboxProfileBar.xaml.cs");
        }

        private void ExportProfile(object sender, RoutedEventArgs e)
        {
            if (_device == null) return;

            if (loadProfileSelect.SelectedItem is not ButtonboxProfile profile)
            {
                // Nothing selected - export what is currently configured.
                profile = _device.CaptureProfile(_device.ActiveProfileName ?? "Buttonbox profile");
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export device profile",
                Filter = "Buttonbox profile (*.json)|*.json",
                FileName = ButtonboxProfileStore.SanitizeName(profile.ProfileName) + ".json",
                DefaultExt = ".json",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            // Cancelling or closing the dialog returns false, which ends the export.
            if (dialog.ShowDialog() != true) return;

            try
            {
                // Both serialization and write errors reach the catch, which logs them and tells
                // the user.
                System.IO.File.WriteAllText(dialog.FileName, ButtonboxProfileStore.Serialize(profile));
                Logging.Info($"Buttonbox: Profile '{profile.ProfileName}' exported to {dialog.FileName}", "C:\\Users\\Developer\\RiderProjects\\RD\\RaceDirector\\Views\\Buttonbox\\ButtonboxProfileBar.xaml.cs");
            }
            catch (Exception ex)
            {
                Logging.Error($"Buttonbox: Error exporting profile: {ex.Message}", "C:\\Users\\Developer\\RiderProjects\\RD\\RaceDirector\\Views\\Buttonbox\\ButtonboxProfileBar.xaml.cs");
                Info("Export profile", "The profile could not be written to that location.");
            }
        }

        private void ImportProfile(object sender, RoutedEventArgs e)
        {
            if (_device == null) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import device profile",
                Filter = "Buttonbox profile (*.json)|*.json",
                DefaultExt = ".json",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (dialog.ShowDialog() != true) return;

            ButtonboxProfile imported;
            try
            {
                // Read and parse failures become null, so they get the same message as a file
                // without page data.
                imported = ButtonboxProfileStore.Deserialize(System.IO.File.ReadAllText(dialog.FileName));
            }
            catch (Exception ex)
            {
                Logging.Error($"Buttonbox: Error importing profile: {ex.Message}", "C:\\Users\\Developer\\RiderProjects\\RD\\RaceDirector\\Views\\Buttonbox\\ButtonboxProfileBar.xaml.cs");
                imported = null;
            }

            // PageMapData is the minimum a file needs to be accepted as a profile.
            if (imported == null || imported.PageMapData == null)
            {
                Info("Import profile", "That file is not a buttonbox profile.");
                return;
            }

            // A nameless profile takes the file name, e.g. "Race.json" becomes "Race", before
            // sanitizing.
            if (string.IsNullOrWhiteSpace(imported.ProfileName))
                imported.ProfileName = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
            imported.ProfileName = ButtonboxProfileStore.SanitizeName(imported.ProfileName);

            // "DBX Dashboard Box" is the protected factory profile; importing one
            // under that name would shadow it in the list.
            if (imported.IsProtected)
                imported.ProfileName += " (imported)";

            // Checked against the combo items, so the match is exact and case-sensitive; declining
            // cancels the import before anything is saved.
            if (FindItem(imported.ProfileName) != null &&
                !Confirm("Import profile", $"A profile named '{imported.ProfileName}' already exists.\n\nOverwrite it?"))
                return;

            // The import is stored but not applied to the device; Refresh only adds it to the
            // list.
            if (!ButtonboxProfileStore.Save(imported))
            {
                Info("Import profile", "The profile could not be saved.");
                return;
            }

            Refresh();
            Logging.Info($"Buttonbox: Profile '{imported.ProfileName}' imported", "C:\\Users\\Developer\\RiderProjects\\RD\\RaceDirector\\Views\\Buttonbox\\ButtonboxProfileBar.xaml.cs");
        }

        /// <summary>Modal information box.</summary>
        private void Info(string title, string message)
        {
            // Fixed 400 by 220 box whose style is looked up from this control's resources; the OK
            // button closes it on mouse down.
            Modals modal = new Modals();
            modal.popupTitle.Text = title;
            modal.popupContainer.Width = 400;
            modal.popupContainer.Height = 220;

            modal.popupContent.Children.Add(new TextBlock
            {
                Text = message,
                Style = (Style)FindResource("FontStyleDark"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 20, 0, 20)
            });
            modal.button.Content = "OK";
            modal.button.PreviewMouseDown += (s, args) => modal.Close();

            modal.Owner = Application.Current.MainWindow;
            modal.ShowDialog();
        }

        /// <summary>
        /// Application-wide information dialog. Static so every page - not just the
        /// buttonbox one - asks with the same modal instead of the system MessageBox.
        /// </summary>
        internal static void Inform(string title, string message, double height = 220)
        {
            // Looks the style up in application resources rather than on a control, which lets it
            // be static; width is fixed at 450 and height defaults to 220 for longer messages.
            Modals modal = new Modals();
            modal.popupTitle.Text = title;
            modal.popupContainer.Width = 450;
            modal.popupContainer.Height = height;

            modal.popupContent.Children.Add(new TextBlock
            {
                Text = message,
                Style = (Style)Application.Current.FindResource("FontStyleDark"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 20, 0, 20)
            });
            modal.button.Content = "OK";
            modal.button.Click += (_, _) => modal.Close();

            modal.Owner = Application.Current.MainWindow;
            modal.ShowDialog();
        }

        /// <summary>
        /// Yes/No confirmation through the shared modal.
        /// </summary>
        internal static bool Confirm(string title, string message)
        {
            Modals modal = new Modals();
            modal.popupTitle.Text = title;
            modal.popupContainer.Width = 450;
            modal.popupContainer.Height = 250;

            modal.popupContent.Children.Add(new TextBlock
            {
                Text = message,
                Style = (Style)Application.Current.FindResource("FontStyleDark"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 20, 0, 20)
            });
            // The single built-in button is hidden and replaced by a Yes/No row placed in row
            // index 2 of the container grid.
            modal.button.Visibility = Visibility.Collapsed;

            var confirm = ModalButtons.Primary("Yes", null);
            var cancel = ModalButtons.Secondary("No", null);
            // Yes leads, as the primary (right) button.
            var confirmRow = ModalButtons.Row(new[] { cancel, confirm });
            Grid.SetRow(confirmRow, 2);
            // If the container's child is not a Grid, the row is never added and only closing the
            // window ends the dialog, which then returns false.
            if (modal.popupContainer.Child is Grid confirmGrid)
                confirmGrid.Children.Add(confirmRow);

            // Captured by both click handlers; stays false if the window is closed any other way.
            bool confirmed = false;
            confirm.Click += (_, _) => { confirmed = true; modal.Close(); };
            cancel.Click += (_, _) => { confirmed = false; modal.Close(); };

            modal.Owner = Application.Current.MainWindow;
            modal.ShowDialog();
            // Read after ShowDialog returns, so it reflects the button that closed the modal.
            return confirmed;
        }
    }
}
