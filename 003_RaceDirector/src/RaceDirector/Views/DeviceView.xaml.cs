using System.Windows;
using System.Windows.Controls;
using RaceDirector.Hardware;
using RaceDirector.Views.popups;

namespace RaceDirector.Views
{
    /// <summary>
    /// The page of the selected device: its own tabs (GridDevice.GetDeviceTabs), and the help text of the tab shown.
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
            {
                (tab.Parent as ItemsControl)?.Items.Remove(tab); // cached tabs (DDS) are still held by the previous page
                DeviceTabs.Items.Add(tab);
            }
        }

        /// <summary>Help texts are kept per page type (Modals_Help, e.g. "W15_controller").</summary>
        private void Help_Click(object sender, RoutedEventArgs e)
            => new Modals_Help().OpenModal(Device, DeviceTabs.SelectedContent?.GetType().Name);
    }
}
