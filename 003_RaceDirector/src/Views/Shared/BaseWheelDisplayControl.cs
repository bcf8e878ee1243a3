/*
 * Provides a generic WPF base control for wheel and display devices. It exposes the active device,
 * active dash, brightness and button-binding properties for data binding, and hands the display
 * work to a DisplayControlHelper. Initialize must run first: it creates the helper, makes the
 * control its own DataContext, loads the device, then configures the XAML element named
 * DisplayControlsPanel through the abstract ConfigureDisplayPanel. Binding properties are read
 * from the SettingsManager entry for the device type. Clicking a binding opens a modal, edits that
 * entry's ButtonActions list, saves settings and raises change notifications so the UI reads the
 * bindings again. DisplayConfiguration holds preset visibility flags and texts that ApplyTo copies
 * onto a panel.
 */
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Views.popups;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Input;

namespace RaceDirector.Views.Shared
{
    public abstract class BaseWheelDisplayControl<TDevice> : UserControl, INotifyPropertyChanged where TDevice : class, IDisplayProfileDevice
    {
        /// <summary>
        /// Null until Initialize runs. Every member reads it through ?., so before Initialize
        /// properties return null, 0 or an empty list, and the event handlers do nothing.
        /// </summary>
        protected DisplayControlHelper<TDevice> _displayHelper;
        private List<DisplayDevice> _availableDisplays;
        /// <summary>
        /// Set only when the XAML contains an element named DisplayControlsPanel, so it can stay
        /// null and every use is null-checked.
        /// </summary>
        protected DisplayControlsPanel _displayControlsPanel;

        public TDevice ActiveDevice => _displayHelper?.ActiveDevice;

        public DashMetadata ActiveDash
        {
            get => _displayHelper?.ActiveDash;
            set
            {
                // Without a helper the value is dropped and no change is raised. Through the
                // helper, assigning a non-null dash to a loaded device also reloads its fonts and
                // pushes it to the display.
                if (_displayHelper != null)
                {
                    _displayHelper.ActiveDash = value;
                    OnPropertyChanged(nameof(ActiveDash));
                }
            }
        }

        /// <summary>
        /// Falls back to 0 when there is no helper or the device exposes no readable brightness.
        /// </summary>
        public byte Brightness => _displayHelper?.Brightness ?? 0;

        public List<DisplayDevice> AvailableDisplays
        {
            get => _availableDisplays;
            set
            {
                _availableDisplays = value;
                OnPropertyChanged(nameof(AvailableDisplays));
            }
        }

        /// <summary>
        /// Each read builds a new ControllerBinding with a fresh Guid from current settings, so the
        /// UI shows changes only after NotifyBindingPropertyChanged raises the matching property
        /// name.
        /// </summary>
        public virtual DirectInputManager.ControllerBinding NextPageBinding => GetBinding(DirectInputManager.Action.DASH_NEXT_PAGE);
        public virtual DirectInputManager.ControllerBinding PreviousPageBinding => GetBinding(DirectInputManager.Action.DASH_PREVIOUS_PAGE);
        public virtual DirectInputManager.ControllerBinding LaunchPracticeBinding => GetBinding(DirectInputManager.Action.W15_LAUNCH_PRACTICE_ACTIVE);

        public RelayCommand<DirectInputManager.ControllerBinding> ControllerBindingCommand { get; set; }

        protected abstract void ConfigureDisplayPanel(DisplayControlsPanel panel);

        /// <summary>
        /// Returns a detached copy, so editing the result never changes settings. The settings
        /// lookup tries the exact runtime type first, then its direct base type only. For example,
        /// a derived virtual device with no entry of its own uses its parent's entry.
        /// </summary>
        protected virtual DirectInputManager.ControllerBinding GetBinding(DirectInputManager.Action action)
        {
            if (ActiveDevice == null)
                return new DirectInputManager.ControllerBinding
                {
                    Action = action,
                    Button = null,
                    Guid = System.Guid.NewGuid(),
                    Name = "Not configured"
                };

            var device = SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(ActiveDevice.GetType(), out var dp) 
                ? dp 
                : SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(ActiveDevice.GetType().BaseType, out var parentDP) 
                    ? parentDP 
                    : null;

            // The first entry for the action wins. With no entry or no settings, the result has a
            // null Button and the name "Not configured".
            var binding = device?.ButtonActions?.FirstOrDefault(x => x.Action == action);

            return new DirectInputManager.ControllerBinding
            {
                Action = action,
                Button = binding?.Button,
                Guid = System.Guid.NewGuid(),
                Name = binding?.Name ?? "Not configured"
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public virtual void Initialize(TDevice device)
        {
            // Order matters: the helper must exist before its Initialize, which picks the dash and
            // loads fonts. Only after that is the panel configured, so ConfigureDisplayPanel sees
            // a loaded device.
            _displayHelper = new DisplayControlHelper<TDevice>(this);
            DataContext = this;

            ControllerBindingCommand = new RelayCommand<DirectInputManager.ControllerBinding>(ControllerBindingClicked);

            _displayHelper.Initialize(device);

            _displayControlsPanel = FindName("DisplayControlsPanel") as DisplayControlsPanel;
            if (_displayControlsPanel != null)
            {
                ConfigureDisplayPanel(_displayControlsPanel);
                // Assigned after ConfigureDisplayPanel, so the panel uses this control's
                // settings-editing command rather than the helper's own command.
                _displayControlsPanel.ControllerBindingCommand = ControllerBindingCommand;
            }
        }

        protected virtual DirectInputManager.Action[] GetSupportedActions()
        {
            return new[] { DirectInputManager.Action.DASH_NEXT_PAGE, DirectInputManager.Action.DASH_PREVIOUS_PAGE };
        }

        /// <summary>
        /// Runs the whole learn/unlearn flow against the device's settings entry, using the same
        /// exact-type-then-base-type lookup as GetBinding, and saves settings after every change.
        /// </summary>
        protected virtual void ControllerBindingClicked(DirectInputManager.ControllerBinding binding)
        {
           
            if (ActiveDevice == null)
            {
                Logging.Error("BaseWheelDisplayControl: No active device to bind buttons for");
                return;
            }

            if (!SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(ActiveDevice.GetType(), out var deviceProperties))
            {
                // Try using base type instead (for virtual devices)
                if (SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(ActiveDevice.GetType().BaseType, out var baseDeviceProps))
                {
                    deviceProperties = baseDeviceProps;
                    Logging.Info($"BaseWheelDisplayControl: Using base device type for {ActiveDevice.GetType().Name}, base type: {ActiveDevice.GetType().BaseType?.Name}");
                }
            }

            if (deviceProperties == null)
            {
                Logging.Error($"BaseWheelDisplayControl: Could not find device settings for {ActiveDevice.GetType().Name}");
                return;
            }

            // An empty list is seeded with one "Not configured" entry per Action enum value and
            // saved before the modal opens, so the modal always gets a complete list.
            if (!deviceProperties.ButtonActions.Any())
            {
                deviceProperties.ButtonActions = System.Enum.GetValues(typeof(DirectInputManager.Action))
                    .Cast<DirectInputManager.Action>()
                    .Select(action => new DirectInputManager.ControllerBinding
                    {
                        Action = action,
                        Guid = System.Guid.NewGuid(),
                        Name = "Not configured",
                        Button = null
                    })
                    .ToList();
                SettingsManager.Save();
            }

            var modal = new Modals_Controller(binding.Action, binding, deviceProperties.ButtonActions);
            modal.Owner = Application.Current.MainWindow;
            modal.ShowDialog();

            // A null dialog result leaves settings untouched.
            if (modal.DialogResult == null)
                return;

            // A false result unlearns the binding: the action's entry loses its button and
            // settings are saved, even when no entry existed.
            if (modal.DialogResult == false)
            {
                var existingBinding = deviceProperties.ButtonActions.FirstOrDefault(x => x.Action == binding.Action);
                if (existingBinding != null)
                {
                    existingBinding.Button = null;
                    existingBinding.Name = "Not configured";
                    Logging.Info($"BaseWheelDisplayControl: Unlearned binding for action {binding.Action}");
                }

                SettingsManager.Save();
                NotifyBindingPropertyChanged(binding.Action);
                return;
            }

            Logging.Info($"BaseWheelDisplayControl: Binding button for device {deviceProperties.DeviceName} (Type: {ActiveDevice.GetType().Name})");

            // Finds another action that already holds the same button with the same Guid. Clearing
            // it keeps one physical button on one action. For example, assigning NEXT_PAGE's
            // button to PREVIOUS_PAGE turns NEXT_PAGE into "Not configured".
            var existingActionBinding = deviceProperties.ButtonActions.FirstOrDefault(b =>
                b.Action != modal.PressedButton.Action &&
                b.Button == modal.PressedButton.Button &&
                b.Guid == modal.PressedButton.Guid);

            if (existingActionBinding != null)
            {
                Logging.Info($"BaseWheelDisplayControl: Removing conflicting binding for action {existingActionBinding.Action} (Button {existingActionBinding.Button})");
                existingActionBinding.Button = null;
                existingActionBinding.Name = "Not configured";
                NotifyBindingPropertyChanged(existingActionBinding.Action);
            }

            // Updates the action's existing entry in place, or appends a new one when none exists.
            var itemToUpdate = deviceProperties.ButtonActions.FirstOrDefault(x => x.Action == modal.PressedButton.Action);

            if (itemToUpdate != null)
            {
                itemToUpdate.Button = modal.PressedButton.Button;
                itemToUpdate.Guid = modal.PressedButton.Guid;
                itemToUpdate.Name = modal.PressedButton.Name;
            }
            else
            {
                deviceProperties.ButtonActions.Add(new DirectInputManager.ControllerBinding
                {
                    Action = modal.PressedButton.Action,
                    Guid = modal.PressedButton.Guid,
                    Name = modal.PressedButton.Name,
                    Button = modal.PressedButton.Button
                });
            }

            SettingsManager.Save();
            NotifyBindingPropertyChanged(modal.PressedButton.Action);
        }

        /// <summary>
        /// Only the three actions with properties here raise a change. Any other action still
        /// refreshes the panel.
        /// </summary>
        protected virtual void NotifyBindingPropertyChanged(DirectInputManager.Action action)
        {
            switch (action)
            {
                case DirectInputManager.Action.DASH_NEXT_PAGE:
                    OnPropertyChanged(nameof(NextPageBinding));
                    break;
                case DirectInputManager.Action.DASH_PREVIOUS_PAGE:
                    OnPropertyChanged(nameof(PreviousPageBinding));
                    break;
                case DirectInputManager.Action.W15_LAUNCH_PRACTICE_ACTIVE:
                    OnPropertyChanged(nameof(LaunchPracticeBinding));
                    break;
            }

            // Always runs, so the panel re-reads its own bound values even for actions this
            // control has no property for.
            _displayControlsPanel?.RefreshPropertiesExternal();
        }

        // Event Handlers
        public void OpenDashSelection(object sender, RoutedEventArgs e)
        {
            // These handlers only forward to the helper and do nothing before Initialize.
            _displayHelper?.OpenDashSelection(sender, e);
        }

        public void OpenMissingFonts(object sender, RoutedEventArgs e)
        {
            _displayHelper?.openMissingFonts(sender, e);
        }

        public void OpenDashPreferences(object sender, RoutedEventArgs e)
        {
            _displayHelper?.OpenDashPreferences(sender, e);
        }

        public void IdentifyScreen(object sender, RoutedEventArgs e)
        {
            _displayHelper?.IdentifyScreen(sender, e);
        }

        public void ScreenSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _displayHelper?.ScreenSelectionChanged(sender, e);
        }

        internal List<string> missingFonts
        {
            // Never null: returns the helper's list, or a new empty list when no helper exists.
            get => _displayHelper?.missingFonts ?? new List<string>();
        }
    }

    /// <summary>
    /// By default only the dash button is shown, with the title "Dash settings" and empty helper
    /// text.
    /// </summary>
    public class DisplayConfiguration
    {
        public bool ShowDashButton { get; set; } = true;
        public bool ShowDashBinding { get; set; } = false;
        public bool ShowDashPreferences { get; set; } = false;
        public bool ShowDisplayDeviceSelection { get; set; } = false;
        public bool ShowAdditionalBindings { get; set; } = false;
        public bool ShowHelperText { get; set; } = false;
        public string DashSectionTitle { get; set; } = "Dash settings";
        public string HelperText { get; set; } = "";

        /// <summary>
        /// Wheel preset: hides the dash button, shows the binding controls and helper text, and
        /// shows the extra bindings only when the caller asks for them.
        /// </summary>
        public static DisplayConfiguration ForWheelDisplay(bool showAdditionalBindings = false)
        {
            return new DisplayConfiguration
            {
                ShowDashButton = false,
                ShowDashBinding = true,
                ShowDashPreferences = false,
                ShowDisplayDeviceSelection = false,
                ShowAdditionalBindings = showAdditionalBindings,
                ShowHelperText = true,
                DashSectionTitle = "Dash settings",
                HelperText = "Press button to assign action."
            };
        }

        /// <summary>
        /// Leaves DashSectionTitle and HelperText at their defaults.
        /// </summary>
        public static DisplayConfiguration ForDDU()
        {
            return new DisplayConfiguration
            {
                ShowDashButton = true,
                ShowDashBinding = false,
                ShowDashPreferences = true,
                ShowDisplayDeviceSelection = false,
                ShowAdditionalBindings = false,
                ShowHelperText = false
            };
        }

        /// <summary>
        /// Differs from ForDDU only by turning on display-device selection.
        /// </summary>
        public static DisplayConfiguration ForDDU10()
        {
            return new DisplayConfiguration
            {
                ShowDashButton = true,
                ShowDashBinding = false,
                ShowDashPreferences = true,
                ShowDisplayDeviceSelection = true,
                ShowAdditionalBindings = false,
                ShowHelperText = false
            };
        }

        /// <summary>
        /// Copies all eight settings, overwriting whatever the panel held before.
        /// </summary>
        public void ApplyTo(DisplayControlsPanel panel)
        {
            panel.ShowDashButton = ShowDashButton;
            panel.ShowDashBinding = ShowDashBinding;
            panel.ShowDashPreferences = ShowDashPreferences;
            panel.ShowDisplayDeviceSelection = ShowDisplayDeviceSelection;
            panel.ShowAdditionalBindings = ShowAdditionalBindings;
            panel.ShowHelperText = ShowHelperText;
            panel.DashSectionTitle = DashSectionTitle;
            panel.HelperText = HelperText;
        }
    }
}
