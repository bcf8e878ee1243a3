/*
 * Does the display-side work for a device-backed control, reaching device members only by
 * reflection on their names: DisplayDevice, SelectedDash, Dashes, Brightness, SetDash, Identify
 * and a static _dashesPath field. Initialize stores the device, passes it to the parent's
 * DisplayControlsPanel, then assigns the device's selected dash, or else its first dash, to
 * ActiveDash. That assignment triggers LoadActiveDash, which rebuilds the missing-font list and
 * sends the dash to the display device. OpenDashSelection shows a dash picker, saves the chosen
 * name to settings keyed by TDevice and applies it. Where a named member is absent, the step using
 * it does nothing.
 */
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Views.popups;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Input;

namespace RaceDirector.Views.Shared
{
    /// <summary>
    /// TDevice is constrained only to class, so device members are reached by name through
    /// reflection, and a member that is not found yields null instead of failing.
    /// </summary>
    public class DisplayControlHelper<TDevice> where TDevice : class
    {
      
        private TDevice _activeDevice;

      
        /// <summary>
        /// Each open replaces these fields with the most recently created modal.
        /// </summary>
        private Modals_Controller _controllerModal;
        private Modals_DashPreferences _dashPreferencesModal;

        // Parent control reference for finding UI elements
        private UserControl _parentControl;
        
        public TDevice ActiveDevice 
        { 
            get => _activeDevice; 
            set => _activeDevice = value; 
        }

        public DashMetadata ActiveDash
        {
            get
            {
                // Reads the device's SelectedDash on every get, with no cached copy, so it
                // reflects changes made directly on the device.
                var selectedDashProperty = ActiveDevice?.GetType().GetProperty("SelectedDash");
                return selectedDashProperty?.GetValue(ActiveDevice) as DashMetadata;
            }
            set
            {
                // A null value or a missing device is ignored. If the device has no SelectedDash
                // property, the write is skipped, and LoadActiveDash then reads a null dash and
                // returns at once.
                if (ActiveDevice != null && value != null)
                {
                    var selectedDashProperty = ActiveDevice.GetType().GetProperty("SelectedDash");
                    selectedDashProperty?.SetValue(ActiveDevice, value);
                    LoadActiveDash();
                }
            }
        }

        public byte Brightness
        {
            get
            {
                var displayDeviceProperty = ActiveDevice?.GetType().GetProperty("DisplayDevice");
                var displayDevice = displayDeviceProperty?.GetValue(ActiveDevice);
                var brightnessProperty = displayDevice?.GetType().GetProperty("Brightness");
                // The as byte? cast yields 0 when the property is missing or holds a value of
                // another type.
                return (brightnessProperty?.GetValue(displayDevice) as byte?) ?? 0;
            }
        }

        public RelayCommand<DirectInputManager.ControllerBinding> ControllerBindingCommand { get; set; }

        private List<string> _missingFonts = new List<string>();

        public DisplayControlHelper(UserControl parentControl)
        {
            _parentControl = parentControl;
            // BaseWheelDisplayControl gives the panel its own command in place of this one.
            ControllerBindingCommand = new RelayCommand<DirectInputManager.ControllerBinding>(ControllerBindingClicked);
        }

        public void Initialize(TDevice activeDevice)
        {
            ActiveDevice = activeDevice;
            // The panel receives the device before the dash is chosen. LoadActiveDash refreshes it
            // again once the fonts have been checked.
            SetupDisplayControlsPanel();

            // Get dashes from the device's DisplayDevice property
            var displayDeviceProperty = ActiveDevice?.GetType().GetProperty("DisplayDevice");
            var displayDevice = displayDeviceProperty?.GetValue(ActiveDevice);
            var dashesProperty = displayDevice?.GetType().GetProperty("Dashes");
            var dashes = dashesProperty?.GetValue(displayDevice) as IEnumerable<DashMetadata>;

            if (dashes != null)
            {
                var selectedDashProperty = ActiveDevice?.GetType().GetProperty("SelectedDash");
                var selectedDash = selectedDashProperty?.GetValue(ActiveDevice) as DashMetadata;
                // A stored selection wins over the first dash. An empty list with no selection
                // yields null, which the setter ignores. A device with no readable Dashes leaves
                // the dash unchanged.
                var activeDash = selectedDash ?? dashes.FirstOrDefault();
                ActiveDash = activeDash;
            }
        }

        protected virtual void SetupDisplayControlsPanel()
        {
            var displayControlsPanel = _parentControl.FindName("DisplayControlsPanel") as DisplayControlsPanel;
            // Needs both the named panel and a device; otherwise nothing is wired.
            if (displayControlsPanel != null && ActiveDevice != null)
            {
                displayControlsPanel.DisplayDevice = ActiveDevice;
                displayControlsPanel.DisplayController = _parentControl;
                displayControlsPanel.RefreshPropertiesExternal();
            }
        }

        protected virtual DirectInputManager.ControllerBinding GetBasicBinding(DirectInputManager.Action action)
        {
            return new DirectInputManager.ControllerBinding
            {
                Action = action,
                Button = null,
                Guid = Guid.NewGuid(),
                Name = "Not configured"
            };
        }

        protected virtual void ControllerBindingClicked(DirectInputManager.ControllerBinding binding)
        {
            // This version passes null as the existing binding list and only saves settings on a
            // non-null result, without editing them itself.
            _controllerModal = new Modals_Controller(binding.Action, binding, null);
            _controllerModal.Owner = Application.Current.MainWindow;
            _controllerModal.ShowDialog();
            
            if (_controllerModal.DialogResult == null)
                return;

            SettingsManager.Save();
        }

      
        
        protected virtual void LoadActiveDash()
        {
            if (ActiveDash == null) return;
            var foundfonts = DashManager.ExtractFontsFromTextFile(ActiveDash);
            // Rebuilt from scratch, so fonts flagged for an earlier dash do not linger. Each font
            // is checked twice: once for the log line and once for the decision.
            _missingFonts = new List<string>();
            foreach (var font in foundfonts)
            {
                Logging.Info($"{font} is installed: {DashManager.IsFontInstalled(font)}");
                if (!DashManager.IsFontInstalled(font))
                {
                    _missingFonts.Add(font);
                }
            }
            
            // Notify UI that missing fonts status changed
            var displayControlsPanel = _parentControl.FindName("DisplayControlsPanel") as DisplayControlsPanel;
            // Refreshes after the list is replaced, so the panel reads the new missing-font state.
            displayControlsPanel?.RefreshPropertiesExternal();


            var displayDeviceProperty = ActiveDevice?.GetType().GetProperty("DisplayDevice");
            var displayDevice = displayDeviceProperty?.GetValue(ActiveDevice);
            var setDashMethod = displayDevice?.GetType().GetMethod("SetDash");

            // Get device type name to determine correct type field
            var deviceTypeName = ActiveDevice?.GetType().Name;
            string deviceType;

            // Only the exact type names DDU10 and VirtualDDU10 choose "DDU10Dash". Every other
            // name gets "DDUDash". SetDash is then invoked with the type string and the dash.
            if (deviceTypeName == "DDU10" || deviceTypeName == "VirtualDDU10")
            {
                deviceType = "DDU10Dash";
            }
            else
            {
                deviceType = "DDUDash";
            }

            setDashMethod?.Invoke(displayDevice, new object[] { deviceType, ActiveDash });
        }

        public virtual void OpenDashSelection(object sender, RoutedEventArgs e)
        {
            // Get the device - try ActiveDevice first, then search HardwareManager
            object device = ActiveDevice;
            // The fallback takes the first device manager whose runtime type equals TDevice
            // exactly, so subclasses do not match.
            if (device == null)
            {
                // Find device of TDevice type in HardwareManager
                device = HardwareManager.DeviceManagers.FirstOrDefault(d => d.GetType() == typeof(TDevice));
            }

            if (device == null)
                return;

            var displayDeviceProperty = device.GetType().GetProperty("DisplayDevice");
            var displayDevice = displayDeviceProperty?.GetValue(device);
            var dashesProperty = displayDevice?.GetType().GetProperty("Dashes");
            var dashes = dashesProperty?.GetValue(displayDevice) as IEnumerable<DashMetadata>;

            // If no dashes in DisplayDevice, try to load them directly
            if (dashes == null || !dashes.Any())
            {
                // Try to get dashes path from the device type
                var dashesPathField = device.GetType().GetField("_dashesPath",
                    BindingFlags.NonPublic | BindingFlags.Static);
                // Read from a non-public static field on the device's runtime type; a null or
                // empty path skips loading.
                var dashesPath = dashesPathField?.GetValue(null) as string;

                if (!string.IsNullOrEmpty(dashesPath))
                {
                    // Get device-specific filename from class name
                    var deviceClassName = device.GetType().Name;
                    // Built from the class name. For example, a class VirtualDDU10 gives
                    // "RaceDirector/Hardware/DDUs/VirtualDDU10.cs", which is passed with the path
                    // to DisplayDevice.LoadDashes.
                    var outFilePath = $"RaceDirector/Hardware/DDUs/{deviceClassName}.cs";

                    var loadMethod = typeof(DisplayDevice).GetMethod("LoadDashes",
                        BindingFlags.Public | BindingFlags.Static);
                    if (loadMethod != null)
                    {
                        dashes = loadMethod.Invoke(null, new object[] { dashesPath, outFilePath }) as IEnumerable<DashMetadata>;
                    }
                }
            }

            // With no dashes from either source, no picker is shown.
            if (dashes == null || !dashes.Any())
            {
                return;
            }
            var modal = new Modals_Dash(dashes);
            modal.Owner = Application.Current.MainWindow;
            modal.ShowDialog();

            // A cancelled picker or the current dash again changes nothing.
            if (modal.SelectedDash != null && modal.SelectedDash != ActiveDash)
            {
                // Keyed by typeof(TDevice), not the runtime type, and stores only the dash name.
                // When the device came from the fallback, the choice is saved but not applied.
                if (SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(typeof(TDevice), out var deviceProperties))
                {
                    deviceProperties.SelectedDash = modal.SelectedDash.Name;
                    SettingsManager.Save();
                }

                if (ActiveDevice != null)
                {
                    ActiveDash = modal.SelectedDash;
                }

                // Force refresh of display controls panel to show updated dash selection
                RefreshDisplayControlsPanel();
            }
        }

        private void RefreshDisplayControlsPanel()
        {
            // Try to find the DisplayControlsPanel and call RefreshPropertiesExternal
            var displayControlsPanel = _parentControl?.FindName("DisplayControlsPanel");
            if (displayControlsPanel != null)
            {
                // Call the refresh method using reflection
                var refreshMethod = displayControlsPanel.GetType().GetMethod("RefreshPropertiesExternal");
                // Invokes RefreshPropertiesExternal by name, so it works for any element named
                // DisplayControlsPanel that has that method.
                refreshMethod?.Invoke(displayControlsPanel, null);
            }
        }

        public virtual void openMissingFonts(object sender, RoutedEventArgs e)
        {
            // The fonts modal opens only when at least one font is missing.
            if (_missingFonts != null && _missingFonts.Count > 0)
            {
                var modal = new Modals_MissingFonts();
                modal.Owner = Application.Current.MainWindow;
                modal.openModal(_missingFonts);
                modal.ShowDialog();
            }
        }

        public virtual void OpenDashPreferences(object sender, RoutedEventArgs e)
        {
            _dashPreferencesModal = new Modals_DashPreferences();
            _dashPreferencesModal.Owner = Application.Current.MainWindow;
            _dashPreferencesModal.ShowDialog();
        }

        public virtual async void IdentifyScreen(object sender, RoutedEventArgs e)
        {
            var displayDeviceProperty = ActiveDevice?.GetType().GetProperty("DisplayDevice");
            var displayDevice = displayDeviceProperty?.GetValue(ActiveDevice);
            var identifyMethod = displayDevice?.GetType().GetMethod("Identify");

            if (displayDevice != null && identifyMethod != null)
            {
                // Identify runs on a thread-pool thread so the UI stays responsive while it runs.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    identifyMethod.Invoke(displayDevice, null);
                });
            }
        }

        public virtual void ScreenSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        internal List<string> missingFonts
        {
            // Never null; callers can enumerate it without checks.
            get => _missingFonts ?? new List<string>();
        }

        /// <summary>
        /// These always return "Not configured" placeholders without reading settings.
        /// BaseWheelDisplayControl has its own settings-backed versions.
        /// </summary>
        public virtual DirectInputManager.ControllerBinding NextPageBinding => GetBasicBinding(DirectInputManager.Action.DASH_NEXT_PAGE);
        public virtual DirectInputManager.ControllerBinding PreviousPageBinding => GetBasicBinding(DirectInputManager.Action.DASH_PREVIOUS_PAGE);
        public virtual DirectInputManager.ControllerBinding LaunchPracticeBinding => GetBasicBinding(DirectInputManager.Action.W15_LAUNCH_PRACTICE_ACTIVE);
    }
}
