/*
 * Runs a WPF page for tuning the clutch, brake and throttle response curves. It reads the curve
 * set from the pedal device and shows each curve in a PedalGraph. Edits are pushed back to the
 * device, and named curve sets are stored as JSON files in a settings folder. The constructor
 * fills the profile dropdown from disk and starts a device read, which it does not await; that
 * read later fills the graphs and selects a matching saved profile. A background loop polls the
 * axis values and passes them to the UI thread. _loadedProfile's name is what saving writes to.
 * Saved files and the device profile both use the pedal order clutch, brake, throttle (indices 0,
 * 1, 2).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaceDirector.Classes;
using RaceDirector.Views.popups;
using static RaceDirector.Hardware.ButtonDevice;
using Path = System.IO.Path;
using RaceDirector.Hardware;
using Wpf.Ui.Controls;
using TextBlock = Wpf.Ui.Controls.TextBlock;
using RaceDirector.Hardware.Miscellaneous;

namespace RaceDirector.Views.Pedals
{
    internal partial class Pedals_controller
    {
        private const string ManualUrl = "https://pedals-vendor.example/xp1-lc-manual";
        /// <summary>
        /// Holds the result of the device read; only its first profile is used, to seed the three
        /// graphs.
        /// </summary>
        private IEnumerable<PedalProfile> _pedalProfile; // All pedal profiles
        /// <summary>
        /// The working profile. It is set to the device profile after startup matching, replaced
        /// from file by a load, and replaced with an empty one by NewProfile. Its ProfileName
        /// decides which file doSaveProfile writes. The field _pageloaded below starts true because
        /// the constructor starts polling itself, so Page_Loaded only restarts the loop after an
        /// Unloaded.
        /// </summary>
        private PedalProfile _loadedProfile; // Currently loaded profile

        // Profile read from the device
        public Task<IEnumerable<PedalProfile>> currentProfile { get; set; }

        // Profile storage location
        private string ProfilePath =
            AppDomain.CurrentDomain.BaseDirectory + @"Settings\Pedals\";

        // Save-as modal
        private popups.Modals saveAs;

        // Whether the page is loaded
        private bool _pageloaded = true;

        // Track which pedal is being calibrated
        private PedalType? _calibratingPedal = null;

        /// <summary>
        /// The pedal device this page controls. Curve edits go through it, while axis reads,
        /// profile reads and calibration go through its ButtonDevice.
        /// </summary>
        public XP_1Pedals ActiveDevice { get; }

        /// <summary>
        /// The steps touch named controls, so InitializeComponent must run first. The dropdown is
        /// filled at once from disk. The device read then continues after the constructor returns,
        /// and it rebuilds the dropdown when it completes.
        /// </summary>
        public Pedals_controller(XP_1Pedals pedals)
        {
            // save the device reference
            ActiveDevice = pedals;
            DataContext = this;

            InitializeComponent();

            // Fills the dropdown without touching the device, so the list is usable before the
            // device answers.
            LoadProfilesSync();
            // Not awaited; graph seeding and profile selection happen whenever the device read
            // finishes.
            GetCurrentProfileSafe();
            // Starts the polling loop, which runs until Page_Unloaded clears _pageloaded.
            startConnection();
            // Layout depends on the clutch setting, so it is applied once here; a later change to
            // the setting does not move the graphs until the page is rebuilt.
            PositionGraphs();

            // Set initial visibility of PedalRawValue text
            UpdatePedalRawValueVisibility();
        }

        /// <summary>
        /// Wraps the device read so a failure cannot escape the unawaited call in the constructor.
        /// A closed serial port is recognised only by its message text and is logged as info rather
        /// than as an error.
        /// </summary>
        private async Task GetCurrentProfileSafe()
        {
            try
            {
                // Any exception from the device read or from seeding the graphs stops the
                // remaining steps of getCurrentProfile.
                await getCurrentProfile();
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("Serial Port is closed"))
            {
                Classes.Logging.Info("Pedals_controller: getCurrentProfile ignored - serial port closed");
                return;
            }
            catch (Exception ex)
            {
                Classes.Logging.Error("Pedals_controller: getCurrentProfile failed: " + ex.Message);
                return;
            }
        }

        /// <summary>
        /// The device task is stored in currentProfile before it is awaited.
        /// InitializeProfilesComboBox then awaits the same task again, which returns the cached
        /// result without a second device call.
        /// </summary>
        private async Task getCurrentProfile()
        {
            currentProfile = ActiveDevice.ButtonDevice.GetPedalProfile();
            _pedalProfile = await currentProfile;
            // The dropdown is rebuilt before the graphs are filled, so a matching saved profile is
            // selected from the device data, not from graph state.
            await InitializeProfilesComboBox();
            InitializeThrottlePedal();
            InitializeBrakePedal();
            InitializeClutchPedal();
        }

        /// <summary>
        /// Rebuilds the dropdown from the JSON files, then compares the first device profile
        /// against each file in file order. On the first match, that entry is selected and the
        /// unsaved marker is hidden. If nothing matches, the entry named as the built-in default is
        /// selected, or else the unsaved marker is shown. Errors are logged and leave the list in
        /// whatever state it reached.
        /// </summary>
        private async Task InitializeProfilesComboBox()
        {
            try
            {
                // Make sure the directory exists
                Directory.CreateDirectory(ProfilePath);

                // Get all profile files
                var profileFiles = Directory.GetFiles(ProfilePath, "*.json");

                // Clear existing items
                loadProfileSelect.Items.Clear();

                var loadedProfiles = new List<PedalProfile>();

                // Load and add all profiles
                foreach (var file in profileFiles)
                {
                    try
                    {
                        var json = File.ReadAllText(file);
                        var profile = JObject.Parse(json).ToObject<PedalProfile>();
                        // This is an exact, case-sensitive name check; the delete guard compares
                        // the same name ignoring case.
                        if (profile.ProfileName == "XP1 Pedals")
                        {
                            profile.IsProtected = true;
                        }
                        loadedProfiles.Add(profile);
                        // The same object goes into both loadedProfiles and the dropdown, so
                        // assigning it to SelectedItem later selects that entry.
                        loadProfileSelect.Items.Add(profile);
                    }
                    catch (Exception ex)
                    {
                        // A file that fails to parse is skipped and logged by name; the remaining
                        // files still load.
                        var profileName = Path.GetFileNameWithoutExtension(file);
                        Classes.Logging.Error($"Error loading profile {profileName}: {ex.Message}");
                    }
                }

                // Try to match current device profile with loaded profiles
                var deviceProfile = await currentProfile;
                // With no files, or with an empty device result, nothing is selected and the
                // unsaved marker keeps its XAML state.
                if (profileFiles.Length > 0 && deviceProfile != null && deviceProfile.Any())
                {
                    foreach (var savedProfile in loadedProfiles)
                    {
                        if (ProfilesMatch(deviceProfile.First(), savedProfile))
                        {
                            // _loadedProfile becomes the device profile, not the matched file
                            // entry, so a later save takes its name from what the device reported.
                            _loadedProfile = deviceProfile.First();
                            loadProfileSelect.SelectedItem = savedProfile;
                            notSaved.Visibility = Visibility.Hidden;
                            return;
                        }
                    }
                    
                    // Used only when no saved file matches the device curves.
                    var defaultProfile = loadedProfiles.FirstOrDefault(p => p.ProfileName == "XP1 Pedals");
                    if (defaultProfile != null)
                    {
                        loadProfileSelect.SelectedItem = defaultProfile;
                        notSaved.Visibility = Visibility.Hidden;
                        Classes.Logging.Info($"Pedals: Loaded default profile 'XP1 Pedals'");
                    }
                    else
                    {
                        notSaved.Visibility = Visibility.Visible;
                    }
                    // Whether or not a default entry was found, the working profile is the
                    // device's own profile.
                    _loadedProfile = deviceProfile.First();
                }
            }
            catch (Exception ex)
            {
                Classes.Logging.Error($"Error initializing profiles: {ex.Message}");
            }
        }

        /// <summary>
        /// Compares pedal by pedal and point by point, by position, with exact equality. Names are
        /// case-sensitive, so "Brake" and "brake" differ; doSaveProfile writes lowercase names.
        /// Example: device clutch points (0,0),(50,50) against saved points (0,0),(50,51) fail at j
        /// = 1 and return false.
        /// </summary>
        private bool ProfilesMatch(PedalProfile deviceProfile, PedalProfile savedProfile)
        {
            if (deviceProfile.Pedals.Count != savedProfile.Pedals.Count)
                return false;

            for (int i = 0; i < deviceProfile.Pedals.Count; i++)
            {
                var devicePedal = deviceProfile.Pedals[i];
                var savedPedal = savedProfile.Pedals[i];

                if (devicePedal.PedalName != savedPedal.PedalName)
                    return false;

                // Compare points
                if (devicePedal.chartPoints.Count != savedPedal.chartPoints.Count)
                    return false;

                for (int j = 0; j < devicePedal.chartPoints.Count; j++)
                {
                    var devicePoint = devicePedal.chartPoints[j];
                    var savedPoint = savedPedal.chartPoints[j];

                    if (devicePoint.X != savedPoint.X || devicePoint.Y != savedPoint.Y)
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Restarts polling only when the page comes back after an unload. On the first load the
        /// flag is already true, so a second loop is not started.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (!_pageloaded)
            {
                _pageloaded = true;
                startConnection();
            }
        }
        
        /// <summary>
        /// Clearing the flag ends the polling loop at its next check, within about one 10 ms cycle.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _pageloaded = false;
        }

        /// <summary>
        /// Lists every JSON profile file in the dropdown, without waiting on the device or setting
        /// any field. Per-file and folder errors are logged and swallowed.
        /// </summary>
        private void LoadProfilesSync()
        {
            try
            {
                // Just load the profiles into the combo box without modifying _pedalProfile
                Directory.CreateDirectory(ProfilePath);
                var profileFiles = Directory.GetFiles(ProfilePath, "*.json");

                loadProfileSelect.Items.Clear();
                foreach (var file in profileFiles)
                {
                    try
                    {
                        var json = File.ReadAllText(file);
                        var profile = JObject.Parse(json).ToObject<PedalProfile>();
                        if (profile.ProfileName == "XP1 Pedals")
                        {
                            profile.IsProtected = true;
                        }
                        loadProfileSelect.Items.Add(profile);
                    }
                    catch (Exception ex)
                    {
                        var profileName = Path.GetFileNameWithoutExtension(file);
                        Classes.Logging.Error($"Error loading profile {profileName}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Classes.Logging.Error($"Error loading profiles synchronously: {ex.Message}");
            }
        }

        /// <summary>
        /// Positions the graphs on a Canvas by their left offset in device-independent units.
        /// Without a clutch, the brake and throttle graphs move to 200 and 650. With a clutch, the
        /// three graphs sit at 50, 400 and 750.
        /// </summary>
        private void PositionGraphs()
        {
            // Hide ClutchGraph if setting is disabled
            if (!SettingsManager.ActiveSettings.PedalsClutchConnected)
            {
                ClutchGraph.Visibility = Visibility.Collapsed;
                System.Windows.Controls.Canvas.SetLeft(BrakeGraph, 200);  
                System.Windows.Controls.Canvas.SetLeft(ThrottleGraph, 650);
                return;
            }

            ClutchGraph.Visibility = Visibility.Visible;
            // Set explicit positions for each pedal graph
            System.Windows.Controls.Canvas.SetLeft(ClutchGraph, 50);      // Position for Clutch
            System.Windows.Controls.Canvas.SetLeft(BrakeGraph, 400);      // Position for Brake
            System.Windows.Controls.Canvas.SetLeft(ThrottleGraph, 750);   // Position for Throttle
        }

        /// <summary>
        /// Binds the throttle graph to this page and refills its points from profile pedal index 2.
        /// If the device gave no profile, the graph is left empty. Removing a handler that is not
        /// attached does nothing in C#, so each remove-then-add pair leaves exactly one
        /// subscription even if this runs again.
        /// </summary>
        private void InitializeThrottlePedal()
        {
            ThrottleGraph.setPedalType(PedalType.Throttle, this);
            if (ThrottleGraph.CurvePoints == null)
            {
                ThrottleGraph.CurvePoints = new ObservableCollection<PedalGraph.ChartPoints>();
            }
            else
            {
                ThrottleGraph.CurvePoints.Clear();
            }

            // If we already have pedal profiles loaded, use the first one
            if (_pedalProfile != null && _pedalProfile.Any())
            {
                // Only the first device profile is used, and index 2 must be the throttle; a
                // profile with fewer than three pedals throws here.
                var profile = _pedalProfile.First();
                // Use the profile's chartPoints for the Throttle pedal (index 2)
                for (int i = 0; i < profile.Pedals[2].chartPoints.Count; i++)
                {
                    ThrottleGraph.CurvePoints.Add(new PedalGraph.ChartPoints(
                        profile.Pedals[2].chartPoints[i].X,
                        profile.Pedals[2].chartPoints[i].Y
                    ));
                }
            }

            // Unsubscribe first to avoid duplicate handlers
            ThrottleGraph.PedalPointsChanged -= PedalGraph_PointsChanged;
            ThrottleGraph.PedalPresetChanged -= PedalGraph_PresetChanged;
            ThrottleGraph.DzChanged -= PedalGraph_DzChanged;
            ThrottleGraph.CalibrateClicked -= Calibrate_changed;
            // Subscribe to the events
            ThrottleGraph.PedalPointsChanged += PedalGraph_PointsChanged;
            ThrottleGraph.PedalPresetChanged += PedalGraph_PresetChanged;
            ThrottleGraph.DzChanged += PedalGraph_DzChanged;
            ThrottleGraph.CalibrateClicked += Calibrate_changed;
        }

        /// <summary>
        /// Same steps as the throttle setup, using pedal index 1 for the brake graph.
        /// </summary>
        private void InitializeBrakePedal()
        {
            BrakeGraph.setPedalType(PedalType.Brake, this);
            if (BrakeGraph.CurvePoints == null)
            {
                BrakeGraph.CurvePoints = new ObservableCollection<PedalGraph.ChartPoints>();
            }
            else
            {
                BrakeGraph.CurvePoints.Clear();
            }

            // If we already have pedal profiles loaded, use the first one
            if (_pedalProfile != null && _pedalProfile.Any())
            {
                var profile = _pedalProfile.First();
                // Use the profile's chartPoints for the Brake pedal (index 1)
                for (int i = 0; i < profile.Pedals[1].chartPoints.Count; i++)
                {
                    BrakeGraph.CurvePoints.Add(new PedalGraph.ChartPoints(
                        profile.Pedals[1].chartPoints[i].X,
                        profile.Pedals[1].chartPoints[i].Y
                    ));
                }
            }

            // Unsubscribe first to avoid duplicate handlers
            BrakeGraph.PedalPointsChanged -= PedalGraph_PointsChanged;
            BrakeGraph.PedalPresetChanged -= PedalGraph_PresetChanged;
            BrakeGraph.DzChanged -= PedalGraph_DzChanged;
            BrakeGraph.CalibrateClicked -= Calibrate_changed;
            // Subscribe to the events
            BrakeGraph.PedalPointsChanged += PedalGraph_PointsChanged;
            BrakeGraph.PedalPresetChanged += PedalGraph_PresetChanged;
            BrakeGraph.DzChanged += PedalGraph_DzChanged;
            BrakeGraph.CalibrateClicked += Calibrate_changed;
        }

        /// <summary>
        /// Same steps as the throttle setup, using pedal index 0 for the clutch graph; the graph is
        /// seeded even when it is hidden by PositionGraphs.
        /// </summary>
        private void InitializeClutchPedal()
        {
            ClutchGraph.setPedalType(PedalType.Clutch, this);
            if (ClutchGraph.CurvePoints == null)
            {
                ClutchGraph.CurvePoints = new ObservableCollection<PedalGraph.ChartPoints>();
            }
            else
            {
                ClutchGraph.CurvePoints.Clear();
            }

            // If we already have pedal profiles loaded, use the first one
            if (_pedalProfile != null && _pedalProfile.Any())
            {
                var profile = _pedalProfile.First();
                // Use the profile's chartPoints for the Clutch pedal (index 0)
                for (int i = 0; i < profile.Pedals[0].chartPoints.Count; i++)
                {
                    ClutchGraph.CurvePoints.Add(new PedalGraph.ChartPoints(
                        profile.Pedals[0].chartPoints[i].X,
                        profile.Pedals[0].chartPoints[i].Y
                    ));
                }
            }

            // Unsubscribe first to avoid duplicate handlers
            ClutchGraph.PedalPointsChanged -= PedalGraph_PointsChanged;
            ClutchGraph.PedalPresetChanged -= PedalGraph_PresetChanged;
            ClutchGraph.DzChanged -= PedalGraph_DzChanged;
            ClutchGraph.CalibrateClicked -= Calibrate_changed;
            // Subscribe to the events
            ClutchGraph.PedalPointsChanged += PedalGraph_PointsChanged;
            ClutchGraph.PedalPresetChanged += PedalGraph_PresetChanged;
            ClutchGraph.DzChanged += PedalGraph_DzChanged;
            ClutchGraph.CalibrateClicked += Calibrate_changed;
        }

        /// <summary>
        /// Reads the file named after the selected entry's ProfileName, not the path it was first
        /// read from. Each pedal is redrawn and then sent to the device. Errors during reading or
        /// parsing are logged, and the graphs keep whatever was drawn before the error.
        /// </summary>
        private async void loadProfile_Click(object sender, RoutedEventArgs e)
        {
            if (loadProfileSelect.SelectedItem == null)
                return;

            var selectedProfile = loadProfileSelect.SelectedItem as PedalProfile;
            if (selectedProfile == null)
                return;

            var profileName = selectedProfile.ProfileName;
            var filePath = Path.Combine(ProfilePath, $"{profileName}.json");

            try
            {
                if (!File.Exists(filePath))
                {
                    Classes.Logging.Error($"Profile file not found: {filePath}");
                    return;
                }

                var jsonContent = File.ReadAllText(filePath);
                // The parsed profile replaces the working profile, so the next save defaults to
                // this profile's name.
                _loadedProfile = JObject.Parse(jsonContent).ToObject<PedalProfile>();

                // Update the UI
                foreach (var pedal in _loadedProfile.Pedals)
                {
                    UpdatePedalGraph(pedal);
                }

                // Apply and save to device memory
                foreach (var pedal in _loadedProfile.Pedals)
                {
                    ApplyPedalToDevice(pedal);
                    // Pauses 100 ms between pedals so device writes are spaced; three pedals take
                    // about 300 ms before the marker is hidden.
                    await Task.Delay(100);
                }

                notSaved.Visibility = Visibility.Hidden;
                Classes.Logging.Info($"Profile loaded: {profileName}");
            }
            catch (Exception ex)
            {
                Classes.Logging.Error($"Error loading profile {profileName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches the pedal name in any letter case to one of the three graphs; an unknown name is
        /// logged and that pedal is skipped.
        /// </summary>
        private void UpdatePedalGraph(Pedal pedal)
        {
            PedalGraph graph = null;
            switch (pedal.PedalName.ToLower())
            {
                case "clutch":
                    graph = ClutchGraph;
                    break;
                case "brake":
                    graph = BrakeGraph;
                    break;
                case "throttle":
                    graph = ThrottleGraph;
                    break;
                default:
                    Classes.Logging.Error($"Unknown pedal type: {pedal.PedalName}");
                    return;
            }

            graph.CurvePoints.Clear();
            foreach (var point in pedal.chartPoints)
            {
                graph.CurvePoints.Add(new PedalGraph.ChartPoints(point.X, point.Y));
            }
        }

        /// <summary>
        /// Enum.TryParse with ignoreCase true turns stored names such as "clutch" into
        /// PedalType.Clutch. Points are copied into the graph's point type that SetPedalProfile
        /// takes. Parse failures and device errors are logged, and the other pedals still get their
        /// turn.
        /// </summary>
        private void ApplyPedalToDevice(Pedal pedal)
        {
            try
            {
                if (Enum.TryParse<PedalType>(pedal.PedalName, true, out var pedalType))
                {
                    var points = pedal.chartPoints.Select(p => new PedalGraph.ChartPoints(p.X, p.Y)).ToList();
                    ActiveDevice.SetPedalProfile(pedalType, points);
                }
                else
                {
                    Classes.Logging.Error($"Failed to parse pedal type: {pedal.PedalName}");
                }
            }
            catch (Exception ex)
            {
                Classes.Logging.Error($"Error applying pedal profile to device: {ex.Message}");
            }
        }

        /// <summary>
        /// The graph already shows the edited points, so only the device is updated and the profile
        /// is marked unsaved.
        /// </summary>
        private void PedalGraph_PointsChanged(object sender, PedalGraphEventArgs e)
        {
            var pedalType = e.PedalType;
            var points = e.Points;
            
            Classes.Logging.Info($"Pedal points changed for {pedalType} pedal");
            ActiveDevice.SetPedalProfile(pedalType, points);
            notSaved.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The device returns the curve it computed for the preset, and the graph is redrawn from
        /// that result rather than from the points in the event.
        /// </summary>
        private async void PedalGraph_PresetChanged(object sender, PedalPresetEventArgs e)
        {
            var pedalType = e.PedalType;
            var presetType = e.PresetType;
            var points = e.Points;
            
            Classes.Logging.Info($"Preset changed for {pedalType} pedal to {presetType}");
            var newCurve = await ActiveDevice.SetPedalPreset(pedalType, points, presetType);
            applyNewCurveToGraph(newCurve,pedalType);
            notSaved.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Like the preset handler, the graph is redrawn from the curve the device returns. The
        /// unsaved marker is left as it was.
        /// </summary>
        private async void PedalGraph_DzChanged(object sender, DeadZoneEventArgs e)
        {
            var pedalType = e.PedalType;
            var points = e.Points;
            var dzBottom = e.DzBottom;
            var dzTop = e.DzTop;
            
            var newCurve = await ActiveDevice.SetPedalDeadZones(pedalType, points, dzBottom, dzTop);
            applyNewCurveToGraph(newCurve, pedalType);
        }

        /// <summary>
        /// Starts or stops calibration for one pedal. A stop clears the tracked pedal, and the
        /// readouts are then updated from that state.
        /// </summary>
        private void Calibrate_changed(object sender, CalibrateEventArgs e)
        {
            ActiveDevice.ButtonDevice.CalibratePedal(e.PedalType, e.Calibrate);
            // Track which pedal is being calibrated
            _calibratingPedal = e.Calibrate ? e.PedalType : (PedalType?)null;
            // Update visibility of other pedals while calibrating
            UpdatePedalRawValueVisibility();
        }

        /// <summary>
        /// With no pedal calibrating, all three readouts show. While the brake calibrates, only the
        /// brake readout shows. Calibrating the clutch or throttle hides all three.
        /// </summary>
        private void UpdatePedalRawValueVisibility()
        {
            if (_calibratingPedal == null)
            {
                // Show all pedals when not calibrating
                ThrottleGraph.SetRawValueVisibility(true);
                BrakeGraph.SetRawValueVisibility(true);
                ClutchGraph.SetRawValueVisibility(true);
            }
            else
            {
                if (_calibratingPedal == PedalType.Brake)
                {
                    ThrottleGraph.SetRawValueVisibility(false);
                    BrakeGraph.SetRawValueVisibility(true);
                    ClutchGraph.SetRawValueVisibility(false);
                }
                else
                {
                    ThrottleGraph.SetRawValueVisibility(false);
                    BrakeGraph.SetRawValueVisibility(false);
                    ClutchGraph.SetRawValueVisibility(false);
                }
                
            }
        }

        /// <summary>
        /// Replaces a graph's points with copies of the device-returned curve; a pedal type outside
        /// the three listed changes nothing.
        /// </summary>
        private void applyNewCurveToGraph(List<PedalGraph.ChartPoints> newCurve, PedalType pedalType)
        {
            if (pedalType == PedalType.Clutch)
            {
                ClutchGraph.CurvePoints.Clear();
                for (int i = 0; i < newCurve.Count; i++)
                {
                    ClutchGraph.CurvePoints.Add(new PedalGraph.ChartPoints(newCurve[i].X, newCurve[i].Y));
                }
            }
            else if (pedalType == PedalType.Brake)
            {
                BrakeGraph.CurvePoints.Clear();
                for (int i = 0; i < newCurve.Count; i++)
                {
                    BrakeGraph.CurvePoints.Add(new PedalGraph.ChartPoints(newCurve[i].X, newCurve[i].Y));
                }
            }
            else if (pedalType == PedalType.Throttle)
            {
                ThrottleGraph.CurvePoints.Clear();
                for (int i = 0; i < newCurve.Count; i++)
                {
                    ThrottleGraph.CurvePoints.Add(new PedalGraph.ChartPoints(newCurve[i].X, newCurve[i].Y));
                }
            }
        }

        /// <summary>
        /// Delegates to the save-as dialog; the actual write happens in SaveNewProfile.
        /// </summary>
        private async void saveProfile_Click(object sender, RoutedEventArgs e)
        {
            SaveProfileAs(sender, e);
        }

        /// <summary>
        /// Builds a modal whose content children are added as the prompt, then the name box, then
        /// the hidden error line. SaveNewProfile finds the box and the error line at positions 1
        /// and 2, so adding content here shifts those indexes. The name box defaults to the
        /// selected entry's name, or "New Profile".
        /// </summary>
        private void SaveProfileAs(object sender, RoutedEventArgs e)
        {
            saveAs = new popups.Modals();

            saveAs.popupTitle.Text = "Save pedal profile";
            saveAs.popupContainer.Width = 300;
            saveAs.popupContainer.Height = 250;

            TextBlock title = new TextBlock();
            title.Text = "Enter the name of the profile.";
            title.Style = (Style)FindResource("FontStyleDark");
            saveAs.popupContent.Children.Add(title);

            TextBox profileName = new TextBox();
            profileName.PlaceholderText = "Profile name";
            if (loadProfileSelect.SelectedItem != null)
            {
                var selectedProfile = loadProfileSelect.SelectedItem as PedalProfile;
                profileName.Text = selectedProfile?.ProfileName ?? "New Profile";
            }
            else
            {
                profileName.Text = "New Profile";
            }
            profileName.MinWidth = 270;
            profileName.HorizontalAlignment = HorizontalAlignment.Left;
            profileName.Margin = new Thickness(0, 30, 0, 0);
            saveAs.popupContent.Children.Add(profileName);

            TextBlock error = new TextBlock();
            error.Text = "Please enter a profile name.";
            error.Style = (Style)FindResource("FontStyleDark");
            error.Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("ModalErrorTextBrush");
            error.Visibility = Visibility.Collapsed;
            saveAs.popupContent.Children.Add(error);

            saveAs.button.Content = "Save";
            // The handler captures this dialog instance and runs on mouse press, before any Click
            // handler of the button.
            saveAs.button.PreviewMouseDown += (s, args) => SaveNewProfile(s, args, saveAs);

            saveAs.Owner = Application.Current.MainWindow;
            // Blocks until the dialog closes; the save work runs inside the button handler while
            // the dialog is open.
            saveAs.ShowDialog();
        }

        /// <summary>
        /// Validates the typed name, asks before overwriting an existing file, updates the working
        /// profile's name, closes the dialog and then writes the file. An empty or whitespace name
        /// shows the error line and keeps the dialog open.
        /// </summary>
        private async void SaveNewProfile(object sender, RoutedEventArgs e, popups.Modals save)
        {
            // The positional casts depend on the child order set in SaveProfileAs.
            string profileName =
                ((TextBox)((System.Windows.Controls.Panel)save.popupContent).Children[1]).Text?.Trim();
            System.Windows.Controls.TextBlock faultTextBlock =
                (System.Windows.Controls.TextBlock)((System.Windows.Controls.Panel)save.popupContent).Children[2];

            if (string.IsNullOrWhiteSpace(profileName))
            {
                faultTextBlock.Text = "Please enter a profile name.";
                faultTextBlock.Visibility = Visibility.Visible;
                return;
            }

            // The trimmed name is used directly as the file name, so it must be valid in a path;
            // an invalid name makes the write fail and log inside doSaveProfile.
            var filePath = Path.Combine(ProfilePath, $"{profileName}.json");

            // Check if profile already exists
            if (File.Exists(filePath))
            {
                // Create custom confirmation dialog
                popups.Modals confirmModal = new popups.Modals();
                confirmModal.popupTitle.Text = "Profile Already Exists";
                confirmModal.popupContainer.Width = 450;
                confirmModal.popupContainer.Height = 250;

                TextBlock messageText = new TextBlock();
                messageText.Text =
                    $"A profile with the name '{profileName}' already exists.\n\nDo you want to overwrite it?";
                messageText.Style = (Style)FindResource("FontStyleDark");
                messageText.TextWrapping = TextWrapping.Wrap;
                messageText.Margin = new Thickness(0, 20, 0, 20);
                confirmModal.popupContent.Children.Add(messageText);

                confirmModal.button.Visibility = Visibility.Collapsed;
                var mainGrid = ((System.Windows.Controls.Border)confirmModal.popupContainer).Child as System.Windows.Controls.Grid;
                var yesButton = ModalButtons.Primary("Yes");
                var noButton = ModalButtons.Secondary("No");
                var buttonPanel = ModalButtons.Row(noButton, yesButton);
                System.Windows.Controls.Grid.SetRow(buttonPanel, 2);
                mainGrid.Children.Add(buttonPanel);

                // Only the Yes button sets this flag. Closing the confirmation any other way
                // leaves it false, so nothing is saved and the save dialog stays open.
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
                // ShowDialog returns only after the confirmation closes, so the flag is final when
                // it is read below.
                confirmModal.ShowDialog();

                if (!shouldOverwrite)
                    return;
            }

            // Reset the error UI as we now have a valid name
            faultTextBlock.Visibility = Visibility.Collapsed;

            // Create a new profile if none is loaded
            if (_loadedProfile == null)
            {
                // With no working profile yet, an empty one is created only to carry the name;
                // doSaveProfile takes the curves from the graphs.
                _loadedProfile = new PedalProfile()
                {
                    ProfileName = profileName,
                    Pedals = new List<Pedal>()
                };
            }
            else
            {
                // Update the name in the loaded profile
                _loadedProfile.ProfileName = profileName;
            }

            // The dialog closes before the write, so a failed save is seen only in the log.
            save.Close();
            await doSaveProfile();
            Classes.Logging.Info($"Saved pedal profile as: {profileName}");
        }

        /// <summary>
        /// Writes the current curves of all three graphs, not the pedals stored in _loadedProfile.
        /// Pedals go in the fixed order clutch, brake, throttle, with lowercase names, which is
        /// what the index-based setup and ProfilesMatch expect. Afterwards the dropdown entry is
        /// found or added and then selected. Returns false after logging if any step throws.
        /// </summary>
        private async Task<bool> doSaveProfile()
        {
            // Use the name from the loaded profile instead of the dropdown
            string saveName = _loadedProfile.ProfileName;
            var filePath = Path.Combine(ProfilePath, $"{saveName}.json");

            try
            {
                // Make sure the directory exists
                Directory.CreateDirectory(ProfilePath);

                // Create a new profile with current values
                var newProfile = new PedalProfile()
                {
                    ProfileName = saveName,
                    Pedals = new List<Pedal>()
                };

                // Add clutch pedal
                newProfile.Pedals.Add(new Pedal()
                {
                    PedalName = PedalType.Clutch.ToString().ToLower(),
                    chartPoints = ConvertPoints(ClutchGraph.CurvePoints)
                });

                // Add brake pedal
                newProfile.Pedals.Add(new Pedal()
                {
                    PedalName = PedalType.Brake.ToString().ToLower(),
                    chartPoints = ConvertPoints(BrakeGraph.CurvePoints)
                });

                // Add throttle pedal
                newProfile.Pedals.Add(new Pedal()
                {
                    PedalName = PedalType.Throttle.ToString().ToLower(),
                    chartPoints = ConvertPoints(ThrottleGraph.CurvePoints)
                });

                // Serialize and save
                var json = JObject.FromObject(newProfile);
                // Overwrites any existing file of the same name without a further check; the
                // overwrite question was asked earlier.
                File.WriteAllText(filePath, json.ToString());
                notSaved.Visibility = Visibility.Hidden;

                // Instead of reloading all profiles, find the existing or create a new profile entry
                PedalProfile savedProfile = new PedalProfile()
                {
                    ProfileName = saveName,
                    IsProtected = (saveName == "XP1 Pedals")
                };

                // Try to find existing profile entry
                PedalProfile existingProfile = null;
                // Looks for an existing entry by exact name, so re-saving an existing profile
                // reuses its entry instead of adding a duplicate.
                foreach (var item in loadProfileSelect.Items)
                {
                    var profile = item as PedalProfile;
                    if (profile != null && profile.ProfileName == saveName)
                    {
                        existingProfile = profile;
                        break;
                    }
                }

                // If not found, add new profile entry
                if (existingProfile == null)
                {
                    try
                    {
                        // Load the profile from file to add to dropdown
                        var profileJson = File.ReadAllText(filePath);
                        // A new entry is read back from the file just written, so the dropdown
                        // holds exactly what was stored.
                        savedProfile = JObject.Parse(profileJson).ToObject<PedalProfile>();
                        if (savedProfile.ProfileName == "XP1 Pedals")
                        {
                            savedProfile.IsProtected = true;
                        }
                        loadProfileSelect.Items.Add(savedProfile);
                    }
                    catch (Exception ex)
                    {
                        Classes.Logging.Error($"Error reloading saved profile: {ex.Message}");
                    }
                }
                else
                {
                    // The existing entry object keeps the contents it was loaded with; only the
                    // file on disk has the new curves.
                    savedProfile = existingProfile;
                }

                // Select the saved profile without reloading all profiles
                loadProfileSelect.SelectedItem = savedProfile;

                // Still returns true if reading the new entry back failed, because the file itself
                // was written.
                return true;
            }
            catch (Exception ex)
            {
                Classes.Logging.Error($"Failed to save pedal profile: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies graph points into the stored point type, one new object per point, so later graph
        /// edits do not alter a profile being saved.
        /// </summary>
        internal static List<ChartPoints> ConvertPoints(ObservableCollection<PedalGraph.ChartPoints> sourcePoints)
        {
            return sourcePoints.Select(p => new ChartPoints { X = p.X, Y = p.Y }).ToList();
        }

        /// <summary>
        /// Runs the poll loop on a pool thread, reading the axes about every 10 ms plus the time of
        /// each read. Clearing _pageloaded ends the loop at its next check.
        /// </summary>
        public async void startConnection()
        {
            await Task.Run(async () =>
            {
                while (_pageloaded)
                {
                    // Each read runs as its own pool task and is awaited, so reads never overlap.
                    await Task.Run(() => UpdateControllerStatus(ActiveDevice.ButtonDevice));
                    await Task.Delay(10);
                }
            });
        }

        /// <summary>
        /// Reads Z as throttle, Rx as brake and Ry as clutch, along with a raw brake string, then
        /// updates the graphs on the UI thread. Dispatcher.Invoke blocks the poll thread until the
        /// UI applies the values. Any exception, including one during shutdown, is swallowed, and
        /// polling carries on with the next cycle.
        /// </summary>
        private void UpdateControllerStatus(ButtonDevice controller)
        {
            try
            {
                int throttleValue =
                    controller.GetAxisState(DirectInputManager.ControllerDevice.Axis.Z);
                int brakeValue = controller.GetAxisState(DirectInputManager.ControllerDevice.Axis.Rx);
                int clutchValue =
                    controller.GetAxisState(DirectInputManager.ControllerDevice.Axis.Ry);
                string brakeRawValue = controller.GetBrakeRawValue();

                // Maps the 0 to 65535 axis range to a whole percent; for example, 32768 gives
                // 32768 / 65535 * 100 = 50.0008, which rounds to 50.
                int throttlePercent = (int)Math.Round((double)throttleValue / 65535.0 * 100.0);
                int brakePercent = (int)Math.Round((double)brakeValue / 65535.0 * 100.0);
                int clutchPercent = (int)Math.Round((double)clutchValue / 65535.0 * 100.0);

                // The raw axis value goes to PedalValue and the rounded percent goes to the
                // readout text.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ThrottleGraph.PedalValue = throttleValue;
                    BrakeGraph.PedalValue = brakeValue;
                    ClutchGraph.PedalValue = clutchValue;

                    ThrottleGraph.PedalRawValue = throttlePercent + " %";
                    ClutchGraph.PedalRawValue = clutchPercent + " %";

                    // When calibrating brake, show raw value; otherwise show percentage
                    if (_calibratingPedal == PedalType.Brake)
                    {
                        // While the brake calibrates, its readout shows the device's raw string
                        // with a percent sign, instead of the computed percent.
                        BrakeGraph.PedalRawValue = brakeRawValue + " %";
                    }
                    else
                    {
                        BrakeGraph.PedalRawValue = brakePercent + " %";
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts a blank profile named "New Profile", sets all graphs to a straight line and opens
        /// the save dialog. The device is not updated until a curve is edited or a profile is
        /// loaded.
        /// </summary>
        private void NewProfile(object sender, RoutedEventArgs e)
        {
            _loadedProfile = new PedalProfile()
            {
                ProfileName = "New Profile",
                Pedals = new List<Pedal>()
            };
            ResetGraphsToDefault();
            SaveProfileAs(sender, e);
        }

        /// <summary>
        /// Builds seven evenly spaced points on the diagonal and copies them into each graph, so
        /// the three graphs do not share point objects. The profile is then marked unsaved.
        /// </summary>
        private void ResetGraphsToDefault()
        {
            var defaultPoints = new ObservableCollection<PedalGraph.ChartPoints>();
            for (int i = 0; i <= 6; i++)
            {
                // For i = 0 to 6 this gives 0, 17, 33, 50, 67, 83 and 100; for example, 4 * 100 /
                // 6 = 66.67 rounds to 67.
                int val = (int)Math.Round((i * 100.0) / 6.0);
                defaultPoints.Add(new PedalGraph.ChartPoints(val, val));
            }

            ThrottleGraph.CurvePoints.Clear();
            foreach (var p in defaultPoints)
                ThrottleGraph.CurvePoints.Add(new PedalGraph.ChartPoints(p.X, p.Y));

            BrakeGraph.CurvePoints.Clear();
            foreach (var p in defaultPoints)
                BrakeGraph.CurvePoints.Add(new PedalGraph.ChartPoints(p.X, p.Y));

            ClutchGraph.CurvePoints.Clear();
            foreach (var p in defaultPoints)
                ClutchGraph.CurvePoints.Add(new PedalGraph.ChartPoints(p.X, p.Y));
            notSaved.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Deletes the selected profile after a confirmation, except for the built-in default name,
        /// which shows a notice instead. Nothing happens when no entry is selected.
        /// </summary>
        private void DeleteProfile(object sender, RoutedEventArgs e)
        {
            if (loadProfileSelect.SelectedItem == null)
                return;

            var selectedProfile = loadProfileSelect.SelectedItem as PedalProfile;
            if (selectedProfile == null)
                return;
            // The guard below ignores case, so the default name cannot be deleted in any letter
            // case.
            var profileName = selectedProfile.ProfileName;

            // Don't delete protected profiles
            if (profileName.Equals("XP1 Pedals", StringComparison.OrdinalIgnoreCase))
            {
                // Create and show a protection modal
                var protectedModal = new popups.Modals();
                protectedModal.popupTitle.Text = "Cannot Delete Default Profile";
                protectedModal.popupContainer.Width = 450;
                protectedModal.popupContainer.Height = 250;

                TextBlock messageText = new TextBlock();
                messageText.Text =
                    "The Default profile cannot be deleted as it provides essential functionality.\n\nYou can modify the Default profile and save your changes.";
                messageText.Style = (Style)FindResource("FontStyleDark");
                messageText.TextWrapping = TextWrapping.Wrap;
                messageText.Margin = new Thickness(0, 20, 0, 20);
                protectedModal.popupContent.Children.Add(messageText);

                protectedModal.button.Content = "OK";
                // The OK button only closes the notice; the method then returns without deleting.
                protectedModal.button.PreviewMouseDown += (s, args) => protectedModal.Close();

                protectedModal.Owner = Application.Current.MainWindow;
                protectedModal.ShowDialog();
                return;
            }

            // Create custom confirmation dialog
            var confirmModal = new popups.Modals();
            confirmModal.popupTitle.Text = "Delete Profile";
            confirmModal.popupContainer.Width = 450;
            confirmModal.popupContainer.Height = 250;

            TextBlock message = new TextBlock();
            message.Text =
                $"Are you sure you want to delete the profile '{profileName}'?\n\nThis action cannot be undone.";
            message.Style = (Style)FindResource("FontStyleDark");
            message.TextWrapping = TextWrapping.Wrap;
            message.Margin = new Thickness(0, 20, 0, 20);
            confirmModal.popupContent.Children.Add(message);

            confirmModal.button.Visibility = Visibility.Collapsed;
            var mainGrid = ((System.Windows.Controls.Border)confirmModal.popupContainer).Child as System.Windows.Controls.Grid;
            var yesButton = ModalButtons.Primary("Yes");
            var noButton = ModalButtons.Secondary("No");
            var buttonPanel = ModalButtons.Row(noButton, yesButton);
            System.Windows.Controls.Grid.SetRow(buttonPanel, 2);
            mainGrid.Children.Add(buttonPanel);

            bool shouldDelete = false;

            yesButton.Click += (s, args) =>
            {
                shouldDelete = true;
                confirmModal.Close();
            };
            noButton.Click += (s, args) =>
            {
                shouldDelete = false;
                confirmModal.Close();
            };

            confirmModal.Owner = Application.Current.MainWindow;
            confirmModal.ShowDialog();

            // Deletion happens only after Yes. Closing the dialog any other way leaves the flag
            // false.
            if (shouldDelete)
            {
                DeleteSelectedProfile(profileName);
            }
        }

        /// <summary>
        /// Removes the file if it exists and the first dropdown entry with the same exact name,
        /// then clears the selection and marks the profile unsaved. The device and the graphs keep
        /// their current curves. Errors are logged, and any steps already done remain done.
        /// </summary>
        private void DeleteSelectedProfile(string profileName)
        {
            try
            {
                var filePath = Path.Combine(ProfilePath, $"{profileName}.json");
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    Classes.Logging.Info($"Deleted profile file: {filePath}");
                }

                PedalProfile itemToRemove = null;
                foreach (var item in loadProfileSelect.Items)
                {
                    var profile = item as PedalProfile;
                    if (profile != null && profile.ProfileName == profileName)
                    {
                        itemToRemove = profile;
                        break;
                    }
                }

                if (itemToRemove != null)
                {
                    loadProfileSelect.Items.Remove(itemToRemove);
                }

                // Clearing the selection makes the next save dialog default to "New Profile".
                loadProfileSelect.SelectedItem = null;
                notSaved.Visibility = Visibility.Visible;

                Classes.Logging.Info($"Deleted pedal profile: {profileName}");
            }
            catch (Exception ex)
            {
                Classes.Logging.Error($"Error deleting pedal profile: {ex.Message}");
            }
        }
    }
}
