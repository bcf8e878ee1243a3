/*
 * Finds DirectInput game controllers, lets the UI capture one input as a binding, and runs a
 * background loop that turns saved bindings into ControllerAction events. Every input is named by
 * the controller's instance Guid plus an index into one flat space: the device's button slots,
 * then four direction slots per POV hat. ControllerDevice builds that space from polled state and
 * from its event buffer. GetConnectedDevices fills the shared Controllers list, Connect acquires a
 * device, and the polling loop reads it every few milliseconds, firing on press edges and
 * auto-repeating overlay actions while held. While DetectButtonAll is armed the polling loop
 * idles, which leaves the device buffers to the capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SharpDX.DirectInput;
using RaceDirector.Classes;

namespace RaceDirector.Classes;

public static class DirectInputManager {
    /// <summary>
    /// One DirectInput instance, shared by enumeration, attach checks and every Joystick this class
    /// creates.
    /// </summary>
    public static readonly DirectInput DirectInput = new DirectInput();
    /// <summary>
    /// Guards structural changes to Controllers; the polling loop copies the list under this lock
    /// before it iterates.
    /// </summary>
    private static readonly object ControllersLock = new object();

    /// <summary>
    /// Enumerated devices whose type is not in this list, such as a mouse, are never added to
    /// Controllers.
    /// </summary>
    private static readonly DeviceType[] SupportedDeviceTypes = new DeviceType[] {
        DeviceType.Driving, DeviceType.Joystick, DeviceType.Gamepad,
        DeviceType.Keyboard, DeviceType.ControlDevice, DeviceType.FirstPerson,
        DeviceType.Flight, DeviceType.Supplemental, DeviceType.Remote
    };

    /// <summary>
    /// Shared list of known devices, matched by instance Guid so that two units of the same model
    /// stay distinct.
    /// </summary>
    public static readonly List<ControllerDevice> Controllers = new List<ControllerDevice>();

    public delegate void ControllerActionDelegate(BindingWithDevice action);

    /// <summary>
    /// Raised only from the background polling task, so handlers run on that task's thread.
    /// </summary>
    public static event ControllerActionDelegate? ControllerAction;

    /// <summary>
    /// Actions that keep firing while their input stays held; every other action fires once per
    /// press.
    /// </summary>
    private static readonly HashSet<Action> AutoRepeatActions = new HashSet<Action> {
        Action.DDS_OVERLAY_UP, Action.DDS_OVERLAY_DOWN,
        Action.DDS_OVERLAY_LEFT, Action.DDS_OVERLAY_RIGHT,
        Action.DDS_OVERLAY_VALUE_UP, Action.DDS_OVERLAY_VALUE_DOWN
    };
    /// <summary>
    /// Example: a press at t=0 fires at once; if it is held, the first repeat comes at about 400 ms
    /// and then one roughly every 100 ms, with the 5 ms poll step adding a little jitter.
    /// </summary>
    private static readonly TimeSpan AutoRepeatDelay = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan AutoRepeatInterval = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Both are keyed by (device Guid, bindable index); they are set on the first press of a
    /// repeating action and removed on release, and only the polling task touches them.
    /// </summary>
    private static readonly Dictionary<(Guid guid, int button), DateTime> _holdStarted = new();
    private static readonly Dictionary<(Guid guid, int button), DateTime> _lastRepeat = new();

    /// <summary>
    /// Reconciles Controllers with DirectInput's current enumeration: a known device that reports
    /// detached is dropped, a known attached one is kept as is, and an unknown device of a
    /// supported type is wrapped and added. Entries missing from the enumeration are left in place.
    /// Detachment is seen through IsAttached's 2-second cache, so a device unplugged a moment ago
    /// can survive one call.
    /// </summary>
    public static void GetConnectedDevices() {
        lock (ControllersLock) {
            var devices = DirectInput.GetDevices();
            foreach (var device in devices) {
                if (Controllers.FirstOrDefault(x => x.Guid == device.InstanceGuid) is ControllerDevice existingController && !existingController.IsAttached) {
                    Logging.Info($"Removing disconnected controller: {device.ProductName}");
                    Controllers.RemoveAll(x => x.Guid == device.InstanceGuid);
                    continue;
                }
                if (Controllers.Any(x => x.Guid == device.InstanceGuid))
                    continue;
                if (!SupportedDeviceTypes.Contains(device.Type))
                    continue;

                Logging.Info($"Found new controller: {device.ProductName}");
                Controllers.Add(new ControllerDevice(device));
            }
        }
    }

    /// <summary>
    /// Arms capture for one input anywhere on any controller: it waits for everything to be
    /// released first (a button still held from before would otherwise be scored the instant
    /// the new capture starts watching), then for the first control to go down after that.
    /// That input may be a button press, or a hat reaching a new direction.
    /// </summary>
    public static async Task<ControllerBinding> DetectButtonAll(DirectInputManager.Action action) {
        // Refreshes the device list first, so a controller plugged in just before capture can be
        // chosen.
        GetConnectedDevices();
        // Setting this flag also parks the polling loop, which would otherwise drain the same
        // buffered events and swallow the press.
        _awaitingButtonPress = true;
        var pressedButton = new ControllerBinding();

        // Devices stay unacquired until something needs them, so capture connects all of them; a
        // device that fails to connect is logged and the capture carries on with the rest.
        foreach (var control in Controllers) {
            if (!control.IsConnected) {
                try {
                    control.Connect();
                } catch (Exception ex) {
                    Logging.Warn($"DirectInputManager: could not connect '{control.Name}' for capture: {ex.Message}");
                }
            }
        }

        // The last read of each controller, keyed by its position in Controllers; the second loop
        // compares new reads against it to spot a fresh press.
        var previous = new Dictionary<int, bool[]>();
        // Wait for quiet so a button still held isn't captured; if a button genuinely won't
        // let go, say so and go anyway.
        var releaseDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        // Phase one polls every 10 ms until no slot on any controller reads pressed. Whichever way
        // it exits, the last reads stay behind as the baseline. If the capture is cancelled here,
        // both loops are skipped and the empty binding is returned.
        while (_awaitingButtonPress) {
            bool anythingHeld = false;
            for (int i = 0; i < Controllers.Count; i++) {
                var state = SafeRead(Controllers[i]).current;
                previous[i] = state;
                if (state.Any(b => b)) anythingHeld = true;
            }
            if (!anythingHeld) break;
            if (DateTime.UtcNow > releaseDeadline) {
                Logging.Warn("DirectInputManager: still holding an input after 3s, arming anyway");
                break;
            }
            await Task.Delay(10);
        }

        // Phase two runs every 5 ms, comparing each controller's read with its baseline, and takes
        // the first slot whose increase flag is set while the baseline had it released.
        while (_awaitingButtonPress) {
            await Task.Delay(5);

            for (int i = 0; i < Controllers.Count; i++) {
                var controller = Controllers[i];
                var (current, increases) = SafeRead(controller);

                // A missing baseline or a length change (a failed read returns empty arrays) only
                // reseeds the baseline, because comparing arrays of different length would
                // misalign indices.
                if (!previous.TryGetValue(i, out var before) || before.Length != current.Length) {
                    previous[i] = current;
                    continue;
                }

                for (int j = 0; j < current.Length; j++) {
                    // Testing increases instead of current also catches a tap that was pressed and
                    // released between two 5 ms reads, as long as the press reached the event
                    // buffer.
                    if (increases[j] && !before[j]) {
                        // Clearing the flag here both ends the loop and lets the polling loop
                        // resume.
                        _awaitingButtonPress = false;
                        // j >= ButtonCount is one of this controller's hat directions, not one of
                        // its buttons - the index itself already identifies which, so there's no
                        // separate flag to set.
                        Logging.Info($"DirectInputManager: captured input {j} on '{controller.Name}' for {action}"
                                     + (j >= controller.ButtonCount ? " (POV hat direction)" : ""));
                        // Button holds the flat bindable index, so a hat direction is stored
                        // exactly like a button.
                        pressedButton.Button = j;
                        pressedButton.Action = action;
                        pressedButton.Guid = controller.Guid;
                        pressedButton.Name = controller.Name;
                        return pressedButton;
                    }
                }
                previous[i] = current;
            }
        }

        // Reached only after CancelButtonDetection; Button is still null, and the polling loop
        // skips bindings whose Button is null.
        return pressedButton;
    }

    /// <summary>
    /// Wraps ReadBindable so one failing device cannot abort a capture. The empty pair it returns
    /// counts as nothing held in phase one and triggers the length-mismatch reseed in phase two.
    /// </summary>
    private static (bool[] current, bool[] increases) SafeRead(ControllerDevice controller) {
        try {
            return controller.ReadBindable();
        } catch {
            // A device read can fail mid-capture. Report an empty read instead; the next pass
            // retries normally.
            return (Array.Empty<bool>(), Array.Empty<bool>());
        }
    }

    /// <summary>
    /// Disarms capture-mode (<see cref="DetectButtonAll"/> only watches for an input while it's
    /// armed) without waiting for a press - for cancelling a capture abandoned in the UI, so the
    /// next press anywhere doesn't get captured by something no longer listening for one.
    /// </summary>
    public static void CancelButtonDetection() => _awaitingButtonPress = false;

    /// <summary>
    /// Detaches every <see cref="ControllerAction"/> subscriber that was registered as
    /// <paramref name="owner"/>. Done by instance target rather than by method, so two
    /// instances of the same subscriber can't unsubscribe each other's delegate.
    /// </summary>
    /// <returns>How many subscriptions were removed.</returns>
    public static int UnsubscribeControllerActions(object? owner) {
        // A null owner would match static-method subscribers, whose Target is null, so it is
        // rejected outright.
        if (owner is null) return 0;

        // Copies the event into a local and loops over a snapshot of its invocation list, so
        // removing subscribers during the loop does not disturb the iteration.
        var handler = ControllerAction;
        var subscribers = handler?.GetInvocationList();
        if (subscribers is null) return 0;

        int removed = 0;
        foreach (var subscriber in subscribers) {
            if (ReferenceEquals(subscriber.Target, owner)) {
                // Each -= removes one matching occurrence; a method subscribed twice appears twice
                // in the snapshot and is removed once per appearance.
                ControllerAction -= (ControllerActionDelegate)subscriber;
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// The single place where the polling loop raises ControllerAction; isRepeat changes only the
    /// logging.
    /// </summary>
    private static void OnControllerAction(BindingWithDevice action, bool isRepeat = false) {
        // Auto-repeat re-fires are triggered deliberately to simulate a held-down joystick
        // button, so logging each one would swamp the log after a single button press.
        if (!isRepeat) {
            Logging.Info($"DirectInputManager: Controller action invoked - Device:{action.DeviceName}, Action:{action.Binding.Action}, Button:{action.Binding.Button}, GUID:{action.Binding.Guid}");
        }
        // Handlers run synchronously on the polling thread, so a slow handler delays the next poll
        // of every controller.
        ControllerAction?.Invoke(action);
    }

    /// <summary>
    /// Records every polled controller button change (down and release) to buttons.txt in
    /// the general log directory. Only used while debug mode is on.
    /// </summary>
    private static class ButtonPressLog {
        private static StreamWriter? _writer;
        private static readonly object WriteLock = new();
        private static readonly Dictionary<Guid, bool[]> LastStates = new();
        private static readonly Dictionary<(Guid guid, int button), DateTime> DownSince = new();

        /// <summary>
        /// On the first sight of a device, or when its slot count changes, only a baseline copy is
        /// stored. After that, each slot that differs from the stored state writes a DOWN or UP
        /// line. The clone keeps the stored array separate from the caller's, and the final
        /// Array.Copy updates that stored array in place.
        /// </summary>
        internal static void Record(ControllerDevice control, bool[] current) {
            if (!LastStates.TryGetValue(control.Guid, out var previous) || previous.Length != current.Length) {
                LastStates[control.Guid] = (bool[])current.Clone();
                return;
            }

            for (int i = 0; i < current.Length; i++) {
                if (current[i] == previous[i]) continue;

                var now = DateTime.Now;
                if (current[i]) {
                    DownSince[(control.Guid, i)] = now;
                    Write($"{now:HH:mm:ss.fff} '{control.Name}' btn {i} DOWN");
                } else {
                    // The hold time comes from the matching DOWN timestamp; for example, a DOWN at
                    // .100 and an UP at .350 log "held 250ms". An UP with no recorded DOWN gets no
                    // suffix.
                    var held = DownSince.TryGetValue((control.Guid, i), out var downAt)
                        ? $" (held {(now - downAt).TotalMilliseconds:F0}ms)" : "";
                    Write($"{now:HH:mm:ss.fff} '{control.Name}' btn {i} UP{held}");
                }
            }
            Array.Copy(current, previous, current.Length);
        }

        /// <summary>
        /// Opens buttons.txt on first use, in append mode with AutoFlush, and writes a header line
        /// each time it opens. If opening fails the writer stays null and the next line tries
        /// again. The lock keeps concurrent writes in order.
        /// </summary>
        private static void Write(string line) {
            lock (WriteLock) {
                try {
                    if (_writer == null) {
                        var dir = LogSessionManager.GeneralDirectory;
                        _writer = new StreamWriter(Path.Combine(dir, "buttons.txt"), append: true) { AutoFlush = true };
                        _writer.WriteLine($"=== Button log started {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ===");
                    }
                    _writer.WriteLine(line);
                } catch {
                    // Best-effort diagnostics only - never let logging break input polling.
                }
            }
        }
    }
        
            /// <summary>
            /// Saved mapping from one input to one Action: the controller's Guid and Name, plus the
            /// flat bindable index in Button, where null means nothing was captured.
            /// </summary>
            public class ControllerBinding {
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public int? Button { get; set; }
        public Action Action { get; set; }
    }
    
    /// <summary>
    /// Attaches a display label to each Action member.
    /// </summary>
    public class ActionNameAttribute : Attribute
    {
        public readonly string ActionName;

        public ActionNameAttribute(string actionName)
        {
            ActionName = actionName;
        }
    }

    /// <summary>
    /// Commands a binding can trigger; the six overlay move and value members are the ones listed
    /// in AutoRepeatActions.
    /// </summary>
    public enum Action
    {
        [ActionName("Next page")] DASH_NEXT_PAGE,
        [ActionName("Previous page")] DASH_PREVIOUS_PAGE,
        [ActionName("Launch practice")] W15_LAUNCH_PRACTICE_ACTIVE,
        [ActionName("Brightness down")] BRIGHTNESS_DOWN,
        [ActionName("Brightness up")] BRIGHTNESS_UP,
        [ActionName("Reset errors")] DDS_RESET_ERRORS,
        [ActionName("Mark data")] DDS_MARK_DATA,
        [ActionName("Current limit up")] DDS_CURRENT_LIMIT_UP,
        [ActionName("Current limit down")] DDS_CURRENT_LIMIT_DOWN,
        [ActionName("Toggle telemetry FFB mute")] DDS_TFB_MUTE_TOGGLE,
        [ActionName("Toggle tuning overlay")] DDS_TUNING_OVERLAY_TOGGLE,
        [ActionName("Overlay: move up")] DDS_OVERLAY_UP,
        [ActionName("Overlay: move down")] DDS_OVERLAY_DOWN,
        [ActionName("Overlay: move left")] DDS_OVERLAY_LEFT,
        [ActionName("Overlay: move right")] DDS_OVERLAY_RIGHT,
        [ActionName("Overlay: value up")] DDS_OVERLAY_VALUE_UP,
        [ActionName("Overlay: value down")] DDS_OVERLAY_VALUE_DOWN,
        [ActionName("Overlay: select")] DDS_OVERLAY_SELECT
    }

    /// <summary>
    /// Wraps one DirectInput device as a Joystick. Every read takes _stateLock and stores its poll
    /// in _lastState, which Connect fills first. GetBindableButtons, GetButtons and ReadBindable
    /// poll only while the device is attached and connected, and otherwise reuse the stored state.
    /// </summary>
    public class ControllerDevice {
        private bool _isAttachedCached;
        private static readonly TimeSpan IsAttachedCacheTimeout = TimeSpan.FromSeconds(2);
        private DateTime _isAttachedLastCheck = DateTime.MinValue;

        /// <summary>
        /// Cached for 2 seconds because the polling loop asks about every device every 5 ms; the
        /// DateTime.MinValue start makes the first access always query.
        /// </summary>
        internal bool IsAttached {
            get {
                var now = DateTime.UtcNow;
                if (now - _isAttachedLastCheck > IsAttachedCacheTimeout) {
                    _isAttachedCached = DirectInput.IsDeviceAttached(Guid);
                    _isAttachedLastCheck = now;
                }
                return _isAttachedCached;
            }
        }

        internal Guid Guid => _device.InstanceGuid;
        internal Guid ProductGuid => _device.ProductGuid;
        internal string Name => _device.ProductName;
        public string DevicePath => _controller.Properties.InterfacePath;
        public enum Axis {
            X,
            Y,
            Z,
            Rx,
            Ry,
            Rz,
            POV,
            Slider,
        }

        /// <summary>
        /// Each hat takes four bindable slots, in the order up, right, down, left.
        /// </summary>
        private const int DirectionsPerPov = 4;

        private readonly object _stateLock = new();
        private readonly Joystick _controller;
        private readonly DeviceInstance _device;
        private JoystickState _lastState;
        /// <summary>
        /// Set only by a successful Connect; cleared by Disconnect and by the polling loop after a
        /// failed read.
        /// </summary>
        public bool IsConnected;

        public ControllerDevice(DeviceInstance device) {
            _device = device;
            _controller = new Joystick(DirectInput, Guid);
        }
        
        /// <summary>
        /// Capability counts read from the device; a failing PovCount query at a call site leaves
        /// that device button-only.
        /// </summary>
        internal int ButtonCount => _controller.Capabilities.ButtonCount;
        internal int PovCount => _controller.Capabilities.PovCount;

        /// <summary>
        /// Buttons followed by each hat's up/right/down/left directions - the index space
        /// bindings and capture both use (capture's detect-mode).
        /// </summary>
        internal bool[] GetBindableButtons() {
            // When the device is detached or unconnected nothing is polled, so the result shows
            // whatever the last successful read held.
            lock (_stateLock) {
                if (IsAttached && IsConnected) {
                    _controller.GetCurrentState(ref _lastState);
                }
                var real = _lastState.Buttons;

                int povCount = 0;
                try {
                    povCount = PovCount;
                } catch {
                    // Devices that can't report a POV hat stay button-only
                }

                // Layout: with a button array of B slots and one hat, the result has B+4 slots,
                // with hat up at B, right at B+1, down at B+2 and left at B+3; a second hat would
                // start at B+4. B is the length of the state's button array, not ButtonCount.
                var combined = new bool[real.Length + povCount * DirectionsPerPov];
                Array.Copy(real, combined, real.Length);

                var povs = _lastState.PointOfViewControllers;
                // Bounded by both the reported hat count and the length of the state's hat array,
                // whichever is smaller.
                for (int pov = 0; pov < povCount && povs != null && pov < povs.Length; pov++)
                    MarkPov(combined, real.Length + pov * DirectionsPerPov, povs[pov]);

                return combined;
            }
        }

        /// <summary>
        /// Single buffered read while connected for both [GetBindableButtons]
        /// and capture mode. 
        /// </summary>
        internal (bool[] current, bool[] increases) ReadBindable() {
            // Drains the device's event buffer (sized to 64 in Connect) to find any slot that went
            // down since the last read, then polls the current state. It returns the polled state
            // and an increases array, which is the polled state OR'd with those buffered presses.
            // With no buffered events, the same array is returned for both.
            bool[]? fromBuffer = null;
            lock (_stateLock) {
                if (IsAttached && IsConnected) {
                    try {
                        var updates = _controller.GetBufferedData();
                        if (updates != null && updates.Length > 0) {
                            // Sized from the stored state so that its layout matches the array
                            // GetBindableButtons builds just after.
                            int realCount = _lastState.Buttons?.Length ?? 0;
                            int povCount = 0;
                            try {
                                povCount = PovCount;
                            } catch {
                                // Devices that can't report a POV hat stay button-only
                            }
                            fromBuffer = new bool[realCount + povCount * DirectionsPerPov];

                            foreach (var u in updates) {
                                // Offset is the byte offset of the changed field in the
                                // DirectInput joystick state. Each button takes one byte from
                                // offset 48, so offset 51 is button 3, and only non-zero values,
                                // which are presses, are recorded.
                                int idx = (int)u.Offset;
                                const int buttonsBase = 48; // DirectInput Buttons0
                                if (idx >= buttonsBase && idx < buttonsBase + realCount) {
                                    if (u.Value != 0) fromBuffer[idx - buttonsBase] = true;
                                    continue;
                                }

                                const int povsBase = 32; // DirectInput PointOfViewControllers0
                                // Each hat value is a 4-byte int starting at offset 32, so offset
                                // 36 is hat 1. The remainder check rejects offsets inside a hat's
                                // int, and the first test rejects offsets below 32, which are the
                                // axes.
                                int idx_ = (idx - povsBase) / DirectionsPerPov;
                                if (idx >= povsBase && idx_ < povCount && (idx - povsBase) % DirectionsPerPov == 0)
                                    MarkPov(fromBuffer, realCount + idx_ * DirectionsPerPov, u.Value);
                            }
                        }
                    } catch {
                        // Fall through to polling
                    }
                }
            }

            // Polls after the buffer is drained; any failure in the buffered path above was
            // swallowed, so this poll still runs.
            var current = GetBindableButtons();
            if (fromBuffer == null)
                return (current, current);

            // A press seen in the buffer counts as an increase even if it was already
            // released by the time of the poll.
            var increases = new bool[current.Length];
            // Example: a button tapped and released between reads is false in current but true in
            // fromBuffer, so it shows as an increase and the polling loop sees a rising edge for
            // it.
            for (int i = 0; i < current.Length; i++)
                increases[i] = current[i] || (i < fromBuffer.Length && fromBuffer[i]);
            return (current, increases);
        }

        /// <summary>
        /// The angle is in hundredths of a degree clockwise from north; out-of-range values, such
        /// as the negative one a centred hat gives, set nothing. The ranges overlap so that
        /// diagonals set two slots: 4500 sets up and right, 0 sets only up, 9000 only right, 18000
        /// only down and 27000 only left.
        /// </summary>
        private static void MarkPov(bool[] target, int baseIndex, int angle) {
            if (angle < 0 || angle > 36000)
                return;
            if (angle > 27000 || angle < 9000)
                target[baseIndex] = true;
            if (angle > 0 && angle < 18000)
                target[baseIndex + 1] = true;
            if (angle > 9000 && angle < 27000)
                target[baseIndex + 2] = true;
            if (angle > 18000)
                target[baseIndex + 3] = true;
        }

        /// <summary>
        /// Plain button copy without hat slots, which the polling loop feeds to the debug button
        /// log; it polls under the same attached-and-connected rule as GetBindableButtons.
        /// </summary>
        internal bool[] GetButtons() {
            lock (_stateLock) {
                if (IsAttached && IsConnected) {
                    _controller.GetCurrentState(ref _lastState);
                }
                var real = _lastState.Buttons;
                var copy = new bool[real.Length];
                Array.Copy(real, copy, real.Length);
                return copy;
            }
        }

        /// <summary>
        /// Returns false before the first Connect (when there is no stored state) or when the poll
        /// throws. Unlike the button reads, it polls without checking IsAttached or IsConnected.
        /// Axes come back in the order X, Y, Z, Rx, Ry, Rz.
        /// </summary>
        internal bool TryGetSnapshot(out bool[]? buttons, out int[]? axes) {
            buttons = null;
            axes = null;
            if (_controller == null || _lastState == null) return false;
            lock (_stateLock) {
                try {
                    _controller.GetCurrentState(ref _lastState);
                } catch {
                    return false;
                }
                var real = _lastState.Buttons;
                buttons = new bool[real.Length];
                Array.Copy(real, buttons, real.Length);
                axes = new[] {
                    _lastState.X,
                    _lastState.Y,
                    _lastState.Z,
                    _lastState.RotationX,
                    _lastState.RotationY,
                    _lastState.RotationZ,
                };
                return true;
            }
        }

        /// <summary>
        /// Same guards as TryGetSnapshot, but it returns 0 instead of false; POV and Slider give
        /// the raw value of the first hat or slider, or 0 if the device has none.
        /// </summary>
        internal int GetAxis(Axis axis) {
            if (_controller == null || _lastState == null) return 0;
            lock (_stateLock) {
                try {
                    _controller.GetCurrentState(ref _lastState);
                } catch (Exception) {
                    return 0;
                }
                return axis switch {
                    Axis.X => _lastState.X,
                    Axis.Y => _lastState.Y,
                    Axis.Z => _lastState.Z,
                    Axis.Rx => _lastState.RotationX,
                    Axis.Ry => _lastState.RotationY,
                    Axis.Rz => _lastState.RotationZ,
                    Axis.POV => _lastState.PointOfViewControllers?.Length > 0 ? _lastState.PointOfViewControllers[0] : 0,
                    Axis.Slider => _lastState.Sliders?.Length > 0 ? _lastState.Sliders[0] : 0,
                    _ => 0
                };
            }
        }

        /// <summary>
        /// Reports only the first hat, as left (27000) and right (9000) by exact angle, so
        /// diagonals read as neither; unlike the other reads it has no guard and no catch.
        /// </summary>
        internal bool[] GetHat() {
            lock (_stateLock) {
                _controller.GetCurrentState(ref _lastState);

                return new[] {
                    _lastState.PointOfViewControllers[0] == 27000,
                    _lastState.PointOfViewControllers[0] == 9000
                };
            }
        }

        /// <summary>
        /// Order matters. The buffer size is set while the device is still unacquired, since
        /// DirectInput accepts it only then, and the first GetCurrentState fills the _lastState
        /// that later reads depend on. Any exception from Acquire or that read reaches the caller
        /// and leaves IsConnected false.
        /// </summary>
        internal bool Connect() {
            lock (_stateLock) {
                _controller.Properties.BufferSize = 64;

                // Give every absolute axis the full 0-65535 range. Individual axes are
                // best-effort - some drivers reject the property.
                try {
                    foreach (var axisObj in _controller.GetObjects(DeviceObjectTypeFlags.AbsoluteAxis)) {
                        try {
                            _controller.GetObjectPropertiesById(axisObj.ObjectId).Range = new InputRange(0, 65535);
                        } catch (Exception ex) {
                            Logging.Warn($"DirectInputManager: could not set range on axis '{axisObj.Name}' of '{Name}': {ex.Message}");
                        }
                    }
                } catch (Exception ex) {
                    Logging.Warn($"DirectInputManager: axis range enumeration failed for '{Name}': {ex.Message}");
                }

                _controller.Acquire();
                _lastState = new JoystickState();
                _controller.GetCurrentState(ref _lastState);
                IsConnected = true;
                return true;
            }
        }

        /// <summary>
        /// Releases and disposes the Joystick, and marks the device disconnected even if either
        /// call throws.
        /// </summary>
        internal void Disconnect() {
            lock (_stateLock) {
                try {
                    _controller?.Unacquire();
                    _controller?.Dispose();
                } catch (Exception ex) {
                    Logging.Warn($"DirectInputManager: Error during controller disconnect: {ex.Message}");
                }
                IsConnected = false;
            }
        }

    }

    /// <summary>
    /// Replaced on each StartButtonPolling call and cleared by StopButtonPolling.
    /// </summary>
    private static CancellationTokenSource? _pollingCts;
    /// <summary>
    /// Marked volatile because DetectButtonAll and CancelButtonDetection write it from the caller's
    /// context while the polling task reads it on its own thread.
    /// </summary>
    private static volatile bool _awaitingButtonPress;

    // Polls the known controllers on a background task and raises ControllerAction for
    // their saved bindings until StopButtonPolling is called.
    public static async void StartButtonPolling() {
        // A fresh token source per start; the task below owns the loop, and the await at the end
        // only logs a cancellation.
        _pollingCts = new CancellationTokenSource();
        var token = _pollingCts.Token;

        // LongRunning asks the default scheduler for a dedicated thread, since the loop blocks
        // with WaitOne and Wait instead of awaiting.
        var listener = Task.Factory.StartNew(() => {
            while (!token.IsCancellationRequested) {
                // While capture is armed, all reads are skipped and the loop sleeps 5 ms on the
                // token's wait handle, which also wakes it at once on Stop.
                if (_awaitingButtonPress) {
                    if (token.WaitHandle.WaitOne(5)) {
                        break;
                    }
                    continue;
                }

                // Copied under the lock so that GetConnectedDevices or SafeRemoveController can
                // change Controllers during a pass without breaking this enumeration.
                List<ControllerDevice> snapshot;
                lock (ControllersLock) {
                    snapshot = new List<ControllerDevice>(Controllers);
                }

                // Debug mode gets even unbound devices connected, so their buttons can be logged.
                bool debugMode = SettingsManager.ActiveSettings?.DebugMode ?? false;

                foreach (var device in snapshot) {
                    if (!device.IsAttached)
                        continue;

                    // GUID must win over ProductName: two of the same model are identical strings
                    var bindings = FindBindingsByGuid(device.Guid);
                    // A device is connected only when something will read it, meaning a saved
                    // binding or debug mode.
                    if ((bindings.Count > 0 || debugMode) && !device.IsConnected) {
                        // Retry a failing connection at most every 2s, so a device that keeps
                        // failing doesn't flood the log on every 5ms poll
                        _lastConnectAttempts.TryGetValue(device.Guid, out var lastAttempt);
                        // On a first attempt, TryGetValue leaves lastAttempt at DateTime.MinValue,
                        // so this check passes.
                        if (DateTime.UtcNow - lastAttempt < TimeSpan.FromSeconds(2))
                            continue;
                        _lastConnectAttempts[device.Guid] = DateTime.UtcNow;
                        try {
                            device.Connect();
                            Logging.Info($"DirectInputManager: Connected controller '{device.Name}' for saved bindings");
                        } catch (Exception ex) {
                            Logging.Warn($"DirectInputManager: Failed to connect controller '{device.Name}' for bindings: {ex.Message}");
                            continue;
                        }
                    }

                    if (!device.IsConnected) continue;

                    if (debugMode) {
                        try {
                            ButtonPressLog.Record(device, device.GetButtons());
                        } catch {
                            // Diagnostics only
                        }
                    }

                    if (bindings.Count > 0) {
                        bool[] current, increases;
                        try {
                            (current, increases) = device.ReadBindable();
                        } catch (Exception ex) {
                            Logging.Error($"Controller exception: {ex}");
                            // Marking the device disconnected lets a later pass reconnect it,
                            // subject to the 2-second attempt throttle.
                            device.IsConnected = false;
                            continue;
                        }

                        foreach (var binding in bindings) {
                            if (!binding.Binding.Button.HasValue) continue;

                            int button = binding.Binding.Button.Value;
                            (Guid guid, int button) key = (device.Guid, button);
                            // Indexes outside the read arrays count as released, so a binding
                            // whose index the device does not have never fires.
                            bool isPressed = button >= 0 && button < current.Length && current[button];
                            bool risingEdge = button >= 0 && button < increases.Length && increases[button];
                            // Previous pressed state for this (Guid, index), which defaults to
                            // false the first time it is seen.
                            _previousButtonStates.TryGetValue(key, out bool wasPressed);
                            bool autoRepeats = AutoRepeatActions.Contains(binding.Binding.Action);

                            // Fires on a press edge; a buffered tap shows up in increases and
                            // fires even though current already shows it released. For a repeating
                            // action, both timestamps are set to the press time, so the first
                            // repeat lands about 400 ms later.
                            if (risingEdge && !wasPressed) {
                                Logging.Info($"DirectInputManager: Button pressed - Device:{binding.DeviceName}, Action:{binding.Binding.Action}, Button:{binding.Binding.Button}");
                                OnControllerAction(binding, isRepeat: false);
                                if (autoRepeats) {
                                    _holdStarted[key] = DateTime.UtcNow;
                                    _lastRepeat[key] = DateTime.UtcNow;
                                }
                            } else if (isPressed && autoRepeats) {
                                // Held and repeating: fires again once the hold has lasted
                                // AutoRepeatDelay and AutoRepeatInterval has passed since the
                                // previous firing.
                                if (_holdStarted.TryGetValue(key, out var holdStart) && _lastRepeat.TryGetValue(key, out var lastRepeat)) {
                                    var now = DateTime.UtcNow;
                                    if (now - holdStart >= AutoRepeatDelay && now - lastRepeat >= AutoRepeatInterval) {
                                        _lastRepeat[key] = now;
                                        OnControllerAction(binding, isRepeat: true);
                                    }
                                }
                            } else if (!isPressed && wasPressed) {
                                // Release clears the repeat timestamps, so the next press starts a
                                // fresh delay.
                                _holdStarted.Remove(key);
                                _lastRepeat.Remove(key);
                            }

                            // Stored after processing, so the next pass compares against this one.
                            _previousButtonStates[key] = isPressed;
                        }
                    }

                    // Checked between devices, so a stop request need not wait for the rest of the
                    // snapshot.
                    if (token.IsCancellationRequested)
                        break;
                }

                if (!token.IsCancellationRequested) {
                    try {
                        // Blocks 5 ms between passes; cancellation during the delay surfaces as an
                        // AggregateException wrapping TaskCanceledException and ends the loop.
                        Task.Delay(5, token).Wait();
                    } catch (AggregateException ex) when (ex.InnerException is TaskCanceledException) {
                        break;
                    }
                }
            }

            Logging.Info("DirectInputManager: Button polling stopped");
        }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        try {
            // Awaiting keeps this async void method pending until the loop ends, then logs a
            // cancellation if the task reports one.
            await listener;
        } catch (TaskCanceledException) {
            Logging.Info("DirectInputManager: Button polling cancelled during shutdown");
        }
    }

    /// <summary>
    /// Cancelling only signals the loop, which notices at its next check or during its 5 ms wait.
    /// This method does not wait for the task, so its "stopped successfully" log can come before
    /// the loop's own stop message.
    /// </summary>
    public static void StopButtonPolling() {
        try {
            Logging.Info("DirectInputManager: Stopping button polling...");
            _pollingCts?.Cancel();
            _pollingCts?.Dispose();
            _pollingCts = null;
            Logging.Info("DirectInputManager: Button polling stopped successfully");
        } catch (Exception ex) {
            Logging.Error($"DirectInputManager: Error stopping button polling: {ex.Message}");
        }
    }
    
    // GUID replaces ProductName everywhere - two of the same model have identical strings
    public static void SafeRemoveController(Guid guid) {
        // Removes every entry with this Guid under the list lock; the device is not disconnected
        // here.
        lock (ControllersLock) {
            Controllers.RemoveAll(device => device.Guid == guid);
        }
    }

    /// <summary>
    /// Pairs a saved binding with the name of the enabled-device entry it came from; this is what
    /// ControllerAction handlers receive.
    /// </summary>
    public class BindingWithDevice {
        public string? DeviceName { get; set; }
        public ControllerBinding? Binding { get; set; }
    }

    /// <summary>
    /// Last pressed state per (Guid, bindable index); the polling loop reads and writes it to
    /// detect press edges and releases.
    /// </summary>
    private static Dictionary<(Guid guid, int button), bool> _previousButtonStates = new();
    /// <summary>
    /// Time of the last connect attempt per device, used to throttle retries in the polling loop.
    /// </summary>
    private static readonly Dictionary<Guid, DateTime> _lastConnectAttempts = new();

    /// <summary>
    /// Scans every enabled-device entry and matches on each binding's own Guid, so a binding is
    /// found whichever entry holds it. It runs once per device on every polling pass, and returns
    /// an empty list when EnabledDevices is null.
    /// </summary>
    private static List<BindingWithDevice> FindBindingsByGuid(Guid guid) {
        var bindings = new List<BindingWithDevice>();
        if (SettingsManager.ActiveSettings.EnabledDevices == null) return bindings;

        foreach (var device in SettingsManager.ActiveSettings.EnabledDevices.Values) {
            if (device.ButtonActions == null) continue;

            var matchingBindings = device.ButtonActions
                .Where(binding => binding.Guid == guid)
                .Select(binding => new BindingWithDevice {
                    DeviceName = device.DeviceName,
                    Binding = binding
                });
            bindings.AddRange(matchingBindings);
        }

        return bindings;
    }

    /// <summary>
    /// Uses the flat bindable index, so hat directions can be queried like buttons; a detached or
    /// unconnected device, an out-of-range index and a read exception all give false.
    /// </summary>
    public static bool GetButtonState(ControllerDevice controller, int button) {
        try {
            if (!controller.IsAttached || !controller.IsConnected) return false;
            var buttons = controller.GetBindableButtons();
            return button >= 0 && button < buttons.Length && buttons[button];
        }
        catch (Exception ex) {
            Logging.Error($"Controller exception: {ex}");
            return false;
        }
    }
}
