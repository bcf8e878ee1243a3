/*
 * A WPF control that shows firmware-update options for an XB_1Handbrake and offers a command to
 * start the update. The constructor binds the view to itself and shows the HID or the serial
 * update panel, depending on the device's button device. IsUpdateAvailable feeds both the bindings
 * and whether the command can run. For non-HID devices, starting the update opens a downloads page
 * in the default browser. For HID devices, it watches USB drive events, disconnects the handbrake,
 * and connects the button device of the first handbrake found by a new search.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Usb.Events;
using Wpf.Ui.Input;
using Clipboard = System.Windows.Clipboard;
using Control = System.Windows.Controls.Control;


namespace RaceDirector.Views.Handbrake;

/// <summary>
/// Interaction logic for Handbrake_Firmware.xaml
/// </summary>
internal partial class Handbrake_Firmware : UserControl,  INotifyPropertyChanged
{

    /// <summary>
    /// Backing field. Set it through IsUpdateAvailable so that bindings and the command are both
    /// notified.
    /// </summary>
    bool _isUpdateAvailable;

    public Hardware.Miscellaneous.XB_1Handbrake ActiveDevice { get; }
    public ICommand StartFirmwareUpdate { get; }
    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        set
        {
            _isUpdateAvailable = value;
            // Raising the command's CanExecuteChanged after the property change makes bound
            // controls call CanUpdate again, so they are enabled or disabled at once.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUpdateAvailable)));
           ((RelayCommand<bool?>)StartFirmwareUpdate).NotifyCanExecuteChanged();
        }
    }

    /// <summary>Creates a new instance of the <see cref="Handbrake_Firmware"/> class.</summary>
    internal Handbrake_Firmware(Hardware.Miscellaneous.XB_1Handbrake handbrake)
    {
        // Assigned before InitializeComponent because the property is get-only and raises no
        // change notification, so bindings made during initialisation must already see it.
        StartFirmwareUpdate = new RelayCommand<bool?>(StartUpdate, CanUpdate);
        ActiveDevice = handbrake;
        DataContext = this;
        InitializeComponent();
        // Exactly one of the two update panels is visible.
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
        
        // When the hardware type is disabled, availability stays false and the command stays
        // disabled. If any one FirmwareUpdates entry reports UpdateAvailable, the command is
        // enabled.
        if (Hardware.HardwareManager.IsHardwareEnabled(typeof(Hardware.Miscellaneous.XB_1Handbrake)))
            IsUpdateAvailable =
                handbrake.FirmwareUpdates.Any(fw => fw.UpdateAvailable); 
     
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private async void StartUpdate(bool? _)
    {
        if (!ActiveDevice.ButtonDevice.IsHidDevice)
        {
            var proc = new Process();
            var url =
                "https://vendor.example/pages/downloads";

            try
            {
                proc.StartInfo = new ProcessStartInfo
                    { FileName = url, UseShellExecute = true };
                proc.Start();
            }
            catch (Exception e)
            {

            }

        }

        else
        {
            // The using declaration keeps the watcher alive until the method returns, which is
            // after the early return or the one-second delay.
            using var usbEventWatcher = new UsbEventWatcher();
            usbEventWatcher.UsbDriveMounted += usbEventWatcherOnUsbDriveMounted;

            usbEventWatcher.UsbDriveEjected += UsbEventWatcherOnUsbDriveEjected;

            usbEventWatcher.Start();
            
           // The handbrake is disconnected before the search so that it can be found again.
           await ActiveDevice.Disconnect(false);
          
          var device = await ActiveDevice.SearchForAvailableDevices();
          if (!device.Any()) return;
         // Only the first device found is used, and it is cast to XB_1Handbrake.
         var hid = ((Hardware.Miscellaneous.XB_1Handbrake)device[0]).ButtonDevice;
          await hid.Connect();
          await Task.Delay(1000);
        }
    }

    private void usbEventWatcherOnUsbDriveMounted(object? sender, string path)
    {
       var  files = Directory.GetFiles(path);
    }
    private void UsbEventWatcherOnUsbDriveEjected(object? sender, string e)
    {
     
    }
    
    private bool CanUpdate(bool? parameter) {return IsUpdateAvailable;}
    
    /// <summary>
    /// Click handler. If the browser cannot be launched, the exception is logged as a firmware
    /// error.
    /// </summary>
    private void downloadUpdater(object sender, RoutedEventArgs e)
    {
        Process proc = new Process();
        String url =
            "https://vendor.example/pages/downloads#fwupdate";

        try
        {
            proc.StartInfo = new ProcessStartInfo
                { FileName = url, UseShellExecute = true };
            proc.Start();
        }
        catch (Exception exception)
        {
            Classes.Logging.FirmwareError(exception.ToString(), "C:\\Users\\developer\\RiderProjects\\RD\\RaceDirector\\Views\\Handbrake\\Handbrake_Firmware.xaml.cs");
        }

    }
}
