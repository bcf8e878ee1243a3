using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RaceDirector.Classes.Sims
{
    internal class SimConnectionException : Exception
    {
        public SimConnectionException(string s) : base(s)
        {
        }
    }

    public abstract class SimConnector
    {
        // Event to notify when simulator exits
        public delegate void HasExitedDelegate();
        public event HasExitedDelegate HasExited;

        // Gets whether this simulator is currently running
        public virtual bool IsRunning 
        { 
            get
            {
                var process = SimProcess;
                return process != null && !process.HasExited;
            }
        }

        // The actual process of the running simulation
        private Process SimProcess { get; set; }

        // The name of the simulation being run
        public abstract string Name { get; protected set; }
        public abstract string Banner { get; }

        // The process names under which the simulation may be running
        protected abstract string[] ProcessNames { get; }

        // Attempts connection to the simulation. Returns whether
        // the connection could be established.
        internal abstract Task<bool> Connect();

        // Disconnects from the simulation 
        internal abstract Task Disconnect();

        // The base sim connector supports car switching by default
        public virtual bool HasCarSelection => true;

        // Helper for normalizing gradable values to a consistent 0-100 percentage
        internal static float AbsPercent(bool active, float gradedAmount = 0)
        {
            if (!active) return 0;
            if (gradedAmount > 0.01f) return Math.Min(1, gradedAmount) * 100;
            else return 100;
        }
        
        // Attempts to search through the list of running processes and attempt
        // to identify the simulator. Will set SimProcess if it is found,
        // and return true. If not found, will return false
        internal virtual bool SearchForProcess(HashSet<string> runningProcessNames)
        {
            foreach (var processName in ProcessNames)
            {
                if (!runningProcessNames.Contains(processName)) continue;

                var newProcess = Process.GetProcessesByName(processName).FirstOrDefault();
                if (newProcess == null) continue;

                SimProcess = newProcess;
                SimProcess.Exited += (_, _) => { HasExited?.Invoke(); };

                // Handle Access Denied gracefully with polling fallback
                try
                {
                    SimProcess.EnableRaisingEvents = true;
                    _needsExitPolling = false;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Process exit events cannot be monitored (admin privileges enabled)
                    // Fallback to polling-based exit detection
                    Logging.Warn($"Cannot monitor {processName} exit events (Access Denied) - will use polling instead");
                    _needsExitPolling = true;
                    StartExitPolling();
                }

                return true;
            }

            SimProcess = null;
            return false;
        }
        
        // Attempts to search through the list of simulator processes and attempt
        // to identify the running simulator. Will set SimProcess if found
        internal virtual bool SearchForProcess()
        {
            foreach (var processName in ProcessNames)
            {
                var newProcess = Process.GetProcessesByName(processName).FirstOrDefault();
                if (newProcess == null) continue;

                SimProcess = newProcess;
                SimProcess.Exited += (_, _) => { HasExited?.Invoke(); };

                // Handle Access Denied gracefully with polling fallback
                try
                {
                    SimProcess.EnableRaisingEvents = true;
                    _needsExitPolling = false;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Process exit events cannot be monitored (admin privileges enabled)
                    // Fallback to polling-based exit detection
                    Logging.Warn($"Cannot monitor {processName} exit events (Access Denied) - will use polling instead");
                    _needsExitPolling = true;
                    StartExitPolling();
                }

                return true;
            }

            SimProcess = null;
            return false;
        }
        
        private void StartExitPolling()
        {
            _exitPollingCts = new CancellationTokenSource();
            var token = _exitPollingCts.Token;
            
            Task.Factory.StartNew(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(2000, token);
                    
                    if (SimProcess == null || SimProcess.HasExited)
                    {
                        Logging.Info($"Exit polling detected {Name} has exited");
                        HasExited?.Invoke();
                        break;
                    }
                }
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        
        protected void StopExitPolling()
        {
            try
            {
                _exitPollingCts?.Cancel();
                _exitPollingCts?.Dispose();
                _exitPollingCts = null;
            }
            catch (Exception ex)
            {
                Logging.Error($"Error stopping exit polling: {ex.Message}");
            }
        }

        private CancellationTokenSource _exitPollingCts;
        private bool _needsExitPolling;
    }
}
