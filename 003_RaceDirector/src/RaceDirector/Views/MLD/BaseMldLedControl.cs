using Newtonsoft.Json;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.popups;
using RaceDirector.Views.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace RaceDirector.Views.MLD
{
    using MLD = RaceDirector.Hardware.Miscellaneous.MLD;

    /// <summary>
    /// Base for MLD LED control pages.
    /// Extends BaseLedControl with MLD-specific overrides for profile/effect assignment.
    /// Profiles are kept in the MLD's shared profile storage.
    /// </summary>
    internal class BaseMldLedControl : BaseLedControl<MLD>
    {
        /// <summary>
        /// MLD LED profiles are stored in a single shared directory (not per-device)
        /// because the multiple MLD instances collectively act as one device.
        /// </summary>
        protected override string RevPath => AppDomain.CurrentDomain.BaseDirectory + "Settings\\LEDs\\MLD\\";
        protected override string DeviceTypeName => "MLD";
        public bool SupportsFlagWaveEffects => true;
        public bool SupportsGradientEffects => true;
        public bool SupportsAddAllLeds => true;

        /// <summary>
        /// Every effect-assignment operation in BaseLedControl goes through this, so it is the single choke
        /// point that makes the LED-effect tabs edit whichever connected unit is selected in the dropdown.
        /// Falls back to the MLD's own LED device when no unit is selected.
        /// </summary>
        public override LedDevice GetLedDevice()
        {
            return ActiveDevice?.SelectedUnit?.LedDevice ?? ActiveDevice?.LedDevice;
        }

        protected override void SaveProfile()
        {
            var device = ActiveDevice;
            var unit = device?.SelectedUnit;

            if (device == null || unit == null)
            {
                base.SaveProfile();
                return;
            }

            /* commit the unit's in-progress edit into the shared profile so the file carries
             * the edits for every roled unit. */
            var profile = device.CommitUnitEditsToShared(unit);
            if (profile == null)
            {
                base.SaveProfile();
                return;
            }

            var json = JsonConvert.SerializeObject(profile, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.Indented
            });
            var filePath = RevPath + profile.Name + ".json";
            File.WriteAllText(filePath, json);

            Classes.SettingsManager.Save();
            var effectsControl = FindName("LedEffectsControl") as LedEffectsControl;
            effectsControl?.ClearDirtyFlag();
        }

        /// <summary>
        /// Creating a new profile carries across every unit's own effects. Copies the stored unit-effect map,
        /// the saved unit names, the live stacks of other units on the same profile, and this device's
        /// working stack as its own role's effects.
        /// </summary>
        protected override LedProfile BuildNewProfile(LedProfile currentProfile, string profileName)
        {
            var unit = ActiveDevice?.SelectedUnit;
            var ownRole = ActiveDevice?.EnsureRole(unit);

            var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, Formatting = Formatting.Indented };
            var profile = new LedProfile
            {
                Name = profileName,
                Description = currentProfile.Description,
                Author = currentProfile.Author,
                Version = currentProfile.Version,
                brightness = GetLedDevice().Brightness,
                IsDefaultProfile = false,
                LedEffects = new ObservableCollection<LedEffect>(),
                UnitEffects = new Dictionary<string, ObservableCollection<LedEffect>>()
            };

            /* Pull everything from the profile with the same name in shared storage.
             * This ensures we get ALL unit effects, not just those from connected units. */
            var existingSharedProfile = ActiveDevice?.SharedLedProfiles?.FirstOrDefault(p => p.Name == profileName);
            
            if (existingSharedProfile != null)
            {
                /* Copy the unit-effect map except ownRole, whose effects come from the active
                 * stack below. */
                if (existingSharedProfile.UnitEffects != null)
                {
                    foreach (var kvp in existingSharedProfile.UnitEffects)
                    {
                        if (kvp.Key == ownRole) continue;
                        if (kvp.Value == null) continue;
                        var json = JsonConvert.SerializeObject(kvp.Value, settings);
                        var copy = JsonConvert.DeserializeObject<ObservableCollection<LedEffect>>(json, settings);
                        if (copy != null) profile.UnitEffects[kvp.Key] = copy;
                    }
                }

                /* Stored display names too, so a role whose unit is offline right now keeps its name. */
                if (existingSharedProfile.UnitNames != null)
                {
                    profile.UnitNames = new Dictionary<string, string>(existingSharedProfile.UnitNames);
                }
                
                /* Copy the shared profile's own effect stack. */
                if (existingSharedProfile.LedEffects != null && existingSharedProfile.LedEffects.Count > 0)
                {
                    var json = JsonConvert.SerializeObject(existingSharedProfile.LedEffects, settings);
                    var copy = JsonConvert.DeserializeObject<ObservableCollection<LedEffect>>(json, settings);
                    if (copy != null) profile.LedEffects = copy;
                }
            }

            /* Live stacks of other roled units on the same profile override the stored copies. */
            if (ActiveDevice?.Units != null)
            {
                foreach (var otherUnit in ActiveDevice.Units)
                {
                    if (otherUnit == null) continue;
                    if (string.IsNullOrEmpty(otherUnit.RoleId)) continue;
                    if (otherUnit.RoleId == ownRole) continue;
                    
                    var otherProfile = otherUnit.LedDevice?.SelectedLedProfile;
                    if (otherProfile == null) continue;
                    if (otherProfile.Name != profileName) continue; // Only same profile name.
                    if (otherProfile.LedEffects == null) continue;
                    
                    var json = JsonConvert.SerializeObject(otherProfile.LedEffects, settings);
                    var copiedEffects = JsonConvert.DeserializeObject<ObservableCollection<LedEffect>>(json, settings);
                    if (copiedEffects != null)
                        profile.UnitEffects[otherUnit.RoleId] = copiedEffects;
                }
            }

            /* This device's working stack becomes its own role's effect list (takes precedence over
             * anything read from shared storage above).
             *
             * LedEffect carries no clone method, so round-trip through JSON for a real copy. */
            if (!string.IsNullOrEmpty(ownRole) && currentProfile.LedEffects != null)
            {
                var json = JsonConvert.SerializeObject(currentProfile.LedEffects, settings);
                var ownEffects = JsonConvert.DeserializeObject<ObservableCollection<LedEffect>>(json, settings)
                                 ?? new ObservableCollection<LedEffect>();
                profile.UnitEffects[ownRole] = ownEffects;
            }
            
            /* Local roles that have effects in the profile carry their display names along,
             * so receivers adopt them. */
            var localRoles = ActiveDevice?.GetLocalRoles() ?? new List<MldRole>();
            foreach (var mldRole in localRoles)
            {
                if (profile.UnitEffects.ContainsKey(mldRole.RoleId))
                    MLD.SetUnitName(profile, mldRole.RoleId, mldRole.Name);
            }

            return profile;
        }

        public override void ExportProfile(object sender, RoutedEventArgs e)
        {
            var currentProfile = GetLedDevice()?.SelectedLedProfile;
            if (currentProfile == null)
            {
                ShowInfo("Export Profile", "No profile selected to export.");
                return;
            }

            var profileToExport = BuildNewProfile(currentProfile, currentProfile.Name);
            profileToExport.IsDefaultProfile = currentProfile.IsDefaultProfile;

            if (profileToExport.LedEffects == null || profileToExport.LedEffects.Count == 0)
            {
                var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };
                var json = JsonConvert.SerializeObject(currentProfile.LedEffects ?? new ObservableCollection<LedEffect>(), settings);
                profileToExport.LedEffects = JsonConvert.DeserializeObject<ObservableCollection<LedEffect>>(json, settings)
                                            ?? new ObservableCollection<LedEffect>();
            }

            var dlg = new SaveFileDialog
            {
                Title = "Export LED Profile",
                Filter = "LED Profile (*.json)|*.json",
                FileName = profileToExport.Name + ".json",
                DefaultExt = ".json",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (dlg.ShowDialog(Window.GetWindow(this) ?? Application.Current?.MainWindow) != true) return;

            if (Classes.LedProfileManager.ExportProfile(profileToExport, dlg.FileName))
                ShowInfo("Export Profile", $"Profile '{profileToExport.Name}' exported successfully.");
            else
                ShowInfo("Export Profile", "Failed to export profile. Check logs for details.");
        }

        public override async void ImportProfile(object sender, RoutedEventArgs e)
        {
            var device = ActiveDevice;
            if (device == null) return;

            var dlg = new OpenFileDialog
            {
                Title = "Import LED Profile",
                Filter = "LED Profile (*.json)|*.json",
                DefaultExt = ".json",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (dlg.ShowDialog(Window.GetWindow(this) ?? Application.Current?.MainWindow) != true) return;

            var imported = Classes.LedProfileManager.ImportProfile(dlg.FileName);
            if (imported == null)
            {
                ShowInfo("Import Profile", "Failed to import profile. The file may be invalid or corrupted.");
                return;
            }

            imported.Name = Classes.LedProfileManager.SafeImportName(
                imported.Name, Path.GetFileNameWithoutExtension(dlg.FileName));

            if (device.SharedLedProfiles?.Any(p => string.Equals(p.Name, imported.Name, StringComparison.OrdinalIgnoreCase)) == true)
            {
                if (!Confirm("Import Profile", $"A profile named '{imported.Name}' already exists. Do you want to overwrite it?", "Overwrite"))
                    return;
            }

            if (!MapProfileRoles(device, imported, "Import")) return;

            if (!Classes.LedProfileManager.SaveProfile(imported, RevPath))
            {
                ShowInfo("Import Profile", "Failed to save imported profile. Check logs for details.");
                return;
            }

            /* reload the profiles into the device's memory and the control's working copy immediately. */
            await ReloadProfiles();

            /* Set each connected unit's working profile too, so switching to a unit that isn't
             * currently selected doesn't briefly show (and re-save) the pre-import profile. */
            foreach (var unit in device.Units.Where(u => u != null && u.IsConnected))
            {
                var unitProfile = unit.LedDevice?.LedProfiles?.FirstOrDefault(p => p.Name == imported.Name);
                if (unitProfile != null) unit.LedDevice.SelectedLedProfile = unitProfile;
            }
            if (Classes.SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(device.GetType(), out var deviceProps))
            {
                deviceProps.SelectedLedProfile = imported.Name;
                Classes.SettingsManager.Save();
            }

            /* repopulate the bar and switch to the imported profile. */
            var effectsControl = FindName("LedEffectsControl") as LedEffectsControl;
            effectsControl?.RefreshProfilesExternal();
            (FindName("LedProfileBar") as LedProfileBar)?.RefreshProfiles();

            ShowInfo("Import Profile", $"Profile '{imported.Name}' imported successfully.");
        }

        /// <summary>
        /// Maps the profile's role ids onto this PC's local MLDs:
        ///   1. roles matched by name                    -> keep that local role
        ///   2. remaining profile roles with free connected units -> prompt the user to assign units;
        ///      a fresh unit adopts the profile's display name if it is still free
        /// </summary>
        internal bool MapProfileRoles(MLD device, LedProfile profile, string confirmLabel)
        {
            var localRoles = device.GetLocalRoles();
            var match = MldRoleAssignment.MatchProfileRoles(profile, localRoles);

            var roleNames = localRoles.ToDictionary(r => r.RoleId, r => r.Name);
            var mapping = new Dictionary<string, string>(match.ByName); // profile roleid -> local roleid

            var freeUnits = device.Units.Where(u => u != null && u.IsConnected &&
                                                    (string.IsNullOrEmpty(u.RoleId) ||
                                                     match.FreeLocalRoles.Contains(u.RoleId))).ToList();
            if (match.UnmatchedProfileRoles.Count > 0 && freeUnits.Count > 0)
            {
                var connectedUnits = device.Units.Where(u => u != null && u.IsConnected).ToList();
                var dialog = new Modals_MldSerialMapping(device,
                    match.UnmatchedProfileRoles,
                    profile.UnitNames,
                    match.UnmatchedProfileRoles.ToDictionary(r => r,
                        r => profile.UnitEffects[r]?.Count ?? 0),
                    connectedUnits,
                    freeUnits);

                if (!ShowModal("Assign MLD modules", dialog, confirmLabel, dialog.TryCommit, true)) return false;

                foreach (var kvp in dialog.Mapping) /* profile roleid -> unit */
                {
                    var unit = kvp.Value;
                    var roleId = device.EnsureRole(unit);

                    /* fresh module with a free display name: adopt the profile's name */
                    string profileName = null;
                    profile.UnitNames?.TryGetValue(kvp.Key, out profileName);
                    if (string.IsNullOrWhiteSpace(unit.DisplayName) &&
                        !string.IsNullOrWhiteSpace(profileName) &&
                        MldRoleAssignment.IsNameAvailable(profileName, device.GetLocalRoles(), roleId))
                    {
                        unit.DisplayName = profileName.Trim();
                        device.SaveUnitSettings(unit);
                    }

                    roleNames[roleId] = unit.DisplayName;
                    mapping[kvp.Key] = roleId;
                }
            }

            if (mapping.Count > 0)
            {
                MldRoleAssignment.ApplyRoleMapping(profile, mapping, roleNames);
                Logging.Info($"MLD import: mapped roles {string.Join(", ", mapping.Select(kv => $"{kv.Key} -> {kv.Value}"))}");
            }
            return true;
        }
    }
}
