/*
 * A WPF user control that shows an LED device's profiles and selected profile, and passes its
 * profile buttons on to a controller. The LedDevice setter and the Loaded/Unloaded handlers keep
 * at most one handler on the device's PropertyChanged. That handler re-raises the device's changes
 * as LedProfiles and SelectedLedProfile notifications so bindings refresh. Profile actions do
 * nothing when no controller is set; export, import and the LED test also log a warning. The dirty
 * flag lives only in this control and changes through IsDirty, SetDirty or ClearDirty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes;
using RaceDirector.Hardware;

namespace RaceDirector.Views.Shared
{
    /// <summary>
    /// Reusable control for LED profile management
    /// </summary>
    public partial class LedProfileBar : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        private LedDevice _ledDevice;
        private ILedControllerBase _ledController;
        private bool _isDirty;

        /// <summary>
        /// The LED device whose profiles will be managed
        /// </summary>
        public LedDevice LedDevice
        {
            get => _ledDevice;
            set
            {
                // Assigning the same device again is skipped, so it never gets a second handler
                // attached.
                if (_ledDevice != value)
                {
                    // Unsubscribe from old device
                    if (_ledDevice != null)
                    {
                        _ledDevice.PropertyChanged -= LedDevice_PropertyChanged;
                    }

                    _ledDevice = value;

                    // Subscribe to new device
                    if (_ledDevice != null)
                    {
                        _ledDevice.PropertyChanged += LedDevice_PropertyChanged;
                    }

                    OnPropertyChanged(nameof(LedDevice));
                    // Both properties are read through the device, so swapping devices changes
                    // them and bindings must re-read them.
                    OnPropertyChanged(nameof(LedProfiles));
                    OnPropertyChanged(nameof(SelectedLedProfile));
                }
            }
        }

        /// <summary>
        /// The LED controller that handles profile operations
        /// </summary>
        public ILedControllerBase LedController
        {
            get => _ledController;
            set
            {
                // Unlike the other setters, this one notifies on every assignment, even when the
                // controller is unchanged.
                _ledController = value;
                OnPropertyChanged(nameof(LedController));
            }
        }

        /// <summary>
        /// Collection of available LED profiles
        /// </summary>
        public IEnumerable<LedProfile> LedProfiles => LedDevice?.LedProfiles;

        /// <summary>
        /// Currently selected profile
        /// </summary>
        public LedProfile SelectedLedProfile
        {
            get => LedDevice?.SelectedLedProfile;
            set
            {
                // A null assignment is ignored, so clearing the selection never clears the
                // device's profile and the getter keeps returning the old one.
                if (LedDevice != null && value != null)
                {
                    LedDevice.SelectedLedProfile = value;
                    OnPropertyChanged(nameof(SelectedLedProfile));
                }
            }
        }

        /// <summary>
        /// Indicates if profile has unsaved changes
        /// </summary>
        public bool IsDirty
        {
            get => _isDirty;
            set
            {
                if (_isDirty != value)
                {
                    _isDirty = value;
                    OnPropertyChanged(nameof(IsDirty));
                }
            }
        }

        public LedProfileBar()
        {
            InitializeComponent();
            // Unloaded detaches from the device so the device holds no handler into an unloaded
            // control, and Loaded re-attaches if the control is loaded again.
            this.Unloaded += LedProfileBar_Unloaded;
            this.Loaded += LedProfileBar_Loaded;
        }

        private void LedProfileBar_Loaded(object sender, RoutedEventArgs e)
        {
            if (_ledDevice != null)
            {
                // Removing before adding leaves exactly one handler even if the setter subscribed
                // before Loaded ran; removing a handler that is not attached does nothing.
                _ledDevice.PropertyChanged -= LedDevice_PropertyChanged;
                _ledDevice.PropertyChanged += LedDevice_PropertyChanged;
                OnPropertyChanged(nameof(LedProfiles));
                OnPropertyChanged(nameof(SelectedLedProfile));
            }
        }

        private void LedProfileBar_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_ledDevice != null)
            {
                _ledDevice.PropertyChanged -= LedDevice_PropertyChanged;
            }
        }

        /// <summary>
        /// Only these two property names are relayed; any other change on the device is ignored
        /// here.
        /// </summary>
        private void LedDevice_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Forward changes from LedDevice to trigger UI updates
            if (e.PropertyName == nameof(LedDevice.SelectedLedProfile))
            {
                OnPropertyChanged(nameof(SelectedLedProfile));
            }
            else if (e.PropertyName == nameof(LedDevice.LedProfiles))
            {
                OnPropertyChanged(nameof(LedProfiles));
            }
        }

        private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LedController?.LedProfileSelectionChanged(sender, e);
        }

        private void NewProfile_Click(object sender, RoutedEventArgs e)
        {
            LedController?.NewProfile(sender, e);
        }

        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            LedController?.SaveProfileAs(sender, e);
        }

        private void DeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            LedController?.DeleteProfile(sender, e);
        }

        private void ExportProfile_Click(object sender, RoutedEventArgs e)
        {
            // The three handlers above skip a missing controller silently, while this one and the
            // next two log the click through ControllerWired.
            if (ControllerWired("Export")) LedController.ExportProfile(sender, e);
        }

        private void ImportProfile_Click(object sender, RoutedEventArgs e)
        {
            if (ControllerWired("Import")) LedController.ImportProfile(sender, e);
        }

        private void TestLeds_Click(object sender, RoutedEventArgs e)
        {
            if (ControllerWired("Test all LEDs")) LedController.TestLeds(sender, null);
        }

        private bool ControllerWired(string button)
        {
            if (LedController != null)
                return true;

            // With no controller and no device, clicking Import logs "'Import' clicked but no
            // LedController is wired (device: none)".
            Logging.Warn($"LedProfileBar: '{button}' clicked but no LedController is " +
                         $"wired (device: {LedDevice?.GetType().Name ?? "none"})");
            return false;
        }

        /// <summary>
        /// Refresh profile display (call after profile changes)
        /// </summary>
        public void RefreshProfiles()
        {
            OnPropertyChanged(nameof(LedProfiles));
            OnPropertyChanged(nameof(SelectedLedProfile));

            // Force ComboBox to refresh by resetting selection
            if (ProfileComboBox != null && LedDevice?.SelectedLedProfile != null)
            {
                var selectedProfileName = LedDevice.SelectedLedProfile.Name;
                // The match is found by Name, not by reference, so an item in the current list is
                // used even when the selected object is a different instance; with duplicate names
                // the first one wins.
                var matchingProfile = LedProfiles?.FirstOrDefault(p => p.Name == selectedProfileName);
                if (matchingProfile != null)
                {
                    // Assigning the item that is already selected would not count as a change, so
                    // the selection is cleared first and then set again.
                    ProfileComboBox.SelectedItem = null; // Reset first
                    ProfileComboBox.SelectedItem = matchingProfile; // Then set to trigger refresh
                }
            }
        }

        /// <summary>
        /// Mark profile as having unsaved changes
        /// </summary>
        public void SetDirty()
        {
            IsDirty = true;
        }

        /// <summary>
        /// Clear unsaved changes indicator
        /// </summary>
        public void ClearDirty()
        {
            IsDirty = false;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when no argument is given, but every call in
        /// this control passes nameof explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
