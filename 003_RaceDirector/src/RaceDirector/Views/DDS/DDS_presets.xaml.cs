/*
 * Shows the user's list of DDS presets, each a simulator, car and track rule mapped to a profile,
 * and lets them edit, reorder, enable and delete those presets. A 500 ms DispatcherTimer polls
 * SimConnectorManager to show the running sim, car and track and which profile would be chosen.
 * The same timer teaches DDSPresetManager the cars and tracks it sees, and it rebuilds the list
 * when any of them changes. Rows are built from an item template and reached through the visual
 * tree (ContentPresenter, Border, Grid), where each ComboBox is identified by its Grid column.
 * Every edit writes to the local `_presets` collection and then saves the whole ordered list back
 * through DDSPresetManager.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GongSolutions.Wpf.DragDrop;
using RaceDirector.Classes;
using SimDataStruct;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// Interaction logic for DDS_presets.xaml
    /// </summary>
    internal partial class DDS_presets : UserControl, IDropTarget
    {
        /// <summary>
        /// Local copy of the manager's presets in display order. It is a separate collection, so
        /// adds and removes are applied both here and in DDSPresetManager, and the order saved on
        /// drop comes from this list.
        /// </summary>
        private ObservableCollection<DDSPreset> _presets = new();
        /// <summary>
        /// Null while the page is unloaded. It is recreated on each load, so a stale instance must
        /// be stopped and unhooked first.
        /// </summary>
        private DispatcherTimer? _statusUpdateTimer;
        /// <summary>
        /// Last sim, car and track seen by CheckForSimDataChanges, used to rebuild the list only
        /// when one of them changes. They start empty and are not reset on reload, so the first
        /// tick after the first load with a sim running triggers a rebuild.
        /// </summary>
        private string _previousSim = "";
        private string _previousCar = "";
        private string _previousTrack = "";

        public DDS_presets()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stop existing timer to prevent leak (Page_Loaded can fire multiple times)
                if (_statusUpdateTimer != null)
                {
                    _statusUpdateTimer.Stop();
                    _statusUpdateTimer.Tick -= StatusUpdateTimer_Tick;
                    _statusUpdateTimer = null;
                }

                // Presets are loaded before the timer starts, so the first tick works on the
                // freshly reloaded list.
                LoadPresets();
                // If the CheckBox's changed handler is attached, setting IsChecked here can raise
                // it, which writes the same value back to settings and saves.
                EnablePresetsCheckBox.IsChecked = SettingsManager.ActiveSettings?.DDSPresetsEnabled ?? false;
                UpdateEnableStatusText();
                LoadDefaultProfileComboBox();
                StartStatusUpdateTimer();
                // Called once directly so the status fields are filled immediately instead of
                // after the first 500 ms tick.
                UpdateCurrentStatus();
                Logging.Info("DDS_presets: Page loaded");
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS_presets: Error loading page: {ex.Message}");
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stop timer to prevent memory leak
                if (_statusUpdateTimer != null)
                {
                    _statusUpdateTimer.Stop();
                    _statusUpdateTimer.Tick -= StatusUpdateTimer_Tick;
                    _statusUpdateTimer = null;
                }

                // Close any open ComboBox dropdowns to prevent stuck popups when page unloads
                CloseAllComboBoxDropdowns();

                // Clear preset list to break bindings
                PresetListControl.ItemsSource = null;

                Logging.Info("DDS_presets: Page unloaded");
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS_presets: Error unloading page: {ex.Message}");
            }
        }

        /// <summary>
        /// Closes any open ComboBox dropdowns within the preset items
        /// </summary>
        private void CloseAllComboBoxDropdowns()
        {
            try
            {
                foreach (var preset in _presets)
                {
                    // Each lookup step silently skips a row whose container, Border or Grid is
                    // missing. This happens, for example, for items not yet generated or for a
                    // template whose root is not a Border wrapping a Grid.
                    var container = PresetListControl.ItemContainerGenerator.ContainerFromItem(preset) as ContentPresenter;
                    if (container == null)
                        continue;

                    var border = VisualTreeHelper.GetChild(container, 0) as Border;
                    if (border == null)
                        continue;

                    var grid = border.Child as Grid;
                    if (grid == null)
                        continue;

                    foreach (UIElement child in grid.Children)
                    {
                        if (child is ComboBox comboBox)
                        {
                            comboBox.IsDropDownOpen = false;
                        }
                    }
                }
            }
            catch
            {
                // Silently ignore errors during cleanup
            }
        }

        /// <summary>
        /// Always called after any previous timer has been cleared, so only one timer drives the
        /// ticks.
        /// </summary>
        private void StartStatusUpdateTimer()
        {
            _statusUpdateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500) // Update twice per second
            };
            _statusUpdateTimer.Tick += StatusUpdateTimer_Tick;
            _statusUpdateTimer.Start();
        }

        private void StatusUpdateTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // Status text is refreshed on every tick, while the preset list is rebuilt only
                // when CheckForSimDataChanges detects a different sim, car or track.
                UpdateCurrentStatus();
                CheckForSimDataChanges();
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS_presets: Error updating status: {ex.Message}");
            }
        }

        private void UpdateCurrentStatus()
        {
            var simData = SimConnectorManager.SimDataStruct;
            var currentSim = SimConnectorManager.RunningSimName;

            // Blank values are replaced with placeholders for display only; the raw values are
            // what is passed to FindMatchingPreset.
            var simName = string.IsNullOrWhiteSpace(currentSim) ? "Not running" : currentSim;
            var carId = string.IsNullOrWhiteSpace(simData.carId) ? "-" : simData.carId;
            var track = string.IsNullOrWhiteSpace(simData.trackName) ? "-" : simData.trackName;

            CurrentSimText.Text = simName;
            CurrentCarText.Text = carId;
            CurrentTrackText.Text = track;

            // Check which preset would match
            if (EnablePresetsCheckBox.IsChecked == true && !string.IsNullOrWhiteSpace(currentSim))
            {
                var matchingPreset = DDSPresetManager.FindMatchingPreset(currentSim, simData.carId, simData.trackName);

                if (matchingPreset != null)
                {
                    ActivePresetText.Text = $"→ {matchingPreset.ProfileName}";
                    ActivePresetText.Foreground = new SolidColorBrush(Color.FromRgb(0, 170, 0));
                }
                else
                {
                    // With no matching preset the configured default profile is shown in blue.
                    // When settings are missing or the default is null, the literal "DDS Default"
                    // is shown instead.
                    var defaultProfile = SettingsManager.ActiveSettings?.DDSDefaultProfile ?? "DDS Default";
                    ActivePresetText.Text = $"→ {defaultProfile} (default)";
                    ActivePresetText.Foreground = new SolidColorBrush(Color.FromRgb(0, 120, 212));
                }
            }
            else
            {
                ActivePresetText.Text = EnablePresetsCheckBox.IsChecked == true
                    ? "Waiting for simulator..."
                    : "Disabled";
                ActivePresetText.Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102));
            }
        }

        /// <summary>
        /// Detects simulator/car/track changes and refreshes the preset list
        /// so ComboBoxes always show the latest known values
        /// </summary>
        private void CheckForSimDataChanges()
        {
            var simData = SimConnectorManager.SimDataStruct;
            var currentSim = SimConnectorManager.RunningSimName;
            // Null car or track is turned into "" so the comparison with the previous values does
            // not flip between null and empty.
            var currentCar = simData.carId ?? "";
            var currentTrack = simData.trackName ?? "";

            // Learn new car/track values
            if (!string.IsNullOrWhiteSpace(currentSim))
            {
                if (!string.IsNullOrWhiteSpace(currentCar))
                    DDSPresetManager.LearnCar(currentSim, currentCar);
                if (!string.IsNullOrWhiteSpace(currentTrack))
                    DDSPresetManager.LearnTrack(currentSim, currentTrack);
            }

            // Refresh preset list if data changed
            if (currentSim != _previousSim || currentCar != _previousCar || currentTrack != _previousTrack)
            {
                _previousSim = currentSim;
                _previousCar = currentCar;
                _previousTrack = currentTrack;
                RefreshPresetList();
            }
        }

        private void LoadPresets()
        {
            try
            {
                // Reload from disk to pick up new preset files without restart
                DDSPresetManager.Reload();

                _presets = new ObservableCollection<DDSPreset>(DDSPresetManager.Presets);
                RefreshPresetList();
                UpdatePresetCount();
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS_presets: Error loading presets: {ex.Message}");
            }
        }

        private void RefreshPresetList()
        {
            // Cache data before clearing
            var simulators = GetSimulatorList();
            var profiles = GetProfileList();

            // Clear and rebind to force template recreation
            PresetListControl.ItemsSource = null;
            PresetListControl.ItemsSource = _presets;
            EmptyStateText.Visibility = _presets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Populate ComboBoxes after containers are generated
            Dispatcher.BeginInvoke(new Action(() =>
            {
                PopulateComboBoxes(simulators, profiles);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Columns 2 to 5 hold the simulator, car, track and profile ComboBoxes. Simulator and
        /// profile are filled only when empty, that is once per container. Car and track are
        /// reassigned on every call because their known values keep growing.
        /// </summary>
        private void PopulateComboBoxes(string[] simulators, string[] profiles)
        {
            foreach (var preset in _presets)
            {
                var container = PresetListControl.ItemContainerGenerator.ContainerFromItem(preset) as ContentPresenter;
                if (container == null)
                    continue;

                var border = VisualTreeHelper.GetChild(container, 0) as Border;
                if (border == null)
                    continue;

                var grid = border.Child as Grid;
                if (grid == null)
                    continue;

                // Find ComboBoxes by Grid.Column attribute
                foreach (UIElement child in grid.Children)
                {
                    if (child is ComboBox comboBox)
                    {
                        int column = Grid.GetColumn(comboBox);

                        switch (column)
                        {
                            case 2: // Simulator ComboBox
                                if (comboBox.Items.Count == 0)
                                {
                                    comboBox.ItemsSource = simulators;
                                    // Setting SelectedItem (and Text below) programmatically can
                                    // raise the row's selection handlers, which write the same
                                    // value back into the preset and save.
                                    comboBox.SelectedItem = preset.Simulator;
                                }
                                break;

                            case 3: // Car ComboBox
                                var cars = GetCarList(preset.Simulator);
                                comboBox.ItemsSource = cars;
                                // The car box is disabled for sims that report no car selection. A
                                // stored car other than "Any" is then reset and persisted with
                                // UpdatePreset for that single preset.
                                bool simHasCars = SimHasCarSelection(preset.Simulator);
                                comboBox.IsEnabled = simHasCars;
                                if (!simHasCars && !string.Equals(preset.Car, "Any", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Reset car to "Any" for sims that don't support car selection
                                    preset.Car = "Any";
                                    DDSPresetManager.UpdatePreset(preset);
                                }
                                // Car and track are set through Text rather than SelectedItem, so
                                // a value typed by the user that is not in the known list still
                                // displays.
                                comboBox.Text = preset.Car;
                                break;

                            case 4: // Track ComboBox
                                var tracks = GetTrackList(preset.Simulator);
                                comboBox.ItemsSource = tracks;
                                comboBox.Text = preset.Track;
                                break;

                            case 5: // Profile ComboBox
                                if (comboBox.Items.Count == 0)
                                {
                                    comboBox.ItemsSource = profiles;
                                    comboBox.SelectedItem = preset.ProfileName;
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns "Any" followed by connector names in ascending order. For example, connectors
        /// named B and A give ["Any", "A", "B"]; when SimConnectors is null the result is just
        /// ["Any"].
        /// </summary>
        private string[] GetSimulatorList()
        {
            var simulators = new List<string> { "Any" };

            var connectors = SimConnectorManager.SimConnectors?
                .OrderBy(s => s.Name)
                .Select(s => s.Name);

            return simulators.Concat(connectors ?? Enumerable.Empty<string>()).ToArray();
        }

        /// <summary>
        /// The result always starts with "Any". It is only "Any" for sims without car selection,
        /// and otherwise "Any" followed by every car learned for that sim.
        /// </summary>
        private string[] GetCarList(string simulator)
        {
            // Don't show car dropdown for simulators that don't support car selection
            if (!SimHasCarSelection(simulator))
                return new[] { "Any" };

            return new[] { "Any" }
                .Concat(DDSPresetManager.GetKnownCars(simulator))
                .ToArray();
        }

        /// <summary>
        /// Null, empty or "Any" count as supporting car selection. A name that matches no connector
        /// (compared case-insensitively) also returns true, so only a found connector with
        /// HasCarSelection false disables cars.
        /// </summary>
        private static bool SimHasCarSelection(string simulator)
        {
            if (string.IsNullOrEmpty(simulator) || simulator.Equals("Any", StringComparison.OrdinalIgnoreCase))
                return true; // "Any" simulator — show all cars

            var connector = SimConnectorManager.SimConnectors?
                .FirstOrDefault(s => string.Equals(s.Name, simulator, StringComparison.OrdinalIgnoreCase));

            return connector?.HasCarSelection ?? true;
        }

        /// <summary>
        /// Tracks have no per-sim opt-out, so this is always "Any" plus the tracks learned for that
        /// sim.
        /// </summary>
        private string[] GetTrackList(string simulator)
        {
            return new[] { "Any" }
                .Concat(DDSPresetManager.GetKnownTracks(simulator))
                .ToArray();
        }

        /// <summary>
        /// Profile names are sorted so the first entry, which AddPreset uses as the new preset's
        /// profile, is the alphabetically first one.
        /// </summary>
        private string[] GetProfileList()
        {
            // Get DDS profiles from the profile manager
            return DDSProfileManager.LoadProfilesSync("DDS")
                .Select(p => p.ProfileName)
                .OrderBy(n => n)
                .ToArray();
        }

        /// <summary>
        /// Loads the Default Profile ComboBox with available DDS profiles
        /// and selects the currently configured default.
        /// </summary>
        private void LoadDefaultProfileComboBox()
        {
            try
            {
                var profiles = GetProfileList();
                DefaultProfileComboBox.ItemsSource = profiles;

                // Select the currently saved default profile
                var currentDefault = SettingsManager.ActiveSettings?.DDSDefaultProfile ?? "DDS Default";
                // When the saved default is not among the loaded profiles, the first
                // (alphabetical) profile is selected instead, and nothing is selected when the
                // list is empty. If the selection handler is attached, that fallback selection is
                // then saved as the new default.
                if (profiles.Contains(currentDefault))
                {
                    DefaultProfileComboBox.SelectedItem = currentDefault;
                }
                else if (profiles.Length > 0)
                {
                    DefaultProfileComboBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS_presets: Error loading default profile ComboBox: {ex.Message}");
            }
        }

        /// <summary>
        /// Saves the selected default DDS profile when changed.
        /// </summary>
        private void DefaultProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var selectedProfile = DefaultProfileComboBox.SelectedItem as string;
                // A null selection, for example while ItemsSource is being replaced, is ignored,
                // so the saved default is never cleared here.
                if (selectedProfile != null)
                {
                    if (SettingsManager.ActiveSettings != null)
                    {
                        SettingsManager.ActiveSettings.DDSDefaultProfile = selectedProfile;
                        SettingsManager.Save();
                    }
                    Logging.Info($"DDS_presets: Default profile set to '{selectedProfile}'");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS_presets: Error saving default profile: {ex.Message}");
            }
        }

        private void UpdatePresetCount()
        {
            // Only exactly one gets the singular form, so zero shows "0 presets".
            PresetCountText.Text = _presets.Count == 1
                ? "1 preset"
                : $"{_presets.Count} presets";
        }

        #region Drag and Drop

        public void DragOver(IDropInfo dropInfo)
        {
            // Only dragged DDSPreset objects get the insert adorner and move effect. Other data is
            // left with the drop info's defaults.
            if (dropInfo.Data is DDSPreset)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
                dropInfo.Effects = DragDropEffects.Move;
            }
        }

        public void Drop(IDropInfo dropInfo)
        {
            if (dropInfo.Data is DDSPreset preset)
            {
                // InsertIndex counts positions in the list before the item is taken out. A move
                // further down is therefore shifted back by one. For example, with five items,
                // dragging index 1 to insert index 4 gives newIndex 3 and Move(1, 3).
                int oldIndex = _presets.IndexOf(preset);
                int newIndex = dropInfo.InsertIndex;

                if (newIndex > oldIndex)
                    newIndex--;

                // A drop back onto the item's own position, such as index 2 to insert index 2 or
                // 3, leaves oldIndex equal to newIndex, so nothing moves and nothing is saved.
                if (oldIndex != newIndex && newIndex >= 0 && newIndex < _presets.Count)
                {
                    _presets.Move(oldIndex, newIndex);
                    // Saving sends the whole reordered list, so the stored order matches what is
                    // displayed.
                    SavePresets();
                    Logging.Info($"DDS_presets: Moved preset from index {oldIndex} to {newIndex}");
                }
                else if (newIndex == _presets.Count && oldIndex != _presets.Count - 1)
                {
                    // Moving to end
                    _presets.Move(oldIndex, _presets.Count - 1);
                    SavePresets();
                    Logging.Info($"DDS_presets: Moved preset from index {oldIndex} to end");
                }
            }
        }

        public void DragEnter(IDropInfo dropInfo)
        {
            // No special handling needed on enter
        }

        public void DragLeave(IDropInfo dropInfo)
        {
            // No special handling needed on leave
        }

        public void DropHint(IDropHintInfo dropHintInfo)
        {
            // No special handling needed for drop hints
        }

        #endregion

        #region Event Handlers

        private void EnablePresetsCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only an explicit true counts as enabled; null from a three-state box is treated
                // as disabled.
                var isEnabled = EnablePresetsCheckBox.IsChecked == true;

                if (SettingsManager.ActiveSettings != null)
                {
                    // The setting is saved before the label is refreshed. The status line picks up
                    // the new state on the next timer tick, which reads the CheckBox itself.
                    SettingsManager.ActiveSettings.DDSPresetsEnabled = isEnabled;
                    SettingsManager.Save();
                }

                UpdateEnableStatusText();
                Logging.Info($"DDS_presets: Presets {(isEnabled ? "enabled" : "disabled")}");
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS_presets: Error toggling presets: {ex.Message}");
            }
        }

        private void UpdateEnableStatusText()
        {
            var isEnabled = EnablePresetsCheckBox.IsChecked == true;
            EnableStatusText.Text = isEnabled
                ? "(Enabled - profiles will auto-load)"
                : "(Disabled)";
            EnableStatusText.Foreground = new SolidColorBrush(isEnabled
                ? Color.FromRgb(0, 170, 0)
                : Color.FromRgb(102, 102, 102));
        }

        private void AddPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // New presets match any simulator, car and track and use the alphabetically first
                // profile, or "DDS Default" when no profiles exist.
                var newPreset = new DDSPreset
                {
                    Simulator = "Any",
                    Car = "Any",
                    Track = "Any",
                    ProfileName = GetProfileList().FirstOrDefault() ?? "DDS Default",
                    Enabled = true
                };

                // Added to both the manager and the local list, since `_presets` is a separate
                // collection. The rebuild then creates the new row's ComboBoxes.
                DDSPresetManager.AddPreset(newPreset);
                _presets.Add(newPreset);
                RefreshPresetList();
                UpdatePresetCount();
                Logging.Info("DDS_presets: Added new preset");
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS_presets: Error adding preset: {ex.Message}");
            }
        }

        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The delete button's Tag carries the preset's Guid. Nothing happens unless that
                // Id is found in the local list, which keeps the manager and `_presets` in step.
                if (sender is Button button && button.Tag is Guid presetId)
                {
                    var preset = _presets.FirstOrDefault(p => p.Id == presetId);
                    if (preset != null)
                    {
                        DDSPresetManager.RemovePreset(presetId);
                        _presets.Remove(preset);
                        RefreshPresetList();
                        UpdatePresetCount();
                        Logging.Info($"DDS_presets: Deleted preset {presetId}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS_presets: Error deleting preset: {ex.Message}");
            }
        }

        private void PresetEnabled_Changed(object sender, RoutedEventArgs e)
        {
            // The toggle is presumably bound to the preset, so only a save of the current list is
            // needed here.
            SavePresets();
        }

        private void SimulatorComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each row's ComboBoxes carry the preset Id in Tag, which links the event back to its
            // preset. A non-string or null selection is ignored.
            if (sender is ComboBox comboBox && comboBox.Tag is Guid presetId)
            {
                var preset = _presets.FirstOrDefault(p => p.Id == presetId);
                if (preset != null && comboBox.SelectedItem is string simulator)
                {
                    preset.Simulator = simulator;

                    // Update Car and Track ComboBoxes if simulator changed
                    if (comboBox.Parent is Grid grid)
                    {
                        foreach (UIElement child in grid.Children)
                        {
                            if (child is ComboBox cb)
                            {
                                int column = Grid.GetColumn(cb);

                                if (column == 3) // Car ComboBox
                                {
                                    cb.ItemsSource = GetCarList(simulator);
                                    cb.IsEnabled = SimHasCarSelection(simulator);
                                    // A car or track that is not in the new sim's list falls back
                                    // to "Any". For example, car "X" on a sim without car
                                    // selection meets the list ["Any"] and becomes "Any".
                                    // Items.Contains uses exact string equality.
                                    if (!cb.Items.Contains(preset.Car))
                                        preset.Car = "Any";
                                    cb.Text = preset.Car;
                                }
                                else if (column == 4) // Track ComboBox
                                {
                                    cb.ItemsSource = GetTrackList(simulator);
                                    if (!cb.Items.Contains(preset.Track))
                                        preset.Track = "Any";
                                    cb.Text = preset.Track;
                                }
                            }
                        }
                    }

                    // One save covers the simulator change and any car or track reset above.
                    SavePresets();
                }
            }
        }

        private void CarComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.Tag is Guid presetId)
            {
                var preset = _presets.FirstOrDefault(p => p.Id == presetId);
                if (preset != null && comboBox.SelectedItem is string car)
                {
                    preset.Car = car;
                    SavePresets();
                }
            }
        }

        /// <summary>
        /// The car box accepts typed text, which SelectionChanged does not report, so the typed
        /// value is committed when focus leaves. Whitespace-only text is ignored, so clearing the
        /// box keeps the previous car.
        /// </summary>
        private void CarComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.Tag is Guid presetId)
            {
                var preset = _presets.FirstOrDefault(p => p.Id == presetId);
                if (preset != null && !string.IsNullOrWhiteSpace(comboBox.Text))
                {
                    preset.Car = comboBox.Text;
                    SavePresets();
                }
            }
        }

        private void TrackComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.Tag is Guid presetId)
            {
                var preset = _presets.FirstOrDefault(p => p.Id == presetId);
                if (preset != null && comboBox.SelectedItem is string track)
                {
                    preset.Track = track;
                    SavePresets();
                }
            }
        }

        /// <summary>
        /// Same commit-on-blur rule as for cars: typed track names are stored as entered, and blank
        /// text leaves the stored track unchanged.
        /// </summary>
        private void TrackComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.Tag is Guid presetId)
            {
                var preset = _presets.FirstOrDefault(p => p.Id == presetId);
                if (preset != null && !string.IsNullOrWhiteSpace(comboBox.Text))
                {
                    preset.Track = comboBox.Text;
                    SavePresets();
                }
            }
        }

        private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.Tag is Guid presetId)
            {
                var preset = _presets.FirstOrDefault(p => p.Id == presetId);
                // Only the profile name is stored; the profile is looked up by that name when
                // matching.
                if (preset != null && comboBox.SelectedItem is string profile)
                {
                    preset.ProfileName = profile;
                    SavePresets();
                }
            }
        }

        private void SavePresets()
        {
            try
            {
                // A snapshot of the displayed order is passed, so list order and field edits are
                // persisted together. Failures are logged and not rethrown, leaving the UI state
                // as edited.
                DDSPresetManager.UpdatePresetOrder(_presets.ToList());
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS_presets: Error saving presets: {ex.Message}");
            }
        }

        #endregion
    }
}
