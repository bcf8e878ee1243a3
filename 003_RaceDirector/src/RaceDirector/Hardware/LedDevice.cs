using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using HidSharp;
using RaceDirector.Classes;
using RaceDirector.Classes.LedEffects;
using RaceDirector.Hardware.Steering_Wheels;
using RaceDirector.Hardware.Miscellaneous;
using System.Windows;
using System.Diagnostics;
using System.Threading;
using System.Runtime;
using System.Windows.Threading;
using static RaceDirector.Classes.LedProfile;
using static RaceDirector.Classes.SettingsManager;

namespace RaceDirector.Hardware
{
    /// <summary>
    /// Drives one LED controller, serial or HID. It renders the selected profile on a background
    /// loop, maps logical LEDs to physical ones per device type, layers physical overrides on top,
    /// and mirrors the result to WPF brushes at a capped rate.
    /// </summary>
    public class LedDevice : IDeviceComponent, INotifyPropertyChanged
    {
        // Construction arguments, reused when searching for devices.
        private uint _vid;
        private uint _pid;
        private bool _hidRequested;
        private HardwareInterface _hardware;  // interface for hardware operations (serial or HID)
        private readonly ushort _numLeds;
        private byte _brightness;
        private bool _isHidDevice;
        private bool _blockLeds;
        private volatile bool _fixedLedsDirty;  // fixed-LED cache needs a re-render (brightness change)
        private SerialDevice _serialInterface;
        private bool _isRenderingFrame;  // Prevent double-draw
        private Timer _blockTimer;
        private const int BLOCK_TIMER_MS = 10000;
        private bool _chooseLedsEnabled;
        private LedEffect _effectToEdit;
        private Dictionary<int, Color> _removedLedColors;
        private Color _lastUsedColor;
        private HashSet<int> _overriddenPhysicalLeds;
        private Color[] _overriddenPhysicalColors;  // indexed by physical LED index; allocated in ctor
        private readonly object _overrideLock;
        public IEnumerable<LedProfile> _ledProfiles;
        private LedProfile _selectedLedProfile;
        private Brush[] _ledColours;
        private Brush[] _funkyLedColours;
        private string _serialNumber;

        // Cancels the render loop started by Initialise(); Disconnect cancels it before
        // tearing down the hardware.
        private CancellationTokenSource _cts;
        private volatile Dictionary<int, Color> _liveColours;  // last full device render (editor backdrop source)

        // Coalesced UI push of override colours.
        private readonly object _pendingUiLock;
        private readonly HashSet<int> _pendingUiButtons;
        private readonly Dictionary<int, Color> _pendingUiFunky;
        private bool _overrideUiQueued;

        // Last full logical frame handed to the device this RenderLeds pass; snapshot
        // for previews that must paint the whole frame.
        private volatile Dictionary<int, Color> _lastProfileColours;

        // WPF UI refresh cap (~30fps). The HID / serial device loop still runs at the
        // profile frequency; only the LedColours push to the UI is throttled.
        private const int UiFrameIntervalMs = 33;
        private int _uiPushQueued;       // 1 while a UI push is queued/in flight (dedupe)
        private long _lastUiPushTicks;   // Stopwatch ticks of the last enqueued push

        // Reuses WPF brushes across unchanged frames so the 30fps UI push does not
        // allocate new frozen brushes for identical pixels.
        private readonly Dictionary<uint, SolidColorBrush> _uiBrushCache;

        // One-shot request to render a full frame even while LEDs are blocked.
        private volatile bool _forceRenderOnce;

        public LedDevice(ushort numLeds, uint vid, uint pid, bool isHidDevice = false)
        {
            _vid = vid;
            _pid = pid;
            _hidRequested = isHidDevice;
            _numLeds = numLeds;
            _brightness = 255;
            _blockLeds = false;
            _fixedLedsDirty = false;
            _isRenderingFrame = false;
            _chooseLedsEnabled = false;
            _removedLedColors = new Dictionary<int, Color> { };
            _lastUsedColor = Colors.Green;
            _overriddenPhysicalLeds = new HashSet<int> { };

            // Allocate a sparse array sized to hold any plausible physical LED index: at least
            // 109 entries, or the LED count if that is larger.
            _overriddenPhysicalColors = new Color[Math.Max(109, (int)numLeds)];

            _overrideLock = new object();

            _ledColours = new Brush[_numLeds];
            _funkyLedColours = new Brush[8];

            UpdateFrequency = 40;

            _pendingUiLock = new object();
            _pendingUiButtons = new HashSet<int>();
            _pendingUiFunky = new Dictionary<int, Color>();
            _uiBrushCache = new Dictionary<uint, SolidColorBrush>();
            _forceRenderOnce = false;
        }

        protected bool IsConnected { get; set; }

        public bool BlockLedsStatus { get { return _blockLeds; } }

        /// <summary>
        /// Reference to the parent device (e.g., USB_Button_Box, MLD) that owns this LED controller.
        /// Used by controllers that need to coordinate with device-level overlays.
        /// </summary>
        public object ParentDevice { get; set; }
        public bool ChooseLedsEnabled
        {
            get => _chooseLedsEnabled;
            private set
            {
                _chooseLedsEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ChooseLedsEnabled"));
            }
        }

        // True while an effect of the selected profile is being edited.
        internal bool EditPreviewOnScreen
            => GetEffectInEditor() != null;

        /// <summary>
        /// Editor-preview contract: the effect being edited in the currently-selected profile.
        /// Null when nothing is being edited.
        /// </summary>
        private LedEffect GetEffectInEditor()
        {
            var editing = _effectToEdit;
            // The edit is ignored once the effect is no longer in the selected profile, for
            // example after a profile switch.
            return editing != null && SelectedLedProfile?.LedEffects?.Contains(editing) == true
                ? editing
                : null;
        }

        // Yields the device to an edited effect's device-direct preview; paired with
        // ResumeEffectEditor. Returns null when no such effect is being edited.
        internal LedEffect SuspendEffectEditor()
        {
            var editing = GetEffectInEditor();
            if (editing is not { SupportsDevicePreview: true })
                return null;
            UnBlockLeds();
            return editing;
        }

        internal void ResumeEffectEditor(LedEffect effect)
        {
            // This is a no-op if another effect is already being edited or the effect has left the
            // selected profile.
            if (effect == null || _effectToEdit != null)
                return;
            if (SelectedLedProfile == null || SelectedLedProfile.LedEffects?.Contains(effect) != true)
                return;
            EnableChooseLeds(effect);
        }

        public byte Brightness
        {
            get => _brightness;
            set
            {
                _brightness = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Brightness"));
                _fixedLedsDirty = true; // re-bake the fixed LED colours at the new brightness
            }
        }

        public int[] LedRemapTable { get; set; }

        /// <summary>
        /// USB bus number where this device is connected
        /// </summary>
        public int BusNumber { get; set; }

        /// <summary>
        /// USB port number where this device is connected
        /// </summary>
        public int PortNumber { get; set; }

        public IEnumerable<LedProfile> LedProfiles
        {
            get => _ledProfiles;
            set
            {
                _ledProfiles = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LedProfiles"));
            }
        }

        public LedProfile SelectedLedProfile
        {
            get => _selectedLedProfile;
            set
            {
                _selectedLedProfile = value;
                if (value != null)
                {
                    // Selecting a profile adopts its brightness, which also marks the fixed LEDs
                    // for re-rendering.
                    Brightness = value.brightness;
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedLedProfile"));
            }
        }

        public Brush[] LedColours
        {
            get => _ledColours;
            set
            {
                _ledColours = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LedColours"));
            }
        }

        public Brush[] FunkyLedColours
        {
            get => _funkyLedColours;
            set
            {
                _funkyLedColours = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FunkyLedColours"));
            }
        }

        // Device path of the hardware interface, or empty.
        public string DevicePath => _hardware?.DevicePath ?? string.Empty;

        internal int UpdateFrequency { get; set; }

        // Render frame rate (Hz) for the render loop; 0 = paced by UpdateFrequency (ms) instead.
        internal int TargetFps { get; set; }

        // Spaces back-to-back HID LED reports (0 = off/default).
        internal void SetHidReportGap(int milliseconds)
        {
            if (_hardware is HidDevice hid)
                hid.LedReportGapMs = milliseconds;
        }

        // Minimum firmware version that understands the HID draw flag.
        internal void SetHidDrawFlagFirmware(Version minimum)
        {
            if (_hardware is HidDevice hid)
                hid.LedDrawFlagMinFirmware = minimum;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public virtual Task<List<LedDevice>> SearchForAvailableDevices()
        {
            var availableDevices = new List<LedDevice>();

            _isHidDevice = _hidRequested;

            if (_hidRequested)
            {
                // HID device (USB packet LED controller)
                var hidDevices = HidManager.SearchForAvailableDevices(_vid, _pid);
                if (hidDevices.Count() > 0)
                {
                    foreach (var d in hidDevices)
                    {
                        // Each discovered device gets a new instance. This instance only supplies
                        // the construction arguments.
                        var device = new LedDevice(_numLeds, _vid, _pid, true)
                        {
                            _hardware = new Hardware.HidDevice(d)
                        };
                        availableDevices.Add(device);
                    }
                }
            }
            else
            {
                // Serial device (legacy LED controller)
                var ports = SerialPortManager.GetCOMPortsFromVIDPID(_vid, _pid);
                foreach (var port in ports)
                {
                    var deviceTypeName = ParentDevice?.GetType().Name ?? "";
                    var serialInterface = new Hardware.SerialDevice(port, _numLeds, deviceTypeName);
                    var device = new LedDevice(_numLeds, _vid, _pid, false)
                    {
                        _hardware = serialInterface,
                        _serialInterface = serialInterface
                    };
                    availableDevices.Add(device);
                }
            }

            return Task.FromResult(availableDevices);
        }

        Task<bool> IDeviceComponent.IsConnected()
        {
            if (_hardware != null)
            {
                var isConnected = CheckIfConnected();
                // The watchdog result is only recorded here. The warning is logged once per
                // transition to disconnected.
                if (IsConnected != isConnected)
                {
                    // Record the new state; the main timer handles the state management
                    IsConnected = isConnected;
                    if (!isConnected)
                    {
                        Logging.Warn($"LedDevice: Hardware disconnection detected via watchdog check");
                    }
                }
                return Task.FromResult(isConnected);
            }
            return Task.FromResult(IsConnected);
        }

        /// <summary>
        /// Allow late injection/replacement of hardware interface (serial or HID).
        /// </summary>
        internal void SetHardwareInterface(HardwareInterface hardware)
        {
            _hardware = hardware;
            if (hardware is SerialDevice serial)
            {
                _serialInterface = serial;
            }
        }

        public virtual SerialDevice GetSerialDevice()
        {
            return _serialInterface;
        }

        public virtual async Task<bool> Connect()
        {
            if (_hardware == null)
            {
                return false;
            }

            IsConnected = await _hardware.Connect();
            return IsConnected;
        }

        public virtual async Task Disconnect()
        {
            // Cancel the render loop BEFORE touching hardware, so the tear-down below
            // doesn't race a render pass that is still writing to the device.
            try
            {
                _cts?.Cancel();
                _cts?.Dispose();
            }
            catch { /* CTS may already be disposed if Disconnect ran twice */ }
            _cts = null;

            if (IsConnected)
            {
                // Brief pause to let a render pass that was mid-draw finish before
                // the LEDs are cleared.
                for (int i = 0; i < 50 && _isRenderingFrame; i++)
                    await Task.Delay(10);

                // With the wait above (at most 50 × 10 ms) this gives an in-flight pass time to
                // finish before the LEDs are blacked out.
                await Task.Delay(30);

                // Drop any active button overrides so they are not held on the device.
                ClearPhysicalLedOverrides();

                // Firmware resets its LED buffer on reconnect, so cached state would otherwise
                // suppress the initial send and leave LEDs dark after a quick reconnect.
                _hardware?.ForgetSentLedState();

                for (byte i = 0; i < _numLeds; i++)
                {
                    await SetLed(i, Color.FromRgb(0, 0, 0), false);
                }

                // Also clear the button box's funky LEDs if applicable
                if (ParentDevice is Hardware.Miscellaneous.AlnonorButtonbox)
                {
                    // Clear the 8 funky LEDs (physical indices 100-107)
                    for (int i = 100; i <= 107; i++)
                    {
                        await SetLed(i, Color.FromRgb(0, 0, 0), false);
                    }
                }

                if (_hardware != null)
                {
                    // Draw before Disconnect so the black frame staged above actually reaches the
                    // device.
                    await _hardware.Draw();
                    await _hardware.Disconnect();
                }

                IsConnected = false;
            }
        }

        internal virtual async Task<bool> Initialise()
        {
            try
            {
                if (_ledProfiles == null || !_ledProfiles.Any())
                    return false;

                string defaultProfileName = null;
                LedProfile defaultProfile = null;

                var deviceType = ParentDevice?.GetType().Name ?? "";
                defaultProfileName = LedProfile.GetDefaultProfileName(deviceType);
                defaultProfile = _ledProfiles.FirstOrDefault(p => p.Name == defaultProfileName);

                // ParentDevice must be set. A null here lands in the catch and Initialise returns
                // false.
                if (SettingsManager.ActiveSettings.EnabledDevices.TryGetValue(ParentDevice.GetType(), out var device) && !string.IsNullOrEmpty(device.SelectedLedProfile))
                {
                    var activeProfile = _ledProfiles.FirstOrDefault(p => p.Name == device.SelectedLedProfile);
                    // Fallback order is the stored profile name, then the device-type default,
                    // then the first profile.
                    SelectedLedProfile = activeProfile ?? defaultProfile ?? _ledProfiles.First();
                }
                else
                {
                    SelectedLedProfile = defaultProfile ?? _ledProfiles.First();
                }

                // Frame-locked rendering needs the high-resolution timer.
                if (TargetFps > 0)
                    HighResolutionTimer.Request();

                // Execute startup animation before beginning the render loop
                await ExecuteStartupAnimation();

                // Apply the device's fixed leds now (no-op unless the device defines some).
                // The render loop then keeps them.
                if (_hardware != null)
                {
                    await ApplyFixedLeds();
                    await _hardware.Draw();
                }

                // Cancel any previous loop before spinning up a fresh one, so two render
                // loops can't write to the same device.
                try
                {
                    _cts?.Cancel();
                    _cts?.Dispose();
                }
                catch { /* ignore */ }
                var cts = new CancellationTokenSource();
                var token = cts.Token;
                _cts = cts;

                // The loop is not awaited. Its lifetime is controlled only through _cts, which
                // Disconnect and the next Initialise cancel.
                Task.Factory.StartNew(async () =>
                {
                    // Drift-corrected render cadence: with a target frame rate the next frame
                    // is due one period after the previous due time. After an overrun the
                    // schedule restarts from now, so there is no burst of extra frames to
                    // catch up. Without a target frame rate the loop waits UpdateFrequency ms.
                    var stopwatch = Stopwatch.StartNew();
                    double nextFrameDue = 0;
                    while (!token.IsCancellationRequested)
                    {
                        // A failing frame is swallowed so one bad pass does not end the loop. Only
                        // cancellation stops it.
                        try { await RenderLedEffects(); } catch (Exception) { }

                        try
                        {
                            int fps = TargetFps;
                            if (fps <= 0)
                            {
                                await Task.Delay(TimeSpan.FromMilliseconds(UpdateFrequency), token);
                                continue;
                            }

                            var now = stopwatch.Elapsed.TotalMilliseconds;
                            // This is a fixed-period schedule. At 60 fps the period is 16.67 ms.
                            // If a frame ran 25 ms, nextFrameDue falls behind now and is reset to
                            // now, so the next frame starts at once instead of bursting frames to
                            // catch up.
                            nextFrameDue += 1000.0 / fps;
                            if (nextFrameDue < now)
                                nextFrameDue = now;

                            var wait = nextFrameDue - now;
                            // Waits under 1 ms yield instead of calling Task.Delay. The loop still
                            // gives up the thread without sleeping a whole timer tick.
                            if (wait >= 1)
                                await Task.Delay(TimeSpan.FromMilliseconds(wait), token);
                            else
                                await Task.Yield();
                        }
                        catch (OperationCanceledException) { break; }
                    }
                }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }



        protected async Task RenderLedEffects()
        {
            Color fnColor = default;
            // Capture every flag up front; the render loop runs off the UI thread.
            var allowTestModalRendering = SimConnectorManager.IsTestModalOpen;
            bool hasOverrides;
            lock (_overrideLock) { hasOverrides = _overriddenPhysicalLeds.Count > 0; }
            // Capture-and-clear the one-shot force-render flag up front, so the normal frame
            // renders once more after overrides are removed.
            bool forceRender = _forceRenderOnce;
            if (forceRender)
                _forceRenderOnce = false;

            var fixedLedsDirty = _fixedLedsDirty; // captured before the paths below; cleared at stage time
            // An edited effect that supports device preview drives the device directly.
            var effectInEditor = GetEffectInEditor();
            var previewOnDevice = effectInEditor is { SupportsDevicePreview: true }
                && !allowTestModalRendering && !hasOverrides;
            // Skip the pass while another one is still rendering. When LEDs are blocked, also skip
            // unless something must still reach the device: test-modal rendering, overrides, a
            // forced frame, a brightness change to the fixed LEDs, or an on-device editor preview.
            if (_isRenderingFrame || _blockLeds && !allowTestModalRendering && !hasOverrides && !forceRender && !fixedLedsDirty && !previewOnDevice) return;
            // Blocked without any reason to run the profile: only overrides and fixed LEDs are
            // staged and drawn, so the profile effects stay paused.
            if (_blockLeds && !allowTestModalRendering && !forceRender && !previewOnDevice)
            {
                // While effects are blocked we skip profile rendering, but still keep
                // physical overrides and fixed LEDs on the device.
                if (hasOverrides) await RenderPhysicalOverridesOnly();
                else await RenderFixedLedsOnly();
                return;
            }
            _isRenderingFrame = true;
            _serialInterface?.StartFrameTiming();
            try
            {
                var profile = SelectedLedProfile;
                if (profile == null)
                    return;
                Dictionary<int, Color> leds;
                if (previewOnDevice)
                {
                    // Direct device preview: the edited effect's own preview colours,
                    // on the button box over the dimmed live profile.
                    try
                    {
                        leds = new Dictionary<int, Color>();
                        if (ParentDevice is AlnonorButtonbox)
                        {
                            var live = profile.GetColours(effectInEditor);
                            _liveColours = live;
                            leds = Dimmed(live);
                        }
                        foreach (var colour in effectInEditor.Preview())
                            leds[colour.Key] = colour.Value; // the edited effect's own render wins
                    }
                    catch (Exception)
                    {
                        return; // swallowed

                    }
                }

                else
                {
                    leds = profile.GetColours(null);
                    _liveColours = leds;

                    // Give the parent device a chance to append frame-time overlays (e.g.
                    // attract animation) BEFORE the map reaches firmware.
                    if (ParentDevice is ILedFrameOverlaySource overlaySource)
                    {
                        var overlay = overlaySource.GetFrameOverlay(this);
                        // Overlay entry i replaces logical LED i. The copy keeps the dictionary
                        // already published as _liveColours free of the overlay.
                        if (overlay != null)
                        {
                            // Copy-on-write only on the overlay path
                            leds = new Dictionary<int, Color>(leds);
                            for (int i = 0; i < overlay.Length; i++)
                                leds[i] = overlay[i];
                        }
                    }
                }

                // Snapshot the full logical frame for any device preview that needs the
                // whole palette; published after the overlay copy so the snapshot matches
                // the frame actually sent.
                _lastProfileColours = leds;

                // Render the logical LEDs; SetLed handles the physical mapping.
                var updateUi = !allowTestModalRendering && effectInEditor == null;
                // While the test modal is open or an effect is being edited, LedColours is left
                // alone, so the editor's preview brushes are not overwritten.
                var uiFrame = updateUi
                    ? new Color?[LedColours.Length]
                    : null;

                for (int i = 0; i < LedColours.Length; i++)
                {
                    var hasProfileColour = leds.ContainsKey(i);
                    var profileColour = hasProfileColour ? leds[i] : Color.FromRgb(0, 0, 0);

                    await SetLed(i, profileColour, false);

                    if (uiFrame == null)
                        continue;

                    // A pressed override wins on screen too. A LED with neither an override nor a
                    // profile colour stays null and is shown gray.
                    if (TryGetUiOverrideColour(i, out var overrideColour))
                        uiFrame[i] = overrideColour;
                    else if (hasProfileColour)
                        uiFrame[i] = Color.FromArgb(0xFF, profileColour.R, profileColour.G, profileColour.B);
                }

                // Capture parent device type once; ParentDevice can be replaced on device
                // disconnect while this render loop is still running.
                var bbDeviceForFunky = ParentDevice as AlnonorButtonbox;
                var isButtonbox = bbDeviceForFunky != null;
                var updateFunkyUi = isButtonbox && !allowTestModalRendering;
                var funkyFrame = updateFunkyUi ? new Color?[FunkyLedColours.Length] : null;

                // Page-indicator state for the funky bank, only in advanced mode.
                var pageIndicatorColor = Color.FromRgb(0, 0, 255);
                int pageIndicatorLed = -1;
                if (isButtonbox && bbDeviceForFunky.AdvancedMode)
                {
                    int currentPage = LedProfile.CurrentPage;
                    // Pages 1..8 light funky LED 0..7. For example, page 3 lights funky LED 2,
                    // which is physical 102.
                    if (currentPage >= 1 && currentPage <= 8)
                    {
                        pageIndicatorLed = currentPage - 1;
                        pageIndicatorColor = bbDeviceForFunky.GetPageLedColor(pageIndicatorLed);
                    }
                }

                // Function ring frame from the button box; lit entries take precedence.
                Color?[] functionRing = isButtonbox ? bbDeviceForFunky.GetFunctionRingFrame() : null;

                var funkyLedCount = isButtonbox ? 8 : 0;

                for (int funkyLed = 0; funkyLed < funkyLedCount; funkyLed++)
                {
                    // Logical effect slots 25..32 feed the funky bank, the same range SetShownLed
                    // treats as funky.
                    var effectIdx = 25 + funkyLed;
                    var physIdx = 100 + funkyLed;

                    bool hasOverride = false;
                    Color overrideColor;
                    lock (_overrideLock)
                    {
                        if (physIdx < _overriddenPhysicalColors.Length && _overriddenPhysicalLeds.Contains(physIdx))
                        {
                            overrideColor = _overriddenPhysicalColors[physIdx];
                            hasOverride = true;
                        }
                        else
                        {
                            overrideColor = default;
                        }
                    }

                    // Precedence per funky LED is lit function ring, then page indicator, then
                    // override, then profile colour, then black.
                    if (functionRing?[funkyLed] is Color fn)       // litRing: lit function button only
                    {
                        fnColor = fn;
                        await SetLed(physIdx, fnColor, false);
                        // A black ring colour is still sent to the device but left null in the UI
                        // frame, so it shows gray.
                        if (updateFunkyUi && (fnColor.R | fnColor.G | fnColor.B) != 0)
                            funkyFrame[funkyLed] = fnColor;
                    }
                    else if (funkyLed == pageIndicatorLed)
                    {
                        await SetLed(physIdx, pageIndicatorColor, false);
                        if (updateFunkyUi)
                            funkyFrame[funkyLed] = Color.FromRgb(pageIndicatorColor.R, pageIndicatorColor.G, pageIndicatorColor.B);
                    }
                    else if (hasOverride)
                    {
                        await SetLed(physIdx, overrideColor, false);
                        if (updateFunkyUi)
                            funkyFrame[funkyLed] = Color.FromRgb(overrideColor.R, overrideColor.G, overrideColor.B);
                    }
                    else if (leds.ContainsKey(effectIdx))
                    {
                        var c = leds[effectIdx];
                        await SetLed(physIdx, c, false);
                        if (updateFunkyUi)
                            funkyFrame[funkyLed] = Color.FromRgb(c.R, c.G, c.B);
                    }
                    else
                    {
                        await SetLed(physIdx, Color.FromRgb(0, 0, 0), false);
                    }
                }
                // One coalesced UI push, capped at ~30fps. SetLed above already ran on
                // the loop thread at full profile frequency.
                if (updateUi || updateFunkyUi)
                    QueueUiFrame(uiFrame, funkyFrame, notify: _blockLeds == false);
                await RenderLeds();
            }
            finally
            {
                _isRenderingFrame = false;
            }
        }

        private async Task RenderPhysicalOverridesOnly()
        {
            if (_hardware == null)
                return;

            HashSet<int> overridesToRender;
            lock (_overrideLock)
            {
                overridesToRender = new HashSet<int>(_overriddenPhysicalLeds);
            }

            foreach (var physicalIndex in overridesToRender)
            {
                Color color;
                lock (_overrideLock)
                {
                    color = _overriddenPhysicalColors[physicalIndex];
                }
                await _hardware.UpdateLeds(color, physicalIndex);
            }

            await ApplyFixedLeds();
            await _hardware.Draw();
        }

        internal virtual Version GetFirmwareVersion()
        {
            if (_hardware == null)
                return null;

            return _hardware.DeviceProperties?.FirmwareVersion;
        }

        internal virtual string GetSerialNumber()
        {
            if (_hardware == null)
                return string.Empty;

            _serialNumber = _hardware.GetSerialNumber();
            return _serialNumber;
        }

        public bool CheckIfConnected()
        {
            if (_hardware == null)
                return false;
            return _hardware.WatchDog(_serialNumber);
        }

        /// <summary>
        /// Execute startup animation based on device type.
        /// MLD devices get a diagonal wave, other devices get a full LED sweep.
        /// </summary>
        private async Task ExecuteStartupAnimation()
        {
            var deviceType = ParentDevice?.GetType().Name;

            if (deviceType == "MLD" || deviceType == "VirtualMLD")
            {
                // Run the animation off the UI thread.
                await Task.Run(() => MldDiagonalWaveAnimation(Color.FromRgb(0, 255, 255), 35)).ConfigureAwait(false);
            }
            else
            {
                // Use device-specific LED colour (some devices use teal instead of cyan)
                var sweepColor = ParentDevice is Alnonor_GTSL_Pro
                    ? Color.FromRgb(0, 64, 64)   // Reduced teal
                    : Color.FromRgb(0, 255, 255); // Cyan
                await Task.Run(async () => await FullLedSweep(sweepColor, 35)).ConfigureAwait(false);
            }
        }

        private async Task FullLedSweep(Color color, int delay)
        {
            for (byte i = 0; i < _numLeds; i++)
            {
                await SetLed(i, color, true);
                await Task.Delay(delay);
            }
            for (byte i = 0; i < _numLeds; i++)
            {
                await SetLed(i, Color.FromRgb(0, 0, 0), true);
                await Task.Delay(delay);
            }
        }

        private async Task MldDiagonalWaveAnimation(Color color, int delay)
        {
            // Diagonal wave animation for 25x6 LED matrix
            // Each LED fades in and out as the wave passes along the anti-diagonals
            const int maxDiagonal = 29; // Max diagonal in 25x6 matrix (0-29)
            // The anti-diagonal row+col reaches 5+24 = 29. The last LED starts there and needs 9
            // steps to fade out, so 38 steps run.
            const int totalSteps = maxDiagonal + 9; // Extra steps for complete fade-out

            for (int step = 0; step < totalSteps; step++)
            {
                for (int row = 0; row < 6; row++) // 6 rows
                {
                    for (int col = 0; col < 25; col++) // 25 columns
                    {
                        int ledIndex = row * 25 + col; // 150 LEDs (6 rows × 25 cols)
                        // The LED at row 2, col 3 (index 53) is on diagonal 5. It is lit from step
                        // 5 to step 13 and peaks at step 9.
                        int diagonal = row + col; // Anti-diagonal index

                        // Each LED has a 9-step lifecycle: fade in (steps 0-4), fade out (steps 5-8)
                        int ledActiveSteps = step - diagonal;

                        double brightness;
                        if (ledActiveSteps < 0 || ledActiveSteps > 8)
                        {
                            // LED not in active range - off
                            brightness = 0.0;
                        }
                        else if (ledActiveSteps <= 4)
                        {
                            // Fade in phase (steps 0-4): 0% at step 0, 50% at step 2, 100% at step 4
                            brightness = ledActiveSteps * 0.25; // 0.0, 0.25, 0.5, 0.75, 1.0
                        }
                        else
                        {
                            // Fade out phase (steps 5-8): 75% at step 5, descending to 0% at step 8
                            brightness = (8 - ledActiveSteps) * 0.25; // 0.75, 0.5, 0.25, 0.0
                        }

                        // The truncating cast keeps each channel within 0..255, since brightness
                        // never exceeds 1.0.
                        byte r = (byte)(color.R * brightness);
                        byte g = (byte)(color.G * brightness);
                        byte b = (byte)(color.B * brightness);

                        await SetLed(ledIndex, Color.FromRgb(r, g, b), false);
                    }
                }
                await _hardware.Draw();
                await Task.Delay(delay);
            }

            // Clear all LEDs (6 rows × 25 cols = 150 LEDs)
            for (int i = 0; i < 150; i++)
            {
                await SetLed(i, Color.FromRgb(0, 0, 0), false);
            }
            await _hardware.Draw();
        }

        /// Fixed white LEDs of the Porsche 963: physical LEDs 64..87.
        private static readonly int[] P963FixedWhiteLeds = Enumerable.Range(64, 24).ToArray();

        private async Task ApplyFixedLeds()
        {
            if (_hardware == null || !(ParentDevice is Porsche_963))
                return;
            _fixedLedsDirty = false; // cleared at stage time; a brightness change mid-flight re-dirties next pass
            // This uses Brightness directly because the colour goes straight to the hardware, not
            // through SetLed, so it is scaled exactly once. Brightness 128 gives (128,128,128).
            var white = Color.FromRgb(Brightness, Brightness, Brightness);
            foreach (var physicalIndex in P963FixedWhiteLeds)
            {
                await _hardware.UpdateLeds(white, physicalIndex);
            }
        }

        // Blocked-profile frame: fixed LEDs only.
        private async Task RenderFixedLedsOnly()
        {
            if (_hardware == null)
                return;

            await ApplyFixedLeds();
            await _hardware.Draw();
        }

        protected virtual async Task SetLed(int index, Color color, bool draw)
        {
            // Apply brightness
            var a = (byte)((color.A * Brightness) / 255);
            // The alpha is first scaled by Brightness and then used as the multiplier for R, G and
            // B. Example: A=255, Brightness=128 gives a=128, so R=200 becomes 200*128/255 = 100.
            var r = (byte)((color.R * a) / 255);
            var g = (byte)((color.G * a) / 255);
            var b = (byte)((color.B * a) / 255);

            // The result is always opaque because brightness is already baked into R, G and B.
            var colour = Color.FromArgb(255, r, g, b);

            // Map logical LED index → physical LED index for each device type
            try
            {
                await MapLed(index, colour);
            }
            catch (IOException ex)
            {
                Logging.Error($"LedDevice error sending LED data: {ex}");
                IsConnected = false; // Mark device as disconnected - main timer will detect and handle
            }
            catch (Exception)
            {
                throw;
            }

            if (draw)
            {
                await _hardware.Draw();
            }
        }

        /// <summary>
        /// Logical → physical LED mapping for the Porsche 963: logical LEDs 0–11 drive four
        /// physical LEDs each (0–47), logical LEDs 12–27 drive one physical LED each (62, 63,
        /// then 61 down to 48).
        /// </summary>
        private static readonly int[][] P963LedMap = BuildP963LedMap();

        private static int[][] BuildP963LedMap()
        {
            var map = new List<int[]>();
            for (int i = 0; i < 12; i++)
                map.Add(new[] { i * 4, i * 4 + 1, i * 4 + 2, i * 4 + 3 });
            // Each entry is one above its physical LED because the loop below subtracts 1. That
            // gives logical 12 → 62, 13 → 63, 14 → 61, and so on down to 27 → 48. Logical 0..11
            // use 0..47, four LEDs each.
            var suffix = new[] { 63, 64, 62, 61, 60, 59, 58, 57, 56, 55, 54, 53, 52, 51, 50, 49 };
            foreach (var p in suffix)
                map.Add(new[] { p - 1 });
            return map.ToArray();
        }

        protected virtual async Task MapLed(int index, Color color)
        {
            if (_hardware == null)
                return;

            // Porsche 911 RSR: indices up to 15 map 1:1, higher indices drive four
            // physical LEDs each starting at 16.
            if (ParentDevice?.GetType().Name == "Porsche_911_RSR")
            {
                if (index <= 15)
                {
                    Color c;
                    // An override on a physical LED always beats the profile colour passed in.
                    // Overrides are stored already brightness-scaled, so they are sent as they
                    // are.
                    lock (_overrideLock) { c = _overriddenPhysicalLeds.Contains(index) ? _overriddenPhysicalColors[index] : color; }
                    await _hardware.UpdateLeds(c, index);
                }
                else
                {
                    // Index 17 drives physical 20..23 (16 + 1*4). Index 16 drives 16..19.
                    var firstLed = 16 + (index - 16) * 4;
                    for (int led = 0; led < 4; led++)
                    {
                        var p = firstLed + led;
                        Color c;
                        lock (_overrideLock) { c = _overriddenPhysicalLeds.Contains(p) ? _overriddenPhysicalColors[p] : color; }
                        await _hardware.UpdateLeds(c, p);
                    }
                }
            }
            else if (ParentDevice is Porsche_963)
            {
                if (index >= 0 && index < P963LedMap.Length)
                {
                    foreach (var p in P963LedMap[index])
                    {
                        Color c;
                        lock (_overrideLock) { c = _overriddenPhysicalLeds.Contains(p) ? _overriddenPhysicalColors[p] : color; }
                        await _hardware.UpdateLeds(c, p);
                    }
                }
            }
            else if (ParentDevice?.GetType().Name == "Grid_MPX")
            {
                // Grid_MPX: logical 0..7 drive four physical LEDs each (0..31), logical 8..12
                // drive eleven physical LEDs each starting at 32.
                if (index <= 7)
                {
                    var firstRow = index * 4;               // 4 physical LEDs per logical LED
                    for (int row = 0; row < 4; row++)
                    {
                        var p = firstRow + row;
                        Color c;
                        lock (_overrideLock) { c = _overriddenPhysicalLeds.Contains(p) ? _overriddenPhysicalColors[p] : color; }
                        await _hardware.UpdateLeds(c, p);
                    }
                }
                else if (index <= 12)
                {
                    // Index 8 drives 32..42 and index 10 drives 54..64 (32 + 2*11). Indices above
                    // 12 write nothing.
                    var firstLed = 8 * 4 + (index - 8) * 11; // 32 + (logical-8)*11
                    for (int led = 0; led < 11; led++)
                    {
                        var p = firstLed + led;
                        Color c;
                        lock (_overrideLock) { c = _overriddenPhysicalLeds.Contains(p) ? _overriddenPhysicalColors[p] : color; }
                        await _hardware.UpdateLeds(c, p);
                    }
                }
            }
            else if (ParentDevice?.GetType().Name == "AlnonorButtonbox")
            {
                // Funky LEDs write the colour they are given without checking overrides.
                // RenderLedEffects resolves funky overrides before it calls SetLed.
                if (index >= 100 && index <= 107)
                {
                    // Funky LEDs: physical indices 100-107, single LED each, direct mapping
                    await _hardware.UpdateLeds(color, index);
                }
                else
                {
                    // Button LEDs: logical indices 0-24, 4 firmware rows each = 100 physical LEDs
                    for (int row = 0; row < 4; row++)
                    {
                        // Button LED 3 drives physical 12..15. PhysicalLedForUi and
                        // UiLedForPhysical use the same ×4 layout.
                        var physicalIndex = index * 4 + row;
                        Color c;
                        lock (_overrideLock) { c = _overriddenPhysicalLeds.Contains(physicalIndex) ? _overriddenPhysicalColors[physicalIndex] : color; }
                        await _hardware.UpdateLeds(c, physicalIndex);
                    }
                }
            }
            else if (ParentDevice is Alnonor_GTSL_Pro)
            {
                bool isUltimate = ParentDevice is Alnonor_GTSL_Ultimate;

                // Logical 0..11 map to mirrored 4-pixel columns. For example, 0 → column 5 →
                // pixels 20..23, 5 → column 0 → pixels 0..3, 6 → column 11 → pixels 44..47, and 11
                // → column 6 → pixels 24..27.
                if (index <= 11)
                {
                    // Logical 0-11: one column of 4 LEDs each.
                    // Columns are mirrored per half: 0..5 → 5..0, 6..11 → 11..6
                    var wheelIndex = index <= 5 ? 5 - index : 6 + (11 - index);

                    // Column to pixel: col * 4 + row
                    int firstPixel = wheelIndex * 4;
                    int lastPixel = firstPixel + 3;

                    for (int pixel = firstPixel; pixel <= lastPixel; pixel++)
                    {
                        Color c;
                        lock (_overrideLock) { c = _overriddenPhysicalLeds.Contains(pixel) ? _overriddenPhysicalColors[pixel] : color; }
                        await _hardware.UpdateLeds(c, pixel);
                    }
                }
                else if (index <= 15)
                {
                    // 12-15: strip segments of 11 LEDs each, starting at 48.
                    // The Ultimate has no segment 15.
                    if (index == 15 && isUltimate)
                        return;

                    // Segments follow each other: 12 → 48..58, 13 → 59..69, 14 → 70..80, 15 →
                    // 81..91. On isUltimate the buttons start at 81, which is why segment 15 is
                    // skipped there.
                    var startIdx = 48 + (index - 12) * 11;

                    for (int ledIdx = 0; ledIdx < 11; ledIdx++)
                    {
                        var seg = startIdx + ledIdx;
                        Color c;
                        lock (_overrideLock) { c = _overriddenPhysicalLeds.Contains(seg) ? _overriddenPhysicalColors[seg] : color; }
                        await _hardware.UpdateLeds(c, seg);
                    }
                }
                else if (index <= (isUltimate ? 31 : 29))
                {
                    // 16 and up: single-LED buttons, mapped contiguously from 81 (Ultimate) or 92.
                    var physicalIndex = (isUltimate ? 81 : 92) + (index - 16);

                    // Example ranges are 16..31 → 81..96 when isUltimate and 16..29 → 92..105
                    // otherwise. Indices above the range write nothing.
                    Color c;
                    lock (_overrideLock) { c = _overriddenPhysicalLeds.Contains(physicalIndex) ? _overriddenPhysicalColors[physicalIndex] : color; }
                    await _hardware.UpdateLeds(c, physicalIndex);
                }
            }
            else
            {
                // Devices with an LedRemapTable (e.g. SCUDERIA_2_SIDEKICK): map logical → physical
                var physicalIndex = (LedRemapTable != null && index < LedRemapTable.Length) ? LedRemapTable[index] : index;
                // Indices at or past the end of LedRemapTable, or every index when the table is
                // null, pass through unchanged.
                Color c;
                // The colour array is read only after Contains succeeds, and only in-range indices
                // are ever added to the set. A physical index past the array is therefore never
                // used to index it.
                lock (_overrideLock) { c = _overriddenPhysicalLeds.Contains(physicalIndex) ? _overriddenPhysicalColors[physicalIndex] : color; }
                await _hardware.UpdateLeds(c, physicalIndex);
            }
        }

        protected virtual async Task RenderLeds()
        {
            if (_hardware == null)
            {
                return;
            }
            await ApplyFixedLeds();
            await _hardware.Draw();
        }

        internal virtual async Task<double> GetClutchBitePoint()
        {
            if (_hardware == null)
                return 0;

            return await _hardware.GetClutchBitePoint();
        }

        internal virtual async Task<bool> SetClutchBitePoint(double value)
        {
            if (_hardware == null)
                return false;

            return await _hardware.SetClutchBitePoint(value);
        }

        internal virtual async Task<DeviceProperties.DualClutchMode> GetDualClutchMode()
        {
            if (_hardware == null)
                return DeviceProperties.DualClutchMode.None;

            return _hardware.GetDualClutchMode();
        }

        internal virtual async Task<bool> SetDualClutchMode(DeviceProperties.DualClutchMode value)
        {
            if (_hardware == null)
                return false;

            return await _hardware.SetDualClutchMode(value);
        }

        internal async Task<bool> ResetInBootLoader()
        {
            Logging.FirmwareInfo(GetType().Name + ": ResetInBootLoader - resetting into the bootloader");

            if (_hardware == null)
                return false;

            await _hardware.ResetInBootLoader();
            return true;
        }

        internal void ShowLed(int index, Color color)
        {
            switch (SetShownLed(index, color))
            {
                case ShownLedTarget.Funky:
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FunkyLedColours)));
                    break;
                case ShownLedTarget.Led:
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LedColours)));
                    break;
            }
        }

        private ShownLedTarget SetShownLed(int index, Color color)
        {
            // Indices 25..32 go to funky slots 0..7 and are rebuilt as fully opaque. Other indices
            // keep their alpha.
            if (ParentDevice is AlnonorButtonbox && index is >= 25 and <= 32) // funky LED indices (25-32)
            {
                var b = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
                b.Freeze();
                _funkyLedColours[index - 25] = b;
                return ShownLedTarget.Funky;
            }
            if (index >= 0 && index < LedColours.Length)
            {
                var b = new SolidColorBrush(color);
                b.Freeze();
                LedColours[index] = b;
                return ShownLedTarget.Led;
            }

            Logging.Error($"LED index {index} is out of bounds (0-{LedColours.Length - 1})", nameof(LedDevice));
            return ShownLedTarget.None;
        }

        internal void ShowPreview(IEnumerable<KeyValuePair<int, Color>> colours, LedEffect backdropFor = null)
        {
            for (var i = 0; i < LedColours.Length; i++)
            {
                LedColours[i] = Brushes.Gray;
            }

            for (var i = 0; i < FunkyLedColours.Length; i++)
            {
                FunkyLedColours[i] = Brushes.Gray;
            }

            // Button box editor: live profile behind, dimmed to 40%.
            foreach (var colour in GetEditBackdrop(backdropFor))
            {
                // Order matters: gray first, then the dimmed backdrop, then the preview colours on
                // top.
                SetShownLed(colour.Key, colour.Value);
            }

            if (colours != null)
            {
                foreach (var colour in colours)
                {
                    SetShownLed(colour.Key, colour.Value);
                }
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LedColours)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FunkyLedColours)));
        }

        /// <summary>
        /// Raises a change notification for the LedColours brushes already on this device.
        /// Unlike ShowPreview it does not touch the brushes.
        /// </summary>
        internal void NotifyLedColoursChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LedColours)));
        }

        internal void ResetShowLeds()
        {
            for (var i = 0; i < LedColours.Length; i++)
            {
                LedColours[i] = Brushes.Gray;
            }

            for (var i = 0; i < FunkyLedColours.Length; i++)
            {
                FunkyLedColours[i] = Brushes.Gray;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LedColours)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FunkyLedColours)));
        }

        // ─── Editor backdrop ───────────────────────────
        // The live profile is shown dimmed behind the edited effect.

        private static Dictionary<int, Color> Dimmed(Dictionary<int, Color> colours)
        {
            var result = new Dictionary<int, Color>();
            foreach (var colour in colours)
            {
                var c = colour.Value;
                // 2/5 is the 40% backdrop. 200 becomes 80 with integer division.
                result[colour.Key] = Color.FromRgb(
                    (byte)(c.R * 2 / 5),
                    (byte)(c.G * 2 / 5),
                    (byte)(c.B * 2 / 5));
            }
            return result;
        }

        /// <summary>Editor backdrop: the live device render dimmed, only while editing a button box effect.</summary>
        private Dictionary<int, Color> GetEditBackdrop(LedEffect editing)
        {
            // Only the button box editor gets a backdrop. Other devices get an empty map.
            if (ParentDevice is not AlnonorButtonbox || editing == null)
                return new Dictionary<int, Color>();
            return Dimmed(_liveColours ?? new Dictionary<int, Color>());
        }

        /// <summary>
        /// Restores the editor backdrop (live render dimmed) without any effect colours.
        /// </summary>
        internal void ResetShowLedsForEdit(LedEffect editing)
        {
            ShowPreview(null, editing);
        }

        internal void EnableChooseLeds(LedEffect effect)
        {
            // Calling this again for the effect already being edited ends editing and unblocks the
            // LEDs.
            if (effect.Editing)
            {
                effect.Editing = false;
                UnBlockLeds();
                _removedLedColors.Clear();
            }
            else
            {
                // SelectedLedProfile must be non-null here. Every other effect loses its Editing
                // flag so only one is edited at a time.
                foreach (var ledEffect in SelectedLedProfile.LedEffects)
                {
                    ledEffect.Editing = false;
                }

                effect.Editing = true;
                _effectToEdit = effect;
                ChooseLedsEnabled = true;

                // Block profile rendering while editing
                BlockLeds();

                // Clear removed LED colors and show the existing effect
                _removedLedColors.Clear();

                // Restored colors of effect
                ShowPreview(_effectToEdit.TargetColours, effect);
            }
        }

        internal void UpdateLastUsedColor(Color color)
        {
            if (_lastUsedColor != color)
            {
                _lastUsedColor = color;
                // Changing the colour forgets remembered colours, so re-added LEDs take the new
                // colour.
                _removedLedColors.Clear();
            }
        }

        internal void AddLed(int index)
        {
            if (_effectToEdit == null)
                return;

            // A second click on a selected LED deselects it and remembers its colour. Re-adding
            // restores that colour, otherwise _lastUsedColor is used.
            var alreadySelected = _effectToEdit.TargetColours.Any(kv => kv.Key == index);
            if (alreadySelected)
            {
                var existing = _effectToEdit.TargetColours.FirstOrDefault(kv => kv.Key == index);
                _removedLedColors[index] = existing.Value;
                _effectToEdit.TargetColours.Remove(existing);
            }
            else
            {
                var colour = _removedLedColors.TryGetValue(index, out var removed)
                    ? removed
                    : _lastUsedColor;
                _removedLedColors.Remove(index);
                // Insert sorted by LED index.
                var list = _effectToEdit.TargetColours;
                int pos = 0;
                // This keeps TargetColours sorted by LED index.
                while (pos < list.Count && list[pos].Key < index)
                    pos++;
                list.Insert(pos, new KeyValuePair<int, Color>(index, colour));
            }

            BlockLeds();
            ShowPreview(_effectToEdit.TargetColours, _effectToEdit);
            ForceFrameUpdate();
        }

        internal void AddAllLeds(LedEffect effect)
        {
            if (_effectToEdit == null || _effectToEdit != effect)
                return;

            // Create a dictionary to track which LEDs have been processed
            var processedLeds = new SortedDictionary<int, Color>();

            // First, add all existing enabled LEDs
            foreach (var existingLed in _effectToEdit.TargetColours)
            {
                processedLeds[existingLed.Key] = existingLed.Value;
            }

            // Then, add all disabled LEDs
            // Use _removedLedColors when available (preserves original colors),
            // falling back to _lastUsedColor for LEDs that were never individually selected
            for (int i = 0; i < LedColours.Length; i++)
            {
                // After this loop every index in 0..LedColours.Length-1 has an entry, which the
                // brush loop below relies on.
                if (!processedLeds.ContainsKey(i))
                {
                    processedLeds[i] = _removedLedColors.TryGetValue(i, out var removedColor)
                        ? removedColor
                        : _lastUsedColor;
                }
            }

            // Clear all disabled LED backups since we're enabling all
            _removedLedColors.Clear();

            // Clear existing LEDs and add back all in sorted order
            _effectToEdit.TargetColours.Clear();
            foreach (var sortedLed in processedLeds)
            {
                _effectToEdit.TargetColours.Add(sortedLed);
            }

            BlockLeds();

            // Update UI preview - set the brushes directly rather than via ShowPreview
            for (int i = 0; i < LedColours.Length; i++)
            {
                LedColours[i] = new SolidColorBrush(processedLeds[i]);
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LedColours)));
            ForceFrameUpdate();
        }

        internal void RemoveAllLeds(LedEffect effect)
        {
            if (_effectToEdit == null || _effectToEdit != effect)
                return;

            // Clear removed LED backup since we're removing all LEDs
            _removedLedColors.Clear();

            _effectToEdit.TargetColours.Clear();

            BlockLeds();
            ResetShowLedsForEdit(_effectToEdit);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LedColours)));
            ForceFrameUpdate();
        }

        internal bool IsLedInEditedEffect(int index) =>
            _effectToEdit?.TargetColours?.Any(kv => kv.Key == index) ?? false;

        internal bool IsEditingLeds => _effectToEdit != null;

        public void BlockLeds()
        {
            _blockLeds = true;

            _blockTimer?.Dispose();
        }

        public void UnBlockLeds()
        {
            // Unblocking also leaves edit mode and clears every effect's Editing flag.
            _blockTimer?.Dispose();
            _blockLeds = false;
            ChooseLedsEnabled = false;
            _effectToEdit = null;

            if (SelectedLedProfile?.LedEffects == null)
                return;

            foreach (var ledEffect in SelectedLedProfile.LedEffects)
            {
                ledEffect.Editing = false;
            }
        }

        public virtual void SetPhysicalLedOverride(int physicalIndex, Color color)
        {
            // Accept any physical index that fits in the allocated override buffer.
            if (physicalIndex < 0 || physicalIndex >= _overriddenPhysicalColors.Length)
                return;

            // Brightness is applied once here, at the value current at the call. Example: R=200 at
            // brightness 128 is stored as 100.
            var adjustedR = (byte)((color.R * _brightness) / 255);
            var adjustedG = (byte)((color.G * _brightness) / 255);
            var adjustedB = (byte)((color.B * _brightness) / 255);

            var adjustedColor = Color.FromRgb(adjustedR, adjustedG, adjustedB);

            // Add to overridden set and store color
            lock (_overrideLock)
            {
                _overriddenPhysicalLeds.Add(physicalIndex);
                _overriddenPhysicalColors[physicalIndex] = adjustedColor;
            }

            UpdateUiForOverride(physicalIndex, Color.FromRgb(adjustedR, adjustedG, adjustedB));

            if (_hardware != null && IsConnected)
            {
                // The LED is staged without awaiting or drawing. The next render pass's Draw sends
                // it.
                _hardware.UpdateLeds(adjustedColor, physicalIndex);
            }
        }

        public virtual void SetPhysicalLedOverrides(IList<KeyValuePair<int, Color>> colours)
        {
            if (colours == null || colours.Count == 0)
                return;

            var applied = new List<KeyValuePair<int, Color>>(colours.Count);
            lock (_overrideLock)
            {
                foreach (var kv in colours)
                {
                    var index = kv.Key;
                    // Out-of-range indices are skipped silently. Only entries that were stored are
                    // echoed to the UI and the device.
                    if (index < 0 || index >= _overriddenPhysicalColors.Length)
                        continue;

                    var adjusted = Color.FromRgb(
                        (byte)((kv.Value.R * _brightness) / 255),
                        (byte)((kv.Value.G * _brightness) / 255),
                        (byte)((kv.Value.B * _brightness) / 255));

                    _overriddenPhysicalLeds.Add(index);
                    _overriddenPhysicalColors[index] = adjusted;
                    applied.Add(new KeyValuePair<int, Color>(index, adjusted));
                }
            }

            UpdateUiForOverrides(applied);

            if (_hardware != null && IsConnected)
            {
                foreach (var entry in applied)
                    _hardware.UpdateLeds(entry.Value, entry.Key);
            }
        }

        private void UpdateUiForOverrides(List<KeyValuePair<int, Color>> colours)
        {
            if (colours.Count == 0)
                return;

            var isButtonbox = ParentDevice is AlnonorButtonbox;
            bool queue;
            lock (_pendingUiLock)
            {
                foreach (var kv in colours)
                {
                    var physicalIndex = kv.Key;
                    if (isButtonbox && physicalIndex >= 100 && physicalIndex <= 107)
                    {
                        _pendingUiFunky[physicalIndex - 100] = kv.Value;
                    }
                    else
                    {
                        // On the button box, physical 13 maps to UI LED 3. Other devices map 1:1.
                        var ledIndex = UiLedForPhysical(physicalIndex);
                        if (ledIndex >= 0 && ledIndex < LedColours.Length)
                            _pendingUiButtons.Add(ledIndex);
                    }
                }

                // Only the first caller since the last flush posts to the dispatcher. Later
                // callers just add to the pending sets, which that flush picks up.
                queue = !_overrideUiQueued;
                _overrideUiQueued = true;
            }

            if (!queue)
                return;

            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    // Without a running WPF application nothing is queued. The flag is reset so a
                    // later call can try again.
                    lock (_pendingUiLock) { _overrideUiQueued = false; }
                    return;
                }

                dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)FlushPendingOverrideUi);
            }
            catch
            {
                lock (_pendingUiLock) { _overrideUiQueued = false; }
            }
        }

        private void FlushPendingOverrideUi()
        {
            int[] buttons;
            KeyValuePair<int, Color>[] funkies;
            // The pending sets are snapshotted and cleared under the lock, and the flag is reset
            // with them. An override arriving during the flush therefore queues a fresh flush.
            lock (_pendingUiLock)
            {
                buttons = _pendingUiButtons.ToArray();
                funkies = _pendingUiFunky.ToArray();
                _pendingUiButtons.Clear();
                _pendingUiFunky.Clear();
                _overrideUiQueued = false;
            }

            var ledsChanged = false;
            var funkyChanged = false;

            foreach (var ledIndex in buttons)
            {
                // Button LEDs re-read the current override instead of the queued colour. An
                // override cleared in the meantime leaves the brush as it is. Funky entries use
                // the queued colour.
                if (!TryGetUiOverrideColour(ledIndex, out var color))
                    continue;

                var brush = UiBrush(color);
                if (ReferenceEquals(LedColours[ledIndex], brush))
                    continue;

                LedColours[ledIndex] = brush;
                ledsChanged = true;
            }

            foreach (var kv in funkies)
            {
                var brush = UiBrush(kv.Value);
                if (ReferenceEquals(_funkyLedColours[kv.Key], brush))
                    continue;

                _funkyLedColours[kv.Key] = brush;
                funkyChanged = true;
            }

            if (ledsChanged)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LedColours)));
            if (funkyChanged)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FunkyLedColours)));
        }

        /// <summary>
        /// Logical colour of a device LED from the most recent profile render pass.
        /// False when no pass has run yet.
        /// </summary>
        public bool TryGetProfileColour(int logicalIndex, out Color colour)
        {
            var snapshot = _lastProfileColours;
            if (snapshot != null)
            {
                // The snapshot is replaced, not mutated, by RenderLedEffects. Any read failure is
                // treated as "no colour yet".
                try
                {
                    if (snapshot.TryGetValue(logicalIndex, out colour))
                        return true;
                }
                // Snapshot read while it was being replaced — treat as not available.
                catch (Exception) { }
            }
            colour = Colors.Black;
            return false;
        }

        private void UpdateUiForOverride(int physicalIndex, Color color)
        {
            UpdateUiForOverrides(new List<KeyValuePair<int, Color>>(1) { new(physicalIndex, color) });
        }

        /// <summary>
        /// Brightest override colour among the physical LEDs behind a UI LED, so the
        /// on-screen LED shows the pressed state.
        /// </summary>
        private bool TryGetUiOverrideColour(int logicalIndex, out Color colour)
        {
            int physical = PhysicalLedForUi(logicalIndex);
            var span = ParentDevice is AlnonorButtonbox ? 4 : 1;
            var hasOverride = false;
            int bestScore = -1;
            colour = default;

            lock (_overrideLock)
            {
                for (int p = physical; p < physical + span; p++)
                {
                    if (p < 0 || p >= _overriddenPhysicalColors.Length || !_overriddenPhysicalLeds.Contains(p))
                        continue;

                    var candidate = _overriddenPhysicalColors[p];
                    // The brightest override is the one with the largest R+G+B. (100,100,100)
                    // scores 300 and beats (255,0,0) at 255. On a tie the first LED is kept.
                    int score = candidate.R + candidate.G + candidate.B;
                    if (!hasOverride || score > bestScore)
                    {
                        bestScore = score;
                        colour = candidate;
                        hasOverride = true;
                    }
                }
            }

            return hasOverride;
        }

        /// <summary>
        /// Queues the last-rendered per-LED frame for LedColours/FunkyLedColours on the
        /// dispatcher. Lets the render loop stay at profile cadence while UI updates never
        /// exceed ~30 Hz.
        /// </summary>
        private void QueueUiFrame(Color?[] frame, Color?[] funkyFrame, bool notify)
        {
            var now = Stopwatch.GetTimestamp();
            // The frame is dropped rather than queued when it arrives inside the 33 ms window.
            // With a 10 MHz Stopwatch.Frequency the window is 330,000 ticks. A dropped frame is
            // never replayed; a later pass supplies a newer one.
            if (now - _lastUiPushTicks < (UiFrameIntervalMs * Stopwatch.Frequency) / 1000)
                return;
            // Only one push may be outstanding. Every exit path clears the flag, including a
            // missing dispatcher and a throwing BeginInvoke.
            if (Interlocked.CompareExchange(ref _uiPushQueued, 1, 0) != 0)
                return;

            _lastUiPushTicks = now;
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    Volatile.Write(ref _uiPushQueued, 0);
                    return;
                }

                dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    try
                    {
                        ApplyUiFrame(frame, funkyFrame, notify);
                    }
                    finally
                    {
                        Volatile.Write(ref _uiPushQueued, 0);
                    }
                }));
            }
            catch
            {
                Volatile.Write(ref _uiPushQueued, 0);
            }
        }

        private void ApplyUiFrame(Color?[] frame, Color?[] funkyFrame, bool notify)
        {
            if (frame != null)
            {
                var ledsChanged = false;
                for (int i = 0; i < frame.Length && i < LedColours.Length; i++)
                {
                    Brush brush = frame[i] is { } c ? UiBrush(c) : Brushes.Gray;
                    // Reference comparison is enough because UiBrush returns the cached instance
                    // for a repeated colour and Brushes.Gray is a shared instance. An unchanged
                    // pixel therefore costs no assignment.
                    if (ReferenceEquals(LedColours[i], brush))
                        continue;
                    LedColours[i] = brush;
                    ledsChanged = true;
                }
                // notify is false while LEDs are blocked. Brushes are still swapped but no
                // LedColours change is raised. FunkyLedColours always notifies.
                if (notify && ledsChanged)
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LedColours)));
            }

            if (funkyFrame != null)
            {
                var funkyChanged = false;
                for (int i = 0; i < funkyFrame.Length && i < _funkyLedColours.Length; i++)
                {
                    Brush brush = funkyFrame[i] is { } c ? UiBrush(c) : Brushes.Gray;
                    if (ReferenceEquals(_funkyLedColours[i], brush))
                        continue;
                    _funkyLedColours[i] = brush;
                    funkyChanged = true;
                }
                if (funkyChanged)
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FunkyLedColours)));
            }
        }

        private SolidColorBrush UiBrush(Color colour)
        {
            // The key packs ARGB into one uint. Opaque (10,20,30) gives 0xFF0A141E.
            var key = ((uint)colour.A << 24) | ((uint)colour.R << 16) | ((uint)colour.G << 8) | colour.B;
            if (_uiBrushCache.TryGetValue(key, out var cached))
                return cached;

            // Bound memory on pathological effects that keep churning colours forever.
            if (_uiBrushCache.Count > 4096)
                _uiBrushCache.Clear();

            cached = new SolidColorBrush(colour);
            cached.Freeze();
            _uiBrushCache[key] = cached;
            return cached;
        }

        private int PhysicalLedForUi(int logicalIndex)
        {
            if (ParentDevice is AlnonorButtonbox)
                return logicalIndex * 4;
            return logicalIndex;
        }

        private int UiLedForPhysical(int physicalIndex)
        {
            if (ParentDevice is AlnonorButtonbox)
                return physicalIndex / 4;
            return physicalIndex;
        }

        public void ClearPhysicalLedOverrides()
        {
            bool hadOverrides;
            lock (_overrideLock)
            {
                hadOverrides = _overriddenPhysicalLeds.Count > 0;
                _overriddenPhysicalLeds.Clear();
                Array.Clear(_overriddenPhysicalColors, 0, _overriddenPhysicalColors.Length);
            }
            // Forcing a frame only when something was actually removed avoids an extra full render
            // on every empty clear.
            if (hadOverrides)
            {
                // A removed override is a visible change: render one full frame on the
                // next pass even while LEDs are blocked. Only when something was removed.
                _forceRenderOnce = true;
            }
        }

        public void ClearPhysicalLedOverrides(int[] physicalIndices)
        {
            if (physicalIndices == null || physicalIndices.Length == 0)
                return;
            bool changedOverrides = false;
            lock (_overrideLock)
            {
                foreach (int index in physicalIndices)
                {
                    if (index >= 0 && index < _overriddenPhysicalColors.Length)
                    {
                        if (_overriddenPhysicalLeds.Remove(index))
                        {
                            changedOverrides = true;
                            _overriddenPhysicalColors[index] = default;
                        }
                    }
                }
            }
            if (changedOverrides)
            {
                _forceRenderOnce = true; // see ClearPhysicalLedOverrides() above
            }
        }

        public void ClearPhysicalLedOverride(int physicalIndex)
        {
            if (physicalIndex < 0 || physicalIndex >= _overriddenPhysicalColors.Length)
                return;

            lock (_overrideLock)
            {
                _overriddenPhysicalLeds.Remove(physicalIndex);
                _overriddenPhysicalColors[physicalIndex] = default;
            }
        }

        public bool IsPhysicalLedOverridden(int physicalIndex)
        {
            lock (_overrideLock)
            {
                return _overriddenPhysicalLeds.Contains(physicalIndex);
            }
        }

        public Color GetPhysicalLedOverrideColor(int physicalIndex)
        {
            lock (_overrideLock)
            {
                if (physicalIndex >= 0 && physicalIndex < _overriddenPhysicalColors.Length)
                    return _overriddenPhysicalColors[physicalIndex];
                return Colors.Black;
            }
        }

        /// <summary>
        /// Immediately turns off all LEDs. Intended for shutdown scenarios.
        /// Sets all LED colours to black and draws to the device.
        /// </summary>
        public async void AllLedsOff()
        {
            // As an async void method, the caller gets control back at the first await and cannot
            // observe completion or exceptions.
            if (_hardware == null) return;
            for (int i = 0; i < _numLeds; i++)
            {
                await SetLed(i, Colors.Black, false);
            }
            _hardware.Draw();
        }

        /// <summary>
        /// Triggers an immediate LED frame update without awaiting.
        /// Used while editing so changes reach the device at once.
        /// </summary>
        public void ForceFrameUpdate()
        {
            if (_hardware == null || !IsConnected) return;

            try
            {
                // The flag lets this pass bypass the blocked-profile skip once.
                _forceRenderOnce = true; // bypass the blocked-profile skip for one render
                // Fire and forget - don't await to avoid blocking the caller
                RenderLedEffects().ContinueWith(t =>
                {
                    Logging.Error("Error in ForceFrameUpdate render: " + t.Exception?.GetBaseException().Message);
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Logging.Error("Error in ForceFrameUpdate: " + ex.Message);
            }
        }

        /// <summary>
        /// Resizes the LedColours array to match the current LED count.
        /// Used when the LED count changes between MPX3.5 (88) and MPX4.0 (90).
        /// </summary>
        public void ResizeLedColours(int newSize)
        {
            try
            {
                // Shrinking drops the trailing brushes. Growing fills the new slots with gray.
                var newArray = new Brush[newSize];
                var oldSize = _ledColours.Length;
                
                // Copy existing values where possible
                for (int i = 0; i < Math.Min(_ledColours.Length, newSize); i++)
                {
                    newArray[i] = _ledColours[i];
                }
                
                // Initialize new LEDs to gray
                for (int i = _ledColours.Length; i < newSize; i++)
                {
                    newArray[i] = Brushes.Gray;
                }
                
                _ledColours = newArray;
                
                // Notify property change to refresh UI indicators
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LedColours)));
                
                Logging.Info($"LedDevice: Resized LedColours array from {oldSize} to {newSize}");
            }
            catch (Exception ex)
            {
                Logging.Error($"LedDevice: Error resizing LedColours array: {ex.Message}");
            }
        }

        private enum ShownLedTarget
        {
            None = 0,
            Led = 1,
            Funky = 2,
        }

    }
}
