/*
 * Maps a device's runtime type to its manual and downloads links, and opens a link through the
 * operating system shell. For walks ByType in list order and returns the first entry whose type is
 * the device's type or one it derives from or implements. When device types are related, the list
 * order therefore decides which links they get. No match, or a null type, gives null. Open sends a
 * link to the shell and logs a failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RaceDirector.Classes
{
    /// <summary>
    /// The support links shown for peripherals and controls, keyed by device type.
    /// </summary>
    internal static class DeviceSupportLinks
    {
        /// <summary>
        /// Shared downloads page; every entry's Downloads link is this value, some with a section
        /// anchor appended.
        /// </summary>
        public const string GeneralDownloads = "https://racegear.example/pages/downloads";

        public const string ContactEmail = "info@racegear.example";

        public const string DiscordUrl = "https://racegear.example/discord";

        /// <summary>Manual/Downloads for the device, or null when no entry matches its type.</summary>
        public static Links For(Type deviceType)
        {
            // Returns the same result as no match, before any entry is tested.
            if (deviceType == null) return null;
            foreach (var entry in ByType)
            {
                // True when deviceType is the key type or a subtype of it, so an unlisted subclass
                // of a listed device gets its base type's links.
                if (entry.Key.IsAssignableFrom(deviceType)) return entry.Value;
            }
            return null;
        }

        /// <summary>
        /// Blank or null input is ignored silently.
        /// </summary>
        public static void Open(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try
            {
                // UseShellExecute lets the system's default handler open the link; without it
                // Process.Start treats the text as a program to run.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                // Failures are logged with the link and the exception message, then swallowed, so
                // callers never see an exception.
                Logging.Error("DeviceSupportLinks: could not open " + url + ": " + e.Message);
            }
        }

        // More specific types first: IsAssignableFrom matching.
        private static readonly List<KeyValuePair<Type, Links>> ByType
            = new List<KeyValuePair<Type, Links>>
            {
                // Wheels
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.Steering_Wheels.Mercedes_W15),
                    new Links("http://racegear.example/Mercedes-AMG%20PETRONAS%20Formula%20One%20Team%20Sim%20Racing%20Steering%20Wheel%202024%20-%20manual", GeneralDownloads)),
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.Steering_Wheels.Porsche_911_RSR),
                    new Links("https://www.racegear.example/GRID-P911-RSR-manual", GeneralDownloads)),
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.Steering_Wheels.Porsche_963),
                    new Links("https://www.racegear.example/GRID-P963-manual", GeneralDownloads)),
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.Steering_Wheels.Grid_MPX),
                    new Links("https://www.racegear.example/GRID-MPX-manual", GeneralDownloads)),
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.Steering_Wheels.Alnonor_GTSL_Pro),
                    new Links("https://racegear.example/pages/downloads", GeneralDownloads)),
                // Devices
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.DDUs.DDU10),
                    new Links("https://www.racegear.example/GRID-DDU10-manual", GeneralDownloads)),
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.DDUs.DDU5),
                    new Links("https://www.racegear.example/GRID-DDU5V2-manual", GeneralDownloads)),
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.Miscellaneous.Brows),
                    new Links("https://www.racegear.example/GRID-BrowsV2-manual", GeneralDownloads)),
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.Miscellaneous.MLD),
                    new Links("https://racegear.example/pages/downloads", GeneralDownloads)),
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.Miscellaneous.AlnonorButtonbox),
                    new Links("https://racegear.example/pages/downloads", GeneralDownloads)),
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.Miscellaneous.XP_1Pedals),
                    new Links("https://racegear.example/xp1-lc-manual", GeneralDownloads + "#pedals")),
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.Miscellaneous.XB_1Handbrake),
                    new Links("https://racegear.example/xb1-lc-handbrake-manual", GeneralDownloads + "#handbrake")),
                new KeyValuePair<Type, Links>(typeof(RaceDirector.Hardware.Miscellaneous.DDS),
                    new Links("https://racegear.example/ddx-manual", GeneralDownloads + "#ddx")),
            };

        /// <summary>
        /// Immutable pair of link strings; the constructor accepts either as null.
        /// </summary>
        internal sealed class Links
        {
            public Links(string manual, string downloads)
            {
                Manual = manual;
                Downloads = downloads;
            }

            public string Manual { get; }
            public string Downloads { get; }
        }
    }
}
