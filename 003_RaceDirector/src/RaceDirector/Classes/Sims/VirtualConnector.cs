using System.ComponentModel;
using System.Threading.Tasks;
using System.Timers;

namespace RaceDirector.Classes.Sims
{
    using System.Collections.Generic;

    internal class VirtualConnector : SimConnector, INotifyPropertyChanged
    {
        private bool _isRunning = false;

        public override string Banner => "/Assets/simulator_banners/simulator.png";
        protected override string[] ProcessNames => ["RaceDirector"];

        public event PropertyChangedEventHandler PropertyChanged;
        
        internal override Task<bool> Connect()
        {
            _isRunning = true; // Mark virtual connector as running
            // Notify listeners that the virtual mode has started
            SimConnectorManager.TriggerSimulatorStatusChanged(true);
            return Task.FromResult(true);
        }

        internal override Task Disconnect()
        {
            _isRunning = false; // Mark virtual connector as stopped
            // Notify listeners that the virtual mode has stopped
            SimConnectorManager.TriggerSimulatorStatusChanged(false);
            return Task.CompletedTask;
        }

        // Virtual connector doesn't need process searching since we handle connection directly
        internal override bool SearchForProcess(HashSet<string> runningProcessNames)
        {
            return true;
        }

        internal override bool SearchForProcess()
        {
            return true;
        }

        // Override IsRunning to return our virtual state, not process state
        public override bool IsRunning => _isRunning;

        // Method to update data from test controller or DashServer during virtual mode
        public static void UpdateSimDataStruct(SimDataStruct.DataStruct dataStruct)
        {
            SimConnectorManager.SimDataStruct = dataStruct;
        }

        public override string Name { get; protected set; } = "Simulation Mode";
    }
}
