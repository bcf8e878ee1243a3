using System.Windows.Controls;

namespace RaceDirector.Views
{
    /// <summary>
    /// Sim telemetry status panel (the Settings "Sims" tab).
    /// </summary>
    public partial class SimConnectorView : UserControl
    {
        public SimConnectorView()
        {
            InitializeComponent();
        }
    }
}
