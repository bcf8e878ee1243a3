/*
 * Code-behind for the WPF page that edits LED effects of MLD modules when one or more units are
 * attached to the PC. The constructor points the effects editor and the profile bar at the
 * device's LED device, loads and selects a profile, then checks that profile's module roles. The
 * Loaded and Unloaded handlers attach and detach the device's role, profile and unit events; each
 * handler marshals its work onto the dispatcher before touching bindings. Switching units suspends
 * the editor state of every other unit and resumes the selected one. A notice banner comes from
 * the device's pending mappings and takeovers, and its two buttons act on the first pending item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Input;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.Shared;
using RaceDirector.Views.popups;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Hardware;
using RaceDirector.Extensions;

namespace RaceDirector.Views.MLD
{
    using MLD = RaceDirector.Hardware.Miscellaneous.MLD;
    internal partial class MLD_leds : BaseMldLedControl
    {
        /// <summary>
        /// Set only by UpdateRoleNotice; a null text hides the banner through ShowRoleNotice.
        /// </summary>
        private string _roleNoticeText;
        private string _roleNoticeAction;
        /// <summary>
        /// While true the mapping notice is hidden and the banner and its buttons fall through to
        /// pending takeovers; Device_RoleAssignmentChanged resets it to false.
        /// </summary>
        private bool _mappingNoticeDismissed;
        /// <summary>
        /// Re-entry guard for CheckProfileRoles, held across its dialog, save and awaited reload.
        /// </summary>
        private bool _checkingRoles;
        /// <summary>
        /// Profile names already checked this session, compared case-insensitively, so "Default"
        /// and "default" count as one profile; once a name is added, later checks of it return
        /// early.
        /// </summary>
        private readonly HashSet<string> _roleCheckedProfiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public bool ShowDeviceSelector
        {
            get
            {
                // With no device or no unit list, the lifted comparison of a null int? with 1 is
                // false, so the selector stays hidden; Count includes disconnected units, so two
                // known units show it even if only one is attached.
                bool show = ActiveDevice?.Units?.Count > 1;
                Logging.Info($"MLD_leds: ShowDeviceSelector evaluated: {show} (Units count: {ActiveDevice?.Units?.Count ?? 0})");
                return show;
            }
        }

        /// <summary>
        /// Returns the device's live collection, so the bound selector sees units being added or
        /// removed without this property being raised again.
        /// </summary>
        public ObservableCollection<MldUnit> MldUnits => ActiveDevice?.Units;
        public MldUnit SelectedMldUnit
        {
            get => ActiveDevice?.SelectedUnit;
            set
            {
                // A null value is ignored, so clearing the combo selection leaves the device's
                // selected unit as it was; copy targets depend on the selected unit, which is why
                // they are raised as well.
                if (ActiveDevice != null && value != null)
                {
                    ActiveDevice.SelectedUnit = value;
                    OnPropertyChanged(nameof(SelectedMldUnit));
                    OnPropertyChanged(nameof(MldUnits));
                    OnPropertyChanged(nameof(UnitCopyTargets));
                    OnPropertyChanged(nameof(SupportsUnitCopy));
                }
            }
        }

        /// <summary>True when more than one module is connected to this PC - copying LED
        /// effect layouts between the modules then makes sense.</summary>
        public bool SupportsUnitCopy => (ActiveDevice?.Units?.Count(u => u.IsConnected) ?? 0) > 1;

        /// <summary>Modules effects can be copied to from the selected module.</summary>
        public IEnumerable<MldUnit> UnitCopyTargets
            => ActiveDevice?.GetCopyTargetsForUnit(ActiveDevice.SelectedUnit) ?? Enumerable.Empty<MldUnit>();

        /// <summary>Paste an effect onto another MLD module on this PC.</summary>
        public void CopyEffectTo(LedEffect effect, MldUnit target) => ActiveDevice?.CopyEffectToUnit(effect, target);

        public MLD_leds(MLD activeDevice) : base()
        {
            // InitializeComponent must run first so the named elements exist; ActiveDevice is read
            // right after Initialize(activeDevice), so every later step relies on that call.
            InitializeComponent();
            Initialize(activeDevice);

            // Set the DataContext to enable data binding for controls like DeviceSelector
            DataContext = this;

            // Wire up dynamic refresh when units arrive/drop so visibility/selector updates automatically
            if (ActiveDevice?.Units != null)
            {
                // Attached once for the control's lifetime; it only re-raises properties whose
                // values depend on the unit count, because MldUnits still returns the same
                // collection object.
                ActiveDevice.Units.CollectionChanged += (s, e) =>
                {
                    OnPropertyChanged(nameof(ShowDeviceSelector));
                    OnPropertyChanged(nameof(SupportsUnitCopy));
                    OnPropertyChanged(nameof(UnitCopyTargets));
                };
            }
            Logging.Info($"MLD_leds: Constructor - Units count: {ActiveDevice?.Units?.Count ?? 0}");
            // Raised once explicitly so bindings pick up the unit list even when no
            // CollectionChanged event has happened yet.
            OnPropertyChanged(nameof(ShowDeviceSelector));
            OnPropertyChanged(nameof(MldUnits));
            OnPropertyChanged(nameof(SelectedMldUnit));

            // Set up the LedEffectsControl for MLD
            SetupLedEffectsControl();
	        // The trash bin is looked up in LedEffectsControl's own namescope; the `as` cast
	        // yields null if that element is missing or is not a Grid.
	        InitializeDragDrop(LedEffectsControl.FindName("TrashBinTarget") as Grid);

            // Synchronize unsaved-indicator between LedEffectsControl and LedProfileBar
            LedEffectsControl.DirtyStateChanged += (s2, e2) =>
            {
                // Mirrors the editor's dirty flag onto the profile bar so both show the same
                // unsaved state.
                if (LedEffectsControl.IsDirty) LedProfileBar.SetDirty();
                else LedProfileBar.ClearDirty();
            };

            // Hook up the device events whenever the control is shown, release them when it is hidden
            Loaded += MLD_leds_Loaded;
            // Loaded and Unloaded can fire many times as the page enters and leaves the visual
            // tree, so subscriptions are tied to them rather than to the constructor.
            Unloaded += MLD_leds_Unloaded;
        }

        private void MLD_leds_Loaded(object sender, RoutedEventArgs e)
        {
            if (ActiveDevice == null) return;
            // Removing before adding keeps exactly one subscription per event, even when Loaded
            // fires twice without an Unloaded in between.
            ActiveDevice.RoleAssignmentChanged -= Device_RoleAssignmentChanged;
            ActiveDevice.RoleAssignmentChanged += Device_RoleAssignmentChanged;
            ActiveDevice.ProfileSelected -= Device_ProfileSelected;
            ActiveDevice.ProfileSelected += Device_ProfileSelected;
            ActiveDevice.UnitsChanged -= Device_UnitsChanged;
            ActiveDevice.UnitsChanged += Device_UnitsChanged;
            // Rebuilds the banner from the device's current pending lists, since role changes
            // while unloaded raised no handler here.
            UpdateRoleNotice();
            // Catch up on unit changes that happened while the control was not loaded
            Device_UnitsChanged(this, EventArgs.Empty);
        }

        private void MLD_leds_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches the handlers so a hidden page stops reacting to device events; the unit
            // collection handler from the constructor stays attached.
            if (ActiveDevice == null) return;
            ActiveDevice.RoleAssignmentChanged -= Device_RoleAssignmentChanged;
            ActiveDevice.ProfileSelected -= Device_ProfileSelected;
            ActiveDevice.UnitsChanged -= Device_UnitsChanged;
        }

        /// <summary>Keep the device-level collection and the currently shown LED editor in sync with
        /// the units connected to this PC.</summary>
        private void Device_UnitsChanged(object sender, EventArgs e)
        {
            // BeginInvoke queues the work on the UI dispatcher and returns right away, so the
            // refresh runs after the device's event handler has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                OnPropertyChanged(nameof(ShowDeviceSelector));
                OnPropertyChanged(nameof(MldUnits));
                OnPropertyChanged(nameof(SelectedMldUnit));
                OnPropertyChanged(nameof(SupportsUnitCopy));
                OnPropertyChanged(nameof(UnitCopyTargets));

                var selected = ActiveDevice?.SelectedUnit?.LedDevice;
                // Re-runs the unit switch only when the editor shows a different LedDevice than
                // the selected unit; the null event args are fine because the handler never reads
                // them.
                if (selected != null && !ReferenceEquals(LedEffectsControl.LedDevice, selected))
                {
                    DeviceSelector_SelectionChanged(this, null);
                }
            }));
        }

        /// <summary>
        /// async void, so every failure of setup and reload is caught and logged here and never
        /// reaches the caller.
        /// </summary>
        private async void SetupLedEffectsControl()
        {
            try
            {
                Logging.Info($"MLD_leds: SetupLedEffectsControl - Units count: {ActiveDevice?.Units?.Count ?? 0}");
                Logging.Info($"MLD_leds: SetupLedEffectsControl - SelectedUnit: {ActiveDevice?.SelectedUnit?.SerialNumber ?? "null"}");
                Logging.Info($"MLD_leds: SetupLedEffectsControl - LedDevice: {(ActiveDevice?.LedDevice != null ? "exists" : "null")}");

                if (ActiveDevice?.LedDevice != null)
                {
                    // The editor and the profile bar get the same LedDevice and use this page as
                    // their controller, so both act on one profile list.
                    LedEffectsControl.LedDevice = ActiveDevice.LedDevice;
                    LedEffectsControl.LedController = this;

                    LedProfileBar.LedDevice = ActiveDevice.LedDevice;
                    LedProfileBar.LedController = this;

                    Logging.Info($"MLD_leds: LedEffectsControl.LedDevice set to: {LedEffectsControl.LedDevice?.GetType().Name}");

                    // Ensure profiles are loaded and selected
                    await ReloadProfiles();

                    // Count() runs on LedProfiles after the reload; a null list logs 0.
                    Logging.Info($"MLD_leds: Profiles loaded - count: {ActiveDevice.LedDevice.LedProfiles?.Count() ?? 0}");

                    // If no profile is selected, select the first one
                    if (ActiveDevice.LedDevice.SelectedLedProfile == null &&
                        ActiveDevice.LedDevice.LedProfiles != null &&
                        ActiveDevice.LedDevice.LedProfiles.Any())
                    {
                        // The default profile is matched by exact, case-sensitive name; if none
                        // matches, the first profile in the list is selected instead.
                        var defaultProfileName = LedProfile.GetDefaultProfileName("MLD");
                        var defaultProfile = ActiveDevice.LedDevice.LedProfiles
                            .FirstOrDefault(p => p.Name == defaultProfileName);

                        if (defaultProfile != null)
                        {
                            ActiveDevice.LedDevice.SelectedLedProfile = defaultProfile;
                            Logging.Info($"MLD_leds: Selected default profile: {defaultProfile.Name}");
                        }
                        else
                        {
                            ActiveDevice.LedDevice.SelectedLedProfile = ActiveDevice.LedDevice.LedProfiles.First();
                            Logging.Info($"MLD_leds: Selected fallback profile: {ActiveDevice.LedDevice.SelectedLedProfile?.Name}");
                        }
                    }

                    // Force refresh the profiles dropdown
                    LedEffectsControl.RefreshProfilesExternal();
                    LedProfileBar.RefreshProfiles();
                    Logging.Info($"MLD_leds: RefreshProfilesExternal called");

                    // A null name, with no profile selected, makes CheckProfileRoles return at
                    // once.
                    CheckProfileRoles(ActiveDevice.LedDevice.SelectedLedProfile?.Name);
                }
                else
                {
                    Logging.Warn("MLD_leds: SetupLedEffectsControl - LedDevice is null, cannot setup effects control");
                }
            }
            catch (Exception ex)
            {
                // Execution continues after this catch, so the selected unit's suspended edit is
                // restored even when setup failed.
                Logging.Error($"MLD_leds: Error in SetupLedEffectsControl: {ex.Message}\n{ex.StackTrace}");
            }
            // Restore any unsaved edits the device kept for the selected unit
            ResumeSuspendedEdit(ActiveDevice?.SelectedUnit);
        }

        /// <summary>
        /// Hands a unit's saved editor state back to its LedDevice and clears it so it can't be
        /// resumed twice; a null unit or no saved edit does nothing, and with no LedDevice the
        /// saved edit is cleared without being resumed.
        /// </summary>
        private static void ResumeSuspendedEdit(MldUnit unit)
        {
            if (unit?.SuspendedEdit == null) return;
            unit.LedDevice?.ResumeEffectEditor(unit.SuspendedEdit);
            unit.SuspendedEdit = null;
        }

        private void DeviceSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing happens until the selected unit has a LedDevice, so a unit that is still
            // attaching leaves the editor on the previous device.
            if (ActiveDevice?.SelectedUnit?.LedDevice != null)
            {
                // Keep each unit's in-progress LED edits alive per device while switching units
                foreach (var u in ActiveDevice.Units)
                {
                    if (u != null && !ReferenceEquals(u, ActiveDevice.SelectedUnit))
                    {
                        // The `??` keeps an earlier saved edit when SuspendEffectEditor returns
                        // null or the unit has no LedDevice; e.g. unit A saved earlier, then a
                        // switch from B to C suspends B while A's old edit survives.
                        u.SuspendedEdit = u.LedDevice?.SuspendEffectEditor() ?? u.SuspendedEdit;
                    }
                }

                // Update the LED device for the selected unit
                LedEffectsControl.LedDevice = ActiveDevice.SelectedUnit.LedDevice;
                // Resumed only after the editor has been pointed at the new device, so the
                // restored state lands on the right unit.
                ResumeSuspendedEdit(ActiveDevice.SelectedUnit);

                // Refresh profiles for the newly selected device
                LedEffectsControl.RefreshProfilesExternal();
                // The profile bar is switched separately from the editor; without this it would
                // keep listing the previous unit's profiles.
                LedProfileBar.LedDevice = ActiveDevice.SelectedUnit.LedDevice;
                LedProfileBar.RefreshProfiles();
                OnPropertyChanged(nameof(UnitCopyTargets));
                OnPropertyChanged(nameof(SupportsUnitCopy));

                Logging.Info($"MLD_leds: Switched to device {ActiveDevice.SelectedUnit.DisplayLabel}");
            }
        }

        /// <summary>
        /// async void: errors from identifying are caught and logged here, while a missing
        /// selection is only logged as a warning.
        /// </summary>
        private async void IdentifyButton_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveDevice?.SelectedUnit == null)
            {
                Logging.Warn("MLD_leds: No unit selected for identification");
                return;
            }

            try
            {
                await ActiveDevice.IdentifyUnit(ActiveDevice.SelectedUnit);
            }
            catch (Exception ex)
            {
                Logging.Error($"MLD_leds: Error identifying device: {ex.Message}");
            }
        }

        private void OrientationSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern match accepts only combo items whose Value is an MldOrientation; any
            // other item changes nothing.
            if (ActiveDevice?.SelectedUnit == null) return;

            // Get the selected orientation from the ComboBox
            if (OrientationSelector.SelectedItem is EnumerationExtension.EnumerationMember selectedMember &&
                selectedMember.Value is MldOrientation newOrientation)
            {
                // Update the unit's orientation
                ActiveDevice.SelectedUnit.Orientation = newOrientation;

                // Apply the orientation to the device
                ActiveDevice.ApplyUnitOrientation(ActiveDevice.SelectedUnit);

                // Save the settings
                ActiveDevice.SaveUnitSettings(ActiveDevice.SelectedUnit);

                Logging.Info($"MLD_leds: Orientation changed to {newOrientation} for unit {ActiveDevice.SelectedUnit.SerialNumber}");
            }
        }

        private void RenameButton_Click(object sender, RoutedEventArgs e)
        {
            if (ActiveDevice?.SelectedUnit == null)
            {
                Logging.Warn("MLD_leds: No unit selected for renaming");
                return;
            }

            try
            {
                MldUnit unit = ActiveDevice.SelectedUnit;

                // Show input dialog to get the new device name
                string currentName = string.IsNullOrEmpty(unit.DisplayName) ? unit.DisplayLabel : unit.DisplayName;
                string newName = ShowInputDialog(
                    "Rename Device",
                    "Enter a name for this MLD device:",
                    currentName);

                // The comparison uses the untrimmed text, so " Left " differs from "Left" and
                // passes, yet is stored trimmed as "Left" again; a cancelled dialog returns null
                // and is rejected here.
                if (!string.IsNullOrWhiteSpace(newName) && newName != currentName)
                {
                    // Roles are per PC and referenced by name, so a name has to be unique here
                    if (!MldRoleAssignment.IsNameAvailable(newName, ActiveDevice.GetLocalRoles(), unit.RoleId))
                    {
                        BaseLedControl<MLD>.ShowInfo("Rename Device",
                            "Another MLD module on this PC is already called '" + newName.Trim() + "'. Choose a different name.");
                        return;
                    }

                    unit.DisplayName = newName.Trim();

                    // Save the settings
                    ActiveDevice.SaveUnitSettings(unit);

                    Logging.Info($"MLD_leds: Renamed device {unit.SerialNumber} to '{unit.DisplayName}'");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"MLD_leds: Error renaming device: {ex.Message}");
            }
        }

        public string RoleNoticeText => _roleNoticeText;
        public string RoleNoticeAction => _roleNoticeAction;
        /// <summary>
        /// Drives the banner's visibility; null and empty text both hide it.
        /// </summary>
        public bool ShowRoleNotice => !string.IsNullOrEmpty(_roleNoticeText);

        private void Device_RoleAssignmentChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A new role assignment cancels an earlier dismissal so the mapping notice can
                // show again.
                _mappingNoticeDismissed = false; // a fresh assignment is worth re-showing
                UpdateRoleNotice();
            }));
        }

        private void Device_ProfileSelected(object sender, string profileName)
        {
            // Check the newly selected profile's module mapping
            Dispatcher.BeginInvoke(new Action(() => CheckProfileRoles(profileName)));
        }

        /// <summary>
        /// Clears both fields first, so the banner hides when neither case applies. A pending
        /// mapping that hasn't been dismissed takes priority over takeovers, and only the first
        /// takeover is described.
        /// </summary>
        private void UpdateRoleNotice()
        {
            var device = ActiveDevice;
            _roleNoticeText = null;
            _roleNoticeAction = null;

            if (device != null && device.PendingMapping.Count > 0 && !_mappingNoticeDismissed)
            {
                int modules = device.PendingMapping.Count;
                // One pending module gives the singular sentence; three give "3 new MLD modules
                // were connected ...".
                _roleNoticeText = modules == 1
                    ? "A new MLD module was connected while other modules are missing. Choose which module it replaces."
                    : string.Format("{0} new MLD modules were connected while other modules are missing. Choose which modules they replace.", modules);
                _roleNoticeAction = "Assign";
            }
            else if (device != null && device.PendingTakeovers.Count > 0)
            {
                var takeover = device.PendingTakeovers[0];
                // The replaced module is named by its quoted display name, or else by the last
                // characters of its old serial, for example "module …2345".
                string displaced = !string.IsNullOrWhiteSpace(takeover.Unit?.DisplayName)
                    ? "'" + takeover.Unit.DisplayName + "'"
                    : "module …" + ShortSerial(takeover.OldSerial);
                _roleNoticeText = "A new MLD module took over " + displaced + " and its LED layouts.";
                _roleNoticeAction = "Change";
            }

            OnPropertyChanged(nameof(RoleNoticeText));
            OnPropertyChanged(nameof(RoleNoticeAction));
            OnPropertyChanged(nameof(ShowRoleNotice));
        }

        /// <summary>
        /// Keeps the last four characters, so "ABC12345" becomes "2345"; null, empty or strings of
        /// four characters or fewer come back unchanged.
        /// </summary>
        private static string ShortSerial(string serial) =>
            !string.IsNullOrEmpty(serial) && serial.Length > 4 ? serial.Substring(serial.Length - 4) : serial;

        private void RoleNoticeDismiss_Click(object sender, RoutedEventArgs e)
        {
            var device = ActiveDevice;
            if (device == null) return;
            // Uses the same precedence as UpdateRoleNotice: the first dismissal hides the mapping
            // notice; after that, each click drops the first pending takeover and accepts it.
            if (device.PendingMapping.Count > 0 && !_mappingNoticeDismissed)
                _mappingNoticeDismissed = true;
            else if (device.PendingTakeovers.Count > 0)
                device.PendingTakeovers.RemoveAt(0); // takeover decision means "keep"
            UpdateRoleNotice();
        }

        /// <summary>
        /// async void with a finally block, so the banner is rebuilt even when a branch returns
        /// early, a dialog is cancelled or an error is logged.
        /// </summary>
        private async void RoleNoticeAction_Click(object sender, RoutedEventArgs e)
        {
            var device = ActiveDevice;
            if (device == null) return;
            try
            {
                if (device.PendingMapping.Count > 0 && !_mappingNoticeDismissed)
                {
                    // A cancelled assignment dialog, or no waiting connected unit, returns before
                    // any profile reload.
                    if (!AssignWaitingUnits(device)) return;
                }
                else if (device.PendingTakeovers.Count > 0)
                {
                    var takeover = device.PendingTakeovers[0];
                    // Declining the confirmation keeps the takeover pending and visible.
                    if (!Confirm(
                        "New MLD module",
                        "Use this module as an extra module instead? It starts with the default layout, and the module it replaced keeps its name and LED layouts for when it is connected again.",
                        "Extra module"))
                        return; // left pending
                    device.UndoTakeover(takeover);
                }
                else
                {
                    return;
                }
                // Profiles are reloaded after a mapping or undo because both can change which unit
                // owns which layouts.
                await ReloadProfiles();
                LedEffectsControl.RefreshProfilesExternal();
                LedProfileBar.RefreshProfiles();
                OnPropertyChanged(nameof(MldUnits));
                OnPropertyChanged(nameof(SelectedMldUnit));
            }
            catch (Exception ex)
            {
                Logging.Error($"MLD_leds: Error handling module notice: {ex.Message}");
            }
            finally
            {
                UpdateRoleNotice();
            }
        }

        /// <summary>Dialog for assigning newly connected modules to the modules missing from the
        /// roles. Returns false if the dialog was cancelled (assignments left pending).</summary>
        private bool AssignWaitingUnits(MLD device)
        {
            // Waiting units are connected units whose serial is a key in PendingMapping (new
            // serial to old serial).
            var waiting = device.Units
                .Where(u => u != null && u.IsConnected && device.PendingMapping.ContainsKey(u.SerialNumber))
                .ToList();
            var missing = device.GetMissingUnits(); // serial -> unit name
            // Returns false before opening any dialog when no waiting unit is connected, so the
            // caller skips the reload.
            if (waiting.Count == 0) return false;

            // One slot per missing serial; a slot without a name gets the label "MLD …" plus the
            // short serial.
            var slots = missing.Select(m => m.Key).ToList();
            var slotNames = missing.ToDictionary(
                m => m.Key,
                m => string.IsNullOrWhiteSpace(m.Value) ? "MLD …" + ShortSerial(m.Key) : m.Value);
            // For each slot, the waiting unit the device already proposed for it, or null. E.g.
            // PendingMapping {N1: O2} with missing O1 and O2 gives [null, N1].
            var initialMapping = slots
                .Select(serial =>
                {
                    // Declared outside the lambda so TryGetValue has an out target and the
                    // comparison that follows can read it.
                    string oldSerial;
                    return waiting.FirstOrDefault(u =>
                        device.PendingMapping.TryGetValue(u.SerialNumber, out oldSerial) && oldSerial == serial);
                })
                .ToList();

            var panel = new Modals_MldSerialMapping(device, slots, slotNames, null, waiting, initialMapping,
                "New MLD modules were connected while these modules are missing. Use Identify to show a new module's ID on its LEDs, then choose which new module replaces each missing one. It takes over that module's name, orientation and LED layouts; a new module you don't choose is added as an extra module.",
                "Missing module", "Replaced by", "Not replaced");
            // A false dialog result returns false and leaves the mapping pending.
            if (!ShowModal("Assign new MLD modules", panel,
                "Assign", panel.TryCommit, true)) return false;

            // Inverts the panel's missing-to-new pairs into new-to-old; e.g. {O2: N1} becomes {N1:
            // O2}. A new serial chosen for two slots would make ToDictionary throw, and the
            // caller's catch would log it.
            device.ApplyUserMapping(
                panel.Mapping.ToDictionary(kv => kv.Value, kv => kv.Key)); // new serial -> old serial
            return true;
        }

        /// <summary>If the given profile uses units whose role assignment no longer exists on this PC,
        /// re-map it and save it so the replacing modules take over its LED layouts and names.</summary>
        private async void CheckProfileRoles(string profileName)
        {
            var device = ActiveDevice;
            if (device == null || _checkingRoles || string.IsNullOrEmpty(profileName)) return;

            // The name is recorded before any dialog, so a profile without unit effects or a
            // cancelled mapping is not asked about again this session.
            if (!_roleCheckedProfiles.Add(profileName)) return; // checked this session already
            var shared = device.SharedLedProfiles?.FirstOrDefault(p => p.Name == profileName);
            // Only shared profiles that hold per-unit effects are checked; a missing or empty
            // profile needs no mapping.
            if (shared?.UnitEffects == null || shared.UnitEffects.Count == 0) return;

            // Set before the first await and cleared in finally, so an early return inside try
            // also releases the guard.
            _checkingRoles = true;
            try
            {
                // Compares the sorted role keys before and after mapping; keys {"b","a"} join to
                // "a|b" in both, so reordering alone never triggers a save.
                var before = string.Join("|", shared.UnitEffects.Keys.OrderBy(k => k));
                if (!MapProfileRoles(device, shared, "Apply")) return; // dialog cancelled
                var after = string.Join("|", shared.UnitEffects.Keys.OrderBy(k => k));
                if (after == before) return; // roles unchanged, nothing to save

                // A failed save shows a message and skips the reload, so the editor keeps its
                // loaded copy.
                if (!LedProfileManager.SaveProfile(shared, RevPath))
                {
                    BaseLedControl<MLD>.ShowInfo("MLD profile",
                        "Couldn't save profile '" + shared.Name + "' after assigning its modules. Check logs for details.");
                    return;
                }
                await ReloadProfiles();
                LedEffectsControl.RefreshProfilesExternal();
                LedProfileBar.RefreshProfiles();
                Logging.Info($"MLD_leds: profile '{profileName}' mapped onto the modules on this PC");
            }
            catch (Exception ex)
            {
                Logging.Error($"MLD_leds: Error checking roles of profile '{profileName}': {ex.Message}");
            }
            finally
            {
                _checkingRoles = false;
            }
        }

        private void DecrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // The button's Tag must hold the x:Name of its slider; a null Tag throws, and a name
            // that isn't a Slider does nothing.
            var slider = FindName(button.Tag.ToString()) as Slider;
            if (slider != null)
                slider.Value = Math.Max(slider.Minimum, slider.Value - slider.TickFrequency);
        }

        private void IncrementButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var slider = FindName(button.Tag.ToString()) as Slider;
            if (slider != null)
                slider.Value = Math.Min(slider.Maximum, slider.Value + slider.TickFrequency);
        }

        private void NumericInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each text input event must be one digit; a paste skips this event, so the
            // TextChanged and LostFocus handlers still parse and clamp the text.
            e.Handled = !Regex.IsMatch(e.Text, "^[0-9]$");
        }


        /// <summary>
        /// Set while one brightness control updates the other, so the slider and text box don't
        /// loop through each other's change events.
        /// </summary>
        private bool _updatingBrightness = false;

        private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null check covers events raised during InitializeComponent, before
            // BrightnessInput exists.
            if (_updatingBrightness || BrightnessInput == null) return;
            _updatingBrightness = true;
            // The cast truncates, so a slider value of 42.9 shows as "42".
            BrightnessInput.Text = ((int)e.NewValue).ToString();
            _updatingBrightness = false;
        }

        private void BrightnessInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_updatingBrightness || BrightnessSlider == null) return;
            // Unparsable text is ignored; an out-of-range number clamps the slider but leaves the
            // text as typed (150 with a Maximum of 100 moves the slider to 100) until LostFocus
            // rewrites it.
            if (sender is TextBox textBox && int.TryParse(textBox.Text, out int value))
            {
                _updatingBrightness = true;
                BrightnessSlider.Value = Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, value));
                _updatingBrightness = false;
            }
        }

        private void BrightnessInput_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Invalid text falls back to the slider's value; both controls are then set to the
                // clamped whole number.
                if (!int.TryParse(textBox.Text, out int val))
                    val = (int)BrightnessSlider.Value;
                val = (int)Math.Max(BrightnessSlider.Minimum, Math.Min(BrightnessSlider.Maximum, val));
                _updatingBrightness = true;
                BrightnessSlider.Value = val;
                textBox.Text = val.ToString();
                _updatingBrightness = false;
            }
        }

        /// <summary>Simple input dialog used for renaming MLD devices; returns null when cancelled.</summary>
        private string ShowInputDialog(string title, string prompt, string defaultValue)
        {
            // Builds a modal with a prompt and text box; OK returns the untrimmed text, while
            // Cancel or closing returns null. The dialog's built-in button is hidden and replaced
            // by this button row.
            var dialog = new RaceDirector.Views.popups.Modals();
            dialog.popupTitle.Text = title;
            dialog.button.Visibility = Visibility.Collapsed;

            var panel = new System.Windows.Controls.StackPanel { Width = 320 };
            var label = new System.Windows.Controls.TextBlock
            {
                Text = prompt,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            };
            // The style is optional; without the resource the label keeps its default look.
            if (System.Windows.Application.Current?.TryFindResource("FontStyleDark") is Style style)
                label.Style = style;
            panel.Children.Add(label);
            var textBox = new Wpf.Ui.Controls.TextBox { Text = defaultValue };
            // Selects the default text so typing replaces it.
            textBox.SelectAll();
            panel.Children.Add(textBox);
            dialog.popupContent.Children.Add(panel);

            string result = null;
            var okButton = RaceDirector.Views.popups.ModalButtons.Primary("OK", (s, e) =>
            {
                result = textBox.Text;
                // Setting DialogResult closes the modal with true; Cancel's IsCancel closes it
                // with false, so result stays null.
                dialog.DialogResult = true;
            });
            okButton.IsDefault = true;
            var cancelButton = RaceDirector.Views.popups.ModalButtons.Secondary("Cancel", null);
            cancelButton.IsCancel = true;
            var buttonRow = RaceDirector.Views.popups.ModalButtons.Row(cancelButton, okButton);
            // The buttons go into row 2 of the popup's layout grid when the container holds a
            // Grid; otherwise they are appended under the text box.
            if (dialog.popupContainer.Child is System.Windows.Controls.Grid popupLayout)
            {
                System.Windows.Controls.Grid.SetRow(buttonRow, 2);
                popupLayout.Children.Add(buttonRow);
            }
            else
            {
                panel.Children.Add(buttonRow);
            }

            dialog.Owner = System.Windows.Application.Current.MainWindow;
            // Focus is deferred to Loaded because the text box can't take keyboard focus before
            // the window is shown; ShowDialog blocks until the dialog closes.
            dialog.Loaded += (s, e) => textBox.Focus();
            return dialog.ShowDialog() == true ? result : null;
        }
    }
}
