using System.Windows.Controls;
using RaceDirector.Hardware;

namespace RaceDirector.Views
{
    /// <summary>
    /// The page of the selected device: its own tabs (GridDevice.GetDeviceTabs).
    /// </summary>
    public partial class DeviceView : UserControl
    {
        public GridDevice Device { get; }

        public DeviceView(GridDevice device)
        {
            InitializeComponent();
            Device = device;
            if (device == null) return;

            foreach (TabItem tab in device.GetDeviceTabs())
                DeviceTabs.Items.Add(tab);
        }
    }
}
