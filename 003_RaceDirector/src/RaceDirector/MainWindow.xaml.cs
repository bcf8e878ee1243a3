using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using Wpf.Ui.Input;
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Properties;
using RaceDirector.Views;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;

namespace RaceDirector
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private UserControl _selectedPage;

        public UserControl SelectedPage
        {
            get => _selectedPage;
            set
            {
                SetField(ref _selectedPage, value);
                UpdatePageUnderStatusLine();
            }
        }

        /// <summary>
        /// A DDS page spans two rows of the host grid; every other page keeps a single row.
        /// </summary>
        private void UpdatePageUnderStatusLine()
        {
            if (PageHost == null) return;
            var showsStatusLine = _selectedPage is RaceDirector.Views.DeviceView view && view.Device is DDS;
            Grid.SetRowSpan(PageHost, showsStatusLine ? 2 : 1);
        }

        public RelayCommand<Type> Navigate { get; set; }
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private System.Windows.Threading.DispatcherTimer _firmwareOverlayAutoCloseTimer;
        private bool _isExiting = false;
        internal const string ShowWindowEventName = "RaceDirector_ShowWindow_Event";
        private System.Threading.EventWaitHandle _showWindowEvent;
        private System.Threading.Thread _showWindowThread;
        private readonly ObservableCollection<string> _firmwareOverlayLog = new();
        private System.Windows.Threading.DispatcherTimer _statusLineTimer;
        

        public MainWindow()
        {
            Navigate = new RelayCommand<Type>(NavigateContent);
            InitializeComponent();

            // Set window title bar color when window is displayed
            this.SourceInitialized += (s, e) =>
            {
                var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                if (source?.CompositionTarget != null)
                    source.CompositionTarget.BackgroundColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7d7d7d");
            };

            // Initialize logging first (before any other initialization)
            Classes.Logging.Initialise();

            FirmwareOverlayLog.ItemsSource = _firmwareOverlayLog;
            FirmwareUpdateManager.StatusChanged += OnFirmwareUpdateStatusChanged;
            StartStatusLine();
            NavigateContent(typeof(Home));
            SettingsManager.Read();  // Load settings but don't log here - wait for proper directory context
            
            // Hide or unhide unreleased devices based on settings
            HardwareManager.HideUnreleasedDevices();
            LogSessionManager.OnSettingsLoaded();
            RestoreWindowPosition();  // Restore window position and size
            DirectInputManager.GetConnectedDevices();     // Get the connected devices, so we can give a notification if they are not connected

            Task.Run(HardwareManager.StartDevices);       // Start the hardware detection after the window is displayed

            // Setup start
            Task.Run(Start.StartAll);

            // Subscribe to device disconnection events to navigate back to Home
            HardwareManager.DeviceDisconnected += OnDeviceDisconnected;

            SizeChanged += OnWindowSizeChanged;

            // Initialize system tray icon
            InitializeNotifyIcon();
            InitializeShowWindowListener();

            // Check if launched with autostart parameter
            var args = Environment.GetCommandLineArgs();
            if (args.Contains("--autostart"))
            {
                // Only minimize if StartMinimized is enabled
                if (SettingsManager.ActiveSettings.StartMinimized)
                {
                    Logging.Info("Auto-started with StartMinimized enabled, minimizing to tray");
                    Loaded += (s, e) =>
                    {
                        // Use BeginInvoke to ensure window is loaded before minimizing
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            MinimizeToTray();
                        }), System.Windows.Threading.DispatcherPriority.Loaded);
                    };
                }
                else
                {
                    Logging.Info("Auto-started with StartMinimized disabled, starting maximized");
                    Loaded += (s, e) =>
                    {
                        WindowState = WindowState.Maximized;
                    };
                }
            }

            Logging.Info("Program started");
        }

        /// <summary>
        /// Restores the window position and size from saved settings
        /// </summary>
        private void RestoreWindowPosition()
        {
            try
            {
                var settings = Properties.Settings.Default;

                // Check if reset flag is set (for users experiencing off-screen issues)
                if (SettingsManager.ActiveSettings.ResetVisual)
                {
                    Logging.Info("ResetVisual flag detected - resetting window to default size and position");

                    // Reset to default window size
                    this.Width = 1280;  // Default width from XAML
                    this.Height = 860;  // Default height from XAML
                    this.WindowState = WindowState.Normal;
                    this.WindowStartupLocation = WindowStartupLocation.CenterScreen;

                    // Clear saved position but save the new default size
                    settings.WindowWidth = this.Width;
                    settings.WindowHeight = this.Height;
                    settings.WindowMaximized = false;

                    // Position will be centered on screen by CenterScreen
                    // After window loads, save the new centered position
                    this.Loaded += (s, e) =>
                    {
                        var workingArea = System.Windows.Forms.Screen.FromHandle(
                            new System.Windows.Interop.WindowInteropHelper(this).Handle).WorkingArea;
                        settings.WindowLeft = this.Left;
                        settings.WindowTop = this.Top;
                        settings.Save();
                    };

                    // Clear the flag and save to reset for next time
                    SettingsManager.ActiveSettings.ResetVisual = false;
                    SettingsManager.Save();

                    Logging.Info("Window reset to defaults - ResetVisual flag cleared");
                    return;
                }

                // Normal position restoration
                if (settings.WindowWidth >= this.MinWidth && settings.WindowHeight >= this.MinHeight)
                {
                    this.Width = settings.WindowWidth;
                    this.Height = settings.WindowHeight;
                }

                // Check if saved position is on a valid screen
                var left = settings.WindowLeft;
                var top = settings.WindowTop;
                bool positionValid = false;

                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    var workingArea = screen.WorkingArea;
                    if (left >= workingArea.Left && left < workingArea.Right &&
                        top >= workingArea.Top && top < workingArea.Bottom)
                    {
                        positionValid = true;
                        break;
                    }
                }

                if (positionValid)
                {
                    this.Left = left;
                    this.Top = top;
                }
                else
                {
                    // Center on primary screen if saved position is off-screen
                    this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                if (settings.WindowMaximized)
                {
                    this.WindowState = WindowState.Maximized;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Failed to restore window position: {ex.Message}");
                // Fall back to center screen - window will always be visible
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// Kept separate from SizeChanged: Left/Top only mean anything as the placement of the
        /// restored window, so they must not be read while minimized to the tray (0, 0) or
        /// maximized (the monitor origin).
        /// </summary>
        private void SaveWindowPosition()
        {
            try
            {
                var settings = Properties.Settings.Default;
                settings.WindowMaximized = WindowState == WindowState.Maximized;

                if (WindowState == WindowState.Normal)
                {
                    settings.WindowLeft = Left;
                    settings.WindowTop = Top;
                    settings.WindowWidth = Width;
                    settings.WindowHeight = Height;
                }

                settings.Save();
            }
            catch (Exception ex)
            {
                Logging.Error($"Failed to save window position: {ex.Message}");
            }
        }

        /// <summary>
        /// Initializes the system tray icon with context menu
        /// </summary>
        private void InitializeNotifyIcon()
        {
            try
            {
                // Load icon from application icon file
                var iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "racedirector-logo.ico");
                System.Drawing.Icon icon;

                if (System.IO.File.Exists(iconPath))
                {
                    icon = new System.Drawing.Icon(iconPath);
                }
                else
                {
                    // Fallback to extracting icon from executable
                    icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
                }

                _notifyIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = icon,
                    Text = "RaceDirector",
                    Visible = false
                };

                // Create context menu
                var contextMenu = new System.Windows.Forms.ContextMenuStrip();

                var restoreMenuItem = new System.Windows.Forms.ToolStripMenuItem("Show RaceDirector");
                restoreMenuItem.Click += (s, e) => RestoreFromTray();
                restoreMenuItem.Font = new System.Drawing.Font(restoreMenuItem.Font, System.Drawing.FontStyle.Bold);
                contextMenu.Items.Add(restoreMenuItem);

                contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

                var exitMenuItem = new System.Windows.Forms.ToolStripMenuItem("Exit");
                exitMenuItem.Click += (s, e) => ExitApplication();
                contextMenu.Items.Add(exitMenuItem);

                _notifyIcon.ContextMenuStrip = contextMenu;
                _notifyIcon.DoubleClick += (s, e) => RestoreFromTray();

                Logging.Info("System tray icon initialized");
            }
            catch (Exception ex)
            {
                Logging.Error($"Failed to initialize system tray icon: {ex.Message}");
            }
        }

        /// <summary>
        /// Minimizes the window to the system tray
        /// </summary>
        private void MinimizeToTray()
        {
            this.Hide();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = true;
            }
            Logging.Info("Window minimized to tray");
        }

        /// <summary>
        /// Restores the window from the system tray
        /// </summary>
        private void RestoreFromTray()
        {
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
            }
            Logging.Info("Window restored from tray");
        }

        /// <summary>
        /// Exits the application completely
        /// </summary>
        private void ExitApplication()
        {
            _isExiting = true;

            // Close the window which will trigger the Close event handler
            ApplicationCommands.Close.Execute(null, this);
        }

        /// <summary>
        /// Disposes the notify icon
        /// </summary>
        private void DisposeNotifyIcon()
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
        }

        /// <summary>
        /// Initializes the inter-process communication listener for show window events
        /// </summary>
        private void InitializeShowWindowListener()
        {
            try
            {
                // Create an EventWaitHandle that can be signaled by other processes
                _showWindowEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowWindowEventName);
                
                // Create a background thread to listen for the signal
                _showWindowThread = new System.Threading.Thread(ShowWindowListenerThread)
                {
                    IsBackground = true,
                    Name = "ShowWindowListener"
                };
                _showWindowThread.Start();
            }
            catch (Exception ex)
            {
                Logging.Error($"Failed to initialize show window listener: {ex.Message}");
            }
        }

        /// <summary>
        /// Background thread that listens for show window events from other instances
        /// </summary>
        private void ShowWindowListenerThread()
        {
            try
            {
                while (!_isExiting)
                {
                    // Wait for the event with a timeout so we can check _isExiting periodically
                    if (_showWindowEvent.WaitOne(500))
                    {
                        if (!_isExiting)
                        {
                            // Window should be shown (user clicked try to run another instance)
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                RestoreFromTray();
                                Logging.Info("Window restored from signal by another instance");
                            }));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_isExiting)
                {
                    Logging.Error($"ShowWindowListenerThread error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Disposes the show window listener
        /// </summary>
        private void DisposeShowWindowListener()
        {
            try
            {
                _isExiting = true;
                if (_showWindowEvent != null)
                {
                    // Signal the wait handle so the background thread can exit
                    _showWindowEvent.Set();
                    _showWindowEvent.Dispose();
                    _showWindowEvent = null;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Error disposing show window listener: {ex.Message}");
            }
        }

        private void NavigateContent(Type control)
        {
            HardwareManager.SelectedDevice = null;
            if (control == null) return;

            var instance = Activator.CreateInstance(control);
            SelectedPage = instance as UserControl;
        }

        /// <summary>
        /// Handles device disconnection and navigates back to Home page
        /// </summary>
        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            // Marshal to UI thread since this is called from a background thread
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                NavigateContent(typeof(Home));
                Logging.Info("Device disconnected - navigated to Home page");
            });
        }

        private async void Close(object sender, ExecutedRoutedEventArgs e)
        {
            // Show beautiful shutdown overlay
            ShowShutdownOverlay();

            // Store window state (placement only - never read while minimized/maximized)
            SaveWindowPosition();

            // Unsubscribe from device disconnection events
            HardwareManager.DeviceDisconnected -= OnDeviceDisconnected;
            FirmwareUpdateManager.StatusChanged -= OnFirmwareUpdateStatusChanged;

            // Clean up NotifyIcon
            DisposeNotifyIcon();
            DisposeShowWindowListener();

            //firstly, turn of all leds and upload values
            await Start.TurnOffAllLeds();

            // Save settings
            SettingsManager.Save();

            // Disconnect simulator first
            if (SimConnectorManager.ActiveSimConnector != null) await SimConnectorManager.ActiveSimConnector.Disconnect();
            if (HardwareManager.Devices != null && HardwareManager.Devices.Count > 0)
            {
                var hardwareTasks = HardwareManager.Devices
                    .Where(device => device.Enabled)
                    .Select(device => Task.Run(() => device.Disconnect(true)))
                    .ToList();

                await Task.WhenAll(hardwareTasks);
            }

            // Give all disconnect operations time to complete
            await Task.Delay(200);

            // Then disconnect hardware
            await Start.Shutdown();

            // Shutdown WPF application
            Application.Current.Shutdown();
        }

        private void shop_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Minimize(object sender, RoutedEventArgs e)
        {
            // If minimize to tray setting is enabled, minimize to tray instead
            if (SettingsManager.ActiveSettings.MinimizeToTray)
            {
                MinimizeToTray();
            }
            else
            {
                WindowState = WindowState.Minimized;
            }
        }

        private void Maximize(object sender, ExecutedRoutedEventArgs e)
        {
            WindowState = WindowState.Maximized;
        }

        private void Restore(object sender, ExecutedRoutedEventArgs e)
        {
            WindowState = WindowState.Normal;
        }

        private void MaximizeRestore_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Shows the settings page of the given device
        /// </summary>
        /// <param name="device"></param>
        public void SetDeviceSettingsPage(GridDevice device) => SelectedPage = new Views.DeviceView(device);

        /// <summary>
        /// Keeps the status line current: connection state and firmware now, the DDS stack/error
        /// registers joining once an S-O is opened. Polled on the UI thread, which is the only
        /// place the (non-STA) device objects may be read from.
        /// </summary>
        private void StartStatusLine()
        {
            _statusLineTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _statusLineTimer.Tick += (s, e) => UpdateStatusLine();
            _statusLineTimer.Start();

            // Re-check on selection changes so switching hardware doesn't wait for the next tick.
            HardwareManager.StaticPropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(HardwareManager.SelectedDevice))
                    Dispatcher.BeginInvoke(new Action(UpdateStatusLine));
            };

            UpdateStatusLine();
        }

        private void UpdateStatusLine()
        {
            try
            {
                var device = HardwareManager.SelectedDevice;
                bool showingDds = device is DDS;

                DeviceConnectionStatus.Visibility = device != null ? Visibility.Visible : Visibility.Collapsed;
                DdsStoStatus.Visibility = showingDds ? Visibility.Visible : Visibility.Collapsed;

                if (device == null)
                {
                    DeviceFirmwareText.Visibility = Visibility.Collapsed;
                    DdsErrorStatus.Visibility = Visibility.Collapsed;
                    return;
                }

                var availability = device.DeviceAvailability;
                // DDS has no drive connection of its own; it is usable once the SimHub bridge
                // has found it (see DeviceStatusLine for the product rules).
                if (showingDds)
                    availability = DeviceStatusLine.DdsAvailability(availability, SoloManager.IsConnected);

                DeviceConnectionText.Text =
                    DeviceStatusLine.StatusText(availability);
                SetDotColor(DeviceConnectionDot, DeviceStatusLine.StatusColor(availability));

                // The version from each family's own register, next to the direct-drive version the
                // DirectInput descriptor reports - pedals still running old firmware underneath a
                // current wheel show up right away.
                var firmwareText = DeviceStatusLine.FirmwareText(
                    availability,
                    device.FirmwareUpdates?
                        .Where(fw => fw != null)
                        .Select(fw => new System.Collections.Generic.KeyValuePair<string, string>(
                            fw.Name, fw.DeviceVersionDisplay)));
                DeviceFirmwareText.Text = firmwareText;
                DeviceFirmwareText.Visibility =
                    string.IsNullOrEmpty(firmwareText) ? Visibility.Collapsed : Visibility.Visible;

                if (showingDds)
                {
                    bool connected = SoloManager.IsConnected;
                    uint error = SoloManager.LastErrorRegister;

                    DdsStoText.Text = DdsStatusLine.StoText(connected, error);
                    SetDotColor(DdsStoDot, DdsStatusLine.StoColor(connected, error));

                    // The raw ERR_STATUS stays behind the debug toggle; a clear register shows nothing.
                    bool debugMode = SettingsManager.ActiveSettings?.DebugMode ?? false;
                    var errorText = DdsStatusLine.ErrorText(connected, error, debugMode);
                    DdsErrorStatus.Visibility =
                        string.IsNullOrEmpty(errorText) ? Visibility.Collapsed : Visibility.Visible;
                    DdsResetErrorsLink.Visibility =
                        (device as DDS)?.ControllerPage != null ? Visibility.Visible : Visibility.Collapsed;
                    if (!string.IsNullOrEmpty(errorText))
                    {
                        DdsErrorText.Text = errorText;
                        DdsErrorText.ToolTip = DDS.DescribeErrorRegisterDetail(error);
                    }
                }
                else
                {
                    DdsErrorStatus.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Logging.Warn("MainWindow: status line update failed: " + ex.Message);
            }
        }

        private async void DdsResetErrorsLink_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if ((HardwareManager.SelectedDevice as DDS)?.ControllerPage is { } page)
                {
                    await page.ResetErrorsAsync();
                    // The register re-reads on the next cycle; show the result right away too.
                    UpdateStatusLine();
                }
            }
            catch (Exception ex)
            {
                Logging.Warn("MainWindow: reset errors from the status line failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Recolors the indicator dot; an unchanged color keeps its brush, a new one gets a
        /// frozen brush.
        /// </summary>
        private static void SetDotColor(Ellipse dot, Color color)
        {
            if (dot.Fill is SolidColorBrush brush && brush.Color == color) return;
            var frozen = new SolidColorBrush(color);
            frozen.Freeze();
            dot.Fill = frozen;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Handles the mouse-down event on the header bar.
        /// Supports maximizing/restoring the window on double-click,
        /// restoring the window and dragging on single-click when maximized,
        /// and dragging the window on single-click when in normal state.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The mouse button event arguments.</param>
        private void HeaderBar_Click(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.ClickCount == 2)
                {
                    // Double-click behavior (maximize/restore)
                    MaximizeRestore_Click(sender, e);
                }
                // Single-click behavior
                else if (WindowState == WindowState.Maximized)
                {
                    var position = e.GetPosition(this);
                    double xRatio = position.X / this.ActualWidth;

                    // Restore window first
                    this.WindowState = WindowState.Normal;

                    // Calculate new left position to keep cursor relative position
                    double newLeft = position.X - (this.ActualWidth * xRatio);
                    this.Left = newLeft;

                    // Keep the top edge where the maximized window had it
                    this.Top = position.Y - position.Y;

                    // Begin dragging
                    Application.Current.MainWindow?.DragMove();
                }
                else
                {
                    // Normal dragging
                    Application.Current.MainWindow?.DragMove();
                }
            }

            e.Handled = true;
        }

        #region Firmware Update Overlay

        private void OnFirmwareUpdateStatusChanged(object sender, FirmwareUpdateStatusEventArgs e)
        {
            Dispatcher?.BeginInvoke(new Action(() => ApplyFirmwareUpdateStatus(e)));
        }

        private void ApplyFirmwareUpdateStatus(FirmwareUpdateStatusEventArgs e)
        {
            try
            {
                switch (e.Status)
                {
                    case FirmwareUpdateStatus.Started:
                        StopFirmwareOverlayAutoClose();
                        _firmwareOverlayLog.Clear();
                        FirmwareOverlayTitle.Text = "Updating firmware";
                        FirmwareOverlayTitle.Foreground = new SolidColorBrush(Colors.White);
                        FirmwareOverlayDevice.Text = e.DeviceName ?? string.Empty;
                        FirmwareOverlayStatus.Text = e.Message;
                        FirmwareOverlayStatus.Foreground = new SolidColorBrush(Colors.White);
                        FirmwareOverlayRing.Visibility = Visibility.Visible;
                        FirmwareOverlayWarning.Visibility = Visibility.Visible;
                        FirmwareOverlayCloseButton.Visibility = Visibility.Collapsed;
                        FirmwareOverlay.Visibility = Visibility.Visible;
                        break;

                    case FirmwareUpdateStatus.Progress:
                        FirmwareOverlayStatus.Text = e.Message;
                        FirmwareOverlayStatus.Foreground = new SolidColorBrush(Colors.White);
                        if (e.Message?.StartsWith("Download progress:") != true)
                            AppendFirmwareOverlayLog(e.Message);
                        break;

                    case FirmwareUpdateStatus.Anomaly:
                        FirmwareOverlayStatus.Text = e.Message;
                        FirmwareOverlayStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 85, 85));
                        AppendFirmwareOverlayLog("! " + e.Message);
                        break;

                    case FirmwareUpdateStatus.Finished:
                        FirmwareOverlayRing.Visibility = Visibility.Collapsed;
                        FirmwareOverlayWarning.Visibility = Visibility.Collapsed;
                        FirmwareOverlayCloseButton.Visibility = Visibility.Visible;
                        FirmwareOverlayTitle.Text = e.Success ? "Firmware update complete" : "Firmware update failed";
                        FirmwareOverlayTitle.Foreground = e.Success
                            ? new SolidColorBrush(Color.FromRgb(4, 190, 97))
                            : new SolidColorBrush(Color.FromRgb(255, 85, 85));
                        if (e.Success)
                        {
                            FirmwareOverlayStatus.Text = e.Message;
                            FirmwareOverlayStatus.Foreground = new SolidColorBrush(Color.FromRgb(4, 190, 97));
                            AppendFirmwareOverlayLog(e.Message);
                            StartFirmwareOverlayAutoClose();
                        }
                        else
                        {
                            AppendFirmwareOverlayLog(e.Message);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Error updating firmware overlay: {ex.Message}");
            }
        }

        private void AppendFirmwareOverlayLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            if (_firmwareOverlayLog.Count > 0 &&
                _firmwareOverlayLog[_firmwareOverlayLog.Count - 1] == message)
                return;

            _firmwareOverlayLog.Add(message);
            FirmwareOverlayLogScroller.ScrollToEnd();
        }

        private void StartFirmwareOverlayAutoClose()
        {
            StopFirmwareOverlayAutoClose();
            _firmwareOverlayAutoCloseTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(8)
            };
            _firmwareOverlayAutoCloseTimer.Tick += (s, args) =>
            {
                StopFirmwareOverlayAutoClose();
                FirmwareOverlay.Visibility = Visibility.Collapsed;
            };
            _firmwareOverlayAutoCloseTimer.Start();
        }

        private void StopFirmwareOverlayAutoClose()
        {
            if (_firmwareOverlayAutoCloseTimer == null) return;
            _firmwareOverlayAutoCloseTimer.Stop();
            _firmwareOverlayAutoCloseTimer = null;
        }

        private void FirmwareOverlayClose_Click(object sender, RoutedEventArgs e)
        {
            StopFirmwareOverlayAutoClose();
            FirmwareOverlay.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Beautiful Shutdown Overlay

        private void ShowShutdownOverlay()
        {
            try
            {
                if (FindName("ShutdownOverlay") is Grid overlay)
                {
                    overlay.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Error showing shutdown overlay: {ex.Message}");
            }
        }

        #endregion
    }
}
