/*
 * A WPF control panel for one DDS device that can be shown in several hosts at once. Each host
 * calls AttachHost or DetachHost, and Page_Loaded reports its own showing. DdsPageLiveness turns
 * those events into steps, and ApplyLivenessStep carries them out: going live, refreshing, keeping
 * the wheel rotation timer in step, or deactivating. The profile bar can be lent to a host and
 * taken back, and its XAML margin is restored when it returns home. The rest covers guarded
 * programmatic updates, change notification, connection status and debug-only fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using System.Windows.Threading;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxButton = Wpf.Ui.Controls.MessageBoxButton;
using RaceDirector.Classes;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.popups;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RaceDirector.Views.DDS
{
    /// <summary>
    /// Interaction logic for DDS_controller.xaml
    /// </summary>
    internal partial class DDS_controller : UserControl, INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// UpdateWheelRotationTimer reads this gate, so the rotation timer stays stopped until it
        /// is true, even with hosts attached.
        /// </summary>
        private bool _pageLoaded = false;
        /// <summary>
        /// Raised around programmatic control updates: InitializeComponent, RefreshWhileLive and
        /// ApplyDebugVisibility. Those methods save and restore the previous value rather than
        /// clearing it, so a nested update does not end an outer guard early.
        /// </summary>
        private bool _isUpdatingSliders = false;
        private bool _isUpdatingFromTextBox = false;

        // Page liveness (tracks which hosts currently show this controller)
        private readonly DdsPageLiveness _liveness = new DdsPageLiveness();

        // Hosts that display the wheel image; the rotation timer keeps running while any is attached.
        private readonly HashSet<object> _wheelImageHosts = new HashSet<object>();
        private DispatcherTimer _presetCheckTimer;
        private bool _suppressProfileChange = false;
        private string _previousSim = "";
        private string _previousCar = "";
        private string _previousTrack = "";
        /// <summary>
        /// Captured in the constructor right after InitializeComponent, so it holds the XAML margin
        /// that ReclaimProfileBar puts back after a loan.
        /// </summary>
        private Thickness _profileBarHomeMargin;

        // Profile Management
        private DDSProfile _loadedProfile;
        /// <summary>
        /// Static, so it is shared by every instance. The static constructor seeds it from the
        /// active settings, or with "" when settings are null.
        /// </summary>
        private static string _lastSelectedProfileName;
        private DDSProfile _previousProfileForAuto;
        private static bool _deviceExtrasReadThisSession;

        // Profile combo colors (fixed, frozen brushes created at startup)
        private static readonly Brush ConnectedBrush;
        private static readonly Brush DisconnectedBrush;
        private static readonly Brush UnknownBrush;

        // Wheel rotation
        private const double EncoderPulsesPerRev = 262144d;
        /// <summary>
        /// Equals EncoderPulsesPerRev / 360: 262144 / 360 = 728.1777…, so 90° of wheel travel is
        /// 65536 pulses.
        /// </summary>
        private const double EncoderPulsesPerDegree = 728.1777777777778;
        private const double WheelOffsetLearnMaxDegPerSec = 8d;
        private const double WheelOffsetLearnRate = 0.3;
        private const double WheelOffsetFadeTauMs = 300d;
        private const double WheelOffsetSnapDeg = 1.5;
        private const double WheelRotationChangeHoldMs = 300d;
        private DispatcherTimer _wheelRotationTimer;
        private readonly object _wheelSampleLock = new object();
        private bool _wheelHasData;
        private bool _wheelNewBatch;
        private double _wheelLastPos;
        private DirectInputManager.ControllerDevice _ddsJoystick;
        private int _joystickErrors;
        private DateTime _lastJoystickScan = DateTime.MinValue;
        private bool _wheelOffsetKnown;
        private double _wheelTargetOffsetDeg;
        private double _wheelOffsetDeg;
        private double _wheelSpeedDegPerSec;
        private double _wheelLastRotation = double.NaN;
        private DateTime _wheelHoldUntilUtc = DateTime.MinValue;
        private double _wheelLastAxisDeg = double.NaN;
        private DateTime _wheelLastTickUtc = DateTime.MinValue;

        // End stop dual-thumb slider
        private const double ThumbSize = 18d;
        /// <summary>
        /// Largest end-stop angle on either side of centre, so the dual-thumb range spans 1280°
        /// lock to lock.
        /// </summary>
        private const double MaxDegreesPerSide = 640d;
        private double _trackWidth = 280d;
        private bool _isDraggingThumb = false;

        // Drive and errors
        private bool _heatWarningOpen;
        private bool _suppressDriveToggle = false;
        private int _resetErrorsInFlight = 0;

        // Torque controller tuning
        private bool _kpKiPadDragging;
        internal const int SlewRateRealMax = 20;
        internal const int SlewRateSliderMax = 20;
        private DispatcherTimer _torqueSyncCommitTimer;
        private DispatcherTimer _motorMonitorTimer;
        private bool _motorMonitorBusy;
        /// <summary>
        /// Lower and upper bounds for the motor force and torque controller gains, exposed
        /// internally for use by other classes.
        /// </summary>
        internal const double MinMotorForceNm = 0.5;
        internal const double TorqueControllerKpMin = 0.004;
        internal const double TorqueControllerKpMax = 1.08;
        internal const double TorqueControllerKiMin = 0.004;
        internal const double TorqueControllerKiMax = 0.048;

        // Telemetry force feedback
        private const double TfbEngineVibrationRealMax = 20d;
        private const double TfbRumbleStripRealMax = 50d;
        private const double TfbGearChangeRealMax = 25d;
        private const double TfbRevLimiterRealMax = 30d;

        #endregion

        #region Properties

        /// <summary>
        /// Set once in the constructor and never reassigned, so each control is bound to a single
        /// device for its lifetime.
        /// </summary>
        public RaceDirector.Hardware.Miscellaneous.DDS ActiveDevice { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// The static constructor runs once, before the first instance is created.
        /// </summary>
        static DDS_controller()
        {
            ConnectedBrush = new SolidColorBrush(Color.FromRgb(0, 255, 0));
            DisconnectedBrush = new SolidColorBrush(Color.FromRgb(255, 0, 0));
            UnknownBrush = new SolidColorBrush(Color.FromRgb(153, 153, 153));
            _lastSelectedProfileName = SettingsManager.ActiveSettings?.DDSSelectedProfile ?? "";
            ConnectedBrush.Freeze();
            DisconnectedBrush.Freeze();
            UnknownBrush.Freeze();
        }

        /// <summary>
        /// InitializeComponent runs with _isUpdatingSliders raised so that value changes made while
        /// the XAML loads count as programmatic. The finally block lowers the flag even if loading
        /// throws.
        /// </summary>
        public DDS_controller(RaceDirector.Hardware.Miscellaneous.DDS dds)
        {
            ActiveDevice = dds;

            _isUpdatingSliders = true;
            try
            {
                InitializeComponent();
            }
            finally
            {
                _isUpdatingSliders = false;
            }

            _profileBarHomeMargin = ProfileBar.Margin;
            // Stores the "not saved" element in SavedText.Tag so code holding only SavedText can
            // reach it.
            SavedText.Tag = NotSavedText;
        }

        #endregion

        #region On-Screen Logic

        // True while any host that displays this controller is shown.
        private bool _onScreen => _liveness.OnScreen;

        // Carry out a liveness transition decided by DdsPageLiveness.
        private void ApplyLivenessStep(DdsPageLiveness.Step step)
        {
            // Each step is a liveness transition decided by DdsPageLiveness, and this switch only
            // maps it onto the matching action. Any step value without a case does nothing.
            switch (step)
            {
                case DdsPageLiveness.Step.Activate:
                    // First host shown: go live.
                    ActivateForHost();
                    break;

                case DdsPageLiveness.Step.Refresh:
                    // Already live and gaining another host: refresh what may have changed.
                    RefreshWhileLive();
                    break;

                case DdsPageLiveness.Step.StayLive:
                    // A host left but another remains.
                    UpdateWheelRotationTimer();
                    break;

                case DdsPageLiveness.Step.Deactivate:
                    // Last host left.
                    Deactivate();
                    break;
            }
        }

        /// <summary>
        /// A null host is ignored. Because the wheel-image hosts are kept in a HashSet, attaching
        /// the same host twice adds only one entry.
        /// </summary>
        internal void AttachHost(object host, bool wheelImage = false)
        {
            if (host == null) return;
            if (wheelImage) _wheelImageHosts.Add(host);
            ApplyLivenessStep(_liveness.HostShown(host));
        }

        /// <summary>
        /// The host is removed from the wheel-image set whether or not it was added with
        /// wheelImage, then its hiding goes to the liveness tracker.
        /// </summary>
        internal void DetachHost(object host)
        {
            if (host == null) return;
            _wheelImageHosts.Remove(host);
            ApplyLivenessStep(_liveness.HostHidden(host));
        }

        // Start or stop the wheel rotation timer: it runs once the page has loaded while the
        // controller is on screen or any wheel image host is attached.
        private void UpdateWheelRotationTimer()
        {
            // Example: once the page has loaded, a hidden controller with one wheel-image host
            // still attached keeps the timer running. If the page has not loaded, the timer is
            // stopped whatever is attached. Start failures are logged instead of thrown.
            if (_pageLoaded && (_onScreen || _wheelImageHosts.Count > 0))
            {
                try
                {
                    StartWheelRotationTimer();
                }
                catch (Exception ex)
                {
                    Logging.Error($"DDS WheelImage: failed to start rotation timer: {ex.Message}");
                }
            }
            else
            {
                StopWheelRotationTimer();
            }
        }

        // Go live for a newly shown host; failures are logged.
        private async void ActivateForHost()
        {
            try
            {
                await ActivateAsync();
            }
            catch (Exception ex)
            {
                Logging.Error($"DDS Controller: going live failed: {ex}");
            }
        }

        // Lend the profile bar to another host, clearing its margin.
        internal void LendProfileBar(Decorator host)
        {
            // Does nothing if the host already holds the bar. Otherwise the bar is removed from
            // its current parent first, because a WPF element can have only one logical parent.
            if (host == null || ReferenceEquals(ProfileBar.Parent, host)) return;
            DetachProfileBar();
            ProfileBar.Margin = new Thickness(0);
            host.Child = ProfileBar;
        }
        // Take the bar back, but only from a host that still holds it.
        internal void ReturnProfileBar(Decorator host)
        {
            // Only the host that still holds the bar can return it, so a stale host cannot pull
            // the bar away from a host it was lent to later.
            if (host == null || !ReferenceEquals(ProfileBar.Parent, host)) return;
            ReclaimProfileBar();
        }
        internal void ReclaimProfileBar()
        {
            // Does nothing if the bar is already at home. Otherwise it is detached, its saved
            // margin is restored, and it is appended as the last child of ControllerRoot.
            if (ReferenceEquals(ProfileBar.Parent, ControllerRoot)) return;
            DetachProfileBar();
            ProfileBar.Margin = _profileBarHomeMargin;
            ControllerRoot.Children.Add(ProfileBar);
        }

        // Remove the bar from whatever holds it — a panel or a decorator.
        private void DetachProfileBar()
        {
            // Only Panel and Decorator parents are handled. A bar under any other kind of parent
            // stays where it is.
            if (ProfileBar.Parent is Panel panel)
                panel.Children.Remove(ProfileBar);
            else if (ProfileBar.Parent is Decorator decorator)
                decorator.Child = null;
        }

        /// <summary>
        /// These internal wrappers let hosts reuse the control's own logic. The handlers they call
        /// receive null for sender and event args.
        /// </summary>
        internal Slider SliderFor(DdsDriveState.Param p) => SliderForParam(p);

        internal void PickLedForceColor() => TfbLedForceColor_Click(null, null);

        internal void LedRingSettingChanged() => MarkProfileAsChanged();

        internal void CommitServoKnobs() => TsServoKnob_MouseUp(null, null);

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // A Loaded event that arrives while the control has no visual parent is ignored, so it
            // is neither reported as shown nor given the bar back.
            if (VisualTreeHelper.GetParent(this) == null) return;
            ReclaimProfileBar();
            ApplyLivenessStep(_liveness.PageShown());
        }

        private void RefreshWhileLive()
        {
            UpdateWindowsCalibrationButton();
            UpdateAllBindingUIs();
            UpdatePedalToggleVisibility();
            UpdateWheelRotationTimer();

            // The toggles are synced to the overlays' current state under the update guard, and
            // the caller's prior guard value is restored afterwards.
            bool saved = _isUpdatingSliders;
            _isUpdatingSliders = true;
            try
            {
                if (OverlayGraphToggle != null) OverlayGraphToggle.IsChecked = OverlayLiveGraph.IsOverlayVisible;
                if (TuningOverlayToggle != null) TuningOverlayToggle.IsChecked = DDSTuningOverlay.IsShown;
            }
            finally
            {
                _isUpdatingSliders = saved;
            }

            // The dual-thumb positions depend on the rendered layout, so they are recomputed only
            // while shown. A failure there is logged and does not stop the refresh.
            if (_onScreen)
            {
                try
                {
                    UpdateDualThumbPositions();
                }
                catch (Exception ex)
                {
                    Logging.Error($"DDS WheelImage: dual thumb bar update failed: {ex.Message}");
                }
            }
        }

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the caller's member name filled in by the compiler.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with the type's default equality comparer. An equal value leaves the field
        /// unchanged, raises no event and returns false.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion

        #region Connection Status

        /// <summary>
        /// Both properties read SoloManager.IsConnected each time they are evaluated.
        /// </summary>
        public string ConnectionStatusText => SoloManager.IsConnected ? "Connected" : "Disconnected";

        public System.Windows.Media.Brush ConnectionStatusColor => SoloManager.IsConnected
            ? ConnectedBrush
            : DisconnectedBrush;

        #endregion

        #region Controller Advanced Settings Visibility

        private void ApplyDebugVisibility()
        {
            // Reads SettingsManager.ActiveSettings without a null check.
            var visibility = SettingsManager.ActiveSettings.DebugMode ? Visibility.Visible : Visibility.Collapsed;

            // Refresh the debug-tab tuning edits from the active settings.
            bool saved = _isUpdatingSliders;
            // The debug tuning sliders and texts are refreshed under the guard. The texts use the
            // invariant culture, so 2.5 ms reads "2.5" and 0.3 RMS reads "0.30" whatever the
            // locale.
            _isUpdatingSliders = true;
            try
            {
                if (TsDeadbandSlider != null) TsDeadbandSlider.Value = SettingsManager.ActiveSettings.DdsTsDeadbandMs;
                if (TsCornerGateSlider != null) TsCornerGateSlider.Value = SettingsManager.ActiveSettings.DdsTsCornerGateRms;
                if (TsDeadbandText != null) TsDeadbandText.Text = SettingsManager.ActiveSettings.DdsTsDeadbandMs.ToString("0.0", CultureInfo.InvariantCulture);
                if (TsCornerGateText != null) TsCornerGateText.Text = SettingsManager.ActiveSettings.DdsTsCornerGateRms.ToString("0.00", CultureInfo.InvariantCulture);
            }
            finally
            {
                _isUpdatingSliders = saved;
            }

            // Visibility-only toggle.
            CurrentLimitRealText.Visibility = visibility;
            // Unlike the sliders above, these elements are not null-checked.
            TorqueControllerKpText.Visibility = visibility;
            TorqueControllerKiText.Visibility = visibility;
            BumpstopText.Visibility = visibility;
            EndStopText.Visibility = visibility;
            SpeedLimitText.Visibility = visibility;
            SlewRateText.Visibility = visibility;
            TorqueSyncText.Visibility = visibility;
            SmoothingFilterText.Visibility = visibility;
            InertiaEffectText.Visibility = visibility;
            FrictionEffectText.Visibility = visibility;
            SpringCenteringText.Visibility = visibility;
            NonlinearDampingText.Visibility = visibility;
            TfbMasterGainRealText.Visibility = visibility;
        }

        #endregion
    }
}
