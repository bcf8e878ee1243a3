// Stand-in for the private rfWrapper.wrapper (reader of the rF2 Shared Memory Map Plugin; not served here).
// A background task reads the plugin's telemetry, scoring and extended buffers (and the LMU build's extended
// buffer where present) and raises telemetryUpdated after each read. Where no rF2/LMU runs, or off Windows,
// the maps do not open: the fields keep their defaults and no update is raised (not connected).
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using rfWrapper.rFactor2Data;

namespace rfWrapper
{
    public class wrapper
    {
        public delegate void Notify();
        public static event Notify telemetryUpdated;

        public rF2Telemetry telemetry;
        public rF2Scoring scoring;
        public rF2Extended extended;
        public LMUExtended lmuextended;

        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public wrapper()
        {
            var token = _cts.Token;
            Task.Factory.StartNew(() => Run(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private bool _connected;

        public void Stop()
        {
            _cts.Cancel();
        }

        private void Run(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    telemetry = Read<rF2Telemetry>(rFactor2Constants.MM_TELEMETRY_FILE_NAME);
                    scoring = Read<rF2Scoring>(rFactor2Constants.MM_SCORING_FILE_NAME);
                    extended = Read<rF2Extended>(rFactor2Constants.MM_EXTENDED_FILE_NAME);
                    try
                    {
                        lmuextended = Read<LMUExtended>(rFactor2Constants.MM_LMU_EXTENDED_FILE_NAME);
                    }
                    catch (FileNotFoundException)
                    {
                        // rFactor 2 itself has no LMU buffer
                    }
                    _connected = true;
                    telemetryUpdated?.Invoke();
                }
                catch (Exception ex) when (ex is IOException || ex is PlatformNotSupportedException || ex is UnauthorizedAccessException)
                {
                    _connected = false;
                }
                Thread.Sleep(_connected ? 20 : 1000);
            }
        }

        // Reads one buffer; retries while the plugin is writing it (its version counters differ).
        private static unsafe T Read<T>(string name) where T : struct
        {
            using var map = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
            using var view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            int size = Math.Min(Marshal.SizeOf<T>(), (int)view.Capacity);
            var buffer = new byte[Marshal.SizeOf<T>()];
            for (int attempt = 0; attempt < 3; attempt++)
            {
                view.ReadArray(0, buffer, 0, size);
                if (BitConverter.ToUInt32(buffer, 0) == BitConverter.ToUInt32(buffer, 4))
                    break;
            }
            fixed (byte* data = buffer)
                return Marshal.PtrToStructure<T>((IntPtr)data);
        }
    }
}
