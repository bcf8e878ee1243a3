/*
 * Shows a single, non-activating tuning window that builds slider rows at runtime: drive
 * parameters in the left column and telemetry effect gains in the right. Dragging a slider writes
 * each change into the in-memory profile or gain. Releasing it commits the value to the device and
 * raises ProfileValuesChanged. Events from drive state, TorqueSync, the connection, autotune and
 * the lag meter arrive as static events. They are moved onto the dispatcher and pushed into rows
 * through per-label follow delegates, which move a slider without applying or committing. Learned
 * controller buttons move a focus ring and nudge values, and Toggle creates, shows or hides the
 * one instance.
 */
using RaceDirector.Classes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.DDS;

namespace RaceDirector.Views.popups
{
    public partial class DDSTuningOverlay : Window
    {
        /// <summary>
        /// The one live overlay. Toggle creates it and OnClosed clears it. Hiding keeps it, so the
        /// next Toggle reuses the same window.
        /// </summary>
        private static DDSTuningOverlay _instance;
        /// <summary>
        /// Last profile passed to FollowControllerPage. Being static, it outlives the instance.
        /// BuildRows uses it only when its ProfileName equals the profile selected in settings.
        /// </summary>
        private static DDSProfile _pageSnapshot;
        /// <summary>
        /// Debounce timer for FollowControllerPage. It is created lazily on the UI thread the first
        /// time a follow request reaches a visible overlay.
        /// </summary>
        private DispatcherTimer _followTimer;

        /// <summary>
        /// Raised with false when the overlay is hidden by Toggle or the close button, and with
        /// true after Toggle shows it. OnClosed does not raise it.
        /// </summary>
        public static event Action<bool> VisibilityChanged;

        /// <summary>
        /// Raised from a row's commit with the current _profile, which may be null, once a slider
        /// has settled on a value different from the last one notified.
        /// </summary>
        public static event Action<DDSProfile> ProfileValuesChanged;

        /// <summary>
        /// False before the first Toggle, after the window has been closed, and while it is hidden.
        /// </summary>
        public static bool IsShown => _instance != null && _instance.IsVisible;

        public static DDSProfile CurrentLiveProfile => _instance?._profile;

        /// <summary>
        /// Always stores a non-null snapshot. When an instance exists it swaps _profile right away
        /// on the caller's thread. If the overlay is visible, it schedules a refresh of every row
        /// 40 ms after the latest call, so a burst of calls within 40 ms gives a single
        /// RefreshRows. Each row's GetInitial reads _profile or device state, so the refresh shows
        /// the new page's values without committing anything.
        /// </summary>
        public static void FollowControllerPage(DDSProfile pageSnapshot)
        {
            if (pageSnapshot == null) return;
            _pageSnapshot = pageSnapshot;
            var inst = _instance;
            if (inst == null) return;
            // Assigned before the visibility check, so a hidden overlay also holds the page
            // profile. BuildRows on the next show still picks the profile again by name.
            inst._profile = pageSnapshot;
            if (!inst.IsVisible) return;
            try
            {
                inst.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (inst._followTimer == null)
                    {
                        inst._followTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
                        inst._followTimer.Tick += (_s, _e) =>
                        {
                            inst._followTimer.Stop();
                            // Copies the keys to an array and refreshes every registered row label
                            // from its GetInitial.
                            inst.RefreshRows(inst._rowInitial.Keys.ToArray());
                        };
                    }
                    // Stop followed by Start restarts the 40 ms interval, which is what turns
                    // repeated calls into one refresh.
                    inst._followTimer.Stop();
                    inst._followTimer.Start();
                }));
            }
            catch (Exception ex)
            {
                // Dispatcher failures are logged. The snapshot and _profile have already been
                // updated by then.
                Logging.Warn($"DDSTuningOverlay: follow controller page failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Profile that live slider changes write into and that drive-state changes are mirrored
        /// into. It may be null when no profile could be resolved, and every writer checks for
        /// that.
        /// </summary>
        private DDSProfile _profile;
        /// <summary>
        /// True while BuildRows fills the panels and while a follow delegate moves a slider. While
        /// it is set, ValueChanged only updates the value text and commit does nothing.
        /// </summary>
        private bool _initializing;

        /// <summary>
        /// Maps drive parameters to row labels. The strings must equal the Label values used in
        /// BuildRows, because RefreshRows looks rows up by label and silently skips unknown ones.
        /// Overlay_DriveStateChanged also ignores parameters missing from this map.
        /// </summary>
        private static readonly Dictionary<DdsDriveState.Param, string> DriveRowLabels = new Dictionary<DdsDriveState.Param, string>
        {
            { DdsDriveState.CurrentLimit, "Motor force (Nm)" },
            { DdsDriveState.EndStop, "Wheel rotation (°)" },
            { DdsDriveState.Bumpstop, "Bumpstop" },
            { DdsDriveState.SpeedLimit, "Speed limit (RPM)" },
            { DdsDriveState.SlewRate, "Slew rate (slow → fast)" },
            { DdsDriveState.TorqueControllerKp, "Response sharpness" },
            { DdsDriveState.TorqueControllerKi, "Force accuracy" },
            { DdsDriveState.SmoothingFilter, "Smoothing" },
            { DdsDriveState.InertiaEffect, "Inertia" },
            { DdsDriveState.FrictionEffect, "Friction" },
            { DdsDriveState.SpringCentering, "Spring / centering" },
            { DdsDriveState.NonlinearDamping, "Damping" },
        };

        /// <summary>
        /// Sliders of rows marked LockWhenAutotune. The list is cleared and refilled by each
        /// BuildRows.
        /// </summary>
        private readonly List<Slider> _autotuneLockedSliders = new List<Slider>();

        /// <summary>
        /// Chooses which column's NavRow list CurrentNavRows returns and the focus index refers to.
        /// </summary>
        private bool _focusInRight;

        /// <summary>
        /// Token source for the learning run in progress. It is cancelled by a new run, by closing
        /// the wizard, by Toggle hiding the overlay and by the close button.
        /// </summary>
        private CancellationTokenSource _learnCts;

        /// <summary>
        /// Set while ApplyNavEnabled writes SwitchControlCheck.IsChecked, so
        /// SwitchControlCheck_Changed ignores that programmatic change.
        /// </summary>
        private bool _syncingSwitchUi;

        private static readonly SolidColorBrush FocusRingBrush = CreateFrozen(Color.FromRgb(0x33, 0x99, 0xFF));
        private static readonly SolidColorBrush FocusFillBrush = CreateFrozen(Color.FromArgb(0x22, 0x33, 0x99, 0xFF));

        /// <summary>
        /// Index of the extended window style for GetWindowLong and SetWindowLong.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Extended style bit that stops a window from becoming the foreground window when it is
        /// clicked.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Subscribes once for the whole process, before the type is first used. The handler stays
        /// attached for the life of the process and only acts when a visible instance exists.
        /// </summary>
        static DDSTuningOverlay()
        {
            DirectInputManager.ControllerAction += OnControllerActionForNav;
        }

        /// <summary>
        /// Disables and dims every autotune-locked slider while autotune is enabled, and restores
        /// them when it is not. It runs after BuildRows and on each autotune state change.
        /// </summary>
        private void UpdateAutotuneLock()
        {
            bool auto = TorqueSyncAutotune.AutoEnabled;
            foreach (var sl in _autotuneLockedSliders)
            {
                sl.IsEnabled = !auto;
                sl.Opacity = auto ? 0.35 : 1.0;
                sl.ToolTip = auto ? "Autotune is controlling TorqueSync" : null;
            }
        }

        /// <summary>
        /// Navigation needs both the checkbox ticked and a learned switch. Either one alone leaves
        /// controller actions ignored.
        /// </summary>
        private bool NavEnabled => SwitchControlCheck != null && SwitchControlCheck.IsChecked == true
                                   && FunkySwitchLearner.IsLearned;

        /// <summary>
        /// Copies the saved setting into the checkbox under the _syncingSwitchUi guard, then shows
        /// the relearn button only while navigation is on. Turning navigation on with nothing
        /// focused focuses the first row. Turning it off removes every ring and resets the index to
        /// -1.
        /// </summary>
        private void ApplyNavEnabled()
        {
            _syncingSwitchUi = true;
            try { if (SwitchControlCheck != null) SwitchControlCheck.IsChecked = SettingsManager.ActiveSettings.OverlaySwitchControlEnabled; }
            finally { _syncingSwitchUi = false; }
            bool on = NavEnabled;
            if (BtnRelearn != null) BtnRelearn.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (on)
            {
                if (_focusIndex < 0)
                {
                    // Starts in the right column only when the left one is empty and the right is
                    // not. For example, 0 left rows and 20 right rows gives right.
                    _focusInRight = _navLeft.Count == 0 && _navRight.Count > 0;
                    SetFocus(0);
                }
            }
            else
            {
                foreach (var r in _navLeft) ClearRing(r);
                foreach (var r in _navRight) ClearRing(r);
                _focusIndex = -1;
            }
        }

        /// <summary>
        /// Ticking the box without a learned switch starts learning first. A cancelled or failed
        /// run turns wanted back to false. That value is saved, and ApplyNavEnabled then unticks
        /// the box.
        /// </summary>
        private async void SwitchControlCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingSwitchUi) return;
            bool wanted = SwitchControlCheck.IsChecked == true;
            if (wanted && !FunkySwitchLearner.IsLearned)
            {
                bool ok = await RunLearningAsync();
                if (!ok) wanted = false;
            }
            SettingsManager.ActiveSettings.OverlaySwitchControlEnabled = wanted;
            SettingsManager.Save();
            ApplyNavEnabled();
        }

        /// <summary>
        /// Relearning leaves the saved checkbox setting alone and only reapplies the navigation
        /// state afterwards.
        /// </summary>
        private async void BtnRelearn_Click(object sender, RoutedEventArgs e)
        {
            await RunLearningAsync();
            ApplyNavEnabled();
        }

        /// <summary>
        /// Cancels any earlier run and clears the focus ring. It then opens a modeless wizard owned
        /// by the overlay, whose two text blocks the learner updates through its callback. The
        /// checkbox and relearn button are disabled until the run ends, even if it throws. It
        /// returns the learner's result.
        /// </summary>
        private async Task<bool> RunLearningAsync()
        {
            _learnCts?.Cancel();
            _learnCts = new CancellationTokenSource();
            var token = _learnCts.Token;

            foreach (var r in _navLeft) ClearRing(r);
            foreach (var r in _navRight) ClearRing(r);
            _focusIndex = -1;

            var wizard = new Modals();
            wizard.popupTitle.Text = "Bind control buttons";
            wizard.popupContainer.Width = 360;
            wizard.popupContainer.Height = 220;
            var prompt = new TextBlock { Style = (Style)FindResource("FontStyleDark"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            var progress = new TextBlock { Style = (Style)FindResource("FontStyleDarkSmall"), Margin = new Thickness(0, 10, 0, 0) };
            wizard.popupContent.Children.Add(prompt);
            wizard.popupContent.Children.Add(progress);
            wizard.button.Visibility = Visibility.Collapsed;
            wizard.Owner = this;
            wizard.Topmost = true;
            bool closedByUser = false;
            // Any close of the wizard cancels the token. The flag stops the finally block from
            // closing an already-closed window.
            wizard.Closed += (s2, e2) => { closedByUser = true; _learnCts?.Cancel(); };
            wizard.Show();

            SwitchControlCheck.IsEnabled = false;
            BtnRelearn.IsEnabled = false;
            try
            {
                bool ok = await FunkySwitchLearner.LearnAllAsync((text, detail) =>
                {
                    prompt.Text = text;
                    progress.Text = detail;
                }, token);
                // Reports the outcome in the status line. The caller decides what happens to the
                // checkbox.
                SetStatus(ok ? "Switch learned" : "Learning cancelled");
                return ok;
            }
            finally
            {
                SwitchControlCheck.IsEnabled = true;
                BtnRelearn.IsEnabled = true;
                // Closes the wizard only if it is still open, and ignores any exception from that
                // close.
                if (!closedByUser) { try { wizard.Close(); } catch { } }
            }
        }

        private void CancelLearning()
        {
            _learnCts?.Cancel();
        }

        /// <summary>
        /// May be raised off the UI thread, so the text update is queued to the dispatcher.
        /// </summary>
        private void Overlay_ErrorRegisterChanged(uint errorRegister)
        {
            Dispatcher.BeginInvoke(new Action(() => UpdateErrorText(errorRegister)));
        }

        /// <summary>
        /// A zero register hides the error line. Any other value shows the short description, with
        /// the detailed description as its tooltip.
        /// </summary>
        private void UpdateErrorText(uint errorRegister)
        {
            if (ErrorText == null) return;

            if (errorRegister == 0)
            {
                ErrorText.Text = "";
                ErrorText.ToolTip = null;
                ErrorText.Visibility = Visibility.Collapsed;
            }
            else
            {
                ErrorText.Text = "Error: " + RaceDirector.Hardware.Miscellaneous.DDS.DescribeErrorRegister(errorRegister);
                ErrorText.ToolTip = RaceDirector.Hardware.Miscellaneous.DDS.DescribeErrorRegisterDetail(errorRegister);
                ErrorText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Can be called from any thread. A null text becomes empty.
        /// </summary>
        private void SetStatus(string text)
        {
            if (StatusText == null) return;
            if (Dispatcher.CheckAccess()) StatusText.Text = text ?? "";
            else Dispatcher.BeginInvoke(new Action(() => StatusText.Text = text ?? ""));
        }

        /// <summary>
        /// Any panel other than RightPanel maps to the left list.
        /// </summary>
        private List<NavRow> NavRowsFor(Panel panel) => ReferenceEquals(panel, RightPanel) ? _navRight : _navLeft;
        private List<NavRow> CurrentNavRows => _focusInRight ? _navRight : _navLeft;

        /// <summary>
        /// Freezing makes the brush read-only, so the static brushes can be shared by every row.
        /// </summary>
        private static SolidColorBrush CreateFrozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// _rowFollow holds per-label setters that move a slider without applying or committing.
        /// _rowInitial holds each row's GetInitial. Both are keyed by label, so a later row with
        /// the same label replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, Action<double>> _rowFollow = new Dictionary<string, Action<double>>();
        private readonly Dictionary<string, Func<double>> _rowInitial = new Dictionary<string, Func<double>>();

        /// <summary>
        /// Per-label commit actions, the same closures that mouse release and controller nudges
        /// run.
        /// </summary>
        private readonly Dictionary<string, Action> _rowCommit = new Dictionary<string, Action>();

        /// <summary>
        /// Navigation order for each column, in the order rows were added. Headers are not
        /// included.
        /// </summary>
        private readonly List<NavRow> _navLeft = new List<NavRow>();
        private readonly List<NavRow> _navRight = new List<NavRow>();
        /// <summary>
        /// -1 means no row has focus. Otherwise it indexes CurrentNavRows.
        /// </summary>
        private int _focusIndex = -1;

        public DDSTuningOverlay()
        {
            InitializeComponent();

            // Removing before adding keeps this instance from being attached twice. OnClosed
            // removes it again.
            SoloManager.OnErrorRegisterChanged -= Overlay_ErrorRegisterChanged;
            SoloManager.OnErrorRegisterChanged += Overlay_ErrorRegisterChanged;

            double l = SettingsManager.ActiveSettings.OverlayTuningLeft;
            double t = SettingsManager.ActiveSettings.OverlayTuningTop;
            // A NaN coordinate means no position has been saved, so the window falls back to
            // 60,60.
            if (!double.IsNaN(l) && !double.IsNaN(t))
            {
                Left = l;
                Top = t;
            }
            else
            {
                Left = 60;
                Top = 60;
            }

            double scale = SettingsManager.ActiveSettings.OverlayTuningScale;
            // A NaN or non-positive saved scale leaves the XAML scale as it is. Other values are
            // clamped by SetScale.
            if (!double.IsNaN(scale) && scale > 0) SetScale(scale);

            // The window handle exists only from SourceInitialized on, so the no-activate style is
            // applied there.
            SourceInitialized += (s, e) => ApplyNoActivateStyle();

            TorqueSyncAutotune.OnStateChanged += Autotune_OnStateChanged;
            DdsTorqueSync.Changed += Overlay_TorqueSyncChanged;
            DdsDriveState.Changed += Overlay_DriveStateChanged;
            DdsDriveState.Populated += Overlay_DriveStatePopulated;
            SoloManager.StaticPropertyChanged += Overlay_SoloStaticPropertyChanged;
            TorqueSyncLagMeter.OnLag += LagMeter_OnLag;
            TelemetryDelayProbe.OnUpdate += Probe_OnUpdate;
            // Closing the window detaches every handler attached above. The error register handler
            // is detached in OnClosed instead.
            Closed += (s, e) => { TorqueSyncAutotune.OnStateChanged -= Autotune_OnStateChanged; DdsTorqueSync.Changed -= Overlay_TorqueSyncChanged; DdsDriveState.Changed -= Overlay_DriveStateChanged; DdsDriveState.Populated -= Overlay_DriveStatePopulated; SoloManager.StaticPropertyChanged -= Overlay_SoloStaticPropertyChanged; TorqueSyncLagMeter.OnLag -= LagMeter_OnLag; TelemetryDelayProbe.OnUpdate -= Probe_OnUpdate; };

            // The probe and lag panels show only in debug mode. Any failure here is ignored so
            // construction carries on.
            try
            {
                Visibility dbg = SettingsManager.ActiveSettings.DebugMode ? Visibility.Visible : Visibility.Collapsed;
                ProbePanel.Visibility = dbg;
                LagPanel.Visibility = dbg;
                ProbeText.Text = TelemetryDelayProbe.BuildStatus();
            }
            catch { }

            RefreshAutotuneLed();
        }

        /// <summary>
        /// Runs on the UI thread. An invalid result shows a dash and its reason. A fit with r²
        /// below 0.95 shows an ellipsis. Otherwise it shows target minus measured lag: target 20
        /// and measured 26.5 gives "-6.5 ms", coloured by the 3 and 10 ms bands, or grey while
        /// settling.
        /// </summary>
        private void LagMeter_OnLag(TorqueSyncLagMeter.LagResult r)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (!r.Valid)
                    {
                        LagDeltaText.Text = "-";
                        LagDeltaText.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                        LagDetailText.Text = r.Invalid ?? "";
                        return;
                    }
                    if (r.FitR2 < 0.95)
                    {
                        LagDeltaText.Text = "…";
                        LagDeltaText.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                        LagDetailText.Text = "needs steering (fit)";
                        return;
                    }
                    double delta = TorqueSyncLagMeter.FeelTargetHFitMs - r.HFitMs;
                    // The three-part format puts an explicit plus on positive values, a minus on
                    // negative ones and plain "0.0" on zero, always with one decimal and invariant
                    // culture.
                    LagDeltaText.Text = string.Format(CultureInfo.InvariantCulture, "{0:+0.0;-0.0;0.0} ms", delta);
                    double ad = Math.Abs(delta);
                    LagDeltaText.Foreground = new SolidColorBrush(
                        r.Settling ? Color.FromRgb(0x88, 0x88, 0x88)
                        : ad <= 3 ? Color.FromRgb(0x44, 0xCC, 0x55)
                        : ad <= 10 ? Color.FromRgb(0xFF, 0xB0, 0x00)
                        : Color.FromRgb(0xE0, 0x40, 0x40));
                    LagDetailText.Text = string.Format(CultureInfo.InvariantCulture, "link {0:0.0}  r² {1:0.00}{2}",
                        r.LinkMs, r.FitR2, r.Settling ? "  settling…" : "");
                }
                catch (Exception ex)
                {
                    Logging.Warn($"DDSTuningOverlay: lag readout failed: {ex.Message}");
                }
            }));
        }

        /// <summary>
        /// Skips changes this overlay wrote itself, whose source string matches WriteDrive, so a
        /// drag is not snapped back by its own echo. It then refreshes the row and mirrors the
        /// value into _profile. CurrentLimit and SlewRate are stored as real values and the rest as
        /// slider positions, matching what each row's ApplyLive writes.
        /// </summary>
        private void Overlay_DriveStateChanged(DdsDriveState.Param p, double real, string source)
        {
            if (source == "tuning overlay") return;
            if (!DriveRowLabels.TryGetValue(p, out string label)) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsVisible) return;
                RefreshRows(label);
                try
                {
                    if (_profile != null)
                    {
                        double slider = p.RealToSlider(real);
                        if (p == DdsDriveState.CurrentLimit) _profile.CurrentLimit = real;
                        else if (p == DdsDriveState.EndStop) _profile.EndStop = slider;
                        else if (p == DdsDriveState.Bumpstop) _profile.Bumpstop = slider;
                        else if (p == DdsDriveState.SpeedLimit) _profile.SpeedLimit = slider;
                        else if (p == DdsDriveState.SlewRate) _profile.SlewRate = real;
                        else if (p == DdsDriveState.TorqueControllerKp) _profile.CurrentControllerKp = slider;
                        else if (p == DdsDriveState.TorqueControllerKi) _profile.CurrentControllerKi = slider;
                        else if (p == DdsDriveState.SmoothingFilter) _profile.SmoothingFilter = slider;
                        else if (p == DdsDriveState.InertiaEffect) _profile.InertiaEffect = slider;
                        else if (p == DdsDriveState.FrictionEffect) _profile.FrictionEffect = slider;
                        else if (p == DdsDriveState.SpringCentering) _profile.SpringCentering = slider;
                        else if (p == DdsDriveState.NonlinearDamping) _profile.NonlinearDamping = slider;
                    }
                }
                catch (Exception ex) { Logging.Warn($"DDSTuningOverlay: profile mirror of {p.Name} failed: {ex.Message}"); }
            }));
        }

        /// <summary>
        /// Once drive state has been read in, every drive row is refreshed. This is skipped while
        /// hidden, since BuildRows re-reads everything on the next show.
        /// </summary>
        private void Overlay_DriveStatePopulated()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsVisible) return;
                RefreshRows(DriveRowLabels.Values.ToArray());
            }));
        }

        /// <summary>
        /// Only hardware version and connection changes trigger a full rebuild. They affect the
        /// motor-force maximum and the offline status line.
        /// </summary>
        private void Overlay_SoloStaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(SoloManager.HardwareVersion) && e.PropertyName != nameof(SoloManager.IsConnected)) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsVisible) return;
                try { BuildRows(); }
                catch (Exception ex)
                {
                    Logging.Warn($"DDSTuningOverlay: rebuild on {e.PropertyName} failed: {ex.Message}");
                }
            }));
        }

        /// <summary>
        /// Converts the 0–1 value to a slider position and moves the TorqueSync row through its
        /// follow delegate. The change is neither filtered by source nor checked for visibility.
        /// Following never commits, so the overlay's own writes coming back cannot loop.
        /// </summary>
        private void Overlay_TorqueSyncChanged(double value01, string source)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (_rowFollow.TryGetValue("TorqueSync", out var set) && set != null)
                        set(DdsTorqueSync.RealToSlider(value01));
                }
                catch (Exception ex) { Logging.Warn("DDSTuningOverlay: TorqueSync follow failed: " + ex.Message); }
            }));
        }

        /// <summary>
        /// The probe text is updated even while its panel is collapsed, and any failure is ignored.
        /// </summary>
        private void Probe_OnUpdate(string status)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { ProbeText.Text = status; }
                catch { }
            }));
        }

        /// <summary>
        /// State changes can change both the LED and whether TorqueSync sliders are locked.
        /// </summary>
        private void Autotune_OnStateChanged(TorqueSyncAutotune.AutoState state, string detail)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshAutotuneLed();
                UpdateAutotuneLock();
            }));
        }

        /// <summary>
        /// The LED shows only when autotune is enabled and debug mode is on.
        /// </summary>
        internal static bool ShowsAutotuneLed(bool autoEnabled, bool debugMode) => autoEnabled && debugMode;

        /// <summary>
        /// Hides the LED panel unless ShowsAutotuneLed allows it. It parses the state colour string
        /// with BrushConverter and shows the state label with its detail when one exists. Parse
        /// errors are logged.
        /// </summary>
        private void RefreshAutotuneLed()
        {
            if (AutotuneLedPanel == null) return;
            try
            {
                if (!ShowsAutotuneLed(TorqueSyncAutotune.AutoEnabled,
                                      SettingsManager.ActiveSettings?.DebugMode ?? false))
                {
                    AutotuneLedPanel.Visibility = Visibility.Collapsed;
                    return;
                }
                AutotuneLedPanel.Visibility = Visibility.Visible;
                var brush = (Brush)new BrushConverter().ConvertFromString(TorqueSyncAutotune.StateColor);
                AutotuneLed.Fill = brush;
                string det = TorqueSyncAutotune.StateDetail;
                AutotuneLedText.Text = string.IsNullOrEmpty(det)
                    ? "TS " + TorqueSyncAutotune.StateLabel
                    : "TS " + TorqueSyncAutotune.StateLabel + " " + det;
            }
            catch (Exception ex) { Logging.Warn("DDSTuningOverlay: autotune LED update failed: " + ex.Message); }
        }

        /// <summary>
        /// Reads the current extended styles and ORs the no-activate bit in, leaving the others as
        /// they were. Nothing is done while the handle is still zero.
        /// </summary>
        private void ApplyNoActivateStyle()
        {
            try
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                IntPtr hwnd = helper.Handle;
                if (hwnd == IntPtr.Zero) return;
                int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
                SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_NOACTIVATE);
            }
            catch (Exception ex) { Logging.Warn("DDSTuningOverlay: WS_EX_NOACTIVATE failed: " + ex.Message); }
        }

        /// <summary>
        /// Clamps the scale to 0.6–2.2 and applies it to both axes, so a saved 2.5 becomes 2.2.
        /// </summary>
        private void SetScale(double scale)
        {
            if (scale < 0.6) scale = 0.6;
            else if (scale > 2.2) scale = 2.2;
            ContentScale.ScaleX = scale;
            ContentScale.ScaleY = scale;
        }

        /// <summary>
        /// Scales in proportion to the horizontal drag. With a border width of 400 and a drag of
        /// +40, the factor is 1.1, so scale 1.0 becomes 1.1. A width under one pixel is skipped to
        /// avoid dividing by it.
        /// </summary>
        private void ResizeGrip_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double w = OverlayBorder.ActualWidth;
            if (w < 1) return;
            SetScale(ContentScale.ScaleX * (1 + e.HorizontalChange / w));
        }

        /// <summary>
        /// The scale is saved only when the drag ends, not on every delta.
        /// </summary>
        private void ResizeGrip_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            SettingsManager.ActiveSettings.OverlayTuningScale = ContentScale.ScaleX;
            SettingsManager.Save();
        }

        /// <summary>
        /// Runs synchronously on the application dispatcher, so it can be called from any thread,
        /// and returns whether the overlay is visible afterwards. It returns false when there is no
        /// Application. Rows are rebuilt on every show so they reflect current state. Setting
        /// Topmost to false and then true pushes the window back to the top.
        /// </summary>
        public static bool Toggle()
        {
            if (Application.Current == null) return false;
            bool isVisible = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_instance != null && _instance.IsVisible)
                {
                    Logging.Info("DDSTuningOverlay: Toggle -> hiding");
                    _instance.CancelLearning();
                    _instance.Hide();
                    VisibilityChanged?.Invoke(false);
                    isVisible = false;
                }
                else
                {
                    if (_instance == null) _instance = new DDSTuningOverlay();
                    _instance.BuildRows();
                    _instance.Show();
                    _instance.Topmost = false;
                    _instance.Topmost = true;
                    _instance.InvalidateVisual();
                    _instance.EnsureOnScreen();
                    Logging.Info("DDSTuningOverlay: Toggle -> shown");
                    VisibilityChanged?.Invoke(true);
                    isVisible = true;
                }
            });
            return isVisible;
        }

        /// <summary>
        /// Rebuilds both columns from scratch on the UI thread. _initializing stays true while rows
        /// are created, so setting initial slider values neither applies nor commits. The page
        /// snapshot is used when it names the selected profile. Otherwise the profile is loaded
        /// from disk and may be null.
        /// </summary>
        private void BuildRows()
        {
            _initializing = true;

            var snap = _pageSnapshot;
            string settingsSel = SettingsManager.ActiveSettings?.DDSSelectedProfile ?? "";
            // With a snapshot named "A" and "A" selected in settings, the snapshot is used. With
            // "B" selected, ResolveActiveProfile loads "B", or the default if "B" is missing.
            _profile = (snap != null && snap.ProfileName == settingsSel) ? snap : ResolveActiveProfile();

            LeftPanel.Children.Clear();
            RightPanel.Children.Clear();
            // Focus and lock lists are reset along with the visuals, because they point at sliders
            // about to be discarded.
            _navLeft.Clear();
            _navRight.Clear();
            _focusInRight = false;
            _focusIndex = -1;
            _autotuneLockedSliders.Clear();

            StatusText.Text = SoloManager.IsConnected ? "" : "device offline: device sliders inactive";

            AddHeader(LeftPanel, "Wheel");
            // The range runs from the minimum force to the device's rated torque, in 0.1 steps
            // shown with one decimal. The profile stores the real value, and the commit converts
            // the slider back to real before writing.
            AddRow(LeftPanel, new Row { Label = "Motor force (Nm)", Min = DDS_controller.MinMotorForceNm, Max = SoloManager.DdsRatedTorqueNm, Tick = 0.1, Format = "0.0", GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.CurrentLimit, DDS_controller.RealToSliderCurrentLimit(_profile?.CurrentLimit ?? 0)), ApplyLive = v => { if (_profile != null) _profile.CurrentLimit = DDS_controller.SliderToRealCurrentLimit(v); }, Commit = v => WriteDrive(DdsDriveState.CurrentLimit, DdsDriveState.CurrentLimit.SliderToReal(v)) });
            // Degrees run from 180 to 1200, with 900 used when there is no profile. The device is
            // sent half the slider value, so 900 becomes 450.
            AddRow(LeftPanel, new Row { Label = "Wheel rotation (°)", Min = 180, Max = 1200, GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.EndStop, _profile?.EndStop ?? 900), ApplyLive = v => { if (_profile != null) _profile.EndStop = v; }, Commit = v => WriteDrive(DdsDriveState.EndStop, v / 2.0) });
            // The (int) cast truncates the slider value before conversion. With the default tick
            // of 1 the slider is already whole.
            AddRow(LeftPanel, new Row { Label = "Bumpstop", GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.Bumpstop, _profile?.Bumpstop ?? 67), ApplyLive = v => { if (_profile != null) _profile.Bumpstop = v; }, Commit = v => WriteDrive(DdsDriveState.Bumpstop, DDS_controller.SliderToRealBumpstop((int)v)) });
            AddRow(LeftPanel, new Row { Label = "Speed limit (RPM)", Min = 400, Max = 800, GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.SpeedLimit, _profile?.SpeedLimit ?? 400), ApplyLive = v => { if (_profile != null) _profile.SpeedLimit = v; }, Commit = v => WriteDrive(DdsDriveState.SpeedLimit, v) });
            // The profile stores the real slew rate while the slider works in its own scale, and
            // the formatter shows the value in slew-rate terms.
            AddRow(LeftPanel, new Row
            {
                Label = "Slew rate (slow → fast)",
                Max = DDS_controller.SlewRateSliderMax,
                Formatter = v => DdsFormat.SlewRate(v),
                GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.SlewRate, DDS_controller.RealToSliderSlewRate(_profile?.SlewRate ?? 0)),
                ApplyLive = v => { if (_profile != null) _profile.SlewRate = DDS_controller.SliderToRealSlewRate(v); },
                Commit = v => WriteDrive(DdsDriveState.SlewRate, DDS_controller.SliderToRealSlewRate(v)),
            });
            // Has no live apply, so dragging changes nothing until release. The commit starts
            // SetAsync without awaiting it, tagged with the overlay's source name. Its slider is
            // locked while autotune runs.
            AddRow(LeftPanel, new Row
            {
                Label = "TorqueSync",
                GetInitial = () => DdsTorqueSync.CurrentSlider,
                ApplyLive = null,
                Commit = v => { _ = DdsTorqueSync.SetAsync(DdsTorqueSync.SliderToReal(v), "tuning overlay", false); },
                LockWhenAutotune = true
            });
            AddHeader(LeftPanel, "Torque control");
            // Both torque-control rows store slider positions in the profile and convert to real
            // values only when writing to the device.
            AddRow(LeftPanel, new Row { Label = "Response sharpness", GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.TorqueControllerKp, _profile?.CurrentControllerKp ?? 0), ApplyLive = v => { if (_profile != null) _profile.CurrentControllerKp = v; }, Commit = v => WriteDrive(DdsDriveState.TorqueControllerKp, DDS_controller.SliderToRealTorqueControllerKp((int)v)) });
            AddRow(LeftPanel, new Row { Label = "Force accuracy", GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.TorqueControllerKi, _profile?.CurrentControllerKi ?? 0), ApplyLive = v => { if (_profile != null) _profile.CurrentControllerKi = v; }, Commit = v => WriteDrive(DdsDriveState.TorqueControllerKi, DDS_controller.SliderToRealTorqueControllerKi((int)v)) });
            AddHeader(LeftPanel, "Force feedback");
            AddRow(LeftPanel, new Row { Label = "Smoothing", GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.SmoothingFilter, _profile?.SmoothingFilter ?? 0), ApplyLive = v => { if (_profile != null) _profile.SmoothingFilter = v; }, Commit = v => WriteDrive(DdsDriveState.SmoothingFilter, DDS_controller.SliderToRealSmoothingFilter((int)v)) });
            AddRow(LeftPanel, new Row { Label = "Inertia", GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.InertiaEffect, _profile?.InertiaEffect ?? 0), ApplyLive = v => { if (_profile != null) _profile.InertiaEffect = v; }, Commit = v => WriteDrive(DdsDriveState.InertiaEffect, DDS_controller.SliderToRealInertia((int)v)) });
            AddRow(LeftPanel, new Row { Label = "Friction", GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.FrictionEffect, _profile?.FrictionEffect ?? 0), ApplyLive = v => { if (_profile != null) _profile.FrictionEffect = v; }, Commit = v => WriteDrive(DdsDriveState.FrictionEffect, DDS_controller.SliderToRealFriction((int)v)) });
            AddRow(LeftPanel, new Row { Label = "Spring / centering", GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.SpringCentering, _profile?.SpringCentering ?? 0), ApplyLive = v => { if (_profile != null) _profile.SpringCentering = v; }, Commit = v => WriteDrive(DdsDriveState.SpringCentering, DDS_controller.SliderToRealSpringCentering((int)v)) });
            AddRow(LeftPanel, new Row { Label = "Damping", GetInitial = () => DdsDriveState.SliderOr(DdsDriveState.NonlinearDamping, _profile?.NonlinearDamping ?? 0), ApplyLive = v => { if (_profile != null) _profile.NonlinearDamping = v; }, Commit = v => WriteDrive(DdsDriveState.NonlinearDamping, DDS_controller.SliderToRealNonlinearDamping((int)v)) });

            AddHeader(RightPanel, "Telemetry effects");
            // The slider is a percentage of the master gain, so 75 sets 0.75 both in FFBManager
            // and on the device parameter. After the gain is set, profile sync is re-evaluated.
            AddRow(RightPanel, new Row { Label = "Master gain", GetInitial = () => FFBManager.TelemetryMasterGain * 100.0, ApplyLive = v => { if (_profile != null) _profile.TfbMasterGain = v; }, Commit = v => { FFBManager.TelemetryMasterGain = (float)(v / 100.0); DdsProfileSync.Evaluate("master gain (tuning overlay)"); WriteDevice("0x3D", v / 100.0, "SFXT"); } });

            AddHeader(RightPanel, "Road effects");
            // Group rows show a 0–1 group gain as 0–100. Gain rows scale each effect by its own
            // real maximum. None of these rows commit, so they change only in-memory gains and the
            // profile.
            AddGroupRow(RightPanel, "Road group", () => FFBManager.RoadGroupGain, v => FFBManager.RoadGroupGain = v, v => { if (_profile != null) _profile.TfbRoadGroupGain = v; });
            // With a real maximum of 100, a gain of 0.5 shows as 50. A kerb gain of 0.25 with a
            // maximum of 50 also shows as 50.
            AddGainRow(RightPanel, "Road texture", 100, () => FFBManager.RoadTextureBaseGain, v => FFBManager.RoadTextureBaseGain = v, v => { if (_profile != null) _profile.TfbRoadTexture = v; });
            AddGainRow(RightPanel, "Kerb rumble", 50, () => FFBManager.RumbleStripBaseGain, v => FFBManager.RumbleStripBaseGain = v, v => { if (_profile != null) _profile.TfbRumbleStrip = v; });
            AddGainRow(RightPanel, "Off-track rumble", 40, () => FFBManager.SurfaceRumbleBaseGain, v => FFBManager.SurfaceRumbleBaseGain = v, v => { if (_profile != null) _profile.TfbSurfaceRumble = v; });
            AddGainRow(RightPanel, "Bottoming thump", 50, () => FFBManager.BottomingBaseGain, v => FFBManager.BottomingBaseGain = v, v => { if (_profile != null) _profile.TfbBottoming = v; });

            AddHeader(RightPanel, "Car effects");
            AddGroupRow(RightPanel, "Car group", () => FFBManager.CarGroupGain, v => FFBManager.CarGroupGain = v, v => { if (_profile != null) _profile.TfbCarGroupGain = v; });
            AddGainRow(RightPanel, "Engine vibration", 20, () => FFBManager.EngineVibrationBaseGain, v => FFBManager.EngineVibrationBaseGain = v, v => { if (_profile != null) _profile.TfbEngineVibration = v; });
            AddGainRow(RightPanel, "Gear change", 25, () => FFBManager.GearChangeBaseGain, v => FFBManager.GearChangeBaseGain = v, v => { if (_profile != null) _profile.TfbGearChange = v; });
            AddGainRow(RightPanel, "Rev limiter", 30, () => FFBManager.RevLimiterBaseGain, v => FFBManager.RevLimiterBaseGain = v, v => { if (_profile != null) _profile.TfbRevLimiter = v; });
            AddGainRow(RightPanel, "Pit limiter", 15, () => FFBManager.PitLimiterBaseGain, v => FFBManager.PitLimiterBaseGain = v, v => { if (_profile != null) _profile.TfbPitLimiter = v; });
            // Runs from 10 to the default maximum of 100. The live apply writes the frequency
            // directly, so there is nothing to commit on release.
            AddRow(RightPanel, new Row { Label = "Pit limiter freq", Min = 10, GetInitial = () => FFBManager.PitLimiterFreqHz, ApplyLive = v => { FFBManager.PitLimiterFreqHz = (float)v; if (_profile != null) _profile.TfbPitLimiterFreq = v; } });

            AddHeader(RightPanel, "Tire effects");
            AddGroupRow(RightPanel, "Tire group", () => FFBManager.TireGroupGain, v => FFBManager.TireGroupGain = v, v => { if (_profile != null) _profile.TfbTireGroupGain = v; });
            AddGainRow(RightPanel, "ABS vibration", 100, () => FFBManager.AbsBaseGain, v => FFBManager.AbsBaseGain = v, v => { if (_profile != null) _profile.TfbAbs = v; });
            AddRow(RightPanel, new Row { Label = "ABS freq (Hz)", Min = 10, GetInitial = () => FFBManager.AbsFrequencyHz, ApplyLive = v => { FFBManager.AbsFrequencyHz = (float)v; if (_profile != null) _profile.TfbAbsFreq = v; } });
            AddGainRow(RightPanel, "Traction control", 40, () => FFBManager.TractionControlBaseGain, v => FFBManager.TractionControlBaseGain = v, v => { if (_profile != null) _profile.TfbTractionControl = v; });
            AddGainRow(RightPanel, "Brake lockup", 40, () => FFBManager.LockupBaseGain, v => FFBManager.LockupBaseGain = v, v => { if (_profile != null) _profile.TfbLockup = v; });
            AddGainRow(RightPanel, "Wheel spin", 40, () => FFBManager.WheelSpinBaseGain, v => FFBManager.WheelSpinBaseGain = v, v => { if (_profile != null) _profile.TfbWheelSpin = v; });

            AddHeader(RightPanel, "Force effects");
            AddGroupRow(RightPanel, "Force group", () => FFBManager.ForceGroupGain, v => FFBManager.ForceGroupGain = v, v => { if (_profile != null) _profile.TfbForceGroupGain = v; });
            AddGainRow(RightPanel, "Understeer", 100, () => FFBManager.UndersteerBaseGain, v => FFBManager.UndersteerBaseGain = v, v => { if (_profile != null) _profile.TfbUndersteer = v; });
            AddGainRow(RightPanel, "Oversteer", 100, () => FFBManager.OversteerBaseGain, v => FFBManager.OversteerBaseGain = v, v => { if (_profile != null) _profile.TfbOversteer = v; });
            AddGainRow(RightPanel, "Tire load", 12, () => FFBManager.CorneringForceBaseGain, v => FFBManager.CorneringForceBaseGain = v, v => { if (_profile != null) _profile.TfbCorneringForce = v; });

            // Lock state is applied only once the locked sliders exist. _initializing is cleared
            // before ApplyNavEnabled so focus and the checkbox come up on finished rows.
            UpdateAutotuneLock();
            _initializing = false;
            ApplyNavEnabled();
            UpdateErrorText(SoloManager.LastErrorRegister);
        }

        /// <summary>
        /// The slider shows gain × 10000 / realMax and live-applies through TfbSliderToGain with
        /// the same maximum. The raw slider value is stored in the profile.
        /// </summary>
        private void AddGainRow(Panel panel, string label, double realMax, Func<float> getGain, Action<float> setGain, Action<double> setProfile)
        {
            AddRow(panel, new Row
            {
                Label = label,
                GetInitial = () => getGain() * 10000.0 / realMax,
                ApplyLive = v => { setGain(FFBManager.TfbSliderToGain(v, realMax)); setProfile(v); }
            });
        }

        /// <summary>
        /// A group gain of 0.46 shows as 46. Moving the slider to 80 sets the group gain to 0.8 and
        /// stores 80 in the profile.
        /// </summary>
        private void AddGroupRow(Panel panel, string label, Func<float> getGroup, Action<float> setGroup, Action<double> setProfile)
        {
            AddRow(panel, new Row
            {
                Label = label,
                Max = 100,
                GetInitial = () => Math.Round(getGroup() * 100.0 / 1.0),
                ApplyLive = v => { setGroup((float)(v * 1.0 / 100.0)); setProfile(v); }
            });
        }

        /// <summary>
        /// Re-reads each label's GetInitial and pushes the result through its follow delegate, so
        /// the slider moves without applying or committing. Labels without both delegates are
        /// skipped. A failure is logged per label so the remaining labels still refresh.
        /// </summary>
        private void RefreshRows(params string[] labels)
        {
            foreach (var l in labels)
            {
                try
                {
                    if (_rowInitial.TryGetValue(l, out var getter) && getter != null
                        && _rowFollow.TryGetValue(l, out var set) && set != null)
                    {
                        double v = getter();
                        set(v);
                    }
                }
                catch (Exception ex)
                {
                    Logging.Warn($"DDSTuningOverlay: could not refresh row '{l}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The first element of a panel gets no top margin. Later headers get 6 px to separate
        /// groups.
        /// </summary>
        private void AddHeader(Panel panel, string text)
        {
            panel.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x99, 0xFF)),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : 6, 0, 3)
            });
        }

        /// <summary>
        /// Describes one slider row. ApplyLive runs on every value change, Commit on release or
        /// nudge, and Toggle on the select action. Formatter takes over from Format for the value
        /// text. Range and tick default to 0–100 in steps of 1.
        /// </summary>
        private sealed class Row
        {
            public string Label;
            public Func<double> GetInitial;
            public Action<double> ApplyLive;
            public Action<double> Commit;
            public Func<double, string> Formatter;
            public Action Toggle;
            public bool LockWhenAutotune;
            public double Min = 0, Max = 100, Tick = 1;
            public string Format = "0";
        }

        /// <summary>
        /// What controller navigation needs for each row: the focus ring, the slider and the row's
        /// commit, tick and toggle.
        /// </summary>
        private sealed class NavRow
        {
            internal Border Ring;
            internal Slider Slider;
            internal string Label;
            internal Action Commit;
            internal double Tick;
            internal Action Toggle;
        }

        /// <summary>
        /// Passes only the seven overlay navigation actions on. Everything is ignored while a
        /// switch is being learned, so button presses meant for the learner do not also navigate.
        /// </summary>
        private static void OnControllerActionForNav(DirectInputManager.BindingWithDevice a)
        {
            var action = a?.Binding?.Action;
            if (!action.HasValue) return;
            if (FunkySwitchLearner.IsLearning) return;
            switch (action.Value)
            {
                case DirectInputManager.Action.DDS_OVERLAY_UP:
                case DirectInputManager.Action.DDS_OVERLAY_DOWN:
                case DirectInputManager.Action.DDS_OVERLAY_LEFT:
                case DirectInputManager.Action.DDS_OVERLAY_RIGHT:
                case DirectInputManager.Action.DDS_OVERLAY_VALUE_UP:
                case DirectInputManager.Action.DDS_OVERLAY_VALUE_DOWN:
                case DirectInputManager.Action.DDS_OVERLAY_SELECT:
                    HandleNavAction(action.Value);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Queues the action onto the UI thread. Visibility and _instance are checked again there
        /// because the window may have closed in between.
        /// </summary>
        public static void HandleNavAction(DirectInputManager.Action action)
        {
            if (Application.Current == null || _instance == null) return;
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (_instance == null || !_instance.IsVisible) return;
                    _instance.ApplyNavAction(action);
                }
                catch (Exception ex)
                {
                    Logging.Warn($"DDSTuningOverlay: nav action {action} failed: {ex.Message}");
                }
            }));
        }

        /// <summary>
        /// Does nothing unless the checkbox is ticked and a switch has been learned.
        /// </summary>
        private void ApplyNavAction(DirectInputManager.Action action)
        {
            if (!NavEnabled) return;
            switch (action)
            {
                case DirectInputManager.Action.DDS_OVERLAY_UP: MoveFocus(-1); break;
                case DirectInputManager.Action.DDS_OVERLAY_DOWN: MoveFocus(+1); break;
                case DirectInputManager.Action.DDS_OVERLAY_LEFT: MoveToColumn(false); break;
                case DirectInputManager.Action.DDS_OVERLAY_RIGHT: MoveToColumn(true); break;
                case DirectInputManager.Action.DDS_OVERLAY_VALUE_UP: NudgeFocused(+1); break;
                case DirectInputManager.Action.DDS_OVERLAY_VALUE_DOWN: NudgeFocused(-1); break;
                case DirectInputManager.Action.DDS_OVERLAY_SELECT: ActuateFocused(); break;
            }
        }

        /// <summary>
        /// Wraps around the column. With 5 rows, moving down from 4 gives 0, and moving up from 0
        /// gives -1 % 5 = -1, then 4. With nothing focused, it goes to row 0.
        /// </summary>
        private void MoveFocus(int delta)
        {
            var list = CurrentNavRows;
            if (list.Count == 0) return;
            if (_focusIndex < 0) { SetFocus(0); return; }
            int n = (_focusIndex + delta) % list.Count;
            if (n < 0) n += list.Count;
            SetFocus(n);
        }

        /// <summary>
        /// Keeps the row index when switching columns, clamped to the target's length, so index 7
        /// moving into a 3-row column lands on 2. An empty target column is ignored.
        /// </summary>
        private void MoveToColumn(bool right)
        {
            var target = right ? _navRight : _navLeft;
            if (target.Count == 0) return;
            int keep = _focusIndex < 0 ? 0 : _focusIndex;
            _focusInRight = right;
            SetFocus(Math.Min(keep, target.Count - 1));
        }

        /// <summary>
        /// Clears every ring in both columns before marking the new one. An index out of range
        /// leaves nothing focused.
        /// </summary>
        private void SetFocus(int index)
        {
            foreach (var r in _navLeft) ClearRing(r);
            foreach (var r in _navRight) ClearRing(r);
            var list = CurrentNavRows;
            if (index < 0 || index >= list.Count) { _focusIndex = -1; return; }
            _focusIndex = index;
            var row = list[index];
            row.Ring.BorderBrush = FocusRingBrush;
            row.Ring.Background = FocusFillBrush;
            row.Ring.BringIntoView();
        }

        private static void ClearRing(NavRow r)
        {
            if (r?.Ring == null) return;
            r.Ring.BorderBrush = Brushes.Transparent;
            r.Ring.Background = null;
        }

        /// <summary>
        /// Returns null when nothing is focused or the index is beyond the current column.
        /// </summary>
        private NavRow FocusedRow()
        {
            var list = CurrentNavRows;
            if (_focusIndex < 0 || _focusIndex >= list.Count) return null;
            return list[_focusIndex];
        }

        /// <summary>
        /// Moves the slider by one tick, clamped to its range, so motor force 5.0 becomes 5.1.
        /// Setting Value runs the live apply, and commit is then called directly because no mouse
        /// release follows. A slider already at its limit, or one that is disabled, is left alone.
        /// </summary>
        private void NudgeFocused(int direction)
        {
            var r = FocusedRow();
            if (r?.Slider == null) return;
            if (!r.Slider.IsEnabled) return; // TorqueSync locked to autotune
            double step = r.Tick > 0 ? r.Tick : 1.0;
            double v = r.Slider.Value + direction * step;
            v = Math.Max(r.Slider.Minimum, Math.Min(r.Slider.Maximum, v));
            if (Math.Abs(v - r.Slider.Value) < 1e-9) return;
            r.Slider.Value = v;
            r.Commit?.Invoke();
        }

        /// <summary>
        /// Only rows with a Toggle respond to select. Exceptions are logged with the row label.
        /// </summary>
        private void ActuateFocused()
        {
            var r = FocusedRow();
            if (r?.Toggle == null) return;
            try { r.Toggle(); } catch (Exception ex) { Logging.Warn($"DDSTuningOverlay: toggle '{r.Label}' failed: {ex.Message}"); }
        }

        /// <summary>
        /// Lays out a 104 px label, a stretching slider and a 30 px value column. The initial value
        /// is clamped into range, and an exception from GetInitial leaves 0, which is then clamped
        /// to Min. Each row keeps its own commit and notify baselines in the closures.
        /// </summary>
        private void AddRow(Panel panel, Row row)
        {
            var grid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

            var label = new TextBlock
            {
                Text = row.Label,
                Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)),
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            double initial = 0;
            try { initial = row.GetInitial?.Invoke() ?? 0; } catch { }
            if (initial < row.Min) initial = row.Min;
            if (initial > row.Max) initial = row.Max;

            var slider = new Slider
            {
                Minimum = row.Min,
                Maximum = row.Max,
                Value = initial,
                IsSnapToTickEnabled = true,
                TickFrequency = row.Tick,
                Style = (Style)Resources["OverlaySlider"],
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(slider, 1);
            grid.Children.Add(slider);
            // Locked sliders are collected here and only disabled later by UpdateAutotuneLock.
            if (row.LockWhenAutotune) _autotuneLockedSliders.Add(slider);

            var valueText = new TextBlock
            {
                Text = row.Formatter != null ? row.Formatter(initial) : initial.ToString(row.Format),
                Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF)),
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(valueText, 2);
            grid.Children.Add(valueText);

            // Last values committed and notified. Commit compares against these so an unchanged
            // slider does not write or notify again.
            double lastCommitted = initial;
            double lastNotified = initial;
            // The value text always follows the slider, even while initializing. Only the live
            // apply is suppressed then.
            slider.ValueChanged += (s, e) =>
            {
                valueText.Text = row.Formatter != null ? row.Formatter(e.NewValue) : e.NewValue.ToString(row.Format);
                if (_initializing) return;
                try { row.ApplyLive?.Invoke(e.NewValue); }
                catch (Exception ex) { Logging.Warn($"DDSTuningOverlay: live apply '{row.Label}' failed: {ex.Message}"); }
            };
            // PreviewMouseUp and LostMouseCapture can both fire for one drag. The 0.0001 change
            // test makes only the first one write. Notification is tracked separately, so rows
            // without a Commit still raise ProfileValuesChanged.
            Action commit = () =>
            {
                if (_initializing) return;
                if (row.Commit != null && Math.Abs(slider.Value - lastCommitted) >= 0.0001)
                {
                    lastCommitted = slider.Value;
                    try { row.Commit(slider.Value); }
                    catch (Exception ex) { Logging.Warn($"DDSTuningOverlay: commit '{row.Label}' failed: {ex.Message}"); }
                }
                if (Math.Abs(slider.Value - lastNotified) >= 0.0001)
                {
                    lastNotified = slider.Value;
                    try { ProfileValuesChanged?.Invoke(_profile); }
                    catch (Exception ex) { Logging.Warn("DDSTuningOverlay: change notify failed: " + ex.Message); }
                }
            };
                    slider.PreviewMouseUp += (s, e) => commit();
            slider.LostMouseCapture += (s, e) => commit();

            _rowInitial[row.Label] = row.GetInitial;
            _rowCommit[row.Label] = commit;
            // Restores the previous _initializing value instead of clearing it, so a follow during
            // BuildRows keeps suppression on. It resets both baselines so a later mouse release
            // does not commit a value that came from outside.
            _rowFollow[row.Label] = v =>
            {
                bool was = _initializing;
                _initializing = true;
                try
                {
                    slider.Value = v;
                    lastCommitted = v;
                    lastNotified = v;
                }
                finally { _initializing = was; }
            };

            // A transparent border wraps each row and becomes the focus ring when SetFocus colours
            // it.
            var ring = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Transparent,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(2, 0, 2, 0),
                Child = grid
            };
            panel.Children.Add(ring);
            // Rows go into the nav list of the column they were added to, in the order they were
            // added.
            NavRowsFor(panel).Add(new NavRow { Ring = ring, Slider = slider, Label = row.Label, Commit = commit, Tick = row.Tick, Toggle = row.Toggle });
        }

        /// <summary>
        /// Loads the "DDS" profiles synchronously and picks the one selected in settings, then "DDS
        /// Default". It returns null when neither exists or loading throws.
        /// </summary>
        private static DDSProfile ResolveActiveProfile()
        {
            try
            {
                string lastSelectedName = SettingsManager.ActiveSettings?.DDSSelectedProfile ?? "";
                var profiles = DDSProfileManager.LoadProfilesSync("DDS");
                return profiles.FirstOrDefault(p => p.ProfileName == lastSelectedName)
                          ?? profiles.FirstOrDefault(p => p.ProfileName == "DDS Default");
            }
            catch (Exception ex)
            {
                Logging.Warn("DDSTuningOverlay: failed to resolve active profile: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// When offline, it only updates the status line, because ApplyLive has already stored the
        /// value in the profile. Otherwise it starts an unawaited write tagged with the source
        /// string that Overlay_DriveStateChanged skips.
        /// </summary>
        private void WriteDrive(DdsDriveState.Param p, double realValue)
        {
            if (!SoloManager.IsConnected)
            {
                StatusText.Text = "device offline: value stored in profile only";
                return;
            }
            DdsDriveState.WriteAsync(p, realValue, "tuning overlay");
        }

        /// <summary>
        /// Same offline handling as WriteDrive, for raw device parameters given by id and data
        /// type.
        /// </summary>
        private void WriteDevice(string setParam, double realValue, string dataType)
        {
            if (!SoloManager.IsConnected)
            {
                StatusText.Text = "device offline: value stored in profile only";
                return;
            }
            SoloManager.WriteParameterAsync(setParam, realValue, dataType);
        }

        /// <summary>
        /// DragMove returns only after the button is released, so the position saved here is the
        /// one after the drag.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                DragMove();
                SettingsManager.ActiveSettings.OverlayTuningLeft = Left;
                SettingsManager.ActiveSettings.OverlayTuningTop = Top;
                SettingsManager.Save();
            }
        }

        /// <summary>
        /// Hides instead of closing, so the instance and its rows are reused by the next Toggle.
        /// Any learning run is cancelled first.
        /// </summary>
        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CancelLearning();
            Hide();
            VisibilityChanged?.Invoke(false);
        }

        /// <summary>
        /// Clearing _instance makes the next Toggle build a new window rather than show a closed
        /// one.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            SoloManager.OnErrorRegisterChanged -= Overlay_ErrorRegisterChanged;
            _instance = null;
            base.OnClosed(e);
        }

        /// <summary>
        /// Clamps the window into the virtual screen that covers all monitors, using 580×340 when
        /// no size has been measured yet. With a screen from 0 to 1920, Left 1800 and width 580,
        /// Left becomes 1340. Differences of half a pixel or less are left alone.
        /// </summary>
        private void EnsureOnScreen()
        {
            double virtualLeft = SystemParameters.VirtualScreenLeft;
            double virtualTop = SystemParameters.VirtualScreenTop;
            double virtualRight = virtualLeft + SystemParameters.VirtualScreenWidth;
            double virtualBottom = virtualTop + SystemParameters.VirtualScreenHeight;

            if (double.IsNaN(Left) || double.IsNaN(Top))
                return;

            double w = ActualWidth > 0 ? ActualWidth : 580;
            double h = ActualHeight > 0 ? ActualHeight : 340;

            double clampedLeft = Math.Max(virtualLeft, Math.Min(Left, virtualRight - w));
            double clampedTop = Math.Max(virtualTop, Math.Min(Top, virtualBottom - h));

            if (Math.Abs(clampedLeft - Left) > 0.5 || Math.Abs(clampedTop - Top) > 0.5)
            {
                Left = clampedLeft;
                Top = clampedTop;
            }
        }
    }
}
