using System;
using System.IO;

namespace RaceDirector.Classes
{
    /// <summary>
    /// Where the buttonbox's settings live.
    ///
    /// Profiles sit in <c>Settings/Buttonbox/</c>; the cross-cutting DATA — the machine-
    /// wide icon library and the buttonbox page setup — lives in the <c>Data</c> subfolder so it is
    /// not mixed in with the profiles. On first use anything still sitting in the old flat locations
    /// is moved across, once.
    /// </summary>
    internal static class ButtonboxPaths
    {
        /// <summary>
        /// Set once per process, so migration is attempted only on the first EnsureDataFolder call.
        /// </summary>
        private static bool _migrated;

        /// <summary>
        /// Resolved against the application's base directory, not the current working directory.
        /// </summary>
        private static string SettingsFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");

        /// <summary>Buttonbox profiles.</summary>
        public static string ProfileFolder => Path.Combine(SettingsFolder, "Buttonbox");

        /// <summary>Machine-wide data shared by every device and application.</summary>
        public static string DataFolder => Path.Combine(ProfileFolder, "Data");

        public static string IconLibraryFile => Path.Combine(DataFolder, "icons.json");
        public static string PageStateFile => Path.Combine(DataFolder, "buttonbox_pages.json");

        /// <summary>Creates the data folder and carries anything across from the old locations.</summary>
        public static void EnsureDataFolder()
        {
            // Created on every call, which does nothing when the folder exists, so a folder
            // deleted while running is recreated before a read or write.
            Directory.CreateDirectory(DataFolder);
            if (_migrated) return;
            // Set before the moves, so a failed move is not retried until the next start.
            _migrated = true;

            MoveLegacy(Path.Combine(SettingsFolder, "buttonbox_pages.json"), PageStateFile);
            MoveLegacy(Path.Combine(ProfileFolder, "icons.json"), IconLibraryFile);
        }

        private static void MoveLegacy(string from, string to)
        {
            try
            {
                // Never overwrites. If the new file already exists, the legacy copy stays where it
                // is.
                if (!File.Exists(from) || File.Exists(to)) return;
                File.Move(from, to);
                Logging.Info("Buttonbox: moved " + Path.GetFileName(from) + " into " + DataFolder);
            }
            catch (Exception ex)
            {
                Logging.Error("Buttonbox: Error moving " + Path.GetFileName(from) + ": " + ex.Message);
            }
        }

        /// <summary>Keeps a data file that could not be read as <c>.bak</c> before the next save writes over it.</summary>
        public static void KeepUnreadable(string file)
        {
            try
            {
                // Overwrites any earlier .bak, so only the latest unreadable copy is kept.
                if (File.Exists(file)) File.Copy(file, file + ".bak", true);
            }
            catch (Exception ex)
            {
                Logging.Error("Buttonbox: Error backing up " + Path.GetFileName(file) + ": " + ex.Message);
            }
        }
    }
}
