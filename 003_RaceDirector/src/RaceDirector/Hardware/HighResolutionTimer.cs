using System;
using System.Runtime.InteropServices;
using RaceDirector.Classes;

namespace RaceDirector.Hardware
{
    /// <summary>
    /// Raises the multimedia timer resolution so <c>Task.Delay</c> can wake at sub-ms
    /// intervals during HID LED streaming. The default Windows timer tick (~15.6 ms) makes
    /// short LED push intervals land far too slow when the drain task uses Task.Delay.
    ///
    /// Idempotent — the period request is process-wide; we just request once at app
    /// startup and don't restore.
    /// </summary>
    internal static class HighResolutionTimer
    {
        private static int _requested;

        public static void Request()
        {
            if (System.Threading.Interlocked.Exchange(ref _requested, 1) != 0) return;

            // Power throttling can make Windows ignore the timer resolution request of this
            // process. Opt out of that first; on platforms without this setting the call
            // throws DllNotFoundException / EntryPointNotFoundException, which is swallowed
            // because timeBeginPeriod alone is then enough.
            try
            {
                ProcessPowerThrottlingState info = new ProcessPowerThrottlingState
                {
                    Version = ProcessPowerThrottlingCurrentVersion,
                    ControlMask = ProcessPowerThrottlingIgnoreTimerResolution,
                    StateMask = 0U // bit cleared: do not ignore the timer resolution request
                };
                SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref info,
                    (uint)Marshal.SizeOf(typeof(ProcessPowerThrottlingState)));
            }
            catch (EntryPointNotFoundException)
            {
                // Platform doesn't know this power throttling setting.
            }
            catch (DllNotFoundException)
            {
                // Platform doesn't know this power throttling setting.
            }

            try
            {
                timeBeginPeriod(1);
                Logging.Info("HighResolutionTimer: 1 ms timer resolution requested for paced LED rendering");
            }
            catch (Exception ex)
            {
                Logging.Error($"HighResolutionTimer: timeBeginPeriod failed: {ex.Message}");
            }
        }

        // Power throttling information class and the flag that controls whether the
        // process's timer resolution request may be ignored.
        private const int ProcessPowerThrottling = 4;
        private const uint ProcessPowerThrottlingCurrentVersion = 1;
        private const uint ProcessPowerThrottlingIgnoreTimerResolution = 0x4;

        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        private static extern uint timeBeginPeriod(uint period);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", EntryPoint = "SetProcessInformation", SetLastError = true)]
        private static extern bool SetProcessInformation(IntPtr process, int informationClass,
            ref ProcessPowerThrottlingState information, uint size);

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessPowerThrottlingState
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }
    }
}
