/*
 * Models a dashboard unit made of a USB LED strip and an optional HDMI display, and shows it in
 * the grid UI through three tabs. A search probes the LED hardware first and the display second,
 * then returns a fresh instance wired to whatever it found. Initialise then connects the display,
 * restores its brightness and dash, loads the LED profiles and picks one, subscribes to controller
 * actions and starts a background watchdog. The firmware version comes from the LED component;
 * virtual mode swaps both components for virtual ones and reports the latest known firmware as
 * installed. Controller actions whose device name matches this type page the dash forward or back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using RaceDirector.Classes;
using Timer = System.Timers.Timer;
using RaceDirector.Hardware.Displays;
using RaceDirector.Views;
using Sentry;

namespace RaceDirector.Hardware.DDUs;

internal class DDU10 : GridDevice, ILedProfileDevice, IDisplayProfileDevice
{
    
    /// <summary>
    /// LED count passed to every LedDevice and VirtualLedDevice built in this class, together with
    /// the VidLeds and PidLeds constants.
    /// </summary>
    private const ushort NumLeds = 24;
    private SerialDevice? _v1SerialDevice;

    private const uint VidLeds = 0x04d8;
    private const uint PidLeds = 0xe761;

    public virtual LedDevice? LedDevice { get; set; }
    public virtual DisplayDevice? DisplayDevice { get; set; }

    public SerialDevice? V1SerialDevice => _v1SerialDevice;

    /// <summary>
    /// Folder of dash definitions handed to DisplayDevice.LoadDashes during Initialise; the LED
    /// profile folder below is read both by Initialise and by reloadProfiles.
    /// </summary>
    private static readonly string _dashesPath = AppDomain.CurrentDomain.BaseDirectory + @"\Settings\Dash\DDU10Dash";
    private static readonly string _ledProfilesPath = AppDomain.CurrentDomain.BaseDirectory + @"\Settings\Dash\DDU10Revlights";

    private RaceDirector.Classes.DashMetadata _selectedDash;
    
    // DirectInput controller bindings
    public override List<DirectInputManager.ControllerBinding> ControllerBindings { get; set; }

    public RaceDirector.Classes.DashMetadata SelectedDash
    {
        get { return _selectedDash; }
        set { SetField(ref _selectedDash, value); }
    }

    /// <summary>
    /// Each call builds new tab views, each given this device, in the order Display, LEDs,
    /// Firmware.
    /// </summary>
    public override List<TabItem> GetDeviceTabs()
    {
        var tabs = new List<TabItem>();

        tabs.Add(new TabItem()
        {
            Header = "Display", Content = new DDU10_display(this)
        });

        tabs.Add(new TabItem()
        {
            Header = "LEDs", Content = new DDU10_leds(this)
        });
        
        tabs.Add(new TabItem()
        {
            Header = "Firmware", Content = new FirmwareUpdate(this)
        });

        return tabs;
    }

    /// <summary>
    /// A new array is built on every access and holds only the LED component, which may be null;
    /// the virtual check in FirmwareUpdates skips null entries.
    /// </summary>
    protected override IDeviceComponent[] DeviceComponents => new IDeviceComponent[]
    {
        this.LedDevice
    };

    /// <summary>
    /// Defaults to true, so ResetInBootloader does nothing unless something sets this to false.
    /// </summary>
    public override bool IsV1Device { get; set; } = true;
    /// <summary>
    /// Cache filled by GetFirmwareVersion; once set it is returned as is and never read again.
    /// </summary>
    private System.Version? _firmwareVersion;
    private bool _deviceConfigured = false;
    
    /// <summary>
    /// Vector path geometry used as the sidebar outline through IconPathData.
    /// </summary>
    const string IconOutline = "M176.48,0.5C206.9,0.5,237.32,1.5,267.68,3.5C269.84,3.64,271.86,4.62,273.32,6.22C275.38,8.49,277.82,10.4,280.52,11.86C283.89,13.68,285.99,17.2,285.99,21.04L285.99,50.39C285.99,53.27,284.25,55.87,281.58,56.97C279.61,57.78,278.32,59.68,278.3,61.8L278.3,125.27C278.3,128.11,275.99,130.42,273.15,130.42L13.34,130.42C10.5,130.42,8.19,128.11,8.19,125.27L8.19,61.8C8.16,59.68,6.87,57.77,4.91,56.97C2.24,55.88,0.5,53.28,0.5,50.39L0.5,21.04C0.5,17.21,2.6,13.68,5.97,11.86C8.67,10.4,11.1,8.49,13.17,6.22C14.62,4.62,16.65,3.64,18.81,3.5C49.16,1.5,79.58,0.5,110.01,0.5L176.49,0.5Z M6.7,49.55A2.5,2.5,0,1,0,11.7,49.55A2.5,2.5,0,1,0,6.7,49.55Z M69.49,9.63A2.5,2.5,0,1,0,74.49,9.63A2.5,2.5,0,1,0,69.49,9.63Z M21.92,24.86L264.57,24.86A0.5,0.5,0,0,1,265.07,25.36L265.07,115.73A0.5,0.5,0,0,1,264.57,116.23L21.92,116.23A0.5,0.5,0,0,1,21.42,115.73L21.42,25.36A0.5,0.5,0,0,1,21.92,24.86Z M135.99,9.63A2.5,2.5,0,1,0,140.99,9.63A2.5,2.5,0,1,0,135.99,9.63Z M173.99,9.63A2.5,2.5,0,1,0,178.99,9.63A2.5,2.5,0,1,0,173.99,9.63Z M211.99,9.63A2.5,2.5,0,1,0,216.99,9.63A2.5,2.5,0,1,0,211.99,9.63Z M274.79,22.55A2.5,2.5,0,1,0,279.79,22.55A2.5,2.5,0,1,0,274.79,22.55Z M274.79,49.55A2.5,2.5,0,1,0,279.79,49.55A2.5,2.5,0,1,0,274.79,49.55Z M183.49,9.63A2.5,2.5,0,1,0,188.49,9.63A2.5,2.5,0,1,0,183.49,9.63Z M145.49,9.63A2.5,2.5,0,1,0,150.49,9.63A2.5,2.5,0,1,0,145.49,9.63Z M107.49,9.63A2.5,2.5,0,1,0,112.49,9.63A2.5,2.5,0,1,0,107.49,9.63Z M78.99,9.63A2.5,2.5,0,1,0,83.99,9.63A2.5,2.5,0,1,0,78.99,9.63Z M6.7,40.55A2.5,2.5,0,1,0,11.7,40.55A2.5,2.5,0,1,0,6.7,40.55Z M6.7,22.55A2.5,2.5,0,1,0,11.7,22.55A2.5,2.5,0,1,0,6.7,22.55Z M97.99,9.63A2.5,2.5,0,1,0,102.99,9.63A2.5,2.5,0,1,0,97.99,9.63Z M126.49,9.63A2.5,2.5,0,1,0,131.49,9.63A2.5,2.5,0,1,0,126.49,9.63Z M164.49,9.63A2.5,2.5,0,1,0,169.49,9.63A2.5,2.5,0,1,0,164.49,9.63Z M202.49,9.63A2.5,2.5,0,1,0,207.49,9.63A2.5,2.5,0,1,0,202.49,9.63Z M274.79,31.55A2.5,2.5,0,1,0,279.79,31.55A2.5,2.5,0,1,0,274.79,31.55Z M274.79,40.55A2.5,2.5,0,1,0,279.79,40.55A2.5,2.5,0,1,0,274.79,40.55Z M192.99,9.63A2.5,2.5,0,1,0,197.99,9.63A2.5,2.5,0,1,0,192.99,9.63Z M154.99,9.63A2.5,2.5,0,1,0,159.99,9.63A2.5,2.5,0,1,0,154.99,9.63Z M116.99,9.63A2.5,2.5,0,1,0,121.99,9.63A2.5,2.5,0,1,0,116.99,9.63Z M88.49,9.63A2.5,2.5,0,1,0,93.49,9.63A2.5,2.5,0,1,0,88.49,9.63Z M6.7,31.55A2.5,2.5,0,1,0,11.7,31.55A2.5,2.5,0,1,0,6.7,31.55Z";


    public override string Name { get; set; } = "Porsche 911 GT3 Cup Dashboard Display Unit";

    public override string FirmwareName { get; set; } = "ddu10";

    public override string SideBarName { get; set; } = "DDU10";

    public override string ShortName { get; set; } = "Porsche 911 GT3 Cup Dashboard Display Unit";

    public override string ImagePath { get; set; } = "/Assets/renders/ddu10_render.png";

    public override string IconPath { get; set; } = "/Assets/Icons/Normal/ddu10.png";
    
    public override string IconPathData { get; set; } = IconOutline;

    public override string BannerPath { get; set; } = "/Assets/banners/DDU10_header.png";


    /// <summary>
    /// Both properties are null when the constructor runs, so this always creates a real LED device
    /// and HDMI device; an object initializer, as used in SearchForAvailableDevices, runs
    /// afterwards and replaces them.
    /// </summary>
    public DDU10()
    {
        if (LedDevice == null)
        {
            this.LedDevice = new LedDevice(NumLeds, VidLeds, PidLeds);
        }

        if (DisplayDevice == null)
        {
            this.DisplayDevice = new HDMIDevice();
        }
    }

    /// <summary>
    /// Builds one Serial entry. If the LED component is a VirtualLedDevice or the display is a
    /// VirtualDisplayDevice, the device version equals the latest listed version, or 1.2.3 when no
    /// entry matches FirmwareName, so the UI shows no pending update; otherwise it is read from the
    /// LED device and is null when there is none.
    /// </summary>
    public override FirmwareVersion[] FirmwareUpdates
    {
        get
        {
            // Virtual device mode: report the latest version as installed
            bool isVirtual = DeviceComponents != null && DeviceComponents.Any(c => c != null && c is VirtualLedDevice);
            bool isVirtualDisplay = this.DisplayDevice != null && this.DisplayDevice is VirtualDisplayDevice;

            var latestFirmwareVersion = UpdateProgram.FirmwareVersions?
                .FirstOrDefault(x => x.DeviceType == this.FirmwareName)?.Version;

            System.Version? deviceVersion;
            if (!(isVirtual | isVirtualDisplay))
            {
                // Firmware is now read from LED device (only one physical device with both LEDs and display)
                deviceVersion = this.LedDevice?.GetFirmwareVersion();
            }
            else
            {
                deviceVersion = latestFirmwareVersion ?? new System.Version(1, 2, 3);
            }

            return new FirmwareVersion[]
            {
                new FirmwareVersion()
                {
                    Name = "Serial",
                    DeviceType = DeviceType.Serial,
                    LatestVersion = latestFirmwareVersion,
                    DeviceVersion = deviceVersion,
                    Filename = "ddu10_universal.1.01",
                    Filehash = UpdateProgram.FirmwareVersions?
                        .FirstOrDefault(x => x.DeviceType == this.FirmwareName)?.Filehash
                }
            };
        }
    }
    
    /// <summary>
    /// Order matters: the display is configured before the LED profiles load, the profiles and
    /// ParentDevice are set before LedDevice.Initialise, and IsConnected becomes true only after
    /// every step has succeeded.
    /// </summary>
    public override async Task<bool> Initialise()
    {

        // Check if LED device is available before initialization
        if (LedDevice == null)
        {
            Logging.Error($"{nameof(DDU10)}: Cannot initialize - LED device is null");
            return false;
        }

        DisplayDevice? currentDisplayDevice = DisplayDevice;
        
        try
        {
            // Initialize HDMI display device

            if (currentDisplayDevice != null)
            {
                currentDisplayDevice.ParentDeviceType = typeof(DDU10);
                await currentDisplayDevice.Connect();
                await currentDisplayDevice.Initialise("DDU10");

                // Load saved brightness from settings or use default
                byte savedBrightness = 0xff; // Default maximum
                // Comparing with true makes a null ActiveSettings count as no saved value instead
                // of throwing.
                if (SettingsManager.ActiveSettings?.EnabledDevices.TryGetValue(typeof(DDU10), out var deviceProps) == true)
                {
                    savedBrightness = deviceProps.DisplayBrightness;
                    Logging.Info($"DDU10: Loaded brightness {savedBrightness} ({(int)(savedBrightness / 2.55)}%) from settings");
                }

                currentDisplayDevice.SetBrightness(savedBrightness);

                // Load display profiles and set the selected dash
                currentDisplayDevice.Dashes = DisplayDevice.LoadDashes(_dashesPath);
                SelectedDash = currentDisplayDevice.GetSelectedDash();
                // MaxPage is zero-based: a dash with 3 pages gives MaxPage 2, and an empty page
                // array gives -1.
                currentDisplayDevice.MaxPage = SelectedDash.pages.Length - 1;
                currentDisplayDevice.SetDash("DDU10Dash", SelectedDash);
            }

            // Load LED profiles
            LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath);
            LedDevice.ParentDevice = this;

            await LedDevice.Initialise();

            // Profile selection - priority: saved selection > default (first sorted)
            if (LedDevice.LedProfiles != null && LedDevice.LedProfiles.Any())
            {
                SettingsManager.DeviceProperties device;
                string deviceTypeName = GetType().Name;
                string defaultProfileName = LedProfile.GetDefaultProfileName(deviceTypeName);

                // Find default profile (already sorted: default profiles first)
                var defaultProfile = LedDevice.LedProfiles.FirstOrDefault(p => p.Name == defaultProfileName);

                if (SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(GetType(), out device) &&
                    !string.IsNullOrEmpty(device.SelectedLedProfile))
                {
                    var savedProfile = LedDevice.LedProfiles.FirstOrDefault(p => p.Name == device.SelectedLedProfile);
                    LedDevice.SelectedLedProfile = savedProfile ?? defaultProfile ?? LedDevice.LedProfiles.First();
                }
                else
                {
                    LedDevice.SelectedLedProfile = defaultProfile ?? LedDevice.LedProfiles.First();
                }

                Logging.Info(GetType().Name + ": Selected LED profile: " + LedDevice.SelectedLedProfile?.Name);
            }

            // Register controller actions
            DirectInputManager.ControllerAction -= HandleController; // Remove first to avoid duplicates
            DirectInputManager.ControllerAction += HandleController;
            
            IsConnected = true;

            RefreshDeviceAvailability();

            #pragma warning disable CS4014
            try
            {
                Logging.Info("DDU10: Starting watchdog for " + ShortName);
                Task.Run(WatchDog);
            }catch(OperationCanceledException e)
            {
                Logging.Info("DDU10: Watchdog for " + ShortName + " stopped");
            }
            #pragma warning restore CS4014

            return true;
            
        }
        catch (Exception ex)
        {
            Logging.Error($"DDU10: Initialization failed: {ex.Message}");
            return false;
        }
    }


    /// <summary>
    /// Probes with a temporary LedDevice. If none is found, the result is an empty list and
    /// availability moves from Unknown to Unavailable, while any other earlier state is kept. If an
    /// LED device is found, availability is reset to Unknown and the HDMI displays are probed.
    /// </summary>
    public override async Task<List<GridDevice>> SearchForAvailableDevices()
    {
        var previousAvailability = this.DeviceAvailability;
        
        // Check if LED device is available
        var searchLedDevice = new LedDevice(NumLeds, VidLeds, PidLeds);
        var ledDevices = await searchLedDevice.SearchForAvailableDevices();
        
        if (ledDevices.Count == 0)
        {
            this.DeviceAvailability = previousAvailability == DeviceAvailability.Unknown 
                ? DeviceAvailability.Unavailable 
                : previousAvailability;
            return await Task.FromResult(new List<GridDevice>());
        }
        
        // LED device is available
        this.DeviceAvailability = DeviceAvailability.Unknown;
        
        // Check for HDMI display device
        var searchDisplayDevice = new HDMIDevice();
        var displayDevices = await searchDisplayDevice.SearchForAvailableDevices();
        
        Logging.Info($"DDU10: USB LED device found, HDMI displays: {displayDevices.Count}");
        
        // Return device with available hardware
        // HDMI is optional - device works with just LEDs
        return await Task.FromResult<List<GridDevice>>(new List<GridDevice>
        {
            new DDU10 {
                // Only the first display found is used, and a missing display leaves the new unit
                // LED-only.
                DisplayDevice = displayDevices.Count > 0 ? displayDevices[0] : null,
                LedDevice = ledDevices.Count > 0 ? ledDevices[0] : null
            }
        });
    }
    
    /// <summary>
    /// Contains no await, so it runs synchronously. It replaces both components, and ParentDevice
    /// is set again because the new LED device starts without one.
    /// </summary>
    public async Task SwitchToVirtualModeAsync()
    {
        Logging.Info($"{GetType().Name}: Switching to virtual device components");
        
        // Replace with virtual components
        this.LedDevice = new VirtualLedDevice(NumLeds, VidLeds, PidLeds);
        this.DisplayDevice = new Hardware.Displays.VirtualDisplayDevice(GetType());
        
        // Set parent device reference for LED device
        if (this.LedDevice != null)
        {
            this.LedDevice.ParentDevice = this;
        }
        
        Logging.Info($"{GetType().Name}: Successfully switched to virtual mode");
    }

    /// <summary>
    /// Empties the current list when it is a List&lt;LedProfile&gt;, then loads the profiles again
    /// from disk; always returns true.
    /// </summary>
    public async Task<bool> reloadProfiles()
    {
        (this.LedDevice?.LedProfiles as List<LedProfile>)?.Clear();
        this.LedDevice.LedProfiles = await LoadProfiles(_ledProfilesPath);
        return true;
    }


    /// <summary>
    /// deviceType is only logged; the reset always goes through the LED device, and only when
    /// IsV1Device is false.
    /// </summary>
    public override async void ResetInBootloader(DeviceType deviceType)
    {
        Logging.FirmwareInfo($"{GetType().Name}: ResetInBootloader ({deviceType}) - resetting into the bootloader");

        if (!IsV1Device)
        {
            await LedDevice.ResetInBootLoader();
        }
    }

    public virtual async Task<bool> IsFirmwareUpdateAvailable()
    {
        if (_firmwareVersion == null) _firmwareVersion = await GetFirmwareVersion();

        var latestFirmwareVersion = GetLatestFirmwareVersion();
        return latestFirmwareVersion > _firmwareVersion;
    }

    public virtual async Task<System.Version> GetFirmwareVersion()
    {
        // Firmware is now read from LED device only - this method kept for compatibility but should not be used
        if (_firmwareVersion == null)
            _firmwareVersion = new System.Version(0, 0, 0, 0);

        return _firmwareVersion;
    }

    /// <summary>
    /// Receives every controller action raised through the static DirectInputManager event, so it
    /// filters on this type's name; actions meant for other devices only log a warning, and each
    /// subscribed DDU10 instance reacts to a matching action.
    /// </summary>
    private void HandleController(DirectInputManager.BindingWithDevice action)
    {
        Logging.Info($"DDU10 HandleController: Device={Name}, ActionDevice={action.DeviceName}, Action={action.Binding.Action}");
        
        if (action.DeviceName == GetType().Name)
        {
            if (this.DisplayDevice == null)
            {
                Logging.Error($"DDU10 HandleController: Display device is null");
                return;
            }
            
            // Only the next-page and previous-page actions are handled; page limits are left to
            // the display device.
            switch (action.Binding.Action)
            {
                case DirectInputManager.Action.DASH_NEXT_PAGE:
                    Logging.Info($"DDU10 HandleController: Executing next page (current page: {this.DisplayDevice.Page})");
                    this.DisplayDevice.IncrementPage();
                    break;
                case DirectInputManager.Action.DASH_PREVIOUS_PAGE:
                    Logging.Info($"DDU10 HandleController: Executing previous page (current page: {this.DisplayDevice.Page})");
                    this.DisplayDevice.DecrementPage();
                    break;
                default:
                    Logging.Warn($"DDU10 HandleController: Unhandled action {action.Binding.Action}");
                    break;
            }
        }
        else
        {
            Logging.Warn($"DDU10 HandleController: Device name mismatch. Expected={GetType().Name}, Got={action.DeviceName}");
        }
    }
}
