using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The program keeps its state in static managers (settings, hardware, sims): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaceDirector.Tests
{
    internal static class TestStart
    {
        /// <summary>
        /// The program's very first start writes settings.json through SettingsManager.Save, which walks the
        /// device list (WPF types, not loadable here): the tests start as any later start does, with the file there.
        /// </summary>
        [ModuleInitializer]
        internal static void LayDownSettingsFile()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "settings.json"), "{}");
        }
    }
}
