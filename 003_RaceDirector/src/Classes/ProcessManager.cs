/*
 * Returns the first running process whose name, without extension, matches exactly and
 * case-sensitively, or null when none does.
 */
using System.Diagnostics;
using System.Linq;

namespace RaceDirector.Classes
{
    internal static class ProcessManager
    {
        internal static Process GetProcess(string processName)
        {
            Process[] processes = Process.GetProcesses();
            return processes.FirstOrDefault(proc => proc.ProcessName == processName);
        }
    }
}
