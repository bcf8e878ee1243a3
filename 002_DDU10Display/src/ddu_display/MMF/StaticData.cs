/*
 * Blocks until the shared memory holds a non-zero StaticDataStruct, then publishes it through the
 * static staticData field, pausing MainWindow.DDU10DataTimer meanwhile.
 */
using SimDataStruct;
using System;
using System.Threading;

namespace DDU10Display.SimConnector
{
    public class StaticData
    {
        public static StaticDataStruct? staticData;
        public StaticData()
        {
            staticData = new StaticDataStruct();
        }

        public static void Read()
        {
            MainWindow.DDU10DataTimer.Stop();
            StaticDataStruct? data;
            data = null;
            do
            {
                try
                {
                    data = MemoryMappedTools<StaticDataStruct>.GetMMFData("veldenix-mutex-ddu10", "veldenix-ddu10-data");
                    // GetMMFData returns default when the mapping is missing, so an all-zero
                    // struct counts as absent and the loop retries every 10 ms with no upper
                    // limit.
                    if (data.HasValue && data.Value.Equals(default(StaticDataStruct)))
                        data = null;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
                if(data == null)
                {
                    Console.Write('.');
                    Thread.Sleep(TimeSpan.FromMilliseconds(10));
                }
            } while (data == null);
            staticData = data;
            // The timer restarts only after staticData has been assigned.
            MainWindow.DDU10DataTimer.Start();
        }

    }
}
