using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using GongSolutions.Wpf.DragDrop;
using Microsoft.Win32;
using Newtonsoft.Json;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.popups;
using Wpf.Ui.Controls;

using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Grid = System.Windows.Controls.Grid;
using PC = System.Windows.Controls.Primitives.Selector;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using Window = System.Windows.Window;

namespace RaceDirector.Views.Shared
{
    /// <summary>
    /// Base class for LED control UserControls, providing shared profile, effect
    /// and drag-and-drop functionality.
    /// </summary>
    public abstract class BaseLedControl<TDevice> : UserControl, ILedControl, GongSolutions.Wpf.DragDrop.IDropTarget,
        INotifyPropertyChanged, ILedControllerBase
        where TDevice : GridDevice, ILedProfileDevice
    {
        #region Abstract Members

        /// <summary>
        /// Directory prefix for profile files. It is joined to the name by plain concatenation
        /// (RevPath + name + ".json"), so it has to end with a directory separator.
        /// </summary>
        protected abstract string RevPath { get; }
        /// <summary>
        /// Passed to LedProfile.GetDefaultProfileName when choosing the profile to select after a
        /// delete.
        /// </summary>
        protected abstract string DeviceTypeName { get; }

        /// <summary>
        /// Returns the current LED device instance. Used by all shared methods
        /// instead of accessing _activeDevice directly.
        /// </summary>
        public abstract LedDevice GetLedDevice();

        #endregion

        #region Common Fields

        private TDevice _activeDevice;
        private Modals _saveModal;
        private Modals_TestLed _testModal;
        /// <summary>
        /// True while the lid is open during a drag. It keeps DragOver from restarting the
        /// animation.
        /// </summary>
        private bool _isTrashBinAnimated = false;
        private bool _profileSaved;
        /// <summary>
        /// True only while ReloadProfiles is running.
        /// </summary>
        private bool _isReloadingProfiles;

        /// <summary>
        /// Profile that was active before CreateNewProfile switched to the new one.
        /// Restored by the save dialog's Closed handler when the user cancels, so
        /// cancelling doesn't leave the default profile in memory unsaved.
        /// </summary>
        private LedProfile _previousProfileBeforeNew;

        /// <summary>
        /// Effect whose edit window was open when the tab unloaded; reopened in Loaded
        /// so switching pages and back restores it (multi-page editing).
        /// </summary>
        private RaceDirector.Classes.LedEffects.LedEffect _effectSuspendedOnUnload;

        public TDevice ActiveDevice
        {
            get => _activeDevice;
            set => SetField(ref _activeDevice, value);
        }

        /// <summary>
        /// Virtual property for encoder effects UI visibility.
        /// Override in derived classes to enable encoder-specific effects.
        /// </summary>
        public virtual bool SupportsEncoderEffects => false;

        /// <summary>
        /// Virtual property for funky switch effects UI visibility.
        /// Override in derived classes to enable funky switch-specific effects.
        /// </summary>
        public virtual bool SupportsFunkySwitchEffects => false;

        /// <summary>
        /// Virtual property for RSR shift light effects UI visibility.
        /// Override in derived classes to enable RSR shift light-specific effects.
        /// </summary>
        public virtual bool SupportsRSRShiftLights => false;

        /// <summary>
        /// Virtual property for W15 shift light effects UI visibility.
        /// Override in derived classes to enable W15 shift light-specific effects.
        /// </summary>
        public virtual bool SupportsW15ShiftLights => false;

        /// <summary>
        /// Virtual property for DDU5 shift light effects UI visibility.
        /// Override in derived classes to enable DDU5 shift light-specific effects.
        /// </summary>
        public virtual bool SupportsDDU5ShiftLights => false;

        /// <summary>
        /// Virtual property for DDU10 shift light effects UI visibility.
        /// Override in derived classes to enable DDU10 shift light-specific effects.
        /// </summary>
        public virtual bool SupportsDDU10ShiftLights => false;

        /// <summary>
        /// Virtual property for GTSL Pro shift light effects UI visibility.
        /// Override in derived classes to enable GTSL Pro shift light-specific effects.
        /// </summary>
        public virtual bool SupportsGTSL_ProShiftLights => false;

        /// <summary>
        /// Virtual property for GTSL Ultimate shift light effects UI visibility.
        /// Override in derived classes to enable GTSL Ultimate shift light-specific effects.
        /// </summary>
        public virtual bool SupportsGTSL_UltimateShiftLights => false;

        /// <summary>
        /// Virtual property for gear display effects UI visibility.
        /// Override in derived classes to enable gear display-specific effects.
        /// </summary>
        public virtual bool SupportsGearDisplay => false;

        /// <summary>
        /// Virtual property for buttonbox funky effects UI visibility.
        /// Override in derived classes to enable buttonbox funky-specific effects.
        /// </summary>
        public virtual bool SupportsButtonboxFunky => false;

        /// <summary>
        /// False unless a derived class overrides it.
        /// </summary>
        public virtual bool SupportsButtonboxPress => false;

        /// <summary>
        /// TestLeds sets this to true, and nothing in this class sets it back.
        /// </summary>
        public bool ProfileSaved
        {
            get => _profileSaved;
            set => SetField(ref _profileSaved, value);
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns false and raises nothing when the values are equal under
            // EqualityComparer<T>.Default. For reference types without an Equals override, that
            // means the same instance.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion

        #region Initialize

        /// <summary>
        /// DataContext is this control, so XAML bindings resolve against its own properties. The
        /// handlers are added on every call, not replaced.
        /// </summary>
        public void Initialize(TDevice activeDevice)
        {
            ActiveDevice = activeDevice;
            DataContext = this;

            // Suspend the active effect editor on unload and resume it on load,
            // so editing survives page switches.
            Unloaded += BaseLedControl_Unloaded;
            Loaded += BaseLedControl_Loaded;
        }

        #endregion

        #region New Profile

        /// <summary>
        /// Each choice closes the chooser before CreateNewProfile opens the save dialog, so only
        /// one modal is up at a time. Dismissing the chooser without a choice creates nothing.
        /// </summary>
        public virtual void NewProfile(object sender, RoutedEventArgs e)
        {
            Modals choiceModal = new();
            choiceModal.popupTitle.Text = "Create New Profile";
            choiceModal.popupContainer.Width = 400;
            choiceModal.popupContainer.Height = 220;

            // Prompt
            TextBlock prompt = new()
            {
                Text = "Choose a starting point for your new profile:",
                Style = (Style)FindResource("FontStyleDark"),
                Margin = new Thickness(0, 10, 0, 20)
            };
            choiceModal.popupContent.Children.Add(prompt);

            // "Empty Profile" — blank starting point (secondary)
            Button btnEmpty = ModalButtons.Secondary("Empty Profile");
            // PreviewMouseDown fires on press of any mouse button. Keyboard activation of these
            // buttons does not raise it.
            btnEmpty.PreviewMouseDown += (s, args) =>
            {
                choiceModal.Close();
                CreateNewProfile(useFactoryDefault: false, sender, e);
            };

            // "Factory Default" — clone factory profile as starting point (primary)
            Button btnFactory = ModalButtons.Primary("Factory Default");
            btnFactory.PreviewMouseDown += (s, args) =>
            {
                choiceModal.Close();
                CreateNewProfile(useFactoryDefault: true, sender, e);
            };

            // Add buttons to the grid row
            var btnRow = ModalButtons.Row(btnEmpty, btnFactory);
            Grid.SetRow(btnRow, 2);
            (choiceModal.popupContainer.Child as Grid)?.Children.Add(btnRow);

            // Hide the default single button
            choiceModal.button.Visibility = Visibility.Collapsed;

            choiceModal.Owner = Application.Current.MainWindow;
            choiceModal.ShowDialog();
        }

        /// <summary>
        /// Replaces the selection with an unsaved profile and then opens Save As. The prior
        /// selection is stored in _previousProfileBeforeNew first, so the save dialog's Closed
        /// handler can put it back.
        /// </summary>
        private void CreateNewProfile(bool useFactoryDefault, object sender, RoutedEventArgs e)
        {
            // Save previously active profile so we can restore it if the user cancels
            _previousProfileBeforeNew = GetLedDevice().SelectedLedProfile;

            LedProfile newProfile;

            if (useFactoryDefault)
            {
                // Try to load factory default profile
                LedProfile factoryDefault = FactoryProfileManager.GetFactoryDefault(ActiveDevice?.GetType());
                // A null result (no factory profile for this device type) falls back to the same
                // empty profile that the Empty Profile choice builds.
                if (factoryDefault != null)
                {
                    // The new collection is a separate list, but its items are the same LedEffect
                    // instances as in the factory default. A change to one of those effects shows
                    // in both objects.
                    Classes.Logging.Info($"CreateNewProfile: Factory profile has {factoryDefault.LedEffects?.Count ?? 0} effects");
                    // Copy all effects from factory default, including encoder settings
                    newProfile = new LedProfile
                    {
                        Author = "User",
                        Description = factoryDefault.Description,
                        Name = "New Profile",
                        Version = new Version("1.0.0.0"),
                        brightness = factoryDefault.brightness,
                        IsDefaultProfile = false,
                        LedEffects = new ObservableCollection<LedEffect>(factoryDefault.LedEffects)
                    };
                    Classes.Logging.Info($"CreateNewProfile: New profile created with {newProfile.LedEffects?.Count ?? 0} effects");
                }
                else
                {
                    // Fallback to empty profile if no factory profile exists
                    Classes.Logging.Info($"No factory default available for {ActiveDevice?.GetType().Name}, creating empty profile");
                    newProfile = new LedProfile
                    {
                        Author = "User",
                        Description = "New profile",
                        Name = "New Profile",
                        Version = new Version("1.0.0.0"),
                        brightness = 255,
                        IsDefaultProfile = false,
                        LedEffects = new ObservableCollection<LedEffect>()
                    };
                }
            }
            else
            {
                // Create original empty profile
                newProfile = new LedProfile
                {
                    Author = "User",
                    Description = "New profile",
                    Name = "New Profile",
                    Version = new Version("1.0.0.0"),
                    brightness = 255,
                    IsDefaultProfile = false,
                    // Empty effect collection
                    LedEffects = new ObservableCollection<LedEffect>()
                };
            }

            // Set as selected profile on device (this sets LedEffectsController UI)
            Classes.Logging.Info($"CreateNewProfile: Setting profile with {newProfile.LedEffects?.Count ?? 0} effects to LedDevice");
            // Must run after _previousProfileBeforeNew was captured above, because this assignment
            // overwrites the selection it holds.
            GetLedDevice().SelectedLedProfile = newProfile;
            Classes.Logging.Info($"CreateNewProfile: After assignment, SelectedLedProfile has {GetLedDevice().SelectedLedProfile?.LedEffects?.Count ?? 0} effects");

            // Open save dialog to name it
            SaveProfileAs(sender, e);
        }

        #endregion

        #region Delete Profile

        public virtual void DeleteProfile(object sender, RoutedEventArgs e)
        {
            LedProfile currentProfile = GetLedDevice().SelectedLedProfile;
            // With nothing selected there is nothing to delete.
            if (currentProfile == null) return;

            // Check if profile is protected from deletion
            if (currentProfile.IsDeleteProtected)
            {
                // A protected profile stops here with an OK-only notice, and no confirmation is
                // offered.
                Modals protectedModal = new Modals();
                protectedModal.popupTitle.Text = "Cannot Delete Default Profile";
                protectedModal.popupContainer.Width = 450;
                protectedModal.popupContainer.Height = 200;

                TextBlock protectionMessage = new TextBlock();
                protectionMessage.Text = $"The Default profile cannot be deleted as it provides essential functionality.\n\nYou can modify the Default profile and save your changes.";
                protectionMessage.Style = (Style)(FindResource("FontStyleDark"));
                protectionMessage.TextWrapping = TextWrapping.Wrap;
                protectionMessage.Margin = new Thickness(0, 20, 0, 20);

                protectedModal.popupContent.Children.Add(protectionMessage);
                protectedModal.button.Content = "OK";
                protectedModal.button.PreviewMouseDown += (s, args) => protectedModal.Close();

                protectedModal.Owner = Application.Current.MainWindow;
                protectedModal.ShowDialog();
                return;
            }

            // Ask for confirmation
            Modals confirmModal = new Modals();
            confirmModal.popupTitle.Text = "Delete Profile";
            confirmModal.popupContainer.Width = 450;
            confirmModal.popupContainer.Height = 250;

            // Set up modal content
            TextBlock confirmMessage = new TextBlock();
            confirmMessage.Text = $"Are you sure you want to delete the profile '{currentProfile.Name}'?\n\nThis action cannot be undone.";
            confirmMessage.Style = (Style)(FindResource("FontStyleDark"));
            confirmMessage.TextWrapping = TextWrapping.Wrap;
            confirmMessage.Margin = new Thickness(0, 20, 0, 20);

            confirmModal.popupContent.Children.Add(confirmMessage);

            // Hide the OK Button of modal
            confirmModal.button.Visibility = Visibility.Collapsed;

            // Add Yes/No buttons to the modal button area
            var modalGrid = confirmModal.popupContainer.Child as Grid;
            Button yesButton = ModalButtons.Primary("Yes");
            Button noButton = ModalButtons.Secondary("No");
            var modalButtons = ModalButtons.Row(noButton, yesButton);

            // Add the button panel to the modal button area
            Grid.SetRow(modalButtons, 2);
            modalGrid.Children.Add(modalButtons);

            // We'll track button clicks manually
            bool shouldDelete = false;

            // Handle Yes button
            yesButton.Click += (s, a) =>
            {
                shouldDelete = true;
                confirmModal.Close();
            };

            // Handle No button
            noButton.Click += (s, i) =>
            {
                shouldDelete = false;
                confirmModal.Close();
            };

            // Show confirmation dialog as modal
            confirmModal.Owner = Application.Current.MainWindow;
            // ShowDialog blocks, so shouldDelete is read only after the user has chosen. Closing
            // the window without pressing a button leaves it false.
            confirmModal.ShowDialog();

            // Only proceed with deletion if user clicked Yes
            if (shouldDelete)
            {
                // DeleteSelectedProfile is async void. It runs synchronously up to its first
                // await, covering the file deletion and collection removal. DeleteProfile then
                // returns without waiting for the reload and reselection.
                DeleteSelectedProfile();
            }
        }

        /// <summary>
        /// Reads the selection again when it runs and deletes by that profile's name. Errors are
        /// only logged, because an async void method has no caller to rethrow to.
        /// </summary>
        private async void DeleteSelectedProfile()
        {
            LedProfile profileToDelete = GetLedDevice().SelectedLedProfile;
            if (profileToDelete == null) return;

            try
            {
                string profileName = profileToDelete.Name;
                // RevPath is joined by plain concatenation, so the directory prefix must end with
                // a separator.
                string profilePath = RevPath + profileName + ".json";

                // A missing file is not an error; the in-memory entry is still removed and the
                // list reloaded.
                if (File.Exists(profilePath))
                {
                    File.Delete(profilePath);
                    Logging.Info($"Deleted profile file: {profilePath}");
                }

                var profiles = GetLedDevice().LedProfiles as ObservableCollection<LedProfile>;
                if (profiles != null)
                {
                    // Removes only the first entry whose name matches exactly.
                    var profileToRemove = profiles.FirstOrDefault(p => p.Name == profileName);
                    if (profileToRemove != null)
                    {
                        profiles.Remove(profileToRemove);
                        Logging.Info($"Removed profile from collection: {profileName}");
                    }
                }

                await ReloadProfiles();

                var defaultProfileName = LedProfile.GetDefaultProfileName(DeviceTypeName);
                var defaultProfile = GetLedDevice().LedProfiles.FirstOrDefault(p => p.Name == defaultProfileName);

                // Falls back to the first profile with a different name when the device type's
                // default profile is absent. If there is none, the selection and settings stay as
                // they are.
                var availableProfile = defaultProfile ?? GetLedDevice().LedProfiles.FirstOrDefault(p => p.Name != profileName);
                if (availableProfile != null)
                {
                    // Applied through the application Dispatcher, so the selection and the effects
                    // list refresh run on the UI thread.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        GetLedDevice().SelectedLedProfile = availableProfile;
                        var ledEffectsControl = FindName("LedEffectsControl") as LedEffectsControl;
                        if (ledEffectsControl != null)
                        {
                            ledEffectsControl.RefreshProfilesExternal();
                        }
                    });

                    if (SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(ActiveDevice.GetType(), out var device))
                    {
                        device.SelectedLedProfile = availableProfile.Name;
                        SettingsManager.Save();
                    }
                }

                // Raised by hand even though ActiveDevice itself did not change, so bindings that
                // go through it read the device state again.
                OnPropertyChanged(nameof(ActiveDevice));
                Logging.Info($"Deleted profile: {profileName}");
            }
            catch (Exception ex)
            {
                Logging.Error($"Error deleting profile: {ex.Message}");
            }
        }

        #endregion

        #region Save Profile

        /// <summary>
        /// Used on its own and from CreateNewProfile. Only the latter sets
        /// _previousProfileBeforeNew, which the Closed handler below acts on.
        /// </summary>
        public virtual void SaveProfileAs(object sender, RoutedEventArgs e)
        {
            _saveModal = new Modals();
            _saveModal.popupTitle.Text = "Create new LED profile";

            TextBlock infoMessage = new TextBlock();
            infoMessage.Text = "Enter the name of the profile.";
            infoMessage.Style = (Style)(FindResource("FontStyleDark"));
            _saveModal.popupContent.Children.Add(infoMessage);

            var textBox = new Wpf.Ui.Controls.TextBox();
            textBox.PlaceholderText = "Profile name";
            // Requires a selected profile, whose name prefills the box.
            textBox.Text = GetLedDevice().SelectedLedProfile.Name;
            textBox.MinWidth = 350;
            textBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            textBox.Margin = new Thickness(0, 30, 0, 0);
            _saveModal.popupContent.Children.Add(textBox);

            TextBlock validationMessage = new TextBlock();
            validationMessage.Text = "Please enter a profile name.";
            validationMessage.Style = (Style)(FindResource("FontStyleDark"));
            validationMessage.Foreground = (Brush)Application.Current.FindResource("ModalErrorTextBrush");
            validationMessage.Visibility = Visibility.Collapsed;
            _saveModal.popupContent.Children.Add(validationMessage);

            _saveModal.button.Content = "Save";
            // Reuses the same modal instance, whose children SaveNewProfile reads by position.
            _saveModal.button.PreviewMouseDown += (d, f) => SaveNewProfile(d, f, _saveModal);

            // If the user dismisses the dialog without saving, restore the previously
            // active profile so the device doesn't keep running the base profile.
            _saveModal.Closed += (s, args) =>
            {
                // Only CreateNewProfile sets this, so cancelling a Save As that was opened on its
                // own changes nothing here.
                if (_previousProfileBeforeNew != null)
                {
                    var device = GetLedDevice();
                    var currentProfile = device.SelectedLedProfile;

                    // Check if the user saved: if the active profile exists in LedProfiles
                    // by name, SaveNewProfile already handled it. Only restore when
                    // the profile was NOT saved (cancel / dismiss).
                    bool wasUserSaved = (device.LedProfiles?.Any(p => p.Name == currentProfile.Name) == true);
                    // Saved is judged by an exact, case-sensitive name match in LedProfiles. When
                    // a match exists, the current selection is left alone.
                    if (!wasUserSaved)
                    {
                        device.SelectedLedProfile = _previousProfileBeforeNew;
                        var ledEffectsControl = FindName("LedEffectsControl") as LedEffectsControl;
                        ledEffectsControl?.RefreshProfilesExternal();
                    }

                    // Cleared on every close, so a later Save As cannot restore a stale profile.
                    _previousProfileBeforeNew = null;
                }
            };

            _saveModal.Owner = Application.Current.MainWindow;
            _saveModal.ShowDialog();
        }

        /// <summary>
        /// Builds a new profile from the current profile. Virtual so device types
        /// whose profile holds per-effect device state that must be cloned per effect
        /// can deep-clone instead of sharing references with the current profile.
        /// </summary>
        protected virtual LedProfile BuildNewProfile(LedProfile currentProfile, string profileName)
        {
            return new LedProfile
            {
                Name = profileName,
                Description = currentProfile.Description,
                Author = currentProfile.Author,
                Version = currentProfile.Version,
                brightness = GetLedDevice().Brightness,
                IsDefaultProfile = false,
                LedEffects = new ObservableCollection<LedEffect>(currentProfile.LedEffects)
            };
        }

        protected virtual async void SaveNewProfile(object sender, RoutedEventArgs e, Modals saveModal)
        {
            // Get input text
            var textBox = saveModal.popupContent.Children[1] as Wpf.Ui.Controls.TextBox;
            // Children[1] and Children[2] depend on SaveProfileAs adding the info text, the text
            // box and the validation text in exactly that order. Adding another element before
            // them breaks these casts.
            string profileName = textBox.Text?.Trim();
            var validationMessage = saveModal.popupContent.Children[2] as TextBlock;

            if (string.IsNullOrWhiteSpace(profileName))
            {
                validationMessage.Text = "Please enter a profile name.";
                validationMessage.Visibility = Visibility.Visible;
                return;
            }

            // The name becomes a file name (RevPath + name + ".json"). Any character listed by
            // Path.GetInvalidFileNameChars, such as '/' or '?', is therefore rejected here rather
            // than failing at write time.
            if (profileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                validationMessage.Text = "The profile name contains characters that are not allowed.";
                validationMessage.Visibility = Visibility.Visible;
                return;
            }

            var device = GetLedDevice();
            if (device?.LedProfiles == null)
            {
                validationMessage.Text = "LED device not available or profiles not loaded.";
                validationMessage.Visibility = Visibility.Visible;
                return;
            }

            // Check for existing profile with same name
            var existingProfile = device.LedProfiles.FirstOrDefault(p =>
                string.Equals(p.Name, profileName, StringComparison.OrdinalIgnoreCase));

            // Handle existing profile confirmation
            if (existingProfile != null)
            {
                // The match above ignores case, so saving "Race" prompts to overwrite "race". On
                // the default case-insensitive Windows file system, both names would map to the
                // same file.
                bool shouldOverwrite = false;

                Modals confirmModal = new Modals();
                confirmModal.popupTitle.Text = "Profile Already Exists";
                confirmModal.popupContainer.Width = 450;
                confirmModal.popupContainer.Height = 250;

                TextBlock confirmMessage = new TextBlock();
                confirmMessage.Text = $"A profile with the name '{profileName}' already exists.\n\nDo you want to overwrite it?";
                confirmMessage.Style = (Style)(FindResource("FontStyleDark"));
                confirmMessage.TextWrapping = TextWrapping.Wrap;
                confirmMessage.Margin = new Thickness(0, 20, 0, 20);

                confirmModal.popupContent.Children.Add(confirmMessage);

                // Hide the OK Button of modal
                confirmModal.button.Visibility = Visibility.Collapsed;

                // Add Yes/No buttons to the modal button area
                var modalGrid = confirmModal.popupContainer.Child as Grid;
                Button yesButton = ModalButtons.Primary("Yes");
                Button noButton = ModalButtons.Secondary("No");
                var modalButtons = ModalButtons.Row(noButton, yesButton);

                // Add the button panel to the modal button area
                Grid.SetRow(modalButtons, 2);
                modalGrid.Children.Add(modalButtons);

                // Handle Yes button
                yesButton.Click += (s, args) =>
                {
                    shouldOverwrite = true;
                    confirmModal.Close();
                };

                // Handle No button
                noButton.Click += (s, args) =>
                {
                    shouldOverwrite = false;
                    confirmModal.Close();
                };

                // Show confirmation dialog as modal
                confirmModal.Owner = Application.Current.MainWindow;
                confirmModal.ShowDialog();

                // ShowDialog blocks until the confirm dialog closes, so shouldOverwrite already
                // holds the answer here. Closing it any way other than Yes counts as No and leaves
                // the save dialog open.
                if (!shouldOverwrite)
                    return;
            }

            // Clear any validation message if it was showing
            validationMessage.Visibility = Visibility.Collapsed;

            // The profile being branched from (e.g. the factory Default) is left untouched;
            // the modified copy below becomes the new, selected profile.
            var currentProfile = GetLedDevice().SelectedLedProfile;
            Logging.Info($"SaveNewProfile: currentProfile '{currentProfile?.Name}' has {currentProfile?.LedEffects?.Count ?? 0} effects");

            // Create the new profile via the virtual hook so derived device types
            // can deep-clone per-effect device state.
            LedProfile newProfile = BuildNewProfile(currentProfile, profileName);
            Logging.Info($"SaveNewProfile: newProfile '{newProfile.Name}' created with {newProfile.LedEffects?.Count ?? 0} effects");

            saveModal.Close();

            // Save the new profile
            GetLedDevice()?.UnBlockLeds();
            // Brightness is read from the device again just before serialising. The file therefore
            // gets the device's current value even if an override of BuildNewProfile set something
            // else.
            newProfile.brightness = GetLedDevice().Brightness;
            // TypeNameHandling.Auto writes a "$type" entry wherever the runtime type differs from
            // the declared one. This lets LedEffect subclasses in LedEffects be read back as their
            // own types by a reader using the same setting.
            string json = JsonConvert.SerializeObject(newProfile, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.Indented
            });
            // An existing file with this name is replaced. The overwrite prompt above is the only
            // check before that happens.
            string path = RevPath + newProfile.Name + ".json";
            File.WriteAllText(path, json);

            // Reload the profiles
            await ReloadProfiles();

            // Now get the saved profile instance from the device
            var savedProfile = GetLedDevice().LedProfiles.FirstOrDefault(profile => profile.Name == profileName);
            // The instance produced by the reload is selected rather than newProfile, so the
            // selection is the object actually held in LedProfiles.
            if (savedProfile != null)
            {
                // Now switch to it so we use the command class instance (on UI thread for databinding safety)
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    GetLedDevice().SelectedLedProfile = savedProfile;
                    var ledEffectsControl = FindName("LedEffectsControl") as LedEffectsControl;
                    if (ledEffectsControl != null)
                    {
                        ledEffectsControl.RefreshProfilesExternal();
                    }
                });

                // Persist the saved profile as the active one so it survives restarts
                if (SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(ActiveDevice.GetType(), out var deviceSettings))
                {
                    // Persisted only when this device type has an entry in EnabledDevices.
                    // Otherwise the choice lasts only for this session.
                    deviceSettings.SelectedLedProfile = savedProfile.Name;
                    SettingsManager.Save();
                }
            }

            // Clear the saved-profile reference since we saved successfully
            _previousProfileBeforeNew = null;

            // Clear edit indicator
            var ledEffectsCtrl = FindName("LedEffectsControl") as LedEffectsControl;
            ledEffectsCtrl?.ClearDirtyFlag();

            Logging.Info($"Saved profile as: {profileName}");
        }

        #endregion

        #region Save Profile

        /// <summary>
        /// Overwrites the file named after the selected profile with its current state. Requires a
        /// selected profile.
        /// </summary>
        protected virtual void SaveProfile()
        {
            GetLedDevice()?.UnBlockLeds();
            // The device's brightness is copied into the profile before serialising, so the file
            // holds the live value.
            GetLedDevice().SelectedLedProfile.brightness = GetLedDevice().Brightness;
            string json = JsonConvert.SerializeObject(GetLedDevice().SelectedLedProfile, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.Indented
            });
            string path = RevPath + GetLedDevice().SelectedLedProfile.Name + ".json";
            File.WriteAllText(path, json);

            // Persist the active profile name so it survives restarts
            SettingsManager.Save();

            // Clear edit indicator
            var ledEffectsControl = FindName("LedEffectsControl") as LedEffectsControl;
            ledEffectsControl?.ClearDirtyFlag();
        }

        #endregion

        #region Test LEDs

        public virtual void TestLeds(object sender, MouseButtonEventArgs e)
        {
            ProfileSaved = true;
            // SetField raises PropertyChanged only on a real change. This call raises it again so
            // bindings refresh even when ProfileSaved was already true.
            OnPropertyChanged(nameof(ProfileSaved));

            // A second click while the test window is open does nothing. A window that has closed
            // (IsLoaded false) is replaced by a new one.
            if (_testModal is { IsLoaded: true }) return;

            // Set before the window shows. BaseLedControl_Unloaded clears it when it closes the
            // window.
            SimConnectorManager.IsTestModalOpen = true;
            _testModal = new Modals_TestLed();
            _testModal.Owner = Application.Current.MainWindow;
            // Show is modeless, so the editor stays usable while the test window is open.
            _testModal.Show();
        }

        #endregion

        #region Profile Selection Changed

        public virtual void LedProfileSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignoring changes during a reload stops a repopulated list from overwriting the saved
            // active profile name.
            if (_isReloadingProfiles) return;
            GetLedDevice()?.UnBlockLeds();
            var comboBox = sender as ComboBox;
            var selectedProfile = comboBox.SelectedItem as LedProfile;
            if (selectedProfile == null) return;

            // Persisted only when this device type has an entry in EnabledDevices.
            if (SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(ActiveDevice.GetType(), out var device))
            {
                device.SelectedLedProfile = selectedProfile.Name;
                SettingsManager.Save();
            }
        }

        #endregion

        #region Add Effects

        public virtual void AddEffectSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            // Index 0 is the placeholder entry. Resetting the box to it at the end raises this
            // handler again, and that call stops here.
            if (comboBox.SelectedIndex <= 0) return;

            var selectedItem = comboBox.SelectedItem as ComboBoxItem;
            // The item's Tag string is the key matched by the switch in CreateNewEffect. An
            // unknown tag creates nothing.
            string effectType = selectedItem.Tag as string;

            CreateNewEffect(effectType);

            comboBox.SelectedIndex = 0;

            var scrollViewer = FindName("scrollViewer") as ScrollViewer;
            scrollViewer?.ScrollToEnd();
        }

        /// <summary>
        /// Creates and adds a new effect to the current profile based on the effect type.
        /// Virtual to allow derived classes to override with device-specific effects.
        /// </summary>
        protected virtual void CreateNewEffect(string effectType)
        {
            // Without a selected profile there is nowhere to add the effect.
            if (GetLedDevice()?.SelectedLedProfile == null) return;

            LedEffect newEffect = null;

            switch (effectType)
            {
                case "Static":
                    newEffect = new StaticEffect(new ObservableCollection<KeyValuePair<int, Color>>(), "", "", 0);
                    break;
                case "Breathing":
                    newEffect = new BreathingEffect(new ObservableCollection<KeyValuePair<int, Color>>(), "", 2000, 2);
                    break;
                case "Encoder":
                    newEffect = new EncoderEffect();
                    break;
                case "FunkySwitch":
                    newEffect = new FunkySwitchEffect();
                    break;
                case "Sequential":
                    newEffect = new SequentialEffect(new ObservableCollection<KeyValuePair<int, Color>>(), "", 2000D,
                        3000D,
                        false);
                    break;
                case "Wave":
                    newEffect = new WaveEffect(new ObservableCollection<KeyValuePair<int, Color>>(), "", 2000, 2);
                    break;
                case "FlagWave":
                    newEffect = new FlagWaveEffect
                    {
                        Binding = ""
                    };
                    break;
                case "GearDisplay":
                    newEffect = new GearDisplayEffect();
                    break;
                case "LapTimer":
                    newEffect = new LapTimerEffect();
                    break;

                case "Gradient":
                    newEffect = new GradientEffect();
                    break;
                case "Animation":
                    newEffect = new AnimationEffect
                    {
                        ActiveWhen = AnimationActiveWhen.PreviewOnly
                    };
                    break;
                case "Text":
                    newEffect = new MldTextEffect
                    {
                        ActiveWhen = AnimationActiveWhen.PreviewOnly   // offline editing: show the static preview only, not the live-telemetry binding
                    };
                    break;
                case "GearBasedShiftW15":
                    newEffect = new GearBasedShiftLightsEffectW15();
                    break;
                case "GearBasedShift":
                    var shiftLightsPositions = new ObservableCollection<KeyValuePair<int, Color>>
                    {
                        // Green
                        new(3, Color.FromRgb(0, 255, 0)),
                        new(4, Color.FromRgb(0, 255, 0)),
                        new(5, Color.FromRgb(0, 255, 0)),

                        // Red
                        new(6, Color.FromRgb(255, 0, 0)),
                        new(7, Color.FromRgb(255, 0, 0)),
                        new(8, Color.FromRgb(255, 0, 0)),
                        new(9, Color.FromRgb(255, 0, 0)),
                        new(10, Color.FromRgb(255, 0, 0)),

                        // Blue
                        new(11, Color.FromRgb(0, 255, 255)),
                        new(12, Color.FromRgb(0, 255, 255))
                    };


                    newEffect = new GearBasedShiftLightsEffect(shiftLightsPositions, 76, 95, 2000);
                    break;
                case "GearBasedShiftDDU5":
                    var shiftLightsPositionsDDU5 = new ObservableCollection<KeyValuePair<int, Color>>
                    {
                        // LED Position = 1-based ; Assigned to shift light number
                        // (indeces used by the game = position - 1)
                        // order doesn't matter here

                        //Green
                        new(5, Color.FromRgb(0, 255, 0)),
                        new(6, Color.FromRgb(0, 255, 0)),
                        new(7, Color.FromRgb(0, 255, 0)),

                        //Red
                        new(8, Color.FromRgb(255, 0, 0)),
                        new(9, Color.FromRgb(255, 0, 0)),
                        new(10, Color.FromRgb(255, 0, 0)),
                        new(11, Color.FromRgb(255, 0, 0)),

                        //Blue
                        new(12, Color.FromRgb(0, 255, 255)),
                        new(13, Color.FromRgb(0, 255, 255)),
                        new(14, Color.FromRgb(0, 255, 255)),
                    };
                    newEffect = new GearBasedShiftLightsEffectDDU5(shiftLightsPositionsDDU5, 76, 95);
                    break;

                case "GearBasedShiftDDU10":
                    var shiftLightsPositionsDDU10 = new ObservableCollection<KeyValuePair<int, Color>>
                    {
                        // LED Position = 1-based ; Assigned to shift light number
                        // (indeces used by the game = position - 1)
                        // order doesn't matter here

                        //Green
                        new(4, Color.FromRgb(0, 255, 0)),
                        new(5, Color.FromRgb(0, 255, 0)),
                        new(6, Color.FromRgb(0, 255, 0)),
                        new(7, Color.FromRgb(0, 255, 0)),

                        //Red
                        new(8, Color.FromRgb(255, 0, 0)),
                        new(9, Color.FromRgb(255, 0, 0)),
                        new(10, Color.FromRgb(255, 0, 0)),
                        new(11, Color.FromRgb(255, 0, 0)),
                        new(12, Color.FromRgb(255, 0, 0)),
                        new(13, Color.FromRgb(255, 0, 0)),

                        //Blue
                        new(14, Color.FromRgb(0, 255, 255)),
                        new(15, Color.FromRgb(0, 255, 255)),
                        new(16, Color.FromRgb(0, 255, 255)),
                        new(17, Color.FromRgb(0, 255, 255)),
                        new(18, Color.FromRgb(0, 255, 255)),
                        new(19, Color.FromRgb(0, 255, 255)),
                    };
                    newEffect = new GearBasedShiftLightsEffectDDU10(shiftLightsPositionsDDU10, 76, 95);
                    break;

                case "GearBasedShiftGTSL_Pro":
                    var shiftLightsPositionsGTSL_Pro = new ObservableCollection<KeyValuePair<int, Color>>
                    {
                        // LED Position = 1-based ; Assigned to shift light number
                        // (indeces used by the game = position - 1)
                        // order doesn't matter here

                        //Green
                        new(16, Color.FromRgb(0, 255, 0)),
                        new(17, Color.FromRgb(0, 255, 0)),
                        new(18, Color.FromRgb(0, 255, 0)),
                        new(19, Color.FromRgb(0, 255, 0)),

                        //Red
                        new(20, Color.FromRgb(255, 0, 0)),
                        new(21, Color.FromRgb(255, 0, 0)),
                        new(22, Color.FromRgb(255, 0, 0)),
                        new(23, Color.FromRgb(255, 0, 0)),
                        new(24, Color.FromRgb(255, 0, 0)),
                        new(25, Color.FromRgb(255, 0, 0)),

                        //Blue
                        new(26, Color.FromRgb(0, 255, 255)),
                        new(27, Color.FromRgb(0, 255, 255)),
                        new(28, Color.FromRgb(0, 255, 255)),
                        new(29, Color.FromRgb(0, 255, 255)),
                    };
                    newEffect = new GearBasedShiftLightsEffectGTSL_Pro(shiftLightsPositionsGTSL_Pro, 76, 95);
                    break;

                case "GearBasedShiftGTSL_Ultimate":
                    var shiftLightsPositionsGTSL_Ultimate = new ObservableCollection<KeyValuePair<int, Color>>
                    {
                        // LED Position = 1-based ; Assigned to shift light number
                        // (indeces used by the game = position - 1)
                        // order doesn't matter here

                        //Green
                        new(16, Color.FromRgb(0, 255, 0)),
                        new(17, Color.FromRgb(0, 255, 0)),
                        new(18, Color.FromRgb(0, 255, 0)),
                        new(19, Color.FromRgb(0, 255, 0)),
                        new(20, Color.FromRgb(0, 255, 0)),

                        //Red
                        new(21, Color.FromRgb(255, 0, 0)),
                        new(22, Color.FromRgb(255, 0, 0)),
                        new(23, Color.FromRgb(255, 0, 0)),
                        new(24, Color.FromRgb(255, 0, 0)),
                        new(25, Color.FromRgb(255, 0, 0)),
                        new(26, Color.FromRgb(255, 0, 0)),

                        //Blue
                        new(27, Color.FromRgb(0, 255, 255)),
                        new(28, Color.FromRgb(0, 255, 255)),
                        new(29, Color.FromRgb(0, 255, 255)),
                        new(30, Color.FromRgb(0, 255, 255)),
                        new(31, Color.FromRgb(0, 255, 255)),
                    };
                    newEffect = new GearBasedShiftLightsEffectGTSL_Ultimate(shiftLightsPositionsGTSL_Ultimate, 76, 95);
                    break;

                case "ButtonboxGearDisplay":
                    newEffect = new ButtonboxGearDisplayEffect();
                    break;
                case "ButtonboxFunky":
                    newEffect = new ButtonboxFunkyEffect();
                    break;
                case "ButtonboxPress":
                    newEffect = new ButtonboxPressEffect();
                    break;
                case "ButtonboxRipple":
                    newEffect = new ButtonboxRippleEffect();
                    break;
            }

            if (newEffect != null)
            {
                // The name is built from the tag, e.g. "GearBasedShift" gives "New GearBasedShift
                // Effect".
                newEffect.Name = $"New {effectType} Effect";
                newEffect.Enabled = true;

                // Set page for new effects on multi-page devices
                // With Advanced mode ON - new effects use the selected page from dropdown
                // For Alnonor Buttonbox - new effects always go to page 1
                var ledEffectsControl = FindName("LedEffectsControl") as LedEffectsControl;
                // Advanced mode takes precedence over the Alnonor rule. In all other cases Page
                // keeps whatever default the effect type sets.
                if (ledEffectsControl != null && ledEffectsControl.IsButtonboxAdvancedMode)
                {
                    // For Advanced mode, use the selected page from the dropdown
                    newEffect.Page = ledEffectsControl.SelectedPageFilter;
                }
                else if (GetLedDevice().ParentDevice is AlnonorButtonbox)
                {
                    // Alnonor Buttonbox always uses Page 1
                    newEffect.Page = 1;
                }

                // Added to the selected profile's list; ForceFrameUpdate then pushes a frame that
                // includes it.
                GetLedDevice().SelectedLedProfile.LedEffects.Add(newEffect);
                GetLedDevice().ForceFrameUpdate();
            }
        }

        #endregion

        #region Import/Export LED Profiles

        /// <summary>
        /// Exports the currently selected LED profile to an external file.
        /// </summary>
        public virtual void ExportProfile(object sender, RoutedEventArgs e)
        {
            var device = GetLedDevice();
            if (device?.SelectedLedProfile == null)
            {
                ShowInfo("Export Profile", "No profile selected to export.");
                return;
            }

            var profile = device.SelectedLedProfile;
            var saveDialog = new SaveFileDialog
            {
                Title = "Export LED Profile",
                Filter = "LED Profile (*.json)|*.json",
                FileName = $"{profile.Name}.json",
                DefaultExt = ".json",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            // ShowDialog returns bool?, and != true treats both false and null as cancel. The
            // owner falls back to the main window when this control is not inside a window.
            if (saveDialog.ShowDialog(Window.GetWindow(this) ?? Application.Current?.MainWindow) != true) return;

            if (LedProfileManager.ExportProfile(profile, saveDialog.FileName))
                ShowInfo("Export Profile", $"Profile '{profile.Name}' exported successfully.");
            else
                ShowInfo("Export Profile", "Failed to export profile. Check logs for details.");
        }

        /// <summary>
        /// Imports an LED profile from an external file and applies it to the current device.
        /// </summary>
        public virtual async void ImportProfile(object sender, RoutedEventArgs e)
        {
            var device = GetLedDevice();
            if (device == null) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import LED Profile",
                Filter = "LED Profile (*.json)|*.json",
                DefaultExt = ".json",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
            };

            // Same cancel handling and owner fallback as in ExportProfile.
            if (dialog.ShowDialog(Window.GetWindow(this) ?? Application.Current?.MainWindow) != true) return;

            // Import the profile (auto-detects device type)
            var imported = LedProfileManager.ImportProfile(dialog.FileName);
            if (imported == null)
            {
                ShowInfo("Import Profile", "Failed to import profile. The file may be invalid or corrupted.");
                return;
            }

            // Ensure a safe name
            imported.Name = LedProfileManager.SafeImportName(imported.Name, System.IO.Path.GetFileNameWithoutExtension(dialog.FileName));

            // Check for existing profile with same name in the target device
            bool nameExists = device.LedProfiles?.Any(p =>
                string.Equals(p.Name, imported.Name, StringComparison.OrdinalIgnoreCase)) == true;

            // Confirm returns false for Cancel and for closing the window, and either one stops
            // the import before anything is written.
            if (nameExists && !Confirm("Import Profile",
                    $"A profile named '{imported.Name}' already exists. Do you want to overwrite it?", "Overwrite"))
            {
                return;
            }

            // Save the imported profile to the device's profile directory
            if (!LedProfileManager.SaveProfile(imported, RevPath))
            {
                ShowInfo("Import Profile", "Failed to save imported profile. Check logs for details.");
                return;
            }

            // Reload profiles so the new one appears in the dropdown
            try
            {
                // The profile is already written to RevPath at this point, so a failing reload is
                // logged and the import carries on.
                await ReloadProfiles();
            }
            catch (Exception ex)
            {
                // Imported files can contain effects the device can't build; that must
                // not abort the import — the profile is already saved on disk.
                Logging.Error($"LED profile import: reloading the profile list failed: {ex.Message}", ex);
            }

            // Re-fetch the device (it may have been recreated during reload)
            device = GetLedDevice();

            // Select the imported profile
            var importedProfile = device?.LedProfiles?.FirstOrDefault(p =>
                string.Equals(p.Name, imported.Name, StringComparison.OrdinalIgnoreCase));

            // If the reload failed or the name did not come back, nothing is selected. The success
            // message still shows, because the file is on disk.
            if (importedProfile != null)
            {
                // Set on device level (sets LedEffects list)
                device.SelectedLedProfile = importedProfile;

                // Persist as active profile
                if (SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(ActiveDevice.GetType(), out var device2))
                {
                    device2.SelectedLedProfile = importedProfile.Name;
                    SettingsManager.Save();
                }
            }

            // Refresh effects control (updates LedEffects list and encoder effects)
            var ledEffectsControl = FindName("LedEffectsControl") as LedEffectsControl;
            ledEffectsControl?.RefreshProfilesExternal();

            // Refresh LED profile selector bar so its internal profile list matches
            var ledProfileBar = FindName("LedProfileBar") as LedProfileBar;
            ledProfileBar?.RefreshProfiles();

            // Clear edit indicator since profile was just loaded from file
            if (importedProfile != null)
            {
                // Dirty flags are cleared only when the imported profile was found and selected.
                ledEffectsControl?.ClearDirtyFlag();
                ledProfileBar?.ClearDirty();
            }

            ShowInfo("Import Profile", $"Profile '{imported.Name}' imported successfully.");
        }

        // --- Modal / dialog helpers ---

        protected static void ShowInfo(string title, string message)
        {
            // The result is discarded, so it makes no difference whether the user pressed OK or
            // closed the window.
            ShowModal(title, ModalText(message), "OK", null, showCancel: false);
        }

        protected static bool Confirm(string title, string message, string confirmLabel)
        {
            return ShowModal(title, ModalText(message), confirmLabel, null);
        }

        private static TextBlock ModalText(string message)
        {
            var text = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460,
                Margin = new Thickness(0, 10, 0, 10)
            };
            // Falls back to white text when the FontStyleDark style cannot be found, e.g. when
            // there is no current Application.
            if (Application.Current?.TryFindResource("FontStyleDark") is Style style)
                text.Style = style;
            else
                text.Foreground = System.Windows.Media.Brushes.White;
            return text;
        }

        /// <summary>
        /// Shows a RD-styled modal with the given content and Confirm/Cancel buttons.
        /// Returns true when the confirm button was pressed (and canConfirm passed).
        /// </summary>
        protected static bool ShowModal(string title, UIElement content, string confirmLabel, Func<bool> canConfirm, bool showCancel = true)
        {
            bool confirmed = false;
            var modal = new Modals { Owner = Application.Current?.MainWindow };
            modal.popupTitle.Text = title;
            modal.popupContent.Children.Add(content);
            modal.button.Visibility = Visibility.Collapsed;

            var confirmButton = ModalButtons.Primary(confirmLabel, (o, args) =>
            {
                // A canConfirm that returns false keeps the dialog open and confirmed false.
                if (canConfirm != null && !canConfirm()) return;
                confirmed = true;
                modal.Close();
            });

            // Without showCancel only the confirm button is added. Closing through the window
            // frame still returns false.
            var buttons = showCancel
                ? ModalButtons.Row(ModalButtons.Secondary("Cancel", (o, args) => modal.Close()), confirmButton)
                : ModalButtons.Row(confirmButton);

            if (modal.popupContainer.Child is Grid modalGrid)
            {
                Grid.SetRow(buttons, 2);
                modalGrid.Children.Add(buttons);
            }

            modal.ShowDialog();
            // ShowDialog has blocked until the modal closed, so confirmed is final here.
            return confirmed;
        }

        #endregion

        #region Profile Reload

        protected virtual async Task ReloadProfiles()
        {
            // While this is true, LedProfileSelectionChanged ignores the selection changes that
            // reloading the list can raise.
            _isReloadingProfiles = true;
            try
            {
                await ActiveDevice.reloadProfiles();
            }
            finally
            {
                // Cleared in finally, so a failed reload cannot leave profile selection
                // permanently ignored.
                _isReloadingProfiles = false;
            }
        }

        #endregion

        #region Lifecycle

        private void BaseLedControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Resume the effect editor that was open when this tab unloaded, so page switches
            // and back restore the edit window (multi-page editing). Guarded: Loaded can fire
            // on tree reparenting too, in which case _effectSuspendedOnUnload is already null.
            if (_effectSuspendedOnUnload != null)
            {
                GetLedDevice()?.ResumeEffectEditor(_effectSuspendedOnUnload);
                // Cleared after resuming, so a further Loaded does not resume the same effect
                // again.
                _effectSuspendedOnUnload = null;
            }
        }

        private void BaseLedControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Always suspend the effect editor when this tab unloads, regardless of the test
            // modal, so page switches and back can restore it (multi-page editing).
            _effectSuspendedOnUnload = GetLedDevice()?.SuspendEffectEditor();

            // Also close an open LED test modal (its context belonged to this device).
            // The SimConnectorManager flag must clear too, or the next test session
            // never connects to the game again.
            if (_testModal != null && _testModal.IsLoaded)
            {
                SimConnectorManager.IsTestModalOpen = false;
                _testModal.Close();
                // Set to null so the next TestLeds creates a new window instead of finding this
                // closed one.
                _testModal = null;
            }
        }

        #endregion

        #region DnD

        /// <summary>
        /// DragOver is raised repeatedly while hovering. _isTrashBinAnimated makes the lid open and
        /// recolour once per hover rather than on every call.
        /// </summary>
        public virtual void DragOver(IDropInfo dropInfo)
        {
            // Check if we're dragging over the trash bin
            var trashBin = GetTrashBinGrid(dropInfo);
            if (trashBin != null && dropInfo.Data is RaceDirector.Classes.LedEffects.LedEffect)
            {
                dropInfo.Effects = DragDropEffects.Move;

                // If we're not already animating, start animation on hover
                if (!_isTrashBinAnimated)
                {
                    _isTrashBinAnimated = true;

                    // Always use the safe animation method
                    try
                    {
                        CreateManualAnimation(trashBin, "OpenLidAnimation");
                        ChangeTrashCanColor(trashBin, "#FF4444"); // Brighter red when hovering
                    }
                    catch (Exception ex)
                    {
                        Classes.Logging.Error($"Exception in DragOver animation: {ex.Message}");
                    }
                }

                // Returns with Move set, so the general effect check below is skipped while over
                // the bin.
                return;
            }

            // If we're not over a trash bin but animation is active, reset it
            if (_isTrashBinAnimated)
            {
                // Leaving the bin during the same drag closes the lid once and resets the flag.
                _isTrashBinAnimated = false;
                try
                {
                    ResetTrashBinAnimation();
                }
                catch (Exception ex)
                {
                    Classes.Logging.Error($"Exception resetting trash bin in DragOver: {ex.Message}");
                }
            }

            // Show move cursor only for LED effects, nothing for other items
            if (dropInfo.Data is RaceDirector.Classes.LedEffects.LedEffect)
            {
                dropInfo.Effects = DragDropEffects.Move;
            }
            else
            {
                dropInfo.Effects = DragDropEffects.None;
            }
        }

        public virtual void DragEnter(IDropInfo dropInfo)
        {
            // Check if we're dragging into or out of the trash bin
            var trashBin = GetTrashBinGrid(dropInfo);
            if (trashBin != null && dropInfo.Data is RaceDirector.Classes.LedEffects.LedEffect)
            {
                // Start animation for trash bin lid opening
                StartAnimation(trashBin, "OpenLidAnimation");
                ChangeTrashCanColor(trashBin, "#FF4444");
            }
        }

        public virtual void DragLeave(IDropInfo dropInfo)
        {
            // Reset trash bin state when dragging out
            if (_isTrashBinAnimated)
            {
                // Only resets when DragOver opened the lid, so an idle leave does not restart the
                // close animation.
                _isTrashBinAnimated = false;
                ResetTrashBinAnimation();
            }
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            // Check if we're dropping onto the trash bin
            var trashBin = GetTrashBinGrid(dropInfo);
            // Only an LedEffect dropped on or inside the TrashBinTarget grid is deleted. Every
            // other drop falls through to reordering below.
            if (trashBin != null && dropInfo.Data is RaceDirector.Classes.LedEffects.LedEffect effectToDelete)
            {
                // Reset the trash bin state immediately
                _isTrashBinAnimated = false;

                // Remove the effect from the current profile
                var effects = GetLedDevice().SelectedLedProfile.LedEffects;

                // Check if this is a Shift Lights effect and delete all instances
                if (effectToDelete.EffectName == "Shift Lights")
                {
                    // Find all Shift Lights effects and remove them
                    var shiftLightsEffects = effects.Where(e => e.EffectName == "Shift Lights").ToList();
                    // Deleting any Shift Lights effect deletes all of them, since the list shows
                    // them as one row. The matches were copied with ToList first, so removing them
                    // from effects here does not disturb the enumeration.
                    foreach (var effect in shiftLightsEffects)
                    {
                        effects.Remove(effect);
                    }
                }
                else
                {
                    // For other effects, just remove the specific effect
                    effects.Remove(effectToDelete);
                }

                // Pushes a frame after the removal so the device no longer shows the deleted
                // effect.
                GetLedDevice().ForceFrameUpdate();

                try
                {
                    // Closes the lid after the drop, because no DragLeave follows a completed
                    // drop.
                    ResetTrashBinAnimation();
                }
                catch (Exception ex)
                {
                    Classes.Logging.Error($"Exception in Drop: {ex.Message}");
                    // Ensure animation is reset even if there was an error
                    ResetTrashBinAnimation();
                }

                return;
            }

            // Handle normal reordering if not dropping on trash
            var draggedEffect = dropInfo.Data as RaceDirector.Classes.LedEffects.LedEffect;
            // Payloads that are not LedEffect instances are ignored. An effect not found in the
            // current profile's list is also left alone further down.
            if (draggedEffect != null)
            {
                var currentEffects = GetLedDevice().SelectedLedProfile.LedEffects;

                // Special handling for Shift Lights effects
                if (draggedEffect.EffectName == "Shift Lights")
                {
                    // Find all Shift Lights effects
                    var shiftLightsEffects = currentEffects.Where(e => e.EffectName == "Shift Lights").ToList();

                    // Map the filtered insert index to actual collection index
                    int actualInsertIndex = MapFilteredIndexToActualIndex(currentEffects, dropInfo.InsertIndex);
                    // The Shift Lights effects are removed before the insert, so the target moves
                    // left by the number of them that sit in front of it. Example: [SL1, SL2, A,
                    // B] dropped before B maps to 3. Two Shift Lights precede that, so it becomes
                    // 1. After removal the list is [A, B], and inserting the group at 1 gives [A,
                    // SL1, SL2, B].
                    actualInsertIndex -= shiftLightsEffects.Count(s => currentEffects.IndexOf(s) < actualInsertIndex);

                    // Remove all instances from their current positions
                    foreach (var effect in shiftLightsEffects)
                    {
                        // Every Shift Lights effect moves as one block, matching the single row
                        // the list shows for them.
                        currentEffects.Remove(effect);
                    }

                    // Ensure the target index is within bounds
                    if (actualInsertIndex > currentEffects.Count)
                    {
                        // Keeps Insert from being called with an index past the end of the
                        // shortened list.
                        actualInsertIndex = currentEffects.Count;
                    }

                    // Insert all Shift Lights effects at the target position
                    for (int i = 0; i < shiftLightsEffects.Count; i++)
                    {
                        // Consecutive indices keep the Shift Lights effects together and in their
                        // original relative order.
                        currentEffects.Insert(actualInsertIndex + i, shiftLightsEffects[i]);
                    }

                    // Force update to ensure UI synchronization
                    GetLedDevice().ForceFrameUpdate();

                    return;
                }

                // Handle regular effects
                if (currentEffects != null && currentEffects.Contains(draggedEffect))
                {
                    int oldIndex = currentEffects.IndexOf(draggedEffect);

                    // Map the filtered insert index to actual collection index
                    int actualInsertIndex = MapFilteredIndexToActualIndex(currentEffects, dropInfo.InsertIndex);

                    // Adjust target index if moving within the same collection
                    if (actualInsertIndex > oldIndex)
                    {
                        // Move takes the item out before putting it back, so without this
                        // decrement a downward move lands one slot too late. Example: in [A, B,
                        // C], dropping A before C maps to 2, which becomes 1. Move(0, 1) gives [B,
                        // A, C], and ObservableCollection raises a single Move notification for
                        // it.
                        actualInsertIndex--;
                    }

                    // Ensure the target index is within bounds
                    if (actualInsertIndex < 0 || actualInsertIndex >= currentEffects.Count)
                    {
                        return; // Invalid target index
                    }

                    // Use ObservableCollection's Move method for proper UI synchronization
                    currentEffects.Move(oldIndex, actualInsertIndex);

                    // Force update to ensure UI synchronization
                    GetLedDevice().ForceFrameUpdate();
                }
            }
        }

        protected void InitializeDragDrop(Grid trashBinTarget)
        {
            if (trashBinTarget != null)
            {
                // Registers this control as the drop handler for the bin grid, so its Drop
                // receives deletes. A null grid registers nothing.
                GongSolutions.Wpf.DragDrop.DragDrop.SetDropHandler(trashBinTarget, this);
                GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(trashBinTarget, true);
            }
        }

        /// <summary>
        /// Finds the bin through LedEffectsControl rather than through drop info, so it can be
        /// called from mouse events outside a drag.
        /// </summary>
        private void ResetTrashBinAnimation()
        {
            try
            {
                // Get the current control instance directly
                var currentControl = this.FindName("LedEffectsControl") as LedEffectsControl;
                if (currentControl != null)
                {
                    var trashBin = currentControl.FindName("TrashBinTarget") as Grid;
                    if (trashBin != null)
                    {
                        // Use the manual animation method which is safe with INameScope
                        CreateManualAnimation(trashBin, "CloseLidAnimation");
                        ChangeTrashCanColor(trashBin, "#FF6666"); // Soft red
                    }
                }
            }
            catch (Exception ex)
            {
                Classes.Logging.Error($"Exception in ResetTrashBinAnimation: {ex.Message}");
            }
        }

        /// <summary>
        /// Public method to reset trash bin from mouse events
        /// This is only called when not dragging, so it's safe to reset
        /// </summary>
        public void ResetTrashBinFromMouseLeave()
        {
            // Only reset if we're not actively dragging
            // During drag operations, MouseLeave gets triggered but we don't want to reset
            if (!_isTrashBinAnimated)
            {
                ResetTrashBinAnimation();
            }
        }

        private void ChangeTrashCanColor(FrameworkElement target, string colorHex)
        {
            var trashContainer = target.FindName("TrashCanContainer") as Canvas;
            if (trashContainer != null)
            {
                // Convert hex color to Color
                Color color = (Color)ColorConverter.ConvertFromString(colorHex);
                // ColorConverter reads a six-digit "#RRGGBB" string with full alpha. A new brush
                // is created on every call.
                SolidColorBrush colorBrush = new SolidColorBrush(color);

                // Find all trash can parts and update their colors
                var body = trashContainer.FindName("TrashBody") as System.Windows.Shapes.Path;
                if (body != null) body.Stroke = colorBrush;

                var line1 = trashContainer.FindName("Line1") as Line;
                if (line1 != null) line1.Stroke = colorBrush;

                var line2 = trashContainer.FindName("Line2") as Line;
                if (line2 != null) line2.Stroke = colorBrush;

                var line3 = trashContainer.FindName("Line3") as Line;
                if (line3 != null) line3.Stroke = colorBrush;

                var line4 = trashContainer.FindName("Line4") as Line;
                if (line4 != null) line4.Stroke = colorBrush;

                var rim = trashContainer.FindName("TrashRim") as Line;
                if (rim != null) rim.Stroke = colorBrush;

                var lid = trashContainer.FindName("TrashLid") as Ellipse;
                if (lid != null) lid.Fill = colorBrush;

                var handle = trashContainer.FindName("TrashHandle") as Rectangle;
                if (handle != null) handle.Fill = colorBrush;
            }
        }

        /// <summary>
        /// The visual target itself is checked first, then its ancestors.
        /// </summary>
        private Grid GetTrashBinGrid(IDropInfo dropInfo)
        {
            // Check the target visual first
            var target = dropInfo.VisualTarget as Grid;
            if (target != null && target.Name == "TrashBinTarget")
            {
                return target;
            }

            // Try to find any parent that is a trash bin
            var element = dropInfo.VisualTarget as FrameworkElement;
            while (element != null)
            {
                if (element is Grid grid && grid.Name == "TrashBinTarget")
                {
                    return grid;
                }
                // FrameworkElement.Parent is the logical parent, and the walk ends at the first
                // element that has none.
                element = element.Parent as FrameworkElement;
            }

            return null;
        }


        /// <summary>
        /// Resources[key] looks only in the target's own dictionary, not in ancestors as
        /// FindResource would.
        /// </summary>
        private void StartAnimation(FrameworkElement target, string animationKey)
        {
            // Use direct Storyboard lookup instead of FindResource
            var storyboardObj = target.Resources[animationKey];
            // Falls back to the code-built rotation when no Storyboard is stored under the key.
            if (storyboardObj is Storyboard storyboard)
            {
                // Direct Storyboard approach
                storyboard.Begin(target);
            }
            else
            {
                // Use the manual animation method that doesn't rely on Storyboard objects
                CreateManualAnimation(target, animationKey);
            }
        }

        private void CreateManualAnimation(FrameworkElement target, string animationType)
        {
            try
            {
                var trashContainer = target.FindName("TrashCanContainer") as Canvas;
                if (trashContainer == null)
                {
                    return;
                }

                // Find the lid and handle
                var lid = trashContainer.FindName("TrashLid") as Ellipse;
                var handle = trashContainer.FindName("TrashHandle") as Rectangle;

                if (lid != null && handle != null)
                {
                    // Opening and closing both take 300 ms. Both lid and handle must be found, or
                    // nothing is animated.
                    TimeSpan duration = TimeSpan.FromMilliseconds(300);

                    // Use the appropriate angle based on animation type
                    if (animationType == "OpenLidAnimation")
                    {
                        // Negative angles rotate counterclockwise in WPF, so -30 tilts the lid 30
                        // degrees the other way from a positive angle.
                        AnimateElement(lid, -30, duration, "open");
                        AnimateElement(handle, -30, duration, "open");
                    }
                    else if (animationType == "CloseLidAnimation")
                    {
                        // Animate to original position (0) with a bouncy snap-back effect
                        AnimateElement(lid, 0, duration, "close");
                        AnimateElement(handle, 0, duration, "close");
                    }
                }
            }
            catch (Exception ex)
            {
                Classes.Logging.Error($"Exception in CreateManualAnimation: {ex.Message}");
            }
        }

        private void AnimateElement(FrameworkElement element, double toAngle, TimeSpan duration,
            string animationType = "open")
        {
            // Make sure the element has a RotateTransform
            if (element.RenderTransform == null || !(element.RenderTransform is RotateTransform))
            {
                // Any other RenderTransform on the element is replaced by a fresh RotateTransform.
                element.RenderTransform = new RotateTransform();
            }

            // Get the transform
            RotateTransform transform = element.RenderTransform as RotateTransform;

            // Stop any existing animations
            transform.BeginAnimation(RotateTransform.AngleProperty, null);

            // Create animation
            var animation = new DoubleAnimation
            {
                From = transform.Angle,
                To = toAngle,
                Duration = duration,
                FillBehavior = FillBehavior.HoldEnd
            };

            // Add bounce effect only for closing (snap-back)
            if (animationType == "close")
            {
                // BounceEase in EaseOut mode places two bounces of strength 2 at the end, giving
                // the snap-back. With FillBehavior.HoldEnd the final angle is kept, so the lid
                // stays open until a close animation replaces it.
                animation.EasingFunction = new BounceEase
                {
                    EasingMode = EasingMode.EaseOut,
                    Bounces = 2,
                    Bounciness = 2
                };
            }
            else
            {
                // Use smooth easing for opening
                animation.EasingFunction = new QuadraticEase
                {
                    EasingMode = EasingMode.EaseOut
                };
            }

            // Start animation
            transform.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        /// <summary>
        /// No drop hints are shown.
        /// </summary>
        public virtual void DropHint(IDropHintInfo dropInfo)
        {
        }

        /// <summary>
        /// Converts an insert index from the list the user sees into an index in the full
        /// collection. In the visible list, every "Shift Lights" effect after the first is hidden.
        /// Example: effects [A, SL1, SL2, B] show as [A, SL1, B]. Filtered index 1 maps to 1.
        /// Filtered index 3 (after B) runs off the loop and returns 4, the full Count.
        /// </summary>
        private int MapFilteredIndexToActualIndex(ObservableCollection<RaceDirector.Classes.LedEffects.LedEffect> effects,
            int filteredIndex)
        {
            int filteredCount = 0;
            bool shiftLightsVisible = false;

            for (int i = 0; i < effects.Count; i++)
            {
                // This is checked before the current item is counted, so the result is the
                // full-list position just in front of the visible item at filteredIndex.
                if (filteredCount == filteredIndex)
                {
                    return i;
                }

                var effect = effects[i];
                bool shouldInclude = true;

                if (effect.EffectName == "Shift Lights")
                {
                    if (shiftLightsVisible)
                    {
                        shouldInclude = false; // Only first Shift Lights effect is visible
                    }
                    else
                    {
                        shiftLightsVisible = true;
                    }
                }

                if (shouldInclude)
                {
                    filteredCount++;
                }
            }

            // Any filteredIndex at or past the number of visible rows, including one past the end,
            // lands at the end of the full collection.
            return effects.Count; // If we couldn't find the exact position, return end of collection
        }

        #endregion
    }
}
