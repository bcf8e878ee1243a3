/*
 * Runs a 25-button grid box made of two USB parts, an LED device and a button device, and keeps
 * its setup in one ButtonboxProfile held in _config. The constructor loads that setup from the
 * page file, pads every per-page array to full size and builds the page map.
 * SearchForAvailableDevices finds both parts by their USB ids, and Initialise loads the LED
 * profiles, starts both parts and starts a polling loop. Every 20 ms that loop reads the device's
 * page and selected function, then turns the joystick state into press and release events that
 * drive the LED press effects. Profiles are applied, captured and compared through serializer
 * copies, and the active page for LED effects goes into the static LedProfile.CurrentPage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Views.Buttonbox;

namespace RaceDirector.Hardware.Miscellaneous
{
    /// <summary>
    /// The Alnonor DBX Dashboard Box: 25 buttons on a 5x5 grid, each with its LED, and an 8-LED ring
    /// around the rotary. Its setup (pages, labels, icons, functions, overlay) is one
    /// <see cref="ButtonboxProfile"/>, kept in the page file between runs and saved as named profiles
    /// through <see cref="ButtonboxProfileStore"/>; its LEDs run the LED profiles.
    /// </summary>
    internal class AlnonorButtonbox : GridDevice, ILedProfileDevice
    {
        /// <summary>
        /// LED count handed to the LED part, both when it is searched for and when it is made
        /// virtual.
        /// </summary>
        private const ushort NumLeds = 25;
        /// <summary>
        /// The button controller and the LED part are separate USB devices, and each is found by
        /// its own vendor and product pair.
        /// </summary>
        private const uint VidController = 0x04D8;
        private const uint PidController = 0xE46F;
        private const uint VidLed = 0x04D8;
        private const uint PidLed = 0xE46E;

        /// <summary>
        /// Fixed sizes that Normalize pads every per-page array to. The flat PageMapData holds page
        /// * 25 + button, so page index 1, button 3 is entry 28.
        /// </summary>
        internal const int ButtonCount = 25;
        internal const int PageSlots = 8;
        private const int RingLedCount = 8;
        /// <summary>
        /// Pause between polls, so there are at most about 50 readings a second.
        /// </summary>
        private const int ButtonPollMs = 20;

        /// <summary>Holding the overlay toggle button this long asks for the overlay editor instead.</summary>
        private const int OverlayEditHoldMs = 1000;

        /// <summary>
        /// Folder the LED profiles are loaded from in Initialise and reloadProfiles, and where
        /// ApplyLeds saves the selected profile.
        /// </summary>
        private static readonly string _ledProfilesPath =
            AppDomain.CurrentDomain.BaseDirectory + @"Settings\Dash\buttonboxrevlights";

        /// <summary>
        /// The working setup. It is always built fresh or made by Copy, so it never shares arrays
        /// with a profile a caller holds.
        /// </summary>
        private ButtonboxProfile _config;
        /// <summary>
        /// Built from _config.PageMapData by SetPageMap, which has to run each time _config is
        /// replaced.
        /// </summary>
        private int[,] _pageMap;
        private string _activeProfileName;
        private bool _profileDirty;
        /// <summary>
        /// 0 means the LED editor follows the device's page; 1-8 pins it to that page.
        /// </summary>
        private int _ledPageOverride;
        private int _currentPage = 1;
        private int _selectedFunction;
        private string[] _buttonLabels = new string[ButtonCount];
        /// <summary>
        /// Set once both parts are found, or once virtual parts are made. It lets
        /// SearchForAvailableDevices skip a new USB search while the device is available.
        /// </summary>
        private bool _deviceConfigured;

        /// <summary>
        /// Last seen state of each physical button, so events fire only when a state changes.
        /// </summary>
        private readonly bool[] _pressed = new bool[ButtonCount];
        /// <summary>
        /// Restarted when the overlay toggle button goes down and read when it comes up, to tell a
        /// tap from a hold.
        /// </summary>
        private readonly Stopwatch _togglePressedFor = new Stopwatch();
        private CancellationTokenSource _buttonPolling;

        public AlnonorButtonbox()
        {
            // Loaded here so AdvancedMode, PageMap and the other setup properties have a _config
            // before any device is found.
            LoadPageConfig();
        }

        public override string Name { get; set; } = "Alnonor DBX Dashboard Box";
        public override string FirmwareName { get; set; } = "buttonbox";
        public override string SideBarName { get; set; } = "Buttonbox";
        public override string ShortName { get; set; } = "Alnonor DBX Dashboard Box";
        public override string ImagePath { get; set; } = "/Assets/buttonbox_render.png";
        public override string IconPath { get; set; } = "/Assets/Icons/Normal/buttonbox.png";
        public override string BannerPath { get; set; } = "/Assets/banners/buttonbox_header.png";

        public override List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }

        public virtual LedDevice LedDevice { get; set; }

        public virtual ButtonDevice ButtonDevice { get; set; }

        protected override IDeviceComponent[] DeviceComponents => new IDeviceComponent[] { LedDevice, ButtonDevice };

        public override List<TabItem> GetDeviceTabs() => new List<TabItem>
        {
            new TabItem { Header = "LEDs", Content = new Buttonbox_leds(this) },
            new TabItem { Header = "Support", Content = new Buttonbox_support() }
        };

        #region Events

        /// <summary>A button (0-24, row by row) went down.</summary>
        public event Action<int> PhysicalButtonPressed;

        /// <summary>A button (0-24) came up.</summary>
        public event Action<int> PhysicalButtonReleased;

        /// <summary>The overlay toggle button was pressed briefly.</summary>
        public event Action OverlayTogglePressed;

        /// <summary>The overlay toggle button was held: open the overlay's editor.</summary>
        public event Action OverlayEditRequested;

        #endregion

        #region Setup

        /// <summary>Whether the buttons are mapped per page (<see cref="PageMap"/>) instead of one joystick button each.</summary>
        public bool AdvancedMode => _config.AdvancedMode;

        /// <summary>The profile the setup was last loaded from or saved as; null for none.</summary>
        public string ActiveProfileName
        {
            get => _activeProfileName;
            set => SetField(ref _activeProfileName, value);
        }

        /// <summary>Whether the setup changed since it was loaded or saved.</summary>
        public bool ProfileDirty
        {
            get => _profileDirty;
            set => SetField(ref _profileDirty, value);
        }

        /// <summary>The page the LED editor shows (1-8), 0 to follow the device's own page.</summary>
        public int LedPageOverride
        {
            get => _ledPageOverride;
            set
            {
                // The LED page is recomputed only when SetField reports a real change.
                if (SetField(ref _ledPageOverride, value)) UpdateLedPage();
            }
        }

        /// <summary>The page the device is on, 1-8.</summary>
        public int CurrentPage
        {
            get => _currentPage;
            set
            {
                if (!SetField(ref _currentPage, value)) return;
                // While the LED editor shows a page, it follows the device to its new one.
                if (_ledPageOverride > 0) LedPageOverride = value;
                // Runs even without an override, because in advanced mode the LED page follows the
                // device's page.
                UpdateLedPage();
            }
        }

        public int PageCount => _config.PageCount;

        public string[] PageNames => _config.PageNames;

        /// <summary>The joystick button (1-based, 0 for none) of each page (0-7) and button (0-24).</summary>
        public int[,] PageMap => _pageMap;

        /// <summary>The user's label per page and button.</summary>
        public string[][] UserButtonLabels => _config.PageButtonLabels;

        /// <summary>The user's icon key per page and button.</summary>
        public string[][] UserButtonIcons => _config.PageButtonIcons;

        /// <summary>What the LED page writes on the buttons (the joystick numbers of the shown page).</summary>
        public string[] ButtonLabels
        {
            get => _buttonLabels;
            set => SetField(ref _buttonLabels, value);
        }

        public IReadOnlyList<ButtonboxCustomIcon> CustomIcons => ButtonboxIconStore.Icons;

        public bool FunctionSelectActive => _config.FunctionSelectEnabled && _config.FunctionCount > 1;

        public int SelectedFunction
        {
            get => _selectedFunction;
            set => SetField(ref _selectedFunction, value);
        }

        public bool OverlayEnabled => _config.OverlayEnabled;

        public bool OverlayVisible
        {
            get => _config.OverlayVisible;
            set
            {
                // Writes straight into _config, so the value goes into the page file and captured
                // profiles the next time they are saved.
                if (_config.OverlayVisible == value) return;
                _config.OverlayVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The overlay geometry setters write into _config but raise no change notification and
        /// leave ProfileDirty alone.
        /// </summary>
        public double OverlayLeft
        {
            get => _config.OverlayLeft;
            set => _config.OverlayLeft = value;
        }

        public double OverlayTop
        {
            get => _config.OverlayTop;
            set => _config.OverlayTop = value;
        }

        public double OverlayWidth
        {
            get => _config.OverlayWidth;
            set => _config.OverlayWidth = value;
        }

        public double OverlayHeight
        {
            get => _config.OverlayHeight;
            set => _config.OverlayHeight = value;
        }

        public double OverlayOpacity => _config.OverlayOpacity;

        public bool OverlayShowLabels => _config.OverlayShowLabels;

        /// <summary>The page's name, null when it has none.</summary>
        public string GetPageName(int pageIdx) =>
            pageIdx >= 0 && pageIdx < PageSlots && !string.IsNullOrWhiteSpace(_config.PageNames[pageIdx])
                ? _config.PageNames[pageIdx]
                : null;

        /// <summary>
        /// Fallback chain: the page's own colour, then the fixed page LED colour, then blue. An
        /// index outside 0-7 or a string ParseColor rejects counts as missing, so index 9 goes
        /// straight to the fixed colour.
        /// </summary>
        public Color GetPageColor(int pageIdx) =>
            ParseColor(pageIdx >= 0 && pageIdx < PageSlots ? _config.PageColors[pageIdx] : null)
            ?? ParseColor(_config.PageLedFixedColor)
            ?? Color.FromRgb(0, 0, 255);

        /// <summary>The ring LED's colour that shows the page: the page's colour or the one fixed colour.</summary>
        public Color GetPageLedColor(int pageIdx) =>
            _config.PageLedUsePageColors ? GetPageColor(pageIdx) : ParseColor(_config.PageLedFixedColor) ?? Color.FromRgb(0, 0, 255);

        /// <summary>
        /// White when the function has no colour entry, its index is out of range, or its colour
        /// string does not parse.
        /// </summary>
        public Color GetFunctionColor(int function) =>
            ParseColor(_config.FunctionColors != null && function >= 0 && function < _config.FunctionColors.Length
                ? _config.FunctionColors[function] : null) ?? Color.FromRgb(255, 255, 255);

        /// <summary>
        /// An unnamed function 0 shows as "Function 1", because the fallback name is one-based.
        /// </summary>
        public string GetFunctionDisplayName(int function) =>
            _config.FunctionNames != null && function >= 0 && function < _config.FunctionNames.Length
            && !string.IsNullOrWhiteSpace(_config.FunctionNames[function])
                ? _config.FunctionNames[function]
                : $"Function {function + 1}";

        /// <summary>The rotary ring while function select is on: the selected function's LED in its colour.</summary>
        public Color?[] GetFunctionRingFrame()
        {
            if (!FunctionSelectActive) return null;

            var ring = new Color?[RingLedCount];
            // The double modulo keeps the ring index in 0-7 for any function number: -1 gives ((-1
            // % 8) + 8) % 8 = 7, and 10 gives 2. Every other entry stays null.
            ring[((_selectedFunction % RingLedCount) + RingLedCount) % RingLedCount] = GetFunctionColor(_selectedFunction);
            return ring;
        }

        /// <summary>
        /// Matches when the button index is the configured one and the toggle is set for all pages
        /// or for this page index.
        /// </summary>
        public bool IsOverlayToggleButton(int pageIdx, int buttonIdx) =>
            _config.OverlayToggleButton == buttonIdx
            && (_config.OverlayToggleAllPages || _config.OverlayTogglePage == pageIdx);

        public void SetUserButtonLabel(int pageIdx, int buttonIdx, string label)
        {
            // Both indices must lie in 0-7 and 0-24, the sizes Normalize gives the arrays. An
            // unchanged label leaves ProfileDirty as it is.
            if (_config.PageButtonLabels[pageIdx][buttonIdx] == label) return;
            _config.PageButtonLabels[pageIdx][buttonIdx] = label;
            ProfileDirty = true;
            OnPropertyChanged(nameof(UserButtonLabels));
        }

        public void SetUserButtonIcon(int pageIdx, int buttonIdx, string iconKey)
        {
            if (_config.PageButtonIcons[pageIdx][buttonIdx] == iconKey) return;
            _config.PageButtonIcons[pageIdx][buttonIdx] = iconKey;
            ProfileDirty = true;
            OnPropertyChanged(nameof(UserButtonIcons));
        }

        #endregion

        #region Custom icons

        /// <summary>Adds named PNGs (Base64) to the icon library; returns their keys.</summary>
        public List<string> AddCustomIcons(IEnumerable<KeyValuePair<string, string>> namedPngs, string category) =>
            ButtonboxIconStore.AddRange(namedPngs, category);

        public int MoveCustomIcons(ICollection<string> keys, string category) =>
            ButtonboxIconStore.SetCategory(keys, category);

        /// <summary>Deletes icons from the library and clears them off every page.</summary>
        public void RemoveCustomIcons(ICollection<string> keys)
        {
            ButtonboxIconStore.Remove(keys);
            // The removed keys' Contains serves as the test for which icon keys to clear from the
            // pages.
            ClearIcons(keys.Contains);
        }

        public void RemoveAllCustomIcons()
        {
            ButtonboxIconStore.Clear();
            // Clears from the pages only the keys the library counts as custom; other icon keys
            // stay.
            ClearIcons(ButtonboxIconLibrary.IsCustomKey);
        }

        private void ClearIcons(Func<string, bool> removed)
        {
            // ProfileDirty and the change notification follow only if at least one page slot was
            // cleared.
            bool changed = false;
            foreach (string[] page in _config.PageButtonIcons)
                for (int i = 0; i < page.Length; i++)
                {
                    if (page[i] == null || !removed(page[i])) continue;
                    page[i] = null;
                    changed = true;
                }

            if (!changed) return;
            ProfileDirty = true;
            OnPropertyChanged(nameof(UserButtonIcons));
        }

        #endregion

        #region Profiles

        /// <summary>
        /// The whole setup as a profile named <paramref name="name"/>, with the custom icons it uses and,
        /// while the device is connected, its LEDs.
        /// </summary>
        public ButtonboxProfile CaptureProfile(string name)
        {
            // Works on a copy, so naming it and adding icons or LEDs never touches _config.
            ButtonboxProfile profile = Copy(_config);
            profile.ProfileName = name;
            // Collects the custom icon keys used on any page, so the profile carries only the
            // icons it needs.
            List<string> customKeys = profile.PageButtonIcons.SelectMany(page => page).Where(ButtonboxIconLibrary.IsCustomKey).ToList();
            if (customKeys.Count > 0) profile.CustomIcons = ButtonboxIconStore.Referenced(customKeys);
            // LEDs are captured only while the device is connected.
            if (IsConnected) profile.Leds = CaptureLeds();
            return profile;
        }

        private LedProfile CaptureLeds() => ButtonboxProfileStore.CloneLeds(LedDevice?.SelectedLedProfile);

        /// <summary>Whether the setup is the one <paramref name="profile"/> holds (its name, LEDs and icons aside).</summary>
        public bool MatchesProfile(ButtonboxProfile profile)
        {
            if (profile == null) return false;

            // Both sides go through Copy, so both have their arrays padded to full size. The name,
            // LEDs and icons are cleared on their side, and the serialized texts are then
            // compared.
            ButtonboxProfile theirs = Copy(profile);
            theirs.ProfileName = null;
            theirs.Leds = null;
            theirs.CustomIcons = null;
            return ButtonboxProfileStore.Serialize(theirs) == ButtonboxProfileStore.Serialize(Copy(_config));
        }

        public ButtonboxProfile CreateDefaultProfile(string name)
        {
            // Normalize fills every per-page array at full size with default entries, so a new
            // profile has no mapped buttons, names or colours.
            var profile = new ButtonboxProfile { ProfileName = name };
            Normalize(profile);
            return profile;
        }

        /// <summary>Takes over the profile's setup, its icons and, when it has them and the device is connected, its LEDs.</summary>
        public Task ApplyProfile(ButtonboxProfile profile)
        {
            // _config keeps only the setup. The name goes to ActiveProfileName, the icons into the
            // icon store and the LEDs into the selected LED profile.
            _config = Copy(profile);
            _config.ProfileName = null;
            _config.Leds = null;
            _config.CustomIcons = null;
            // The page map has to be rebuilt before UpdateLedPage and the next HandleButtons read
            // it.
            SetPageMap();
            if (profile.CustomIcons != null) ButtonboxIconStore.Merge(profile.CustomIcons);
            // Profile LEDs are applied only while the device is connected; otherwise the current
            // LED profile stays.
            if (profile.Leds != null && IsConnected) ApplyLeds(profile.Leds);

            ActiveProfileName = profile.ProfileName;
            ProfileDirty = false;
            UpdateLedPage();
            // Some of these names are not properties of this class; they are raised as given, for
            // whoever listens under those names.
            foreach (string property in new[]
                     {
                         nameof(AdvancedMode), nameof(PageCount), nameof(PageNames), "PageColors", nameof(PageMap),
                         nameof(UserButtonLabels), nameof(UserButtonIcons), nameof(OverlayEnabled), "OverlayToggleButton",
                         "OverlayToggleAllPages", nameof(OverlayShowLabels), nameof(OverlayOpacity), "FunctionSelectEnabled",
                         "FunctionCount", "FunctionNames", "FunctionColors"
                     })
                OnPropertyChanged(property);

            // Writes the page file, so the applied setup and its profile name are loaded again on
            // the next run.
            SavePageConfigToFile();
            return Task.CompletedTask;
        }

        /// <summary>Puts the profile's LED effects into the selected LED profile and saves that.</summary>
        private void ApplyLeds(LedProfile leds)
        {
            LedProfile selected = LedDevice?.SelectedLedProfile;
            if (selected == null) return;

            // Works on a clone, so the stored profile's effects are never shared with the running
            // LED profile.
            LedProfile copy = ButtonboxProfileStore.CloneLeds(leds);
            // Each effect with a binding gets its expression rebuilt from that binding before it
            // runs.
            foreach (var effect in copy.LedEffects.Where(effect => !string.IsNullOrWhiteSpace(effect.Binding)))
                effect.Expression = LedBindings.EvaluateExpression(effect.Binding);
            selected.LedEffects = copy.LedEffects;
            selected.brightness = copy.brightness;
            selected.ButtonboxPagesAssigned = copy.ButtonboxPagesAssigned;
            // The selected LED profile is saved to disk, then a new frame is forced so the LEDs
            // show the effects at once.
            LedProfileManager.SaveProfile(selected, _ledProfilesPath);
            LedDevice.ForceFrameUpdate();
        }

        /// <summary>Keeps the setup and the active profile's name in the page file.</summary>
        public void SavePageConfigToFile()
        {
            try
            {
                ButtonboxPaths.EnsureDataFolder();
                // The page file carries the active profile's name inside the profile, and
                // LoadPageConfig takes it back out.
                ButtonboxProfile page = Copy(_config);
                page.ProfileName = _activeProfileName;
                File.WriteAllText(ButtonboxPaths.PageStateFile, ButtonboxProfileStore.Serialize(page));
            }
            catch (Exception ex)
            {
                Logging.Error("Buttonbox: Error writing the page file: " + ex.Message);
            }
        }

        private void LoadPageConfig()
        {
            // Starts from the default setup, so a missing, unreadable or empty page file still
            // leaves a usable _config.
            _config = CreateDefaultProfile(null);
            try
            {
                ButtonboxPaths.EnsureDataFolder();
                if (File.Exists(ButtonboxPaths.PageStateFile))
                {
                    ButtonboxProfile page = ButtonboxProfileStore.Deserialize(File.ReadAllText(ButtonboxPaths.PageStateFile));
                    // A file that deserializes to null keeps the default setup and no active
                    // profile name.
                    if (page != null)
                    {
                        _activeProfileName = page.ProfileName;
                        page.ProfileName = null;
                        Normalize(page);
                        _config = page;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Buttonbox: Error reading the page file: " + ex.Message);
            }
            // The page map is built in every case, including after a read error.
            SetPageMap();
        }

        /// <summary>A deep copy through the store's serializer, with every per-page array at full size.</summary>
        private static ButtonboxProfile Copy(ButtonboxProfile profile)
        {
            // Serializing and deserializing gives a deep copy, and Normalize then sizes its
            // arrays.
            ButtonboxProfile copy = ButtonboxProfileStore.Deserialize(ButtonboxProfileStore.Serialize(profile));
            Normalize(copy);
            return copy;
        }

        private static void Normalize(ButtonboxProfile profile)
        {
            // The flat map holds 8 × 25 = 200 joystick numbers.
            profile.PageMapData = Resize(profile.PageMapData, PageSlots * ButtonCount);
            profile.PageNames = Resize(profile.PageNames, PageSlots);
            profile.PageColors = Resize(profile.PageColors, PageSlots);
            profile.ButtonLabels = Resize(profile.ButtonLabels, ButtonCount);
            profile.PageButtonLabels = Resize(profile.PageButtonLabels, PageSlots);
            profile.PageButtonIcons = Resize(profile.PageButtonIcons, PageSlots);
            for (int page = 0; page < PageSlots; page++)
            {
                profile.PageButtonLabels[page] = Resize(profile.PageButtonLabels[page], ButtonCount);
                profile.PageButtonIcons[page] = Resize(profile.PageButtonIcons[page], ButtonCount);
            }
        }

        private static T[] Resize<T>(T[] array, int length)
        {
            // An array of the right length is returned as it is, not copied. Any other array is
            // padded with defaults or cut short: 5 names become 8, the last three null.
            if (array != null && array.Length == length) return array;
            var resized = new T[length];
            if (array != null) Array.Copy(array, resized, Math.Min(array.Length, length));
            return resized;
        }

        private void SetPageMap()
        {
            // Unflattens PageMapData into [page, button] so HandleButtons can look up a joystick
            // number directly.
            _pageMap = new int[PageSlots, ButtonCount];
            for (int page = 0; page < PageSlots; page++)
                for (int button = 0; button < ButtonCount; button++)
                    _pageMap[page, button] = _config.PageMapData[page * ButtonCount + button];
        }

        private static Color? ParseColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            try
            {
                // ColorConverter takes strings such as "#FF0000" or colour names. A format error
                // gives null, so the callers' fallbacks apply.
                return (Color)ColorConverter.ConvertFromString(hex);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>The page the LED effects run on: the editor's page, else the device's (page 1 outside advanced mode).</summary>
        private void UpdateLedPage()
        {
            // Override 3 gives page 3. With no override in advanced mode, device page 5 gives 5;
            // outside advanced mode it is always 1.
            LedProfile.CurrentPage = _ledPageOverride > 0 ? _ledPageOverride : AdvancedMode ? _currentPage : 1;
        }

        #endregion

        #region Buttons

        /// <summary>
        /// Takes one reading of the joystick buttons and raises the press and release events for the
        /// physical buttons that changed. In advanced mode a button's joystick number comes from the
        /// current page's map. The overlay toggle button toggles the overlay when released, or asks
        /// for its editor when it was held.
        /// </summary>
        internal void HandleButtons(bool[] joystick)
        {
            // Clamps the device page into 1-8 and makes it zero-based, so a page of 0 reads map
            // page 0. Outside advanced mode, page index 0 is used.
            int page = AdvancedMode ? Math.Max(1, Math.Min(PageSlots, _currentPage)) - 1 : 0;
            for (int button = 0; button < ButtonCount; button++)
            {
                // In advanced mode, a map entry of 12 reads joystick[11]. An entry of 0, or one
                // beyond the reported buttons, leaves the button up.
                int number = AdvancedMode ? _pageMap[page, button] : button + 1;
                bool down = number > 0 && number <= joystick.Length && joystick[number - 1];
                // Nothing fires for a button whose state is the same as on the last reading.
                if (down == _pressed[button]) continue;

                _pressed[button] = down;
                bool toggle = OverlayEnabled && IsOverlayToggleButton(page, button);
                if (down)
                {
                    if (toggle) _togglePressedFor.Restart();
                    PhysicalButtonPressed?.Invoke(button);
                    continue;
                }

                // The release event is raised first. Only for the toggle button does the held time
                // then choose between the editor and a plain toggle.
                PhysicalButtonReleased?.Invoke(button);
                if (!toggle) continue;
                // A hold of 1000 ms or more asks for the editor; anything shorter toggles the
                // overlay.
                if (_togglePressedFor.ElapsedMilliseconds >= OverlayEditHoldMs) OverlayEditRequested?.Invoke();
                else OverlayTogglePressed?.Invoke();
            }
        }

        private void StartButtonPolling()
        {
            // Cancels any earlier loop, so only one polling loop runs.
            _buttonPolling?.Cancel();
            _buttonPolling = new CancellationTokenSource();
            CancellationToken token = _buttonPolling.Token;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Reads the device's page before the buttons, so HandleButtons maps them
                        // with the current page.
                        ReadDeviceState();
                        // Without a button part the array is empty, so every button reads as up
                        // and any held button gets its release.
                        HandleButtons(ButtonDevice?.GetButtonsState() ?? Array.Empty<bool>());
                        await Task.Delay(ButtonPollMs, token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        Logging.Error("Buttonbox: Error reading the buttons: " + ex.Message);
                        // After any other error the loop waits a second and then keeps polling.
                        await Task.Delay(1000);
                    }
                }
            });
        }

        /// <summary>Starts the press and ripple effects of the LED page the device shows.</summary>
        private void TriggerPressEffects(int button)
        {
            // A press starts both press and ripple effects, but only press effects are sent the
            // release.
            foreach (LedEffect effect in PageEffects())
            {
                if (effect is ButtonboxPressEffect press) press.TriggerPress(button, LedDevice);
                else if (effect is ButtonboxRippleEffect ripple) ripple.TriggerPress(button, LedDevice);
            }
        }

        private void ReleasePressEffects(int button)
        {
            foreach (ButtonboxPressEffect press in PageEffects().OfType<ButtonboxPressEffect>())
                press.TriggerRelease(button, LedDevice);
        }

        private List<LedEffect> PageEffects()
        {
            // Uses the same static page UpdateLedPage sets. A page of 0 or less takes every
            // enabled effect, and an effect on page 0 runs on every page.
            int page = LedProfile.CurrentPage;
            return LedDevice?.SelectedLedProfile?.LedEffects?
                .Where(effect => effect.Enabled && (page <= 0 || effect.Page == 0 || effect.Page == page))
                .ToList() ?? new List<LedEffect>();
        }

        /// <summary>The page and the selected function the controller reports.</summary>
        private void ReadDeviceState()
        {
            DeviceProperties properties = ButtonDevice?.GetHidDevice()?.DeviceProperties;
            if (properties == null) return;

            // Only a page of 1-8 is taken over. The selected function is copied as reported.
            if (properties.CurrentPage >= 1 && properties.CurrentPage <= PageSlots) CurrentPage = properties.CurrentPage;
            SelectedFunction = properties.FunctionSelIndex;
        }

        #endregion

        #region Device

        public override async Task<bool> Initialise()
        {
            // Both parts must come from SearchForAvailableDevices or SwitchToVirtualMode first.
            if (LedDevice == null || ButtonDevice == null)
            {
                Logging.Error("Buttonbox: LedDevice or ButtonDevice is NULL during Initialise");
                return false;
            }

            try
            {
                LedDevice.ParentDevice = this;
                LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath);
                await LedDevice.Initialise();
                await ButtonDevice.Initialise();
                UpdateLedPage();

                // Removing before adding keeps a repeated Initialise from subscribing the handlers
                // twice.
                PhysicalButtonPressed -= TriggerPressEffects;
                PhysicalButtonPressed += TriggerPressEffects;
                PhysicalButtonReleased -= ReleasePressEffects;
                PhysicalButtonReleased += ReleasePressEffects;
                StartButtonPolling();
                ButtonboxOverlayManager.Attach(this);

                // The watchdog runs only for a real device, not for the virtual parts.
                if (DeviceAvailability != DeviceAvailability.Virtual)
                    _ = Task.Run(WatchDog);

                return true;
            }
            catch (Exception ex)
            {
                Logging.Error($"Buttonbox: Error in Initialise() - {ex.Message}");
                return false;
            }
        }

        public override async Task<bool> Disconnect(bool forcePage)
        {
            // Polling stops before the parts disconnect, so the loop does not read from a part
            // being closed.
            _buttonPolling?.Cancel();
            ButtonboxOverlayManager.Detach(this);
            return await base.Disconnect(forcePage);
        }

        public override async Task<List<GridDevice>> SearchForAvailableDevices()
        {
            // A device already configured and available is returned without a new USB search.
            if (_deviceConfigured && DeviceAvailability == DeviceAvailability.Available)
                return new List<GridDevice> { this };

            // An unavailable device forgets its parts, so they are searched for again.
            if (DeviceAvailability == DeviceAvailability.Unavailable)
                _deviceConfigured = false;

            var previousAvailability = DeviceAvailability;
            // These new instances only search; the first part found of each kind becomes this
            // device's part.
            List<LedDevice> ledDevices = await new LedDevice(NumLeds, VidLed, PidLed, true).SearchForAvailableDevices();
            List<ButtonDevice> buttonDevices = await new ButtonDevice(VidController, PidController, true).SearchForAvailableDevices();
            if (ledDevices.Count == 0 || buttonDevices.Count == 0)
            {
                // If either part is missing, an Unknown state becomes Unavailable, and any other
                // state is kept.
                DeviceAvailability = previousAvailability == DeviceAvailability.Unknown ? DeviceAvailability.Unavailable : previousAvailability;
                return new List<GridDevice>();
            }

            DeviceAvailability = DeviceAvailability.Unknown;
            LedDevice = ledDevices[0];
            ButtonDevice = buttonDevices[0];
            _deviceConfigured = true;
            return new List<GridDevice> { this };
        }

        /// <summary>Replaces the USB parts with virtual ones, for a demo without the device.</summary>
        public void SwitchToVirtualMode()
        {
            // The virtual parts get the same ids and LED count as the real ones, so the rest of
            // the class works unchanged.
            LedDevice = new VirtualLedDevice(NumLeds, VidLed, PidLed, true) { ParentDevice = this };
            ButtonDevice = new VirtualButtonDevice(VidController, PidController, true);
            _deviceConfigured = true;
            Logging.Info($"{GetType().Name}: Switched to virtual device components");
        }

        /// <summary>
        /// Runs the switch on a pool thread instead of the caller's.
        /// </summary>
        public async Task SwitchToVirtualModeAsync() => await Task.Run(SwitchToVirtualMode);

        public async Task<bool> reloadProfiles()
        {
            LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath);
            return true;
        }

        public override async void ResetInBootloader(DeviceType deviceType)
        {
            Logging.FirmwareInfo($"{GetType().Name}: ResetInBootloader ({deviceType})");
            // DualHidLed resets the LED part; every other device type resets the button part.
            if (deviceType == DeviceType.DualHidLed) await LedDevice.ResetInBootLoader();
            else await ButtonDevice.ResetInBootloaderMode();
        }

        #endregion
    }
}
