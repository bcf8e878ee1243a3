/*
 * Code-behind for a WPF user control that edits the response curve of one handbrake axis and keeps
 * named curve profiles as JSON files in a Settings\Handbrake folder under the application's base
 * directory. On construction it fills the profile combobox from disk. It then asks the device for
 * its current curve, compares it with the saved files to choose the selection, and draws it on
 * BrakeGraph, whose point, preset, dead-zone and calibrate events are sent back to the device.
 * Saving turns the graph's current points into a one-pedal profile file. Loading reads a file,
 * redraws the graph and sends each pedal to the device. A background loop polls the axis about
 * every 10 ms while _pageloaded is true and updates the readout on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.popups;


namespace RaceDirector.Views.Handbrake
{
    /// <summary>
    /// Logique d'interaction pour Handbrake_controller.xaml
    /// </summary>
    internal partial class Handbrake_controller : UserControl
    {
        /// <summary>
        /// Task returned by the device query. It is stored so that both getCurrentProfile and
        /// InitializeProfilesComboBox await the same task and share its result, and the device is
        /// queried once per construction.
        /// </summary>
        public Task<IEnumerable<HandbrakeProfile>> currentProfile { get; set; }

        /// <summary>
        /// Device wrapper for this view. Its ButtonDevice member is used for reading the stored
        /// profile, for calibration and for axis polling, while curve writes (SetPedalProfile,
        /// SetPedalPreset, SetPedalDeadZones) go through this object directly.
        /// </summary>
        public XB_1Handbrake ActiveDevice { get; }

        const string ManualUrl = "https://docs.example/xb1-lc-handbrake-manual";

        /// <summary>
        /// Profile set read from the device. InitializeBrakePedal draws only the first pedal of its
        /// first element.
        /// </summary>
        private IEnumerable<HandbrakeProfile> _handbrakeProfile;
        /// <summary>
        /// Profile whose name Save writes to. When it is null, Save opens the Save As dialog
        /// instead. It is set from the device profile at startup, from the file on Load, and to a
        /// placeholder by NewProfile.
        /// </summary>
        private HandbrakeProfile _loadedProfile; // Currently loaded profile
        /// <summary>
        /// Folder is relative to the application's base directory. Every read, write and delete
        /// combines it with "&lt;ProfileName&gt;.json", so the profile name is also the file name.
        /// </summary>
        private string ProfilePath = AppDomain.CurrentDomain.BaseDirectory + @"Settings\Handbrake\";
        /// <summary>
        /// Starts true because the constructor starts polling directly. Page_Loaded therefore
        /// restarts the loop only after an Unloaded event has cleared the flag, which keeps the
        /// first load from starting a second loop.
        /// </summary>
        private bool _pageloaded = true;
        /// <summary>
        /// Chooses what the readout shows: the device's raw value while calibrating, otherwise a
        /// percentage computed from the axis value.
        /// </summary>
        private bool _isCalibrating = false;
        
        popup save;
        /// <summary>
        /// Save As dialog. The Save button's handler reads this field when it runs, so it acts on
        /// the dialog that SaveProfileAs most recently created.
        /// </summary>
        Modals? saveAs;

        public Handbrake_controller(XB_1Handbrake handbrake)
        {
            ActiveDevice = handbrake;
            // DataContext is set before InitializeComponent so XAML bindings resolve against this
            // control as soon as the elements are built.
            DataContext = this;

            // Named elements used below (loadProfileSelect, notSaved, BrakeGraph) exist only after
            // this call.
            InitializeComponent();

            // Load profiles first (synchronously to ensure proper sequence)
            LoadProfilesSync();
            
            // Then load device profile and select matching saved profile
            getCurrentProfile();
            
            startConnection();
            // Turns on the graph's raw-value text, which UpdateControllerStatus fills on every
            // poll.
            BrakeGraph.SetRawValueVisibility(true);
        }


        /// <summary>
        /// Runs the startup chain in order: query the device, rebuild and match the combobox, then
        /// draw the device curve and wire the graph events. Graph edits are forwarded to the device
        /// only after this chain reaches InitializeBrakePedal. The constructor does not await it,
        /// so polling starts while the device query is still pending.
        /// </summary>
        async Task getCurrentProfile()
        {
            // Get current device settings first
            currentProfile = ActiveDevice.ButtonDevice.GetHandbrakeProfile();
            _handbrakeProfile = await currentProfile;
            
            // Then update the combobox and match with current device settings
            await InitializeProfilesComboBox();
            
            // FINALLY show the device memory in the visual graph
            InitializeBrakePedal();
        }

        /// <summary>
        /// Reloads every profile file, keeping a local list for matching, then chooses the
        /// selection. Example: if the device curve equals saved file A, A is selected and notSaved
        /// is hidden. With no match, the reserved default profile is selected if present and
        /// notSaved stays hidden; otherwise notSaved is shown. If there are no files, or the device
        /// returned nothing, the selection and _loadedProfile are left unchanged.
        /// </summary>
        private async Task InitializeProfilesComboBox()
        {
            try
            {
                // Ensure profile directory exists
                Directory.CreateDirectory(ProfilePath);

                // First, load all profile files from the directory
                var profileFiles = Directory.GetFiles(ProfilePath, "*.json");
                
                // Clear existing profiles
                loadProfileSelect.Items.Clear();
                
                var loadedProfiles = new List<HandbrakeProfile>();
                
                // Load each saved profile
                foreach (var file in profileFiles)
                {
                    // A file that fails to read or parse is logged and skipped, and the remaining
                    // files still load.
                    try
                    {
                        var json = File.ReadAllText(file);
                        var profile = JObject.Parse(json).ToObject<HandbrakeProfile>();
                        
                        // Mark as protected if it's the XB1 Handbrake profile
                        if (profile.ProfileName == "XB1 Handbrake")
                        {
                            profile.IsProtected = true;
                        }
                        
                        loadedProfiles.Add(profile);
                        loadProfileSelect.Items.Add(profile);
                    }
                    catch (Exception ex)
                    {
                        string profileName = Path.GetFileNameWithoutExtension(file);
                        Logging.Error($"Error loading profile {profileName}: {ex.Message}");
                    }
                }

                // Now check if device has loaded profile data
                var deviceProfile = await currentProfile;
                
                // If device has loaded settings, find matching saved profile and select it
                if (profileFiles.Length > 0 && deviceProfile != null && deviceProfile.Any())
                {
                    // Only the first profile returned by the device is compared against each file,
                    // in directory order, and the first match wins.
                    foreach (var savedProfile in loadedProfiles)
                    {
                        if (ProfilesMatch(deviceProfile.First(), savedProfile))
                        {
                            // _loadedProfile becomes the device object, not the file object.
                            // ProfilesMatch ignores names, so a later Save writes under the device
                            // profile's name.
                            _loadedProfile = deviceProfile.First();
                            loadProfileSelect.SelectedItem = savedProfile;
                            notSaved.Visibility = Visibility.Hidden;
                            return; // Found matching profile, we're done
                        }
                    }
                    // No matching profile found - device has unsaved settings
                    // But still load the default "XB1 Handbrake" profile if it exists
                    var defaultProfile = loadedProfiles.FirstOrDefault(p => p.ProfileName == "XB1 Handbrake");
                    if (defaultProfile != null)
                    {
                        loadProfileSelect.SelectedItem = defaultProfile;
                        notSaved.Visibility = Visibility.Hidden;
                        Logging.Info($"Handbrake: Loaded default profile 'XB1 Handbrake'");
                    }
                    else
                    {
                        notSaved.Visibility = Visibility.Visible;
                    }
                    // In both no-match branches the device profile becomes the save target, even
                    // when the reserved profile is the one shown as selected.
                    _loadedProfile = deviceProfile.First();
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Error initializing profiles: {ex.Message}");
            }
        }

        /// <summary>
        /// Structural equality that ignores profile names. Both profiles need the same pedal count,
        /// and, pedal by pedal in the same order, the same name (case-sensitive) and the same
        /// points in order with equal X and Y. Example: device points (0,0),(50,50),(100,100)
        /// against saved (0,0),(50,51),(100,100) returns false at j = 1.
        /// </summary>
        private bool ProfilesMatch(HandbrakeProfile deviceProfile, HandbrakeProfile savedProfile)
        {
            // Compare the number of pedals
            if (deviceProfile.Pedals.Count != savedProfile.Pedals.Count) return false;

            // Compare each pedal's chart points
            for (int i = 0; i < deviceProfile.Pedals.Count; i++)
            {
                var devicePedal = deviceProfile.Pedals[i];
                var savedPedal = savedProfile.Pedals[i];

                if (devicePedal.PedalName != savedPedal.PedalName) return false;

                // Compare each point in the chart
                if (devicePedal.chartPoints.Count != savedPedal.chartPoints.Count) return false;

                for (int j = 0; j < devicePedal.chartPoints.Count; j++)
                {
                    var devicePoint = devicePedal.chartPoints[j];
                    var savedPoint = savedPedal.chartPoints[j];

                    if (devicePoint.X != savedPoint.X || 
                        devicePoint.Y != savedPoint.Y) 
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Restarts polling only after an earlier Unloaded stopped it, because _pageloaded is still
        /// true from construction on the first load.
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
        /// Clearing the flag ends the polling loop at its next check; there is no other stop
        /// signal.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _pageloaded = false;
        }

        /// <summary>
        /// Fills the combobox from disk without touching the device or the selection, so the list
        /// is filled synchronously in the constructor before the async device query.
        /// InitializeProfilesComboBox later clears and refills the same list.
        /// </summary>
        private void LoadProfilesSync()
        {
            try
            {
                // Ensure profile directory exists
                Directory.CreateDirectory(ProfilePath);

                // Load all profile files from directory
                var profileFiles = Directory.GetFiles(ProfilePath, "*.json");
                
                // Clear existing profiles
                loadProfileSelect.Items.Clear();
                
                // Load each saved profile
                foreach (var file in profileFiles)
                {
                    try
                    {
                        var json = File.ReadAllText(file);
                        var profile = JObject.Parse(json).ToObject<HandbrakeProfile>();
                        
                        // Mark as protected if it's the XB1 Handbrake profile
                        if (profile.ProfileName == "XB1 Handbrake")
                        {
                            profile.IsProtected = true;
                        }
                        
                        loadProfileSelect.Items.Add(profile);
                    }
                    catch (Exception ex)
                    {
                        string profileName = Path.GetFileNameWithoutExtension(file);
                        Logging.Error($"Error loading profile {profileName}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Error loading profiles synchronously: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the graph to handbrake mode, replaces its points with the first pedal of the first
        /// device profile, or leaves it empty when there is none, then wires the graph events. Each
        /// handler is removed before it is added, so calling this again does not double the
        /// handlers.
        /// </summary>
        private void InitializeBrakePedal()
        {
            BrakeGraph.setPedalType(ButtonDevice.PedalType.Handbrake, this);

            // Initialize chart points if needed
            if (BrakeGraph.CurvePoints == null)
            {
                BrakeGraph.CurvePoints = new ObservableCollection<PedalGraph.ChartPoints>();
            }
            else
            {
                BrakeGraph.CurvePoints.Clear();
            }

            // Load existing points from device if available
            if (_handbrakeProfile != null && _handbrakeProfile.Any())
            {
                var profile = _handbrakeProfile.First();
                if (profile.Pedals != null && profile.Pedals.Count > 0)
                {
                    var pedal = profile.Pedals[0];
                    if (pedal.chartPoints != null)
                    {
                        for (int j = 0; j < pedal.chartPoints.Count; j++)
                        {
                            var chartPoint = new PedalGraph.ChartPoints(
                                pedal.chartPoints[j].X,
                                pedal.chartPoints[j].Y
                            );
                            BrakeGraph.CurvePoints.Add(chartPoint);
                        }
                    }
                }
            }

            // Subscribe to events
            BrakeGraph.PedalPointsChanged -= PedalGraph_PointsChanged;
            BrakeGraph.PedalPresetChanged -= PedalGraph_PresetChanged;
            BrakeGraph.DzChanged -= PedalGraph_DzChanged;
            BrakeGraph.CalibrateClicked -= Calibrate_changed;

            BrakeGraph.PedalPointsChanged += PedalGraph_PointsChanged;
            BrakeGraph.PedalPresetChanged += PedalGraph_PresetChanged;
            BrakeGraph.DzChanged += PedalGraph_DzChanged;
            BrakeGraph.CalibrateClicked += Calibrate_changed;
        }


        /// <summary>
        /// Reads the selected profile back from its file by name instead of using the combobox
        /// object, so the file contents are what get applied. All pedals are drawn first, then each
        /// is sent to the device with a 100 ms pause between sends. It is also called with null
        /// arguments from DeleteSelectedProfile. If the file is missing, it logs and leaves
        /// _loadedProfile unchanged.
        /// </summary>
        private async void loadProfile_Click(object sender, RoutedEventArgs e)
        {
            if (loadProfileSelect.SelectedItem == null)
                return;
            // Get the name of the selected profile
            var selectedProfile = loadProfileSelect.SelectedItem as HandbrakeProfile;
            if (selectedProfile == null)
                return;
            
            string profileName = selectedProfile.ProfileName;
            // Construct the full file path
            string filePath = Path.Combine(ProfilePath, profileName + ".json");
            try
            {
                if (!File.Exists(filePath))
                {
                    Logging.Error($"Profile file not found: {filePath}");
                    return;
                }
                string jsonContent = File.ReadAllText(filePath);
                var loadedProfile = JObject.Parse(jsonContent).ToObject<HandbrakeProfile>();
                
                if (loadedProfile?.Pedals != null)
                {
                    foreach (var pedal in loadedProfile.Pedals)
                    {
                        UpdatePedalGraph(pedal);
                    }
                    
                    foreach (var pedal in loadedProfile.Pedals)
                    {
                        ApplyPedalToDevice(pedal);
                        await Task.Delay(100); // Small delay between pedals
                    }
                }
                
                // From here on, Save writes back to the file that was just loaded.
                _loadedProfile = loadedProfile;
                notSaved.Visibility = Visibility.Hidden;
                Logging.Info($"Profile loaded: {profileName}");
            }
            catch (Exception ex)
            {
                Logging.Error($"Error loading profile {profileName}: {ex.Message}");
            }
        }
        /// <summary>
        /// Maps the pedal name, compared case-insensitively, to its graph; only "handbrake" has
        /// one, and other names are logged and skipped. The target graph's points are replaced, not
        /// merged.
        /// </summary>
        private void UpdatePedalGraph(Classes.Pedal pedal)
        {
            PedalGraph targetGraph = null;
            switch (pedal.PedalName.ToLower())
            {
                case "handbrake":
                    targetGraph = BrakeGraph;
                    break;
                default:
                    Logging.Error($"Unknown pedal type: {pedal.PedalName}");
                    return;
            }
            // Clear existing points
            if (targetGraph.CurvePoints == null)
            {
                targetGraph.CurvePoints = new ObservableCollection<PedalGraph.ChartPoints>();
            }
            targetGraph.CurvePoints.Clear();
            
            // Add new points
            if (pedal.chartPoints != null)
            {
                foreach (var point in pedal.chartPoints)
                {
                    targetGraph.CurvePoints.Add(new PedalGraph.ChartPoints(point.X, point.Y));
                }
            }
        }

        /// <summary>
        /// Enum.TryParse is called with ignoreCase true, so the lowercase "handbrake" written by
        /// doSaveProfile maps to PedalType.Handbrake. Points are copied into PedalGraph.ChartPoints
        /// for the device call. Any exception, such as one from a null point list, is logged and
        /// not rethrown.
        /// </summary>
        private void ApplyPedalToDevice(Classes.Pedal pedal)
        {
            try
            {
                if (Enum.TryParse(pedal.PedalName, true, out ButtonDevice.PedalType pedalType))
                {
                    var points = pedal.chartPoints.Select(p => new PedalGraph.ChartPoints(p.X, p.Y)).ToList();
                    ActiveDevice.SetPedalProfile(pedalType, points);
                }
                else
                {
                    Logging.Error($"Failed to parse pedal type: {pedal.PedalName}");
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Error applying pedal profile to device: {ex.Message}");
            }
        }
        /// <summary>
        /// Manual curve edits go straight to the device, and the curve is marked unsaved.
        /// </summary>
        private void PedalGraph_PointsChanged(object? sender, PedalGraphEventArgs e)
        {
            // Handle points changed event (user edited curve points manually)
            var pedalType = e.PedalType;
            var points = e.Points;
            
            Logging.Info($"Pedal points changed for {pedalType} pedal");
            ActiveDevice.SetPedalProfile(pedalType, points);
            notSaved.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The device builds the preset curve and returns it. The graph is redrawn from the
        /// returned points, so it shows the curve the device reported and not the points sent.
        /// </summary>
        private async void PedalGraph_PresetChanged(object? sender, PedalPresetEventArgs e)
        {
            // Handle preset changed event (user selected a different curve preset)
            var pedalType = e.PedalType;
            var presetType = e.PresetType;
            var points = e.Points;
            
            Logging.Info($"Preset changed for {pedalType} pedal to {presetType}");
            
            var newCurve = await ActiveDevice.SetPedalPreset(pedalType, points, presetType);
            applyNewCurveToGraph(newCurve, pedalType);
            notSaved.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Works like the preset handler, using bottom and top dead-zone values. This handler
        /// leaves notSaved unchanged.
        /// </summary>
        private async void PedalGraph_DzChanged(object? sender, DeadZoneEventArgs e)
        {
            var pedalType = e.PedalType;
            var points = e.Points;
            var dzBottom = e.DzBottom;
            var dzTop = e.DzTop;
            var newCurve = await ActiveDevice.SetPedalDeadZones(pedalType, points, dzBottom, dzTop);
            applyNewCurveToGraph(newCurve, pedalType);
        }

        /// <summary>
        /// Forwards the calibrate on/off flag to the device and records it so the readout switches
        /// between the raw value and the percentage.
        /// </summary>
        private void Calibrate_changed(object? sender, CalibrateEventArgs e)
        {
            ActiveDevice.ButtonDevice.CalibratePedal(e.PedalType, e.Calibrate);
            _isCalibrating = e.Calibrate;
        }
        /// <summary>
        /// Only handbrake curves are drawn; other pedal types are ignored. The points are copied
        /// into new ChartPoints objects.
        /// </summary>
        private void applyNewCurveToGraph(List<PedalGraph.ChartPoints> newCurve, ButtonDevice.PedalType pedalType)
        {
            if (pedalType == ButtonDevice.PedalType.Handbrake)
            {
                BrakeGraph.CurvePoints.Clear();
                for (int i = 0; i < newCurve.Count; i++)
                {
                    BrakeGraph.CurvePoints.Add(new PedalGraph.ChartPoints(newCurve[i].X, newCurve[i].Y));
                }
            }
        }

        /// <summary>
        /// With no profile loaded, this becomes Save As. Otherwise it overwrites
        /// "&lt;ProfileName&gt;.json", asking first if the file exists. ShowDialog blocks until Yes
        /// or No closes the modal, and the flag is captured by the button lambdas. Closing the
        /// modal any other way leaves shouldOverwrite false and cancels the save.
        /// </summary>
        private async void saveProfile_Click(object sender, RoutedEventArgs e)
        {
            if (_loadedProfile == null)
            {
                SaveProfileAs(sender, e);
                return;
            }
            string saveName = _loadedProfile.ProfileName;
            string filePath = Path.Combine(ProfilePath, saveName + ".json");

            if(File.Exists(filePath))
            {
                // Create custom modal for profile overwrite confirmation
                var confirmModal = new Modals();
                confirmModal.popupTitle.Text = "Profile Already Exists";
                
                confirmModal.popupContainer.Width = 450;
                confirmModal.popupContainer.Height = 250;

                var confirmText = new TextBlock
                {
                    Text = $"A profile with the name '{saveName}' already exists.\n\nDo you want to overwrite it?",
                    Style = (Style)FindResource("FontStyleDark"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 20, 0, 20)
                };
                confirmModal.popupContent.Children.Add(confirmText);

                // Hide OK button from base Modals class
                confirmModal.button.Visibility = Visibility.Collapsed;

                // Create button panel
                var mainGrid = (confirmModal.popupContainer.Child as Grid);
                // The Yes/No row is placed in row 2 of the modal's grid, in place of the hidden
                // default button.
                var yesButton = ModalButtons.Primary("Yes");
                var noButton = ModalButtons.Secondary("No");
                var buttonPanel = ModalButtons.Row(noButton, yesButton);
                Grid.SetRow(buttonPanel, 2);
                mainGrid?.Children.Add(buttonPanel);

                bool shouldOverwrite = false;

                yesButton.Click += (s, a) =>
                {
                    shouldOverwrite = true;
                    confirmModal.Close();
                };

                noButton.Click += (s, a) =>
                {
                    shouldOverwrite = false;
                    confirmModal.Close();
                };

                confirmModal.Owner = Application.Current.MainWindow;
                confirmModal.ShowDialog();

                if (!shouldOverwrite)
                    return;
            }

            await doSaveProfile();
        }

        /// <summary>
        /// Requires _loadedProfile to be non-null; both callers ensure this. It builds a new
        /// profile from the graph's current points rather than from _loadedProfile.Pedals and
        /// writes it as JSON. It then makes sure the combobox has an entry with that name and
        /// selects it. Returns false and logs if building or writing throws.
        /// </summary>
        private async Task<bool> doSaveProfile()
        {
            string saveName = _loadedProfile.ProfileName;
            string filePath = Path.Combine(ProfilePath, saveName + ".json");

            try
            {
                Directory.CreateDirectory(ProfilePath); // Ensure directory exists

                // Create a new profile with current points
                var newProfile = new HandbrakeProfile
                {
                    ProfileName = saveName, // Store the profile name
                    Pedals = new List<Classes.Pedal>()
                };

                // Add just the brake pedal
                var brakePedal = new Classes.Pedal
                {
                    PedalName = ButtonDevice.PedalType.Handbrake.ToString().ToLower(),
                    chartPoints = BrakeGraph.CurvePoints.Select(p => new ChartPoints { X = p.X, Y = p.Y }).ToList()
                };
                newProfile.Pedals.Add(brakePedal);

                // Convert the profile object to JSON
                dynamic json = JObject.FromObject(newProfile);

                // Save JSON to file
                File.WriteAllText(filePath, json.ToString());
                // Hidden only after the write succeeds; a failed write leaves the indicator
                // unchanged.
                notSaved.Visibility = Visibility.Hidden;
                
                // Reload the saved profile and select it
                var savedProfile = new HandbrakeProfile 
                { 
                    ProfileName = saveName,
                    IsProtected = saveName == "XB1 Handbrake"
                };
                
                // Find existing profile in the list or add new one
                HandbrakeProfile existingProfile = null;
                // Matched by name, first hit. An existing entry is reused as it is, which is
                // enough because loading always re-reads the file.
                foreach (var item in loadProfileSelect.Items)
                {
                    if (item is HandbrakeProfile profile && profile.ProfileName == saveName)
                    {
                        existingProfile = profile;
                        break;
                    }
                }
                
                if (existingProfile == null)
                {
                    // Create a new profile with the points we just saved
                    try
                    {
                        // Read the JSON file we just saved to create a proper profile object
                        string profileJson = File.ReadAllText(filePath);
                        // Re-reading the file just written gives the new entry the same shape as
                        // the profiles loaded at startup.
                        savedProfile = JObject.Parse(profileJson).ToObject<HandbrakeProfile>();
                        if (savedProfile.ProfileName == "XB1 Handbrake")
                        {
                            savedProfile.IsProtected = true;
                        }
                        loadProfileSelect.Items.Add(savedProfile);
                    }
                    catch (Exception profileEx)
                    {
                        Logging.Error($"Error reloading saved profile: {profileEx.Message}");
                    }
                }
                else
                {
                    savedProfile = existingProfile;
                }
                
                loadProfileSelect.SelectedItem = savedProfile;
                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"Failed to save pedal profile: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Builds the name dialog. The children must stay in the order prompt [0], name box [1],
        /// error text [2], because SaveNewProfile reads them by index. The default name is "New
        /// Profile" right after NewProfile; otherwise it is the selected profile's name.
        /// </summary>
        private void SaveProfileAs(object sender, RoutedEventArgs e)
        {
            saveAs = new Modals();
            saveAs.popupTitle.Text = "Save handbrake profile";
            
            saveAs.popupContainer.Width = 300;
            saveAs.popupContainer.Height = 250;
            
            var profileNameText = new TextBlock
            {
                Text = "Enter the name of the profile."
            };
            profileNameText.Style = (Style)FindResource("FontStyleDark");
            saveAs.popupContent.Children.Add(profileNameText);
            
            var nameTextBox = new Wpf.Ui.Controls.TextBox();
            nameTextBox.PlaceholderText = "Profile name";
            
            // Set default value based on whether user is saving a "New Profile" or an existing profile
            if (_loadedProfile != null && _loadedProfile.ProfileName == "New Profile")
            {
                nameTextBox.Text = "New Profile";
            }
            else
            {
                // Get profile name from combobox
                if (loadProfileSelect.SelectedItem != null)
                {
                    var selectedProfile = loadProfileSelect.SelectedItem as HandbrakeProfile;
                    nameTextBox.Text = selectedProfile?.ProfileName ?? "New Profile";
                }
                else
                {
                    nameTextBox.Text = "New Profile";
                }
            }

            nameTextBox.MinWidth = 270;
            nameTextBox.HorizontalAlignment = HorizontalAlignment.Left; // don't stretch to fill width
            nameTextBox.Margin = new Thickness(0, 30, 0, 0);
            saveAs.popupContent.Children.Add(nameTextBox);
            
            var faultTextBlock = new TextBlock
            {
                Text = "Please enter a profile name."
            };
            faultTextBlock.Style = (Style)FindResource("FontStyleDark");
            // Use error color from theme resources
            faultTextBlock.Foreground = (Brush)Application.Current.FindResource("ModalErrorTextBrush");
            faultTextBlock.Visibility = Visibility.Collapsed;
            saveAs.popupContent.Children.Add(faultTextBlock);

            saveAs.button.Content = "Save";
            // Handler is attached to PreviewMouseDown, so it runs on the mouse press before the
            // button's own click handling.
            saveAs.button.PreviewMouseDown += (s, args) => SaveNewProfile(s, args, saveAs);
            saveAs.Owner = Application.Current.MainWindow;
            saveAs.ShowDialog();
        }

        private void saveNewProfile(object sender, RoutedEventArgs e, popup save)
        {
            save.Close();
            doSaveProfile();
        }

        /// <summary>
        /// Creates a placeholder profile with no pedals, resets the graph to a straight line and
        /// opens Save As. If the dialog is dismissed, the placeholder stays loaded, so a later Save
        /// writes "New Profile.json".
        /// </summary>
        private void NewProfile(object sender, RoutedEventArgs e)
        {
            _loadedProfile = new HandbrakeProfile()
            {
                ProfileName = "New Profile",
                Pedals = new()
            };
            ResetGraphToDefault();
            SaveProfileAs(sender, e);
        }

        /// <summary>
        /// Builds five points (0,0),(25,25),(50,50),(75,75),(100,100), a straight
        /// output-equals-input line, and marks the curve unsaved. This method itself sends nothing
        /// to the device.
        /// </summary>
        private void ResetGraphToDefault()
        {
            // Create a linear curve from 0,0 to 100,100
            var curvePoints = new ObservableCollection<PedalGraph.ChartPoints>();
            
            for (int i = 0; i <= 4; i++)
            {
                int value = i * 25; // 0, 25, 50, 75, 100
                curvePoints.Add(new PedalGraph.ChartPoints(value, value));
            }

            // Update graph
            BrakeGraph.CurvePoints.Clear();
            foreach (var point in curvePoints)
                BrakeGraph.CurvePoints.Add(point);
                
            // Mark the curve as not saved
            notSaved.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The reserved default profile is refused before any confirmation; the name check here
        /// ignores case. Other profiles are deleted only after the same blocking Yes/No modal used
        /// for overwrites.
        /// </summary>
        private void DeleteProfile(object sender, RoutedEventArgs e)
        {
            if (loadProfileSelect.SelectedItem == null)
                return;

            var selectedProfile = loadProfileSelect.SelectedItem as HandbrakeProfile;
            if (selectedProfile == null)
                return;

            string profileName = selectedProfile.ProfileName;
            
            // Check if profile is protected
            if (profileName.Equals("XB1 Handbrake", StringComparison.OrdinalIgnoreCase))
            {
                var protectedModal = new Modals();
                protectedModal.popupTitle.Text = "Cannot Delete Default Profile";
                
                protectedModal.popupContainer.Width = 450;
                protectedModal.popupContainer.Height = 250;

                var protectedText = new TextBlock
                {
                    Text = $"The 'XB1 Handbrake' profile is protected and cannot be deleted.",
                    Style = (Style)FindResource("FontStyleDark"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 20, 0, 20)
                };
                protectedModal.popupContent.Children.Add(protectedText);

                protectedModal.button.Content = "OK";
                protectedModal.button.Click += (s, args) => protectedModal.Close();
                protectedModal.Owner = Application.Current.MainWindow;
                protectedModal.ShowDialog();
                return;
            }

            // Create custom modal instead of system MessageBox
            var confirmModal = new Modals();
            confirmModal.popupTitle.Text = "Delete Profile";
            
            confirmModal.popupContainer.Width = 450;
            confirmModal.popupContainer.Height = 250;

            var confirmText = new TextBlock
            {
                Text = $"Are you sure you want to delete the profile '{profileName}'?\n\nThis action cannot be undone.",
                Style = (Style)FindResource("FontStyleDark"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 20, 0, 20)
            };
            confirmModal.popupContent.Children.Add(confirmText);

            // Hide OK button from base Modals class
            confirmModal.button.Visibility = Visibility.Collapsed;

            // Create button panel
            var mainGrid = (confirmModal.popupContainer.Child as Grid);
            var yesButton = ModalButtons.Primary("Yes");
            var noButton = ModalButtons.Secondary("No");
            var buttonPanel = ModalButtons.Row(noButton, yesButton);
            Grid.SetRow(buttonPanel, 2);
            mainGrid?.Children.Add(buttonPanel);

            bool shouldDelete = false;

            yesButton.Click += (s, a) =>
            {
                shouldDelete = true;
                confirmModal.Close();
            };

            noButton.Click += (s, a) =>
            {
                shouldDelete = false;
                confirmModal.Close();
            };

            confirmModal.Owner = Application.Current.MainWindow;
            confirmModal.ShowDialog();

            if (shouldDelete)
            {
                DeleteSelectedProfile(profileName);
            }
        }

        /// <summary>
        /// Deletes the file, removes the first combobox entry with that name, then picks a
        /// fallback. Example: deleting a user profile while the reserved one exists selects the
        /// reserved one and loads it onto the graph and device. Without it, the first remaining
        /// item is selected but not loaded. With nothing left, the graph resets to a straight line
        /// and is marked unsaved.
        /// </summary>
        private void DeleteSelectedProfile(string profileName)
        {
            try
            {
                // Construct the full file path
                string filePath = Path.Combine(ProfilePath, profileName + ".json");
                
                // Delete the physical file if it exists
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    Logging.Info($"Deleted profile file: {filePath}");
                }

                // Remove from combobox
                HandbrakeProfile profileToRemove = null;
                foreach (var item in loadProfileSelect.Items)
                {
                    if (item is HandbrakeProfile profile && profile.ProfileName == profileName)
                    {
                        profileToRemove = profile;
                        break;
                    }
                }

                if (profileToRemove != null)
                {
                    loadProfileSelect.Items.Remove(profileToRemove);
                }

                // Select the fallback profile FIRST
                // Try to select the default "XB1 Handbrake" profile
                HandbrakeProfile fallbackProfile = null;
                foreach (var item in loadProfileSelect.Items)
                {
                    if (item is HandbrakeProfile profile && profile.ProfileName == "XB1 Handbrake")
                    {
                        fallbackProfile = profile;
                        break;
                    }
                }

                // Select fallback profile (triggers SelectionChanged event)
                if (fallbackProfile != null)
                {
                    // Selecting alone does not apply the profile, so the load handler is called
                    // directly to redraw the curve and write it to the device.
                    loadProfileSelect.SelectedItem = fallbackProfile;
                    // Manually trigger loadProfile_Click to apply the profile values and draw the curve
                    this.loadProfile_Click(null, null);
                }
                else if (loadProfileSelect.Items.Count > 0)
                {
                    // If default profile doesn't exist, select first available profile
                    loadProfileSelect.SelectedIndex = 0;
                }
                else
                {
                    // No profiles left - clear selection and reset to default
                    loadProfileSelect.SelectedItem = null;
                    ResetGraphToDefault();
                }

                Logging.Info($"Deleted handbrake profile: {profileName}");
            }
            catch (Exception ex)
            {
                Logging.Error($"Error deleting handbrake profile: {ex.Message}");
            }
        }


        /// <summary>
        /// Reads the trimmed name from the dialog's children by index. An empty or whitespace name
        /// shows the error text and keeps the dialog open. An existing file needs confirmation. The
        /// name is written into _loadedProfile before saving, so doSaveProfile, which takes its
        /// file name from it, writes the new file. The dialog is closed before the save runs.
        /// </summary>
        private async void SaveNewProfile(object sender, RoutedEventArgs e, Modals save)
        {
            string profileName = (save.popupContent.Children[1] as Wpf.Ui.Controls.TextBox)?.Text?.Trim();
            var faultTextBlock = save.popupContent.Children[2] as TextBlock;

            if (string.IsNullOrWhiteSpace(profileName))
            {
                faultTextBlock.Text = "Please enter a profile name.";
                faultTextBlock.Visibility = Visibility.Visible;
                return;
            }

            // The trimmed name is used directly as the file name inside the profile folder.
            string profilePath = Path.Combine(ProfilePath, profileName + ".json");

            if (File.Exists(profilePath))
            {
                // Create custom modal for profile overwrite confirmation
                var confirmModal = new Modals();
                confirmModal.popupTitle.Text = "Profile Already Exists";
                
                confirmModal.popupContainer.Width = 450;
                confirmModal.popupContainer.Height = 250;

                var confirmText = new TextBlock
                {
                    Text = $"A profile with the name '{profileName}' already exists.\n\nDo you want to overwrite it?",
                    Style = (Style)FindResource("FontStyleDark"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 20, 0, 20)
                };
                confirmModal.popupContent.Children.Add(confirmText);

                // Hide OK button from base Modals class
                confirmModal.button.Visibility = Visibility.Collapsed;

                // Create button panel
                var mainGrid = (confirmModal.popupContainer.Child as Grid);
                var yesButton = ModalButtons.Primary("Yes");
                var noButton = ModalButtons.Secondary("No");
                var buttonPanel = ModalButtons.Row(noButton, yesButton);
                Grid.SetRow(buttonPanel, 2);
                mainGrid?.Children.Add(buttonPanel);

                bool shouldOverwrite = false;

                yesButton.Click += (s, a) =>
                {
                    shouldOverwrite = true;
                    confirmModal.Close();
                };

                noButton.Click += (s, a) =>
                {
                    shouldOverwrite = false;
                    confirmModal.Close();
                };

                confirmModal.Owner = Application.Current.MainWindow;
                confirmModal.ShowDialog();

                if (!shouldOverwrite)
                    return;
            }

            faultTextBlock.Visibility = Visibility.Collapsed;
            // A minimal profile is enough here, because doSaveProfile takes only the name from it
            // and builds the pedal data from the graph.
            if (_loadedProfile == null)
                _loadedProfile = new HandbrakeProfile { Pedals = new() };
            _loadedProfile.ProfileName = profileName; // Set the new name before saving
            save.Close();
            
            await doSaveProfile();
            Logging.Info($"Saved handbrake profile as: {profileName}");
        }

        /// <summary>
        /// Closes the given dialog without saving anything.
        /// </summary>
        private void notSaveNewProfile(object sender, RoutedEventArgs e, popup save)
        {
            save.Close();
        }



        /// <summary>
        /// Polling runs on the thread pool. Each pass runs UpdateControllerStatus on a further pool
        /// task, then waits 10 ms, and the loop ends once _pageloaded is false. The method is async
        /// void, so callers continue immediately.
        /// </summary>
        public async void startConnection()
        {
            await Task.Run(async () =>
            {
                while (_pageloaded)
                {
                    await Task.Run(() => UpdateControllerStatus(ActiveDevice.ButtonDevice));
                    await Task.Delay(10);
                }
            });
        }

        /// <summary>
        /// Reads the Rx axis and scales it to a percentage, treating 65535 as full travel. Example:
        /// 32768 gives 32768/65535*100 = 50.0008, rounded to 50, and 65535 gives 100.
        /// Dispatcher.Invoke is synchronous, so each poll waits for the UI thread before the next
        /// delay. Exceptions are swallowed, so a failed read skips one update without ending the
        /// loop.
        /// </summary>
        private void UpdateControllerStatus(ButtonDevice controller)
        {
            try
            {
                // Get brake values
                int brakeValue = controller.GetAxisState(DirectInputManager.ControllerDevice.Axis.Rx);
                string brakeRawValue = controller.GetBrakeRawValue();
                // Math.Round with no mode rounds halves to even, so an exact .5 result goes to the
                // nearest even percent.
                int brakePercent = (int)Math.Round(brakeValue / 65535.0 * 100);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Update brake in UI - always show the controller's actual input position
                    BrakeGraph.PedalValue = brakeValue;
                    // Update the △ text with raw values when calibrating
                    if (_isCalibrating)
                    {
                        BrakeGraph.PedalRawValue = brakeRawValue + " %";
                    }
                    else
                    {
                        BrakeGraph.PedalRawValue = brakePercent.ToString() + " %";
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        
    }

}
