using System.ComponentModel;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Views.Shared;

namespace RaceDirector.Views.Buttonbox
{
    internal class BaseButtonboxLedControl : BaseLedControl<AlnonorButtonbox>
    {
        private AlnonorButtonbox _subscribedDevice;

        protected override string RevPath => System.AppDomain.CurrentDomain.BaseDirectory + "Settings\\Dash\\buttonboxrevlights\\";

        protected override string DeviceTypeName => "Buttonbox";

        public override bool SupportsGearDisplay => true;
        public override bool SupportsButtonboxFunky => true;
        public override bool SupportsButtonboxPress => true;

        /// <summary>
        /// Whether the buttonbox is in advanced mode
        /// </summary>
        public bool IsButtonboxAdvancedMode => ActiveDevice?.AdvancedMode ?? false;

        /// <summary>
        /// Number of firmware light pages. Falls back to 1 if hardware not connected.
        /// </summary>
        public int ButtonboxPageCount => ActiveDevice?.PageCount ?? 1;

        /// <summary>
        /// Display names for each LED page.
        /// Array is indexed by page number.
        /// </summary>
        public string[] ButtonboxPageNames => ActiveDevice?.PageNames;

        public override LedDevice GetLedDevice()
        {
            return ActiveDevice?.LedDevice;
        }

        /// <summary>
        /// Subscribe to device capability changes (AdvancedMode, PageCount)
        /// </summary>
        public void SubscribeToDeviceChanges()
        {
            if (_subscribedDevice != null)
            {
                _subscribedDevice.PropertyChanged -= ActiveDevice_PropertyChanged;
            }

            _subscribedDevice = ActiveDevice;

            if (_subscribedDevice != null)
            {
                _subscribedDevice.PropertyChanged += ActiveDevice_PropertyChanged;
            }
        }

        /// <summary>
        /// Unsubscribe from device capability changes
        /// </summary>
        public void UnsubscribeFromDeviceChanges()
        {
            if (_subscribedDevice != null)
            {
                _subscribedDevice.PropertyChanged -= ActiveDevice_PropertyChanged;
                _subscribedDevice = null;
            }
        }

        /// <summary>
        /// Handle hardware page switching notifications from the firmware.
        /// Notify XAML bindings to switch.
        /// </summary>
        private void ActiveDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AlnonorButtonbox.AdvancedMode))
            {
                OnPropertyChanged(nameof(IsButtonboxAdvancedMode));
            }
            else if (e.PropertyName == nameof(AlnonorButtonbox.PageCount))
            {
                OnPropertyChanged(nameof(ButtonboxPageCount));
            }
            else if (e.PropertyName == nameof(AlnonorButtonbox.PageNames))
            {
                OnPropertyChanged(nameof(ButtonboxPageNames));
            }
            else if (e.PropertyName == nameof(AlnonorButtonbox.LedPageOverride))
            {
                OnPropertyChanged(nameof(FirmwarePageChanged));
            }
        }

        /// <summary>
        /// Current hardware firmware page. Used for page switcher UI.
        /// </summary>
        public int FirmwarePageChanged => ActiveDevice?.LedPageOverride ?? 0;
    }
}
