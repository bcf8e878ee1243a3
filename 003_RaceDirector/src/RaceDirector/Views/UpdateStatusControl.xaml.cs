using System.Windows.Controls;

namespace RaceDirector.Views
{
    /// <summary>
    /// Update check status line used by the Settings window and the splash screen.
    /// </summary>
    public partial class UpdateStatusControl : UserControl
    {
        public UpdateStatusControl()
        {
            InitializeComponent();
        }
    }
}
