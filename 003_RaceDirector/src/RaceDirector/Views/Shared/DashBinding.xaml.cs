using System.Windows.Controls;

namespace RaceDirector.Views.Shared
{
    /// <summary>
    /// The dash page buttons of a display page: shows the controller button bound to the next and
    /// previous dash page and learns a new one when clicked (DisplayControlsPanel.ControllerBindingCommand).
    /// </summary>
    public partial class DashBinding : UserControl
    {
        public DashBinding()
        {
            InitializeComponent();
        }
    }
}
