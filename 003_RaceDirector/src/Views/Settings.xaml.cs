/*
 * Keeps the settings panel's live indicators in step with background services and writes the
 * user's choices through SettingsManager. The constructor subscribes to static events on
 * SimConnectorManager and SoloManager and runs the first port checks, and the Unloaded handler
 * removes those subscriptions again. The port checks read the operating system's listener tables
 * on a worker thread and pass the result back to the UI through the Dispatcher. The toggle
 * handlers read the current value from ActiveSettings rather than from the sender, apply any side
 * effect (the error reporter or the registry Run entry), and then save.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RaceDirector.Classes;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.popups;
using Microsoft.Win32;
using TextBox = System.Windows.Controls.TextBox;

namespace RaceDirector.Views
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds the most recently opened dash preferences dialog and is replaced on each open.
        /// </summary>
        Modals_DashPreferences p;
        /// <summary>
        /// True while a restart is in progress. It blocks a second restart and stops
        /// CheckSoloApiPort from changing the restart button's visibility until the click handler
        /// has finished.
        /// </summary>
        private bool _soloRestarting;
        // Auto-start registry path and value name
        private const string AutoStartRegistryKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// The same value name is used to write and to delete the entry, so turning auto-start off
        /// removes the entry that turning it on created.
        /// </summary>
        private const string AutoStartValueName = "RaceDirector";
        
        public Settings()
        {
            InitializeComponent();
            
            // Subscribe to replay state changes
            SimConnectorManager.StaticPropertyChanged += OnSimConnectorPropertyChanged;
            // Sets the starting text, because the handler below only runs when the property
            // changes.
            UpdateReplayButtonText();
            
            // Check F1 UDP port availability
            CheckF1UdpPortAvailability();
            CheckSoloApiPort();
            SoloManager.ServerStatusChanged += OnSoloServerStatusChanged;
            
            // Unsubscribe when unloaded
            Unloaded += (s, e) =>
            {
                // Static events keep a reference to their handlers, so without these removals the
                // control stays reachable and keeps reacting after it is unloaded.
                SimConnectorManager.StaticPropertyChanged -= OnSimConnectorPropertyChanged;
                SoloManager.ServerStatusChanged -= OnSoloServerStatusChanged;
            };
        }

        private void OnSimConnectorPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Every other property change is ignored.
            if (e.PropertyName == nameof(SimConnectorManager.IsSimulatedConnectorRunning))
            {
                // Invoke marshals to the UI thread, because the static event may be raised from
                // another thread.
                Dispatcher.Invoke(UpdateReplayButtonText);
            }
        }

        private void UpdateReplayButtonText()
        {
            ReplayButton.Content = SimConnectorManager.IsSimulatedConnectorRunning 
                ? "Stop replay" 
                : "Select replay data";
        }

        private void ToggleReplayData(object sender, RoutedEventArgs e)
        {
            // Only the flag is flipped here; the button text follows through
            // OnSimConnectorPropertyChanged.
            SimConnectorManager.IsSimulatedConnectorRunning = !SimConnectorManager.IsSimulatedConnectorRunning;
        }

        private void OnErrorReportingChanged(object sender, RoutedEventArgs e)
        {
            // The value is read from settings, so this depends on the binding having already
            // written the new checkbox state.
            var enabled = SettingsManager.ActiveSettings.SendErrorReports;
            ErrorReporter.SetEnabled(enabled);
            SettingsManager.Save();
            Logging.Info($"Error reporting {(enabled ? "enabled" : "disabled")} by user");
        }

        private void gotoLogDir(object sender, RoutedEventArgs e)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Plain concatenation, so BaseDirectory must end with a separator for the result to be
            // a folder under it.
            var logDir = baseDir + "Log\\";
            var startInfo = new ProcessStartInfo
            {
                Arguments = logDir,
                FileName = "explorer.exe"
            };

            Process.Start(startInfo);
        }

        // Open dash preferences window
        private void OpenDashPreferences(object sender, RoutedEventArgs e)
        {
            p = new Modals_DashPreferences
            {
                Owner = Application.Current.MainWindow
            };
            p.ShowDialog(); // Opens the modal as a dialog
        }

        private void NumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Regular expression to match only numeric input
            string regex = "^[0-9]*$";
            // The pattern is tested only against the newly typed text, not against the whole box.
            // An empty string matches because of the *.
            System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(regex);

            // If not a valid number, prevent the input
            if (!re.IsMatch(e.Text))
            {
                // Marking the event handled cancels the insertion; typing "12a" as one chunk is
                // rejected as a whole.
                e.Handled = true;
            }
        }

        private void F1UdpPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckF1UdpPortAvailability();
        }

        private void CheckF1UdpPortAvailability()
        {
            // Covers calls made before the named warning element exists, such as the constructor
            // or an early TextChanged.
            if (F1UdpPortWarning == null) return;
            
            // Uses the bound settings value, not the box text, and is captured before Task.Run so
            // the worker reads no shared state.
            var port = SettingsManager.ActiveSettings.f1Udp;
            
            // Check in background to not block UI
            Task.Run(() =>
            {
                var isInUse = IsUdpPortInUse(port);
                
                Dispatcher.Invoke(() =>
                {
                    F1UdpPortWarning.Visibility = isInUse ? Visibility.Visible : Visibility.Collapsed;
                });
            });
        }

        private void SoloApiPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            CheckSoloApiPort();
        }

        private void OnSoloServerStatusChanged(string status)
        {
            // BeginInvoke queues the check without blocking the thread that raised the status
            // event.
            Dispatcher.BeginInvoke(new Action(CheckSoloApiPort));
        }

        private void CheckSoloApiPort()
        {
            if (SoloApiPortWarning == null || RestartSoloServerButton == null) return;

            var port = SettingsManager.ActiveSettings.SoloApiPort;
            // A port counts as valid only when NormalizeApiPort returns it unchanged.
            var valid = SoloManager.NormalizeApiPort(port) == port;
            var serverRunning = SoloManager.IsServerProcessRunning;
            var runningPort = SoloManager.ApiPort;

            // Server state is read here on the UI thread so the worker uses one consistent
            // snapshot.
            var ignored = serverRunning && SoloManager.ServerIgnoredPort;
            Task.Run(() =>
            {
                string? warning = null;
                bool showRestart = false;

                // The first matching branch wins. With the server running on 9000 and 9000
                // configured, no warning appears and the TCP check is skipped, since it would find
                // the server's own listener. With 9001 configured and free while the server runs,
                // the restart prompt is shown. With the server stopped and the port free, nothing
                // is shown.
                if (!valid) warning = "Use a port between 1024 and 65535. Port 8080 is used until then.";
                else if (ignored && port != SoloManager.DefaultApiPort)
                    warning = "The installed DDS server does not support another port, port 8080 is used.";
                else if (serverRunning && port == runningPort) warning = null;
                else if (IsTcpPortInUse(port)) warning = "Port is already in use by another application";
                else if (serverRunning)
                {
                    warning = "Restart the plugin to use the new port";
                    showRestart = true;
                }

                Dispatcher.Invoke(() =>
                {
                    SoloApiPortWarning.Text = warning ?? "";
                    SoloApiPortWarning.Visibility = warning == null ? Visibility.Collapsed : Visibility.Visible;
                    // While a restart runs, the click handler owns the button.
                    if (!_soloRestarting) RestartSoloServerButton.Visibility = showRestart ? Visibility.Visible : Visibility.Collapsed;
                });
            });
        }

        private void SoloApiPort_LostFocus(object sender, RoutedEventArgs e)
        {
            // Non-numeric or out-of-range text is replaced with ConfiguredApiPort on leaving the
            // box.
            if (!int.TryParse(SoloApiPortTextBox.Text, out var port) || SoloManager.NormalizeApiPort(port) != port) SoloApiPortTextBox.Text = SoloManager.ConfiguredApiPort.ToString();
        }

        private async void RestartSoloServer_Click(object sender, RoutedEventArgs e)
        {
            if (_soloRestarting) return;

            // Picks the first connected DDS, if there is one.
            var dds = HardwareManager.DeviceManagers.OfType<Hardware.Miscellaneous.DDS>().FirstOrDefault(d => d.IsConnected);
            // A restart is refused while that device is updating its firmware, and the warning
            // label shows the reason instead.
            if (dds != null && FirmwareUpdateManager.IsDeviceUpdatingFirmware(dds))
            {
                SoloApiPortWarning.Text = "Wait until the DDS firmware update has finished";
                SoloApiPortWarning.Visibility = Visibility.Visible;
                return;
            }

            // The flag is set before the first await, so a second click on the UI thread returns
            // at the guard above.
            _soloRestarting = true;
            RestartSoloServerButton.IsEnabled = false;
            RestartSoloServerButton.Content = "Restarting...";
            try
            {
                // With a DDS connected, the device restarts the server; otherwise
                // the standalone server is stopped here.
                if (dds != null) await dds.RestartApiServerAsync();
                else SoloManager.StopServer("RestartSoloServer_Click");
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the finally block still restores the button.
                Logging.Error($"Settings: SOLO API server restart failed: {ex.Message}");
            }
            finally
            {
                _soloRestarting = false;
                RestartSoloServerButton.IsEnabled = true;
                RestartSoloServerButton.Content = "Restart plugin";
                // Re-evaluates the warning against the server's state after the restart.
                CheckSoloApiPort();
            }
        }

        private bool IsTcpPortInUse(int port)
        {
            try
            {
                var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
                // Matches the port on any local address. If the lookup throws, the result is
                // false, so no warning is shown.
                return listeners.Any(endpoint => endpoint.Port == port);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool IsUdpPortInUse(int port)
        {
            try
            {
                var properties = IPGlobalProperties.GetIPGlobalProperties();
                var listeners = properties.GetActiveUdpListeners();
                // Same approach as the TCP check, using the UDP listener table.
                return listeners.Any(endpoint => endpoint.Port == port);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void OnAutoStartChanged(object sender, RoutedEventArgs e)
        {
            var enabled = SettingsManager.ActiveSettings.AutoStartEnabled;
            try
            {
                // Opens the current user's Run key for writing. The early return below also skips
                // the save.
                using (var key = Registry.CurrentUser.OpenSubKey(AutoStartRegistryKey, true))
                {
                    if (key == null)
                    {
                        Logging.Error("Failed to open registry key for auto-start");
                        return;
                    }

                    if (enabled)
                    {
                        // Get the executable path
                        var exePath = Process.GetCurrentProcess().MainModule?.FileName;
                        if (!string.IsNullOrEmpty(exePath))
                        {
                            // Add quotes around path and add --autostart flag
                            key.SetValue(AutoStartValueName, $"\"{exePath}\" --autostart");
                            Logging.Info($"Auto-start enabled: {exePath}");
                        }
                    }
                    else
                    {
                        // false means no exception is thrown when the value is already absent.
                        key.DeleteValue(AutoStartValueName, false);
                        Logging.Info("Auto-start disabled");
                    }
                }

                // Reached only when the registry step did not throw and the key opened.
                SettingsManager.Save();
            }
            catch (Exception ex)
            {
                Logging.Error($"Failed to update auto-start registry: {ex.Message}");
                // Registry failures are both logged and shown to the user.
                MessageBox.Show($"Failed to update auto-start setting: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnStartMinimizedChanged(object sender, RoutedEventArgs e)
        {
            SettingsManager.Save();
            Logging.Info($"Start minimized {(SettingsManager.ActiveSettings.StartMinimized ? "enabled" : "disabled")}");
        }

        private void OnMinimizeToTrayChanged(object sender, RoutedEventArgs e)
        {
            SettingsManager.Save();
            Logging.Info($"Minimize to tray {(SettingsManager.ActiveSettings.MinimizeToTray ? "enabled" : "disabled")}");
        }

        private void RunUsbDiagnostics(object sender, RoutedEventArgs e)
        {
            // The button stays disabled until the worker finishes, which prevents overlapping
            // runs.
            UsbDiagnosticsButton.IsEnabled = false;
            UsbDiagnosticsButton.Content = "Running...";

            Task.Run(() =>
            {
                try
                {
                    // The context is disposed when the try block exits.
                    using var ctx = new LibUsbDotNet.LibUsb.UsbContext();
                    ResilientUsbFinder.RunDiagnostics(ctx);
                }
                catch (Exception ex)
                {
                    Logging.Error($"USB diagnostics failed: {ex.Message}");
                }

                // Runs whether or not the diagnostics threw, so the button is always re-enabled
                // and the same message appears in both cases.
                Dispatcher.Invoke(() =>
                {
                    UsbDiagnosticsButton.IsEnabled = true;
                    UsbDiagnosticsButton.Content = "USB Diagnostics";

                    var modal = new Modals();
                    modal.popupTitle.Text = "USB Diagnostics";
                    modal.popupContent.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = "USB diagnostics written to log",
                        Foreground = System.Windows.Media.Brushes.White,
                        Style = (Style)System.Windows.Application.Current.FindResource("FontStyleDark"),
                        TextWrapping = System.Windows.TextWrapping.Wrap
                    });
                    modal.button.Content = "OK";
                    // The OK button only closes the modal.
                    modal.button.Click += (s, args) => modal.Close();
                    modal.OpenModal();
                });
            });
        }
    }
}
