/*
 * Manages a multi-unit LED display. HID enumeration finds each physical unit by serial number.
 * Each unit is wrapped in an MldUnit that carries a saved role, display name and orientation, and
 * its LedDevice gets its own JSON-cloned copy of the shared LED profiles.
 * SearchForAvailableDevices registers units and resolves their roles; Initialise then loads the
 * profiles, sets up orientation, effect tracking and profile mirroring for each connected unit,
 * initialises them in parallel and starts a background monitor. The monitor drops units that
 * vanish, reconnects the whole device when the last one goes, and periodically brings up units
 * plugged in late. A text effect can span two units through GetFrameOverlay, and a fallback
 * LedDevice stands in when no unit exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Newtonsoft.Json;
using RaceDirector.Classes;
using static RaceDirector.Classes.DirectInputManager;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Views;
using RaceDirector.Views.MLD;

namespace RaceDirector.Hardware.Miscellaneous
{
    class MLD : GridDevice, ILedProfileDevice, ILedFrameOverlaySource
    {
        /// <summary>
        /// LEDs per unit. IdentifyUnit lays them out as 6 rows of 25 (index row * 25 + x), and the
        /// same count sizes the 180-degree remap table and every LedDevice created here.
        /// </summary>
        const ushort NumLeds = 150;

        /// <summary>
        /// Backing field for SelectedUnit; the LedDevice getter reads it first, which is why a
        /// change also raises a change notice for LedDevice.
        /// </summary>
        MldUnit _selectedUnit;
        /// <summary>
        /// Created in the constructor, so it is never null afterwards unless a subclass changes it;
        /// the LedDevice setter only assigns it while it is null, so a later set keeps the existing
        /// device.
        /// </summary>
        LedDevice _fallbackLedDevice;

        /// <summary>
        /// HID vendor and product IDs passed to every LedDevice built here and to the count-only
        /// HidManager search in ScanForNewUnits.
        /// </summary>
        private const uint Vid = 1240u;
        private const uint Pid = 58508u;

        /// <summary>
        /// Cached by the first GetFirmwareVersion call and never reassigned once set, so later
        /// firmware changes on the unit are not picked up by IsFirmwareUpdateAvailable.
        /// </summary>
        private Version _firmwareVersion;

        private const string IconOutline = "M85.04,2.71C88.05,3.06,90.31,5.61,90.31,8.64L90.31,30.35C90.31,31.99,88.98,33.32,87.34,33.32L3.34,33.32C1.7,33.32,0.37,31.99,0.37,30.35L0.37,8.63C0.37,5.6,2.63,3.06,5.64,2.7C32.01,-0.41,58.66,-0.41,85.04,2.7Z M5.85,4.46C32.09,1.37,58.6,1.37,84.83,4.46C86.94,4.71,88.54,6.5,88.54,8.63L88.54,30.34L88.54,30.34C88.54,31,88,31.54,87.34,31.54C87.34,31.54,3.34,31.54,3.34,31.54L3.34,31.54C2.68,31.54,2.14,31,2.14,30.34L2.14,8.63C2.14,6.5,3.73,4.71,5.85,4.46Z M10.84,9.47L10.84,26.25 M7.84,12.24L82.85,12.24 M7.84,15.04L82.85,15.04 M7.84,17.84L82.85,17.84 M7.84,23.44L82.85,23.44 M7.84,20.64L82.85,20.64 M19.84,9.47L19.84,26.25 M16.84,9.47L16.84,26.25 M22.84,9.47L22.84,26.25 M25.84,9.47L25.84,26.25 M28.85,9.47L28.85,26.25 M31.84,9.47L31.84,26.25 M34.84,9.47L34.84,26.25 M40.84,9.47L40.84,26.25 M43.84,9.47L43.84,26.25 M46.84,9.47L46.84,26.25 M49.84,9.47L49.84,26.24 M52.84,9.47L52.84,26.24 M55.84,9.47L55.84,26.24 M58.84,9.47L58.84,26.24 M61.84,9.47L61.84,26.24 M64.84,9.47L64.84,26.24 M67.84,9.47L67.84,26.24 M70.84,9.47L70.84,26.24 M73.84,9.47L73.84,26.24 M76.84,9.47L76.84,26.24 M79.84,9.47L79.84,26.24 M37.84,9.47L37.84,26.25 M13.84,9.47L13.84,26.25 M7.84,9.44L82.84,9.44L82.84,26.24L7.84,26.24Z";

        /// <summary>
        /// Applied to each found device's TargetFps in RegisterFoundDevice.
        /// </summary>
        private const int LedTargetFps = 60;

        /// <summary>
        /// Monitor timing: a first check 500 ms after start, then one check every 500 ms. A
        /// late-unit scan runs every 4th check, about every 2000 ms, and there is a 2000 ms pause
        /// between a full disconnect and Reconnect. IdentifyUnit and the bootloader retry loop
        /// reuse the 500 ms interval.
        /// </summary>
        private const int UnitMonitorIntervalMs = 500;
        private const int HotPlugScanEveryTicks = 4;
        private const int LastUnitReconnectDelayMs = 2000;
        /// <summary>
        /// Replaced by every StartUnitMonitor call after the previous source is cancelled. Each
        /// monitor loop holds its own token, so an older loop only sees its own cancellation.
        /// </summary>
        private System.Threading.CancellationTokenSource _unitMonitorCts;
        /// <summary>
        /// Makes the unreadable-serial warning in ScanForNewUnits appear once per instance; nothing
        /// resets it.
        /// </summary>
        private bool _unreadableSerialLogged;

        /// <summary>
        /// Serials that start with this prefix, and the virtual serial, are not persistent:
        /// IsPersistentSerial rejects them, so they are never saved and never take part in role
        /// resolution.
        /// </summary>
        private const string UnknownSerialPrefix = "UNKNOWN_";
        private const string VirtualSerial = "VIRTUAL";
        /// <summary>
        /// How long AssignUnitRoles waits before enumerating again when it sees possible takeovers
        /// or ambiguous units.
        /// </summary>
        private const int RoleRescanDelayMs = 2000;

        /// <summary>
        /// A span forms only when 2 to MaxSpanUnits units can take part; with more or fewer, every
        /// text plays on its own unit.
        /// </summary>
        internal const int MaxSpanUnits = 2;

        /// <summary>
        /// Folder the shared profiles are loaded from in Initialise and reloadProfiles.
        /// </summary>
        protected static readonly string _ledProfilesPath = AppDomain.CurrentDomain.BaseDirectory + "\\Settings\\LEDs\\MLD";

        /// <summary>
        /// Version handed to every found device through SetHidDrawFlagFirmware before its serial is
        /// read.
        /// </summary>
        private static readonly Version MldDrawFlagFirmware = new Version(1, 2, 0, 0);

        public MldUnit SelectedUnit
        {
            get => _selectedUnit;
            set
            {
                // Reference comparison: assigning the unit that is already selected raises no
                // notices.
                if (!ReferenceEquals(_selectedUnit, value))
                {
                    _selectedUnit = value;
                    OnPropertyChanged(nameof(SelectedUnit));
                    OnPropertyChanged(nameof(LedDevice));
                }
            }
        }

        /// <summary>
        /// Master profile list loaded from disk. Unit devices receive JSON clones of it,
        /// CommitUnitEditsToShared writes a unit's edits back into it, and the fallback device and
        /// the virtual device use this list itself rather than a clone.
        /// </summary>
        public IEnumerable<LedProfile> SharedLedProfiles { get; protected set; }

        public virtual LedDevice LedDevice
        {
            // Resolution order is the selected unit, then the first unit in Units, then the
            // fallback. Example: two units and no selection give the first unit's device; no units
            // at all give the fallback.
            get => SelectedUnit?.LedDevice ?? Units.FirstOrDefault()?.LedDevice ?? _fallbackLedDevice;
            set
            {
                if (_fallbackLedDevice == null)
                    _fallbackLedDevice = value;
            }
        }

        public override List<ControllerBinding> ControllerBindings { get; set; }

        /// <summary>
        /// Builds new tab views on every call; the LED and firmware views receive this device.
        /// </summary>
        public override List<TabItem> GetDeviceTabs()
        {
            return new List<TabItem>
            {
                new TabItem { Header = "LEDs", Content = new MLD_leds(this) },
                new TabItem { Header = "Firmware", Content = new FirmwareUpdate(this) },
                new TabItem { Header = "Support", Content = new MLD_support() }
            };
        }

        // The connected units' LED devices, all units when none is connected,
        // the fallback device when there are no units at all.
        protected override IDeviceComponent[] DeviceComponents
        {
            get
            {
                List<MldUnit> units = Units.ToList();
                if (units.Count == 0)
                    return _fallbackLedDevice != null ? new IDeviceComponent[] { _fallbackLedDevice } : Array.Empty<IDeviceComponent>();

                // Connected units are used when any exist. Units that exist but are all
                // disconnected are still returned, so the array is empty only when there are no
                // units and no fallback device.
                List<MldUnit> connected = units.Where(u => u.IsConnected).ToList();
                return (connected.Count > 0 ? connected : units)
                    .Select<MldUnit, IDeviceComponent>(u => u.LedDevice)
                    .ToArray();
            }
        }

        /// <summary>
        /// Bound collection of every unit seen, connected or not. AddUnit and RemoveUnit change it
        /// on the WPF dispatcher thread when called from another thread.
        /// </summary>
        public ObservableCollection<MldUnit> Units { get; } = new ObservableCollection<MldUnit>();

        public override bool IsV1Device { get; set; } = false;

        /// <summary>
        /// Set after a search that found units and by SwitchToVirtualMode.
        /// SearchForAvailableDevices then skips the HID pass while a connected unit exists and
        /// availability is Available; it is cleared when availability is Unavailable.
        /// </summary>
        protected bool _deviceConfigured = false;

        public override string Name { get; set; } = "Multi LED Display";
        public override string FirmwareName { get; set; } = "MLD_led";
        public override string SideBarName { get; set; } = "MLD";
        public override string ShortName { get; set; } = "MLD";
        public override string ImagePath { get; set; } = "/Assets/renders/mld_render.png";
        public override string IconPath { get; set; } = "/Assets/Icons/Normal/mld.png";
        public override string IconPathData { get; set; } = IconOutline;
        public override string BannerPath { get; set; } = "/Assets/banners/mld_header.png";

        // Takeovers made automatically, the user can still undo them.
        internal List<MldTakeover> PendingTakeovers { get; } = new List<MldTakeover>();

        // Units that need a role picked by the user, with the suggested missing serial.
        internal Dictionary<string, string> PendingMapping { get; } = new Dictionary<string, string>();

        /// <summary>
        /// One CollectionChanged handler per profile object, so rewiring a profile replaces its
        /// previous handler instead of adding a second one. reloadProfiles empties it once the
        /// profile objects have been replaced.
        /// </summary>
        private readonly Dictionary<LedProfile, NotifyCollectionChangedEventHandler> _profileEffectHandlers
            = new Dictionary<LedProfile, NotifyCollectionChangedEventHandler>();

        public MLD()
        {
            // The fallback exists from construction, so LedDevice and DeviceComponents have a
            // device before any search.
            _fallbackLedDevice = new LedDevice(NumLeds, Vid, Pid, true);
        }

        // Multi-unit: the shared profiles rebuilt per unit from JSON, so no two
        // units share profile or effect objects.
        private IEnumerable<LedProfile> CloneProfilesForUnit(string roleId)
        {
            // Returns null when no shared profiles are loaded; callers then set the unit's
            // LedProfiles to null, and ApplyUnitProfileSelection and the wiring methods return
            // early.
            if (SharedLedProfiles == null)
                return null;

            // TypeNameHandling.Auto writes type names for LedEffect subclasses, so each cloned
            // effect comes back as its concrete type and not as a plain LedEffect.
            var cloneSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.Indented
            };

            string JsonClone = JsonConvert.SerializeObject(SharedLedProfiles, cloneSettings);
            var clone = JsonConvert.DeserializeObject<List<LedProfile>>(JsonClone, cloneSettings);

            foreach (var profile in clone)
            {
                // Per-unit effect list when this profile has one for the unit's
                // role, otherwise the shared list.
                if (!string.IsNullOrEmpty(roleId)
                    && profile.UnitEffects != null
                    && profile.UnitEffects.TryGetValue(roleId, out var unitEffects)
                    && unitEffects != null)
                {
                    // The whole profile, UnitEffects included, came from the JSON round-trip, so
                    // taking the role's list here shares nothing with SharedLedProfiles. Example:
                    // role "A" with a UnitEffects["A"] entry gets that list; a role with no entry
                    // keeps the shared LedEffects.
                    profile.LedEffects = unitEffects;
                }
                else
                {
                    // An empty list keeps the enumeration below and the CollectionChanged wiring
                    // in WireUnitEffectTracking from meeting a null collection.
                    profile.LedEffects ??= new ObservableCollection<LedEffect>();
                }

                foreach (var ledEffect in profile.LedEffects
                    .Where(e => !string.IsNullOrWhiteSpace(e.Binding)))
                {
                    // Every cloned effect that has a Binding gets its Expression rebuilt from that
                    // text, so evaluation does not depend on what the serializer carried over.
                    ledEffect.Expression = LedBindings.EvaluateExpression(ledEffect.Binding);
                }
            }

            return clone;
        }
        public override FirmwareVersion[] FirmwareUpdates
        {
            get
            {
                // True when any component is a VirtualLedDevice. In that case units are not listed
                // one by one and a single entry is reported.
                bool isVirtual = DeviceComponents != null
                    && DeviceComponents.Any(c => c != null && c is VirtualLedDevice);

                var latestVersion = UpdateProgram.FirmwareVersions?
                        .FirstOrDefault(x => x.DeviceType == FirmwareName)?.Version;

                var filehash = UpdateProgram.FirmwareVersions?
                        .FirstOrDefault(x => x.DeviceType == FirmwareName)?.Filehash;

                // Example: two connected units give two entries named "LEDs - " plus each unit's
                // DisplayLabel; one connected unit gives a single "LEDs" entry. Each entry's
                // Target is the unit's serial, which ResetInBootloader(FirmwareVersion) uses to
                // pick the unit.
                List<MldUnit> connectedUnits = isVirtual
                    ? new List<MldUnit>()
                    : Units.Where(u => u?.LedDevice != null && u.IsConnected).ToList();

                if (connectedUnits.Count > 0)
                {
                    return connectedUnits.Select(unit => new FirmwareVersion
                    {
                        Name = connectedUnits.Count > 1 ? "LEDs - " + unit.DisplayLabel : "LEDs",
                        DeviceType = DeviceType.SingleHidLed,
                        LatestVersion = latestVersion,
                        DeviceVersion = unit.LedDevice.GetFirmwareVersion(),
                        Filename = "Alnonor_MLD.X.production",
                        Filehash = filehash,
                        Target = unit.SerialNumber
                    }).ToArray();
                }

                // With no connected unit, the single entry has no Target. Its version is read
                // through the LedDevice chain, or for a virtual device it is the latest known
                // version, with a fixed version when none is known.
                Version deviceVersion = isVirtual
                    ? latestVersion ?? new Version(1, 2, 3)
                    : LedDevice?.GetFirmwareVersion();

                return new FirmwareVersion[]
                {
                    new FirmwareVersion
                    {
                        Name = "LEDs",
                        DeviceType = DeviceType.SingleHidLed,
                        LatestVersion = latestVersion,
                        DeviceVersion = deviceVersion,
                        Filename = "Alnonor_MLD.X.production",
                        Filehash = UpdateProgram.FirmwareVersions?
                            .FirstOrDefault(x => x.DeviceType == FirmwareName)?.Filehash
                    }
                };
            }
        }

        public override async Task<bool> Initialise()
        {
            try
            {
                // Set before anything else: the UnitMonitor loop runs only while IsConnected is
                // true.
                IsConnected = true;

                Logging.Info($"MLD: Initialise - Starting. Units count: {Units.Count}, SelectedUnit: {SelectedUnit?.SerialNumber ?? "null"}");

                SharedLedProfiles = await LoadProfiles(_ledProfilesPath);

                Logging.Info($"MLD: Initialise - Loaded {SharedLedProfiles?.Count() ?? 0} profiles");

                List<MldUnit> connectedUnits = Units.Where(u => u.IsConnected).ToList();
                Logging.Info($"MLD: Initialise - Initializing {connectedUnits.Count} connected units in parallel");

                // The finally below clears the flag even when setup or a unit's Initialise throws,
                // so profile mirroring is not left switched off.
                _suspendProfileSync = true;
                try
                {
                    // Give each unit its own profile list and its own profile selection.
                    foreach (MldUnit unit in connectedUnits)
                    {
                        Logging.Info($"MLD: Initialise - Setting up unit {unit.SerialNumber} (role {unit.RoleId ?? "none"})");

                        // Per-unit setup order: parent, then cloned profiles for the unit's role,
                        // then the saved or default selection, then orientation and effect
                        // tracking on those profiles. Profile sync is wired last so it watches the
                        // final device and profiles.
                        unit.LedDevice.ParentDevice = this;
                        unit.LedDevice.LedProfiles = CloneProfilesForUnit(unit.RoleId);
                        ApplyUnitProfileSelection(unit);

                        // Apply orientation after profiles are loaded so gear effects get correct orientation
                        ApplyUnitOrientation(unit);

                        WireUnitEffectTracking(unit);
                        WireUnitProfileSync(unit);
                    }

                    // Then initialise the units' LED devices all at the same time.
                    IEnumerable<Task> initTasks = connectedUnits.Select(unit =>
                        Task.Run(async () =>
                        {
                            await unit.LedDevice.Initialise();
                            Logging.Info($"MLD: Initialise - Unit {unit.SerialNumber} initialized, SelectedProfile: {unit.LedDevice.SelectedLedProfile?.Name ?? "null"}");
                        }));

                    await Task.WhenAll(initTasks);
                }
                finally
                {
                    _suspendProfileSync = false;
                }

                // The fallback is initialised only when there are no units at all; units that
                // exist but are all disconnected get no device initialised here.
                if (Units.Count == 0 && _fallbackLedDevice != null)
                {
                    Logging.Info("MLD: Initialise - No units, initializing fallback LedDevice");
                    _fallbackLedDevice.LedProfiles = SharedLedProfiles;
                    _fallbackLedDevice.ParentDevice = this;
                    await _fallbackLedDevice.Initialise();
                }

                if (this.DeviceAvailability != Hardware.DeviceAvailability.Virtual)
                {
                    // Not started for a virtual device, since the virtual unit has no HID device
                    // to watch.
                    StartUnitMonitor();
                }

                RefreshDeviceAvailability();
                Logging.Info($"MLD: Initialise - Complete. IsConnected: {IsConnected}, DeviceAvailability: {this.DeviceAvailability}");
                return true;
            }
            catch (Exception e)
            {
                Logging.Error($"MLD: Error in Initialise() - {e.Message}\n{e.StackTrace}");
                return false;
            }
        }

        private void ApplyUnitProfileSelection(MldUnit unit)
        {
            // Choice order: the profile name saved for this device type in the settings, then the
            // default MLD profile name, then the first profile. A selection already on the device
            // is kept when the saved name matches no profile, and it is replaced when it does.
            var profiles = unit.LedDevice?.LedProfiles;
            if (profiles == null) return;

            if (SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(GetType(), out SettingsManager.DeviceProperties deviceSettings) &&
                deviceSettings.SelectedLedProfile is string name &&
                !string.IsNullOrEmpty(name))
            {
                var saved = profiles.FirstOrDefault(p => p.Name == name);
                if (saved != null)
                {
                    unit.LedDevice.SelectedLedProfile = saved;
                }
            }

            if (unit.LedDevice.SelectedLedProfile == null)
            {
                string defaultName = LedProfile.GetDefaultProfileName("MLD");
                unit.LedDevice.SelectedLedProfile = profiles.FirstOrDefault(p => p.Name == defaultName)
                    ?? profiles.FirstOrDefault();
            }
        }

        // Raised when the user selects a profile on one of the units.
        internal event EventHandler<string> ProfileSelected;
        // Raised when a unit is dropped or a late unit is brought up while running.
        internal event EventHandler UnitsChanged;
        /// <summary>
        /// The handler wired to each LedDevice by WireUnitProfileSync, kept so it can be removed
        /// when the unit is rewired or its device is gone.
        /// </summary>
        private readonly Dictionary<LedDevice, PropertyChangedEventHandler> _profileSyncHandlers
            = new Dictionary<LedDevice, PropertyChangedEventHandler>();
        /// <summary>
        /// True while SelectProfileOnAllUnits is setting other units' profiles. The change notices
        /// those assignments raise are then neither reported nor mirrored again, so mirroring
        /// cannot recurse.
        /// </summary>
        private bool _syncingProfile;
        // Set while profiles are applied to the units at start-up or on reload, so
        // those selections are neither reported nor copied to the other units.
        private bool _suspendProfileSync;

        // One property handler per LedDevice: a rewire replaces the previous one, and
        // handlers of devices that no longer belong to any unit are removed.
        // A profile selected on one unit is reported and selected on every other
        // connected unit.
        private void WireUnitProfileSync(MldUnit unit)
        {
            LedDevice ledDevice = unit?.LedDevice;
            if (ledDevice == null) return;

            if (_profileSyncHandlers.TryGetValue(ledDevice, out PropertyChangedEventHandler previous))
                ledDevice.PropertyChanged -= previous;

            // Example: a replugged unit now holds a new LedDevice; its old device no longer
            // belongs to any unit, so the old device's handler is removed and dropped from the
            // map.
            foreach (LedDevice device in _profileSyncHandlers.Keys
                .Where(d => !ReferenceEquals(d, ledDevice) && Units.All(u => !ReferenceEquals(u.LedDevice, d)))
                .ToList())
            {
                device.PropertyChanged -= _profileSyncHandlers[device];
                _profileSyncHandlers.Remove(device);
            }

            var handler = new PropertyChangedEventHandler((s, e) =>
            {
                // The handler reads the captured device rather than the sender. Example: selecting
                // "Race" on unit A reports "Race" once and sets it on unit B; B's handler then
                // fires while _syncingProfile is true, so nothing more is reported or mirrored.
                if (e.PropertyName != nameof(LedDevice.SelectedLedProfile))
                    return;

                string profileName = ledDevice.SelectedLedProfile?.Name;
                if (!_suspendProfileSync && !_syncingProfile && !string.IsNullOrEmpty(profileName))
                    ProfileSelected?.Invoke(this, profileName);
                SelectProfileOnAllUnits(profileName, ledDevice);
            });
            _profileSyncHandlers[ledDevice] = handler;
            ledDevice.PropertyChanged += handler;
        }

        private void SelectProfileOnAllUnits(string profileName, LedDevice source)
        {
            // Rechecks the flags itself, because the handler calls it even when it did not report
            // the selection.
            if (_suspendProfileSync || _syncingProfile || string.IsNullOrEmpty(profileName))
                return;

            _syncingProfile = true;
            try
            {
                foreach (MldUnit unit in Units.ToList())
                {
                    LedDevice other = unit?.LedDevice;
                    // The source, disconnected units, units already on the profile and units with
                    // no profile of that name are skipped. Units are matched by profile name
                    // because each unit holds its own cloned profile objects.
                    if (other is null || ReferenceEquals(other, source) || !unit.IsConnected)
                        continue;

                    if (other.SelectedLedProfile?.Name == profileName)
                        continue;

                    var target = other.LedProfiles?.FirstOrDefault(p => p.Name == profileName);
                    if (target is null)
                        continue;

                    other.SelectedLedProfile = target;
                    // Forces a redraw so the mirrored unit shows the new profile at once.
                    other.ForceFrameUpdate();
                }
            }
            finally
            {
                _syncingProfile = false;
            }
        }

        public override async Task<List<GridDevice>> SearchForAvailableDevices()
        {
            Logging.Info("MLD: SearchForAvailableDevices - Starting search");

            // Returns at once when an earlier search already configured connected units and
            // availability is Available; no HID enumeration happens then.
            if (_deviceConfigured && DeviceAvailability == Hardware.DeviceAvailability.Available
                && Units.Any(u => u.IsConnected))
            {
                Logging.Info($"MLD: SearchForAvailableDevices - Already configured with {Units.Count(u => u.IsConnected)} connected units");
                return new List<GridDevice> { this };
            }

            if (DeviceAvailability == Hardware.DeviceAvailability.Unavailable)
            {
                // Clearing the flag makes the next search do a full pass once the device has been
                // found unavailable.
                _deviceConfigured = false;
            }

            // If the MLD was already confirmed, keep that state while we search again.
            var previousAvailability = DeviceAvailability;

            // Multi-unit setup: enumerate every MLD unit in one HID pass.
            var searchLedDevice = new LedDevice(NumLeds, Vid, Pid, true);
            // A throwaway LedDevice used only to enumerate; each device it returns becomes, or
            // replaces, a unit's device.
            List<LedDevice> foundDevices = await searchLedDevice.SearchForAvailableDevices();
            Logging.Info($"MLD: SearchForAvailableDevices - Found {foundDevices.Count} HID devices");

            if (foundDevices.Count == 0)
            {
                // Nothing connected right now; an availability that was already
                // known is kept, an unknown one becomes Unavailable.
                foreach (MldUnit unit in Units)
                    unit.IsConnected = false;
                // Example: previously Available with nothing found stays Available; previously
                // Unknown becomes Unavailable.
                DeviceAvailability =
                    previousAvailability == Hardware.DeviceAvailability.Unknown
                        ? Hardware.DeviceAvailability.Unavailable
                        : previousAvailability;

                return new List<GridDevice>();
            }

            // The MLD is physically there now, so an Unavailable left over from an
            // earlier pass must not stick.
            DeviceAvailability = Hardware.DeviceAvailability.Unknown;

            // A known serial gets its new device handle, an unknown serial becomes
            // a new unit.
            List<string> foundSerials = foundDevices.Select(ledDevice => RegisterFoundDevice(ledDevice, true)).ToList();

            // Units that were not found in this pass are flagged as disconnected.
            foreach (MldUnit unit in Units)
            {
                // A device whose serial can't be read gets a new temporary serial on every pass,
                // so it becomes a new unit each time, and the unit made for it on an earlier pass
                // is marked disconnected here.
                if (!foundSerials.Contains(unit.SerialNumber))
                    unit.IsConnected = false;
            }

            // Runs after registration so role resolution sees every connected unit; it can wait
            // RoleRescanDelayMs and enumerate again.
            await AssignUnitRoles();

            if (SelectedUnit == null && Units.Any(u => u.IsConnected))
            {
                SelectedUnit = Units.First(u => u.IsConnected);
                Logging.Info($"MLD: SearchForAvailableDevices - Auto-selected unit: {SelectedUnit.SerialNumber}");
            }

            _deviceConfigured = true;
            Logging.Info($"MLD: SearchForAvailableDevices - Complete. Units: {Units.Count}, Connected: {Units.Count(u => u.IsConnected)}, SelectedUnit: {SelectedUnit?.SerialNumber ?? "null"}");
            // The device reports itself only while at least one unit is connected.
            return Units.Any(u => u.IsConnected) ? new List<GridDevice> { this } : new List<GridDevice>();
        }

        // Finds or creates the unit for an HID device and makes it the unit's
        // current device. Returns the device's serial number.
        private string RegisterFoundDevice(LedDevice ledDevice, bool replaceConnected)
        {
            // The device is configured before its serial is read, and the same way whether it
            // becomes a new unit or replaces an existing unit's device.
            ledDevice.TargetFps = LedTargetFps;
            ledDevice.SetHidReportGap(0);
            ledDevice.SetHidDrawFlagFirmware(MldDrawFlagFirmware);

            string serial = ledDevice.GetSerialNumber();
            if (string.IsNullOrEmpty(serial))
            {
                // A device whose serial can't be read gets a temporary one.
                serial = $"{UnknownSerialPrefix}{Guid.NewGuid().ToString().Substring(0, 8)}";
            }

            var existingUnit = Units.FirstOrDefault(u => u.SerialNumber == serial);
            if (existingUnit != null)
            {
                // Already connected and not asked to replace it: keep its device.
                if (existingUnit.IsConnected && !replaceConnected)
                    return serial;

                existingUnit.LedDevice = ledDevice;
                existingUnit.IsConnected = true;
            }
            else
            {
                var unit = new MldUnit(serial)
                {
                    LedDevice = ledDevice,
                    Parent = this,
                    IsConnected = true
                };
                // Settings are loaded before the unit joins Units, so it arrives with its saved
                // role, name and orientation already applied.
                LoadUnitSettings(unit);
                AddUnit(unit);
                Logging.Info($"MLD: Discovered new device with serial {serial}");
            }
            return serial;
        }

        private void StartUnitMonitor()
        {
            // Exceptions from cancelling the previous source are ignored so a new monitor always
            // starts. The loop runs unawaited on a pool thread.
            try { _unitMonitorCts?.Cancel(); } catch { }
            var cts = new System.Threading.CancellationTokenSource();
            _unitMonitorCts = cts;
            Task.Run(() => UnitMonitor(cts.Token));
        }

        private void StopUnitMonitor()
        {
            // Only cancels; the running loop notices at its next delay or loop check.
            try { _unitMonitorCts?.Cancel(); } catch { }
        }

        public override async Task<bool> Disconnect(bool forcePage)
        {
            // The monitor is stopped first. When the monitor itself calls this after the last unit
            // is gone, it cancels its own token, and the monitor returns after Reconnect in every
            // case.
            StopUnitMonitor();
            return await base.Disconnect(forcePage);
        }

        // Checks the connected units every UnitMonitorIntervalMs. A unit that is
        // gone is dropped while the others keep running; when the last one goes,
        // the whole device is disconnected and reconnected. Every
        // HotPlugScanEveryTicks ticks it looks for units plugged in late.
        private async Task UnitMonitor(System.Threading.CancellationToken token)
        {
            Logging.Info("MLD: unit monitor started");

            try
            {
                // The first check waits one interval; a cancellation during this wait ends the
                // monitor before any check.
                await Task.Delay(UnitMonitorIntervalMs, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            int tick = 0;
            while (IsConnected && !token.IsCancellationRequested)
            {
                try
                {
                    // A snapshot of the connected units, so DropUnit can change their state while
                    // the loop runs. Each device is polled through the interface's asynchronous
                    // IsConnected check.
                    foreach (MldUnit unit in Units.Where(u => u.IsConnected && u.LedDevice != null).ToList())
                    {
                        if (!await ((IDeviceComponent)unit.LedDevice).IsConnected())
                            await DropUnit(unit);
                    }

                    // Also true on the first check if no unit was connected when the monitor
                    // started. The wait before Reconnect is not tied to the token, and the monitor
                    // ends after Reconnect whether or not it throws.
                    if (!Units.Any(u => u.IsConnected))
                    {
                        Logging.Info("MLD: last unit disconnected, reconnecting the MLD");
                        await Disconnect(true);
                        await Task.Delay(LastUnitReconnectDelayMs);

                        try
                        {
                            await Reconnect();
                            return;
                        }
                        catch (Exception e)
                        {
                            Logging.Error($"MLD: reconnect failed: {e.Message}");
                            return;
                        }
                    }

                    // The counter is incremented before the test, so scans run on ticks 4, 8, 12
                    // and so on; the first one comes about 2000 ms after start (500 ms initial
                    // wait plus three more intervals).
                    if (++tick % HotPlugScanEveryTicks == 0)
                        await ScanForNewUnits(token);
                }
                catch (Exception e)
                {
                    // Errors are logged and the loop goes on to its next delay, so one failing
                    // check does not stop the monitor.
                    Logging.Error($"MLD: unit monitor error: {e.Message}");
                }

                try
                {
                    await Task.Delay(UnitMonitorIntervalMs, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            Logging.Info("MLD: unit monitor stopped");
        }

        // One unit went down while other units are still up. Only that unit is
        // dropped; its settings and role stay with it for when it comes back.
        private async Task DropUnit(MldUnit unit)
        {
            Logging.Info($"MLD: unit {unit.SerialNumber} ('{unit.DisplayLabel}') disconnected, other units keep running");
            // The flag is cleared before the device is disconnected, so mirroring, the span
            // overlay and the next check stop using the unit even if the disconnect throws. The
            // unit stays in Units.
            unit.IsConnected = false;

            try
            {
                await unit.LedDevice.Disconnect();
            }
            catch (Exception e)
            {
                Logging.Warn($"MLD: disconnecting unit {unit.SerialNumber} failed: {e.Message}");
            }

            OnUnitsChanged();
        }

        // HID enumeration while the device is running. More enumerated devices
        // than connected units means something was plugged in late: new serials
        // are opened and registered, roles assigned, and every unit that is on
        // a new device is brought up.
        private async Task ScanForNewUnits(System.Threading.CancellationToken token)
        {
            // A count-only enumeration comes first; the full search and device opening happen only
            // when more devices are present than units marked as connected. Example: 2 enumerated
            // and 1 connected leads to a search; 1 and 1 returns here.
            int enumerated = HidManager.SearchForAvailableDevices(Vid, Pid).Count();
            int connected = Units.Count(u => u.IsConnected);
            if (enumerated <= connected)
                return;

            var connectedSerials = new HashSet<string>(Units.Where(u => u.IsConnected).Select(u => u.SerialNumber));

            // Each unit's device and role before the scan, keyed by the unit object. It decides
            // which units need bringing up and whether their old profiles can be kept.
            var before = Units.ToDictionary(u => u, u => (u.LedDevice, u.RoleId));

            var searchLedDevice = new LedDevice(NumLeds, Vid, Pid, true);
            List<LedDevice> candidates = await searchLedDevice.SearchForAvailableDevices();

            var opened = new HashSet<LedDevice>();
            bool registered = false;
            foreach (LedDevice ledDevice in candidates)
            {
                if (token.IsCancellationRequested || !IsConnected)
                    return;

                string serial = null;
                // A serial read that throws is treated the same as an unreadable serial.
                try { serial = ledDevice.GetSerialNumber(); } catch { }

                // Late units without a readable serial can't be told apart, so
                // they are left alone.
                if (string.IsNullOrEmpty(serial))
                {
                    if (!_unreadableSerialLogged)
                    {
                        Logging.Warn("MLD: a late unit's serial can't be read, not adding it while running");
                        _unreadableSerialLogged = true;
                    }
                    continue;
                }
                if (connectedSerials.Contains(serial))
                    continue;

                // A device that won't open is skipped without being recorded. The next scan still
                // counts more devices than connected units, so it tries to open that device again.
                if (!await ledDevice.Connect())
                {
                    Logging.Info($"MLD: late unit {serial} found but can't be opened yet, retrying");
                    continue;
                }

                Logging.Info($"MLD: late unit {serial} found while running");
                // The device was already opened here; recording it in opened tells BringUpUnit not
                // to connect it again.
                RegisterFoundDevice(ledDevice, false);
                opened.Add(ledDevice);
                connectedSerials.Add(serial);
                registered = true;
            }

            if (!registered)
                return;

            // Roles are resolved before bring-up because a takeover can change a unit's RoleId,
            // which decides both the clone source and whether old profiles are reused.
            await AssignUnitRoles();

            var toBringUp = Units.Where(u => u.IsConnected && u.LedDevice != null
                && (!before.TryGetValue(u, out var old) || !ReferenceEquals(old.LedDevice, u.LedDevice))).ToList();
            foreach (MldUnit unit in toBringUp)
            {
                if (token.IsCancellationRequested || !IsConnected)
                    return;
                // For a unit that did not exist before, the lookup fails and old is the default
                // tuple, so previous and previousRoleId are null and fresh clones are made.
                before.TryGetValue(unit, out var old);
                await BringUpUnit(unit, old.LedDevice, old.RoleId, opened.Contains(unit.LedDevice));
            }

            // A takeover can remove the selected unit from Units, so a connected unit is selected
            // in its place.
            if (SelectedUnit == null || !Units.Contains(SelectedUnit))
                SelectedUnit = Units.FirstOrDefault(u => u.IsConnected);

            RefreshDeviceAvailability();
            OnPropertyChanged(nameof(FirmwareUpdates));
            OnUnitsChanged();
        }

        // The setup a unit gets from Initialise, for one unit that comes up while
        // the device is running. `previous` is the device the unit had before; its
        // profiles are kept when the unit is on a new device with the same role.
        // alreadyOpen means the device was connected by the scan that found it.
        private async Task BringUpUnit(MldUnit unit, LedDevice previous, string previousRoleId, bool alreadyOpen)
        {
            LedDevice ledDevice = unit.LedDevice;
            try
            {
                // On an open failure the unit is marked disconnected; the next scan finds its
                // serial missing and tries to open it again.
                if (!alreadyOpen && !await ledDevice.Connect())
                {
                    Logging.Warn($"MLD: unit {unit.SerialNumber} could not be opened, retrying on the next scan");
                    unit.IsConnected = false;
                    return;
                }

                // The profile shown by another connected unit wins; otherwise the profile the
                // previous device had selected. It is read before Initialise so the unit can match
                // the others afterwards.
                string liveProfileName =
                    Units.Where(u => !ReferenceEquals(u, unit) && u.IsConnected)
                         .Select(u => u.LedDevice?.SelectedLedProfile?.Name)
                         .FirstOrDefault(n => !string.IsNullOrEmpty(n))
                    ?? previous?.SelectedLedProfile?.Name;

                // Example: a unit replugged with the same role keeps its previous profile objects,
                // edits included; a unit whose role changed through a takeover gets fresh clones
                // for the new role.
                bool reuseProfiles =
                    previous != null
                    && !ReferenceEquals(previous, ledDevice)
                    && previous.LedProfiles != null
                    && previousRoleId == unit.RoleId;

                ledDevice.ParentDevice = this;
                ledDevice.LedProfiles = reuseProfiles
                    ? previous.LedProfiles
                    : CloneProfilesForUnit(unit.RoleId);
                ApplyUnitProfileSelection(unit);

                // Same order as Initialise: orientation after the profiles and
                // SelectedLedProfile exist.
                ApplyUnitOrientation(unit);
                WireUnitEffectTracking(unit);

                await ledDevice.Initialise();

                // Show the profile the other connected units are showing.
                if (!string.IsNullOrEmpty(liveProfileName))
                {
                    var live = ledDevice.LedProfiles?.FirstOrDefault(p => p.Name == liveProfileName);
                    if (live != null && !ReferenceEquals(ledDevice.SelectedLedProfile, live))
                    {
                        ledDevice.SelectedLedProfile = live;
                        ledDevice.ForceFrameUpdate();
                    }
                }

                // Wired only after the live profile has been selected, so the selections made
                // during bring-up are neither reported nor pushed to the other units.
                WireUnitProfileSync(unit);

                Logging.Info($"MLD: unit {unit.SerialNumber} ('{unit.DisplayLabel}') up, role {unit.RoleId ?? "none"}, profile {ledDevice.SelectedLedProfile?.Name ?? "null"}{(reuseProfiles ? " (kept its edits)" : "")}");
            }
            catch (Exception e)
            {
                Logging.Error($"MLD: bringing up unit {unit.SerialNumber} failed: {e.Message}");
            }
        }

        private void OnUnitsChanged() => UnitsChanged?.Invoke(this, EventArgs.Empty);

        private void AddUnit(MldUnit unit)
        {
            // Marshals to the UI thread only while the device is connected and the caller is on
            // another thread; Dispatcher.Invoke blocks until the add has run. Otherwise the add
            // runs on the calling thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (IsConnected && dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.Invoke(() => Units.Add(unit));
            else
                Units.Add(unit);
        }

        private void RemoveUnit(MldUnit unit)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Unlike AddUnit, marshals whenever the caller is off the UI thread, whatever
            // IsConnected is.
            if (dispatcher != null && !dispatcher.CheckAccess())
                dispatcher.Invoke(() => Units.Remove(unit));
            else
                Units.Remove(unit);
        }

        // Raised when a takeover was made or a unit needs a role mapping from the user.
        internal event EventHandler RoleAssignmentChanged;

        /// <summary>
        /// Example: "VIRTUAL", an empty serial and anything starting with "UNKNOWN_" are not
        /// persistent; any other non-empty serial is.
        /// </summary>
        private static bool IsPersistentSerial(string serial) =>
            !string.IsNullOrEmpty(serial) && serial != VirtualSerial && !serial.StartsWith(UnknownSerialPrefix);

        /// <summary>
        /// Only connected units with persistent serials take part in role resolution; units with
        /// temporary serials get their roles at the end of AssignUnitRoles.
        /// </summary>
        private List<string> KnownDeviceSerials() =>
            Units.Where(u => u.IsConnected && IsPersistentSerial(u.SerialNumber))
                 .Select(u => u.SerialNumber)
                 .ToList();

        // Matches the connected units to the units known from before by serial;
        // the role travels with the serial. A unit taking over a missing unit's
        // role, a unit getting a new role, and units the user has to map are
        // resolved here.
        private async Task AssignUnitRoles()
        {
            SettingsManager.Settings settings = SettingsManager.ActiveSettings;
            // The ??= stores a new map in the settings when none exists, so the changes below land
            // in the saved settings. In the resolution, each Takeovers key is the connected unit's
            // serial and each value is the missing serial whose role it takes.
            Dictionary<string, MldUnitSettings> known = settings.MldDeviceSettings
                ??= new Dictionary<string, MldUnitSettings>();

            MldUnitResolution resolution = MldRoleAssignment.ResolveUnits(known, KnownDeviceSerials());

            // Unknown units while known ones are missing: look once more after a
            // short wait before any takeover sticks.
            if (resolution.Takeovers.Count > 0 || resolution.AmbiguousSerials.Count > 0)
            {
                Logging.Info($"MLD: roles - unknown unit(s) while [{string.Join(", ", resolution.MissingSerials)}] missing, re-scanning before assigning");
                // Devices found by this second enumeration are registered without replacing the
                // devices of connected units, and resolution runs again on the same map.
                await Task.Delay(RoleRescanDelayMs);
                var searchLedDevice = new LedDevice(NumLeds, Vid, Pid, true);
                List<LedDevice> lateDevices = await searchLedDevice.SearchForAvailableDevices();
                foreach (LedDevice ledDevice in lateDevices)
                    RegisterFoundDevice(ledDevice, false);
                resolution = MldRoleAssignment.ResolveUnits(known, KnownDeviceSerials());
            }

            bool changed = false;
            bool notify = false;

            foreach (KeyValuePair<string, string> takeover in resolution.Takeovers)
            {
                MldUnit unit = Units.FirstOrDefault(u => u.SerialNumber == takeover.Key);
                if (unit == null) continue;

                // The role moves in the saved map first; LoadUnitSettings then copies the moved
                // role, name and orientation onto the unit and applies the orientation.
                MldRoleAssignment.ApplyTakeover(known, takeover.Value, takeover.Key);
                LoadUnitSettings(unit);

                // The unit that held the role before is not connected: drop it.
                MldUnit replaced = Units.FirstOrDefault(u => u.SerialNumber == takeover.Value && !u.IsConnected);
                if (replaced != null)
                {
                    if (ReferenceEquals(SelectedUnit, replaced))
                        SelectedUnit = unit;
                    // The replaced unit is taken out of Units only while it is disconnected;
                    // selection moves to the unit that took its role.
                    RemoveUnit(replaced);
                }

                PendingMapping.Remove(takeover.Key);
                // Recorded so UndoTakeover can reverse it; notify raises RoleAssignmentChanged at
                // the end and changed causes a save.
                PendingTakeovers.Add(new MldTakeover { Unit = unit, OldSerial = takeover.Value, RoleId = unit.RoleId });
                Logging.Info($"MLD: roles - unit {takeover.Key} took over role {unit.RoleId} ('{unit.DisplayName}') from {takeover.Value}");
                notify = changed = true;
            }

            foreach (string serial in resolution.NewRoleSerials)
            {
                MldUnit unit = Units.FirstOrDefault(u => u.SerialNumber == serial);
                if (unit == null) continue;

                if (!known.TryGetValue(serial, out MldUnitSettings entry))
                {
                    // A serial with no saved entry gets one that keeps the unit's current
                    // orientation; then a new role is set on both the entry and the unit.
                    entry = new MldUnitSettings { SerialNumber = serial, Orientation = unit.Orientation };
                    known[serial] = entry;
                }
                entry.RoleId = MldRoleAssignment.NewRoleId();
                unit.RoleId = entry.RoleId;
                PendingMapping.Remove(serial);
                Logging.Info($"MLD: roles - unit {serial} got new role {unit.RoleId}");
                changed = true;
            }

            foreach (string serial in resolution.AmbiguousSerials)
            {
                // A mapping already waiting for the user is left as it is.
                if (PendingMapping.ContainsKey(serial))
                    continue;

                resolution.SuggestedMapping.TryGetValue(serial, out string suggestion);
                // The suggestion can be null. Only notify is set here, since nothing in the saved
                // settings changed.
                PendingMapping[serial] = suggestion;
                Logging.Info($"MLD: roles - unit {serial} needs mapping (suggested: {suggestion ?? "none"})");
                notify = true;
            }

            // Units with temporary serials get a role in memory only; SaveUnitSettings never
            // writes them.
            foreach (MldUnit unit in Units.Where(u => u.IsConnected && !IsPersistentSerial(u.SerialNumber) && string.IsNullOrEmpty(u.RoleId)))
                unit.RoleId = MldRoleAssignment.NewRoleId();

            if (changed)
                SettingsManager.Save();
            if (notify)
                RoleAssignmentChanged?.Invoke(this, EventArgs.Empty);
        }

        // Gives the unit a new role when it has none yet.
        internal string EnsureRole(MldUnit unit)
        {
            // Returns null for a null unit and leaves an existing role untouched. A newly created
            // role is saved at once, except for units with temporary serials.
            if (unit == null)
                return null;
            if (!string.IsNullOrEmpty(unit.RoleId))
                return unit.RoleId;

            unit.RoleId = MldRoleAssignment.NewRoleId();
            PendingMapping.Remove(unit.SerialNumber);
            SaveUnitSettings(unit);
            return unit.RoleId;
        }

        // Applies the roles the user mapped: each unit takes over the role of the
        // missing serial it was mapped to, every other pending unit gets a new role.
        internal void ApplyUserMapping(IDictionary<MldUnit, string> unitToMissingSerial)
        {
            SettingsManager.Settings settings = SettingsManager.ActiveSettings;
            Dictionary<string, MldUnitSettings> known = settings.MldDeviceSettings
                ??= new Dictionary<string, MldUnitSettings>();

            // A null map is treated as empty. Entries with no unit or no serial are skipped, and
            // those units stay in PendingMapping, so the loop below gives them new roles.
            foreach (KeyValuePair<MldUnit, string> kv in unitToMissingSerial ?? new Dictionary<MldUnit, string>())
            {
                if (kv.Key == null || string.IsNullOrEmpty(kv.Value))
                    continue;

                MldRoleAssignment.ApplyTakeover(known, kv.Value, kv.Key.SerialNumber);
                LoadUnitSettings(kv.Key);
                PendingMapping.Remove(kv.Key.SerialNumber);

                MldUnit replaced = Units.FirstOrDefault(u => u.SerialNumber == kv.Value && !u.IsConnected);
                if (replaced != null)
                    RemoveUnit(replaced);
            }

            // Example: pending units S1 and S2 with S1 mapped to a missing serial: S1 takes that
            // role and S2 gets a new one. A serial no longer in Units passes null to EnsureRole,
            // which ignores it.
            foreach (string serial in PendingMapping.Keys.ToList())
                EnsureRole(Units.FirstOrDefault(u => u.SerialNumber == serial));

            PendingMapping.Clear();
            SettingsManager.Save();
        }

        // Gives the role back to the old serial and makes the unit that took it
        // over an extra unit with a new role.
        internal void UndoTakeover(MldTakeover takeover)
        {
            if (takeover == null) return;

            // The takeover leaves the pending list even when the check below stops the undo.
            PendingTakeovers.Remove(takeover);
            MldUnit unit = takeover.Unit;

            SettingsManager.Settings settings = SettingsManager.ActiveSettings;
            Dictionary<string, MldUnitSettings> known = settings.MldDeviceSettings
                ??= new Dictionary<string, MldUnitSettings>();

            // The undo applies only while the unit's saved entry still holds the role it took;
            // otherwise nothing else changes.
            if (unit == null || !known.TryGetValue(unit.SerialNumber, out MldUnitSettings entry) || entry.RoleId != takeover.RoleId)
                return;

            // The old serial regains its role, name and orientation. The unit that took over keeps
            // its orientation but gets a new role and no name. The removed unit object is not put
            // back in Units, so the old serial appears in GetMissingUnits until it connects.
            known[takeover.OldSerial] = new MldUnitSettings
            {
                SerialNumber = takeover.OldSerial,
                RoleId = entry.RoleId,
                DisplayName = entry.DisplayName,
                Orientation = entry.Orientation
            };

            entry.RoleId = MldRoleAssignment.NewRoleId();
            entry.DisplayName = null;
            unit.RoleId = entry.RoleId;
            unit.DisplayName = null;
            SettingsManager.Save();

            Logging.Info($"MLD: roles - takeover undone, {unit.SerialNumber} is an extra unit (role {unit.RoleId}), role {takeover.RoleId} back on {takeover.OldSerial}");
        }

        // Known units with a role that are not connected: serial and display name.
        internal List<KeyValuePair<string, string>> GetMissingUnits()
        {
            // Serials connected now are excluded. The display name in each pair can be null.
            var connected = new HashSet<string>(Units.Where(u => u.IsConnected).Select(u => u.SerialNumber));

            return (SettingsManager.ActiveSettings.MldDeviceSettings ?? new Dictionary<string, MldUnitSettings>())
                .Where(kv => kv.Value != null && !string.IsNullOrEmpty(kv.Value.RoleId) && !connected.Contains(kv.Key))
                .Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value.DisplayName))
                .ToList();
        }

        // The roles of the current units, followed by the other known roles.
        internal List<MldRole> GetLocalRoles()
        {
            var roles = new List<MldRole>();

            // Roles of every unit in Units come first, connected or not; saved entries are added
            // only when their role is not listed yet.
            foreach (MldUnit unit in Units.Where(u => !string.IsNullOrEmpty(u.RoleId)))
                roles.Add(new MldRole { RoleId = unit.RoleId, Name = unit.DisplayName });

            IEnumerable<MldUnitSettings> entries = SettingsManager.ActiveSettings.MldDeviceSettings?.Values;
            foreach (MldUnitSettings entry in entries ?? Enumerable.Empty<MldUnitSettings>())
            {
                if (entry == null || string.IsNullOrEmpty(entry.RoleId) || roles.Any(r => r.RoleId == entry.RoleId))
                    continue;

                roles.Add(new MldRole { RoleId = entry.RoleId, Name = entry.DisplayName });
            }

            return roles;
        }

        private void LoadUnitSettings(MldUnit unit)
        {
            // With no saved entry the unit keeps its current role, name and orientation; the
            // orientation is applied in either case.
            SettingsManager.ActiveSettings.MldDeviceSettings ??= new Dictionary<string, MldUnitSettings>();

            if (SettingsManager.ActiveSettings.MldDeviceSettings.TryGetValue(unit.SerialNumber, out MldUnitSettings settings))
            {
                unit.RoleId = settings.RoleId;
                unit.DisplayName = settings.DisplayName;
                unit.Orientation = settings.Orientation;
            }

            ApplyUnitOrientation(unit);
        }

        public void SaveUnitSettings(MldUnit unit)
        {
            // Writes a complete new entry for the serial and saves the settings file on each call;
            // temporary and virtual serials are skipped.
            if (unit == null || !IsPersistentSerial(unit.SerialNumber)) return;

            SettingsManager.ActiveSettings.MldDeviceSettings ??= new Dictionary<string, MldUnitSettings>();

            SettingsManager.ActiveSettings.MldDeviceSettings[unit.SerialNumber] = new MldUnitSettings
            {
                SerialNumber = unit.SerialNumber,
                RoleId = unit.RoleId,
                DisplayName = unit.DisplayName,
                Orientation = unit.Orientation
            };
            SettingsManager.Save();
        }

        public void SaveAllUnitSettings()
        {
            // Saves the settings file once for each unit with a persistent serial.
            foreach (MldUnit unit in Units)
                SaveUnitSettings(unit);
        }

        public void ApplyUnitOrientation(MldUnit unit)
        {
            if (unit?.LedDevice == null) return;

            // Only a 180-degree rotation yields a remap table; every other orientation sets it to
            // null. The orientation is then copied to the gear effects.
            unit.LedDevice.LedRemapTable = BuildRemapTable(unit.Orientation);
            ApplyOrientationToGearEffects(unit);
        }

        private static void ApplyOrientationToGearEffects(MldUnit unit)
        {
            // Sets the orientation on the gear effects of every one of the unit's profiles, not
            // only the selected one.
            if (unit?.LedDevice?.LedProfiles == null) return;

            foreach (LedProfile profile in unit.LedDevice.LedProfiles)
            {
                if (profile?.LedEffects == null)
                    continue;

                foreach (GearDisplayEffect gearEffect in profile.LedEffects.OfType<GearDisplayEffect>())
                    gearEffect.Orientation = unit.Orientation;
            }
        }

        // Gear effects added to one of the unit's profiles later get the unit's orientation.
        private void WireUnitEffectTracking(MldUnit unit)
        {
            if (unit?.LedDevice?.LedProfiles == null) return;

            foreach (LedProfile profile in unit.LedDevice.LedProfiles)
            {
                if (profile?.LedEffects == null)
                    continue;

                // The new handler captures the unit and reads its Orientation when an effect is
                // added, so an orientation set later also reaches effects added later.
                if (_profileEffectHandlers.TryGetValue(profile, out NotifyCollectionChangedEventHandler previous))
                    profile.LedEffects.CollectionChanged -= previous;

                var handler = new NotifyCollectionChangedEventHandler((s, e) =>
                {
                    // Only added items are handled; removals and resets carry no new items and are
                    // ignored.
                    if (e.NewItems == null) return;

                    foreach (GearDisplayEffect gearEffect in e.NewItems.OfType<GearDisplayEffect>())
                        gearEffect.Orientation = unit.Orientation;
                });
                _profileEffectHandlers[profile] = handler;
                profile.LedEffects.CollectionChanged += handler;
            }
        }

        private static int[] BuildRemapTable(MldOrientation orientation)
        {
            if (orientation != MldOrientation.Rotated180)
                return null;

            // Reverses the LED order. Example: index 0 maps to 149, 74 to 75 and 149 to 0.
            int[] table = new int[NumLeds];
            for (int i = 0; i < NumLeds; i++)
                table[i] = NumLeds - 1 - i;
            return table;
        }

        // Stores the unit's effects of its selected profile as that unit's role
        // effects in the shared profile of the same name.
        public LedProfile CommitUnitEditsToShared(MldUnit unit)
        {
            // The shared profile is found by the name of the unit's selected profile; null is
            // returned when there is no selection, no shared list or no profile of that name.
            if (unit?.LedDevice?.SelectedLedProfile == null)
                return null;
            if (SharedLedProfiles == null)
                return null;

            LedProfile unitProfile = unit.LedDevice.SelectedLedProfile;
            LedProfile shared = SharedLedProfiles.FirstOrDefault(p => p.Name == unitProfile.Name);
            if (shared == null)
                return null;

            // Brightness is copied along with the effects, and the effects are cloned through JSON
            // so the shared profile never holds the unit's live objects. Nothing here writes
            // profiles to disk.
            shared.brightness = unitProfile.brightness;
            shared.UnitEffects ??= new Dictionary<string, ObservableCollection<LedEffect>>();

            var cloneSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.Indented
            };
            string json = JsonConvert.SerializeObject(unitProfile.LedEffects, cloneSettings);
            var effects = JsonConvert.DeserializeObject<ObservableCollection<LedEffect>>(json, cloneSettings)
                ?? new ObservableCollection<LedEffect>();

            // EnsureRole may create a role for the unit and save it, so the effects always go
            // under a role. The unit's display name is stored under that role, or removed when it
            // is blank.
            string roleId = EnsureRole(unit);
            shared.UnitEffects[roleId] = effects;
            SetUnitName(shared, roleId, unit.DisplayName);
            return shared;
        }

        internal static void SetUnitName(LedProfile profile, string roleId, string name)
        {
            // Example: "  Left " is stored as "Left"; a blank or whitespace name removes the
            // role's entry.
            if (profile == null || string.IsNullOrEmpty(roleId)) return;

            if (string.IsNullOrWhiteSpace(name))
            {
                profile.UnitNames?.Remove(roleId);
            }
            else
            {
                profile.UnitNames ??= new Dictionary<string, string>();
                profile.UnitNames[roleId] = name.Trim();
            }
        }

        public List<MldUnit> GetCopyTargetsForUnit(MldUnit current)
        {
            if (current == null)
                return new List<MldUnit>();

            // Connected units other than the current one; an empty list for a null unit.
            return Units.Where(u => u != null && !ReferenceEquals(u, current) && u.IsConnected).ToList();
        }

        public bool CopyEffectToUnit(LedEffect effect, MldUnit target)
        {
            if (effect == null)
                return false;
            if (target?.LedDevice?.SelectedLedProfile?.LedEffects == null)
                return false;

            var cloneSettings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                Formatting = Formatting.Indented
            };

            LedEffect copy;
            try
            {
                // Serialized with LedEffect as the declared type, so TypeNameHandling.Auto records
                // the concrete subclass and the copy comes back as that type.
                string json = JsonConvert.SerializeObject(effect, typeof(LedEffect), cloneSettings);
                copy = JsonConvert.DeserializeObject<LedEffect>(json, cloneSettings);
            }
            catch (Exception e)
            {
                Logging.Error($"MLD: CopyEffectToUnit serialize failed: {e.Message}");
                return false;
            }

            if (copy == null)
                return false;

            // The copy is added only to the target's selected profile, with its Expression rebuilt
            // from the Binding and its gear orientation set to the target's. The redraw shows it
            // at once.
            if (!string.IsNullOrWhiteSpace(copy.Binding))
                copy.Expression = LedBindings.EvaluateExpression(copy.Binding);

            if (copy is GearDisplayEffect gearEffect)
                gearEffect.Orientation = target.Orientation;

            target.LedDevice.SelectedLedProfile.LedEffects.Add(copy);
            target.LedDevice.ForceFrameUpdate();
            Logging.Info($"MLD: Copied effect '{effect.Name}' to unit {target.SerialNumber}");
            return true;
        }

        // A playing text that continues on other units is drawn by the first unit
        // that plays one (the host); every other spanning unit gets its slice of
        // that text here, or null when there is nothing to show.
        public System.Windows.Media.Color[] GetFrameOverlay(LedDevice ledDevice)
        {
            // Copying the units is wrapped so a failure during the copy gives no overlay. Example
            // with two span units: A plays a text and becomes host 0; A gets null and draws its
            // own text, and B gets slot SpanSlot(2, 0, 1) = 0 of A's text.
            MldUnit[] units;
            try
            {
                units = Units.ToArray();
            }
            catch (Exception)
            {
                return null;
            }

            List<MldUnit> spanUnits = units.Where(u => CanSpan(u.IsConnected, u.LedDevice != null, u.Orientation)).ToList();
            // Fewer than 2 or more than MaxSpanUnits eligible units give a count of 1, which turns
            // spanning off: every text renders alone.
            int count = spanUnits.Count < 2 || spanUnits.Count > MaxSpanUnits ? 1 : spanUnits.Count;
            int selfIndex = spanUnits.FindIndex(u => ReferenceEquals(u.LedDevice, ledDevice));

            List<MldTextEffect> ownTexts = SpanningTexts(ledDevice);
            // The unit's own spanning texts get their span count on every frame; a unit that can't
            // span (selfIndex -1) plays them alone.
            foreach (MldTextEffect text in ownTexts)
                text.SpanUnitCount = selfIndex >= 0 ? count : 1;

            if (selfIndex < 0 || count < 2)
                return null;

            List<MldTextEffect> playingTexts = spanUnits
                .Select(u => SpanningTexts(u.LedDevice).FirstOrDefault(t => t.IsPlaying()))
                .ToList();
            int hostIndex = ChooseSpanHost(playingTexts.Select(t => t != null).ToList());
            if (hostIndex < 0 || hostIndex == selfIndex)
                return null;

            MldTextEffect hostText = playingTexts[hostIndex];
            // The host's text is told the span count before its slice for this unit is rendered.
            hostText.SpanUnitCount = count;
            System.Windows.Media.Color[] slice = hostText.RenderOtherUnitSlice(SpanSlot(count, hostIndex, selfIndex));
            if (slice == null)
                return null;

            // An all-black slice is dropped unless this unit's own spanning text is playing, so an
            // idle unit keeps its normal frame.
            if (!slice.Any(c => c.R + c.G + c.B > 0) && !ownTexts.Any(t => t.IsPlaying()))
                return null;

            return slice;
        }

        // Units turned by 90 or 270 degrees never take part in a span.
        internal static bool CanSpan(bool connected, bool hasLedDevice, MldOrientation orientation) =>
            connected && hasLedDevice
            && orientation != MldOrientation.Rotated90CW
            && orientation != MldOrientation.Rotated270CW;

        internal static int ChooseSpanHost(IReadOnlyList<bool> hasPlayingText)
        {
            // The lowest index with a playing text hosts; -1 when none does. Example: [false,
            // true] gives 1.
            for (int i = 0; i < hasPlayingText.Count; i++)
            {
                if (hasPlayingText[i])
                    return i;
            }
            return -1;
        }

        // The slice of the host's text a unit shows, or -1 when it shows none.
        internal static int SpanSlot(int count, int hostIndex, int selfIndex)
        {
            // The units other than the host are numbered in order, skipping the host, and the slot
            // counts down from count - 2. Example: count 2, host 1, self 0 gives position 0 and
            // slot 0. With MaxSpanUnits at 2, GetFrameOverlay only ever receives slot 0.
            if (selfIndex == hostIndex || selfIndex < 0 || selfIndex >= count || hostIndex < 0 || hostIndex >= count)
                return -1;

            int position = selfIndex < hostIndex ? selfIndex : selfIndex - 1;
            return count - 2 - position;
        }

        private static List<MldTextEffect> SpanningTexts(LedDevice ledDevice)
        {
            ObservableCollection<LedEffect> effects = ledDevice?.SelectedLedProfile?.LedEffects;
            if (effects == null)
                return new List<MldTextEffect>();

            // Only enabled text effects set to continue on other units qualify; an exception while
            // reading the list gives an empty result.
            try
            {
                return effects.OfType<MldTextEffect>().Where(t => t.Enabled && t.ContinueOnOtherUnits).ToList();
            }
            catch (Exception)
            {
                return new List<MldTextEffect>();
            }
        }

        // Flashes the unit's name (or the end of its serial) on its LEDs.
        public async Task IdentifyUnit(MldUnit unit)
        {
            // Example: a unit with no name and serial "ABC12345" shows "2345"; a name longer than
            // four characters shows its first four. Text is upper-cased before the font lookup,
            // and characters not in the font leave a blank cell.
            if (unit?.LedDevice == null || !unit.IsConnected) return;

            LedDevice ledDevice = unit.LedDevice;

            string displayText;
            if (!string.IsNullOrEmpty(unit.DisplayName))
                displayText = unit.DisplayName.Length <= 4 ? unit.DisplayName : unit.DisplayName.Substring(0, 4);
            else
                displayText = unit.SerialNumber.Length <= 4 ? unit.SerialNumber : unit.SerialNumber.Substring(unit.SerialNumber.Length - 4);
            displayText = displayText.ToUpper();

            Logging.Info($"MLD: Identifying unit {unit.SerialNumber} with text: {displayText}");

            // The matrix is 25 columns by 6 rows; characters are 5 wide with one column between them.
            ledDevice.BlockLeds();
            try
            {
                for (int pulse = 0; pulse < 6; pulse++)
                {
                    // Six pulses alternating between 255 and 180 brightness, each held for 500 ms,
                    // about 3 seconds in all.
                    byte brightness = (byte)(pulse % 2 == 0 ? 255 : 180);
                    var textColor = System.Windows.Media.Color.FromRgb(brightness, brightness, brightness);

                    for (int i = 0; i < NumLeds; i++)
                        ledDevice.SetPhysicalLedOverride(i, System.Windows.Media.Colors.Black);

                    // Centring example: four characters need 4 * 6 - 1 = 23 columns, so startX =
                    // (25 - 23) / 2 = 1.
                    int totalWidth = displayText.Length * 6 - 1;
                    int startX = (25 - totalWidth) / 2;

                    for (int charIdx = 0; charIdx < displayText.Length; charIdx++)
                    {
                        if (!PixelFont.TryGetValue(displayText[charIdx], out byte[] charData))
                            continue;

                        int charStartX = startX + charIdx * 6;
                        for (int row = 0; row < 6; row++)
                        {
                            byte rowData = charData[row];
                            for (int col = 0; col < 5; col++)
                            {
                                // Column 0 reads bit 4 (value 16) and column 4 reads bit 0 (value
                                // 1); columns outside the 25-wide matrix are skipped.
                                bool pixelOn = (rowData & (1 << (4 - col))) != 0;
                                if (!pixelOn)
                                    continue;

                                int x = charStartX + col;
                                if (x >= 0 && x < 25)
                                    ledDevice.SetPhysicalLedOverride(row * 25 + x, textColor);
                            }
                        }
                    }

                    await Task.Delay(UnitMonitorIntervalMs);
                }

                ledDevice.ClearPhysicalLedOverrides();
            }
            finally
            {
                ledDevice.UnBlockLeds();
            }
        }

        public void SwitchToVirtualMode()
        {
            Logging.Info($"{GetType().Name}: Switching to virtual device components");

            // Every real unit is replaced by one virtual unit that uses the shared profiles
            // themselves rather than clones. No roles are assigned, and its serial is never saved.
            Units.Clear();

            var virtualDevice = new VirtualLedDevice(NumLeds, Vid, Pid, false) { ParentDevice = this };
            if (SharedLedProfiles != null)
                virtualDevice.LedProfiles = SharedLedProfiles;

            var virtualUnit = new MldUnit(VirtualSerial)
            {
                LedDevice = virtualDevice,
                Parent = this,
                IsConnected = true,
                DisplayName = "Virtual MLD"
            };
            Units.Add(virtualUnit);
            SelectedUnit = virtualUnit;

            _deviceConfigured = true;
            SetVirtualModeDefaults();

            Logging.Info($"{GetType().Name}: Successfully switched to virtual mode");
        }

        public async Task SwitchToVirtualModeAsync()
        {
            // Runs the switch on a thread-pool thread.
            await Task.Run(() => SwitchToVirtualMode());
        }

        private void SetVirtualModeDefaults()
        {
            try
            {
                Logging.Info($"{GetType().Name}: Virtual mode defaults applied");
            }
            catch (Exception e)
            {
                Logging.Error($"{GetType().Name}: Error setting virtual mode defaults: {e.Message}");
            }
        }

        public async Task<bool> reloadProfiles()
        {
            // Units are rewired from the new profile objects, so the handler map for the old ones
            // is emptied first.
            SharedLedProfiles = await LoadProfiles(_ledProfilesPath);
            _profileEffectHandlers.Clear();

            _suspendProfileSync = true;
            try
            {
                // Runs under _suspendProfileSync, so restoring selections neither raises
                // ProfileSelected nor mirrors them. Disconnected units that still hold a device
                // are reloaded too. Always returns true.
                foreach (MldUnit unit in Units)
                {
                    if (unit.LedDevice == null)
                        continue;

                    string currentProfileName = unit.LedDevice.SelectedLedProfile?.Name;
                    unit.LedDevice.LedProfiles = CloneProfilesForUnit(unit.RoleId);
                    // The previous selection is restored by name; when the name is gone or there
                    // was none, the saved or default choice is applied.
                    unit.LedDevice.SelectedLedProfile = currentProfileName == null
                        ? null
                        : unit.LedDevice.LedProfiles?.FirstOrDefault(p => p.Name == currentProfileName);
                    if (unit.LedDevice.SelectedLedProfile == null)
                        ApplyUnitProfileSelection(unit);

                    ApplyUnitOrientation(unit);
                    WireUnitEffectTracking(unit);
                    WireUnitProfileSync(unit);
                }
            }
            finally
            {
                _suspendProfileSync = false;
            }

            return true;
        }

        public override async void ResetInBootloader(DeviceType deviceType)
        {
            Logging.FirmwareInfo($"{GetType().Name}: ResetInBootloader ({deviceType}) - resetting into the bootloader");

            // Resets only the selected unit; nothing happens when no unit is selected.
            if (SelectedUnit?.LedDevice != null)
                await SelectedUnit.LedDevice.ResetInBootLoader();
        }

        // Resets the unit the firmware update targets, waiting for it to be
        // connected for up to 20 checks.
        public override async void ResetInBootloader(FirmwareVersion firmwareUpdate)
        {
            // Without a target serial, the selected unit is reset instead. With one, up to 20
            // lookups 500 ms apart wait about 10 seconds for that unit to reconnect.
            if (string.IsNullOrEmpty(firmwareUpdate?.Target))
            {
                ResetInBootloader(firmwareUpdate?.DeviceType ?? DeviceType.SingleHidLed);
                return;
            }

            MldUnit unit = null;
            for (int attempt = 0; attempt < 20 && unit == null; attempt++)
            {
                unit = Units.FirstOrDefault(u => u.SerialNumber == firmwareUpdate.Target && u.IsConnected && u.LedDevice != null);
                if (unit == null)
                    await Task.Delay(UnitMonitorIntervalMs);
            }

            if (unit == null)
            {
                Logging.FirmwareError($"MLD: unit {firmwareUpdate.Target} not connected, cannot put it in the bootloader");
                return;
            }

            Logging.FirmwareInfo($"MLD: resetting unit {unit.SerialNumber} ('{unit.DisplayLabel}') into the bootloader");
            await unit.LedDevice.ResetInBootLoader();
        }

        public virtual async Task<bool> IsFirmwareUpdateAvailable()
        {
            // Compares against the cached version, so a value read once is used for every later
            // check.
            if (_firmwareVersion == null)
                _firmwareVersion = await GetFirmwareVersion();
            return GetLatestFirmwareVersion() > _firmwareVersion;
        }

        public virtual async Task<Version> GetFirmwareVersion()
        {
            if (_firmwareVersion == null)
                _firmwareVersion = LedDevice?.GetFirmwareVersion() ?? new Version(0, 0, 0, 0);
            return _firmwareVersion;
        }

        // 5x6 pixel font, one byte per row, bit 4 is the leftmost column.
        internal static readonly Dictionary<char, byte[]> PixelFont = new Dictionary<char, byte[]>
        {
            ['0'] = new byte[] { 14, 17, 19, 21, 25, 14 },
            ['1'] = new byte[] { 4, 12, 4, 4, 4, 14 },
            ['2'] = new byte[] { 14, 17, 2, 4, 8, 31 },
            ['3'] = new byte[] { 31, 2, 4, 2, 17, 14 },
            ['4'] = new byte[] { 2, 6, 10, 18, 31, 2 },
            ['5'] = new byte[] { 31, 16, 30, 1, 17, 14 },
            ['6'] = new byte[] { 6, 8, 30, 17, 17, 14 },
            ['7'] = new byte[] { 31, 1, 2, 4, 8, 8 },
            ['8'] = new byte[] { 14, 17, 14, 17, 17, 14 },
            ['9'] = new byte[] { 14, 17, 17, 15, 2, 12 },
            ['A'] = new byte[] { 14, 17, 17, 31, 17, 17 },
            ['B'] = new byte[] { 30, 17, 30, 17, 17, 30 },
            ['C'] = new byte[] { 14, 17, 16, 16, 17, 14 },
            ['D'] = new byte[] { 28, 18, 17, 17, 18, 28 },
            ['E'] = new byte[] { 31, 16, 30, 16, 16, 31 },
            ['F'] = new byte[] { 31, 16, 30, 16, 16, 16 },
            ['G'] = new byte[] { 14, 17, 16, 23, 17, 14 },
            ['H'] = new byte[] { 17, 17, 31, 17, 17, 17 },
            ['I'] = new byte[] { 14, 4, 4, 4, 4, 14 },
            ['J'] = new byte[] { 7, 2, 2, 2, 18, 12 },
            ['K'] = new byte[] { 17, 18, 28, 18, 17, 17 },
            ['L'] = new byte[] { 16, 16, 16, 16, 16, 31 },
            ['M'] = new byte[] { 17, 27, 21, 21, 17, 17 },
            ['N'] = new byte[] { 17, 25, 21, 19, 17, 17 },
            ['O'] = new byte[] { 14, 17, 17, 17, 17, 14 },
            ['P'] = new byte[] { 30, 17, 30, 16, 16, 16 },
            ['Q'] = new byte[] { 14, 17, 17, 21, 18, 13 },
            ['R'] = new byte[] { 30, 17, 30, 20, 18, 17 },
            ['S'] = new byte[] { 15, 16, 14, 1, 1, 30 },
            ['T'] = new byte[] { 31, 4, 4, 4, 4, 4 },
            ['U'] = new byte[] { 17, 17, 17, 17, 17, 14 },
            ['V'] = new byte[] { 17, 17, 17, 17, 10, 4 },
            ['W'] = new byte[] { 17, 17, 21, 21, 21, 10 },
            ['X'] = new byte[] { 17, 10, 4, 4, 10, 17 },
            ['Y'] = new byte[] { 17, 10, 4, 4, 4, 4 },
            ['Z'] = new byte[] { 31, 2, 4, 8, 16, 31 },
            [' '] = new byte[6],
            ['-'] = new byte[] { 0, 0, 31, 0, 0, 0 },
            ['_'] = new byte[] { 0, 0, 0, 0, 0, 31 },
            ['.'] = new byte[] { 0, 0, 0, 0, 0, 4 },
            [','] = new byte[] { 0, 0, 0, 0, 4, 8 },
            ['!'] = new byte[] { 4, 4, 4, 4, 0, 4 },
            ['?'] = new byte[] { 14, 17, 2, 4, 0, 4 },
            [':'] = new byte[] { 0, 4, 0, 0, 4, 0 },
            ['\''] = new byte[] { 4, 4, 0, 0, 0, 0 },
            ['"'] = new byte[] { 10, 10, 0, 0, 0, 0 },
            ['/'] = new byte[] { 1, 2, 4, 4, 8, 16 },
            ['+'] = new byte[] { 4, 4, 31, 4, 4, 0 },
            ['='] = new byte[] { 0, 31, 0, 31, 0, 0 },
            ['('] = new byte[] { 2, 4, 4, 4, 4, 2 },
            [')'] = new byte[] { 8, 4, 4, 4, 4, 8 },
            ['#'] = new byte[] { 10, 31, 10, 10, 31, 10 },
            ['%'] = new byte[] { 25, 26, 4, 8, 11, 19 },
            ['*'] = new byte[] { 0, 21, 14, 21, 0, 0 },
            ['&'] = new byte[] { 12, 18, 12, 21, 18, 13 }
        };

        /// <summary>
        /// Record of an automatic takeover: the unit that took the role, the serial that held it
        /// and the role itself. UndoTakeover acts only while the unit's saved role still equals
        /// RoleId.
        /// </summary>
        internal sealed class MldTakeover
        {
            public MldUnit Unit { get; set; }
            public string OldSerial { get; set; }
            public string RoleId { get; set; }
        }
    }
}
