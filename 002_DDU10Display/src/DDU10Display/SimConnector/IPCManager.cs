/*
 * Copies two structs out of named shared memory into static fields: IPCManager loads the static
 * data block when asked, while SimData refreshes the live data block on each call. Both Read
 * methods poll every 10 ms until the read yields a value, so they block until the writer has
 * populated the memory.
 */
using System;
using System.Windows.Controls;
using System.Threading;

namespace DDU10Display.SimConnector
{
    public static class IPCManager
    {
        public static SimDataStruct.StaticDataStruct StaticData;

        private static readonly MemoryMappedTools.SharedMemoryObject<SimDataStruct.StaticDataStruct> SharedMemory;

        static IPCManager()
        {
            StaticData = new SimDataStruct.StaticDataStruct();
            SharedMemory = new MemoryMappedTools.SharedMemoryObject<SimDataStruct.StaticDataStruct>(Globals.dduName);
        }

        /// <summary>
        /// Stops the data timer so its ticks pause while this call blocks, possibly indefinitely,
        /// and restarts it only once StaticData holds a fresh value.
        /// </summary>
        public static void Read()
        {
            MainWindow.DDU10DataTimer.Stop();
            
            SimDataStruct.StaticDataStruct? data = null;
            do
            {
                try
                {
                    data = SharedMemory.Read();
                }
                catch (Exception ex)
                {
                    // A failed read leaves the local data null, so the loop retries after the
                    // sleep.
                    Logging.Error(ex.Message);
                }

                if (data is null)
                { //This is needed to give the shared memory some time to be populated
                    Console.Write('.');
                    Thread.Sleep(TimeSpan.FromMilliseconds(10));
                }

            } while (data is null);

            // The cast cannot fail because the loop exits only with a value.
            StaticData = (SimDataStruct.StaticDataStruct)data;
            MainWindow.DDU10DataTimer.Start();
        }
    }

    public static class SimData
    {
        public static SimDataStruct.DataStruct? data;

        private static readonly MemoryMappedTools.SharedMemoryObject<SimDataStruct.DataStruct> SharedMemory;

        private static bool _sizeLogged = false;
        private static bool _sanityWarningLogged = false;
        private static int _sanityFailCount = 0;

        static SimData()
        {
            data = new SimDataStruct.DataStruct();
            SharedMemory = new MemoryMappedTools.SharedMemoryObject<SimDataStruct.DataStruct>("srd-data");
        }

        public static void Read()
        {
            // Logs the marshalled struct size once per process.
            if (!_sizeLogged)
            {
                _sizeLogged = true;
                Logging.Info($"DataStruct size: {System.Runtime.InteropServices.Marshal.SizeOf<SimDataStruct.DataStruct>()} bytes");
            }

            do
            {
                try
                {
                    // If Read throws, data keeps its previous value, which is non-null after the
                    // static constructor, so the loop waits only when Read itself returns null.
                    data = SharedMemory.Read();
                }
                catch (Exception ex)
                {
                    Logging.Error(ex.ToString());
                }

                if (data is null)
                { //This is needed to give the shared memory some time to be populated
                    Console.Write(".");
                    Thread.Sleep(TimeSpan.FromMilliseconds(10));
                }

            } while (data is null);

            // Data sanity check - detect a struct layout mismatch between builds
            var d = data.Value;
            // Each field outside its plausible range adds a name=value entry to failures; for
            // example RPM 45000 and Lap -3 give "RPM=45000 Lap=-3 ".
            bool sane = true;
            string failures = "";
            
            // RPM check
            if (float.IsNaN(d.RPM) || float.IsInfinity(d.RPM) || d.RPM < -1f || d.RPM > 30000f)
            { sane = false; failures += $"RPM={d.RPM} "; }
            
            // Speed check
            if (double.IsNaN(d.speed) || double.IsInfinity(d.speed) || d.speed < -1 || d.speed > 600)
            { sane = false; failures += $"Speed={d.speed} "; }
            
            // Lap check
            if (d.currentLap < 0 || d.currentLap > 9999)
            { sane = false; failures += $"Lap={d.currentLap} "; }
            
            // Temperature check
            if (float.IsNaN(d.waterTemp) || float.IsInfinity(d.waterTemp) || d.waterTemp < -50f || d.waterTemp > 500f)
            { sane = false; failures += $"WaterTemp={d.waterTemp} "; }
            
            // Oil temp check
            if (float.IsNaN(d.oilTemp) || float.IsInfinity(d.oilTemp) || d.oilTemp < -50f || d.oilTemp > 500f)
            { sane = false; failures += $"OilTemp={d.oilTemp} "; }
            
            // Logs the first failure of a run and then every 500th, so counts 1 and 500 log while
            // 2 to 499 stay silent; the frame is kept in data either way.
            if (!sane)
            {
                _sanityFailCount++;
                if (!_sanityWarningLogged || _sanityFailCount % 500 == 0)
                {
                    _sanityWarningLogged = true;
                    Logging.Error($"DATA SANITY FAILED (#{_sanityFailCount}): Possible DataStruct.dll mismatch! {failures}");
                }
            }
            else if (_sanityWarningLogged && _sanityFailCount > 0)
            {
                // Resetting both fields means the next failure is logged immediately as the start
                // of a new run.
                Logging.Info($"Data sanity restored after {_sanityFailCount} failures");
                _sanityFailCount = 0;
                _sanityWarningLogged = false;
            }
        }
    }
}
