/*
 * A WPF firmware page for XP_1Pedals that binds to itself and offers a command enabled only while
 * IsUpdateAvailable is true. The constructor shows the HID or the serial update panel, depending
 * on the pedals' button device. Running the command on a non-HID device opens a downloads web
 * page. On a HID device it watches USB drive events while it disconnects the pedals, searches for
 * devices again and reconnects the first one found. A separate click handler also opens a
 * downloads page.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using RaceDirector.Annotations;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;
using Usb.Events;
using System.Windows;
using RaceDirector.Classes;
using Wpf.Ui.Input;


namespace RaceDirector.Views.Pedals
{
    /// <summary>
    /// Interaction logic for Pedals_firmware.xaml
    /// </summary>
    internal partial class Pedals_firmware : UserControl, INotifyPropertyChanged
    {
        private bool _isUpdateAvailable;
        public XP_1Pedals ActiveDevice { get; }

        public ICommand StartFirmwareUpdate { get; }

        public bool IsUpdateAvailable
        {
            get => _isUpdateAvailable;
            set
            {
                _isUpdateAvailable = value;
                // CanUpdate only returns this flag, so NotifyCanExecuteChanged is what makes the
                // bound command re-query it and update its enabled state.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUpdateAvailable)));
                (StartFirmwareUpdate as RelayCommand<bool?>)?.NotifyCanExecuteChanged();
            }
        }

        internal Pedals_firmware(XP_1Pedals pedals)
        {
            // The command exists before DataContext is set and InitializeComponent runs, so
            // bindings to it never see null.
            StartFirmwareUpdate = new RelayCommand<bool?>(StartUpdate, CanUpdate);


            ActiveDevice = pedals;
            DataContext = this;
            InitializeComponent();

            if (ActiveDevice.ButtonDevice.IsHidDevice)
            {
                hidUpdate.Visibility = Visibility.Visible;
                serialUpdate.Visibility = Visibility.Hidden;
            }
            else
            {
                hidUpdate.Visibility = Visibility.Hidden;
                serialUpdate.Visibility = Visibility.Visible;
            }

            // If XP_1Pedals hardware is disabled the flag keeps its default false and the command
            // stays disabled.
            if (HardwareManager.IsHardwareEnabled(typeof(XP_1Pedals)))
            {
                IsUpdateAvailable = ActiveDevice.FirmwareUpdates.Any(fw => fw.UpdateAvailable);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;


        private async void StartUpdate(bool? _)
        {
            if (ActiveDevice.ButtonDevice.IsHidDevice == false)
            {
                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                string url = @"https://velotrack.example/pages/downloads";
                try
                {
                    // UseShellExecute set to true lets the operating system open the URL with its
                    // default handler.
                    proc.StartInfo = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
                    proc.Start();
                }
                catch (Exception ex)
                {
                }
            }
            else
            {
                // Disposing the watcher at the end of this block limits drive events to the
                // disconnect, search, reconnect and one-second delay below.
                using (var watcher = new UsbEventWatcher(true, false))
                {
                    watcher.UsbDriveMounted += usbEventWatcherOnUsbDriveMounted;
                    watcher.UsbDriveEjected += UsbEventWatcherOnUsbDriveEjected;

                    watcher.Start();
                    await ActiveDevice.Disconnect(false);
                    var device = await ActiveDevice.SearchForAvailableDevices();
                    // Only the first result counts, and only if it is an XP_1Pedals. A null or
                    // empty result, or another type, returns early.
                    var pedalsDevice = device?.FirstOrDefault() as XP_1Pedals;
                    if (pedalsDevice == null)
                        return;
                    ButtonDevice dev = pedalsDevice.ButtonDevice;
                    await dev.Connect();
                    await Task.Delay(1000);
                }
            }
        }


        void usbEventWatcherOnUsbDriveMounted(object sender, string path)
        {
            // Lists only the files at the top level of the mounted drive's path.
            var files = System.IO.Directory.GetFiles(path);
        }

        void UsbEventWatcherOnUsbDriveEjected(object sender, string e)
        {
        }

        /// <summary>
        /// The command parameter is ignored. Availability alone decides.
        /// </summary>
        private bool CanUpdate(bool? a)
        {
            return IsUpdateAvailable;
        }

        private void downloadUpdater(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            string url = "https://velotrack.example/pages/downloads#fwupdate";
            try
            {
                proc.StartInfo = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
                proc.Start();
            }
            catch (Exception ex)
            {
                // Unlike the shell launch in StartUpdate, a failure here is logged as a firmware
                // error.
                Logging.FirmwareError(ex.ToString());
            }

        }
    }
}
