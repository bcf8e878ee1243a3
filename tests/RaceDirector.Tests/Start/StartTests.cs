/*
 * Tests start-up services that keep static state: reading the settings file, the connectivity
 * check, the shift-point database reading its local file offline, and log uploads in test mode.
 * Settings tests overwrite Settings/settings.json under the base directory and then force a
 * reread. Upload tests set SupportUploadEndpoint to "test", so the zip goes to a local folder. The
 * last test shuts down and starts log sessions again by resetting a private flag.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RaceDirector.Classes;
using Xunit;

namespace RaceDirector.Tests.Start
{
    public class StartTests
    {
        private static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "settings.json");

        [Fact]
        public void SettingsAreReadFromTheirFile()
        {
            // Only f1Udp is written; the DebugMode assertion shows that reading rewrites the file
            // with every setting.
            File.WriteAllText(SettingsFile, "{ \"f1Udp\": 20777 }");

            ReadSettingsFile();

            Assert.Equal(20777, SettingsManager.ActiveSettings.f1Udp);
            Assert.NotNull(SettingsManager.ActiveSettings.DashSettings);
            Assert.Contains("\"DebugMode\"", File.ReadAllText(SettingsFile));
        }

        [Fact]
        public void BrokenSettingsFileFallsBackToDefaults()
        {
            // A file that does not parse falls back to the defaults, where f1Udp is 20789, and
            // those defaults are written over the broken file.
            File.WriteAllText(SettingsFile, "{ broken");

            ReadSettingsFile();

            Assert.Equal(20789, SettingsManager.ActiveSettings.f1Udp);
            Assert.Contains("\"f1Udp\": 20789", File.ReadAllText(SettingsFile));
        }

        /// <summary>SettingsManager reads its file again after a save; Save itself walks the (WPF) device list.</summary>
        private static void ReadSettingsFile()
        {
            // The flag makes Read load the file again instead of keeping the cached settings.
            typeof(SettingsManager).GetField("_settingsChanged", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            SettingsManager.Read();
        }

        [Fact]
        public async Task ConnectivityIsCheckedAgainstTheConfiguredHost()
        {
            SettingsManager.ActiveSettings.ConnectivityCheckHost = "127.0.0.1";
            Assert.True(await ConnectivityManager.CheckConnectivityAsync());

            // A loopback host answers the check, while an empty host counts as offline.
            SettingsManager.ActiveSettings.ConnectivityCheckHost = "";
            Assert.False(await ConnectivityManager.CheckConnectivityAsync());
        }

        [Fact]
        public async Task ShiftPointDataFallsBackToTheLocalFileOffline()
        {
            // An empty host and one check leave the connectivity state offline, so the database
            // loads the file written below.
            SettingsManager.ActiveSettings.ConnectivityCheckHost = "";
            await ConnectivityManager.CheckConnectivityAsync();
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "carshiftdata_rsr.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, ShiftDataFile("Porsche 911 RSR", maxRpm: 9400, gear: 3, rpm: 8000));

            await CarShiftPointDatabase.InitializeAsync();

            Assert.True(CarShiftPointDatabase.TryGetCarDataV2("Porsche 911 RSR", out var car));
            Assert.Equal(9400, car.MaxRpm);
            // The only threshold is gear 3 at 8000 rpm, so 8100 rpm returns that threshold's state
            // and 7000 rpm, below it, returns none.
            Assert.Equal(8000, car.GetLedStateForRpm(8100, 3).RPM);
            Assert.Null(car.GetLedStateForRpm(7000, 3));
        }

        [Fact]
        public async Task LogSessionIsUploadedToTheLocalFolderInTestMode()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rd-log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "general.log"), "started");
            var session = new LogSessionManager.SessionInfo { Name = "2026-12-10_120000", Path = dir };

            // With an empty endpoint the upload is refused; "test" writes the zip to a local
            // folder.
            SettingsManager.ActiveSettings.SupportUploadEndpoint = "";
            var refused = await LogUploader.UploadAsync(session, "wheel dropped out", null, CancellationToken.None);
            Assert.False(refused.Success);

            SettingsManager.ActiveSettings.SupportUploadEndpoint = "test";
            var result = await LogUploader.UploadAsync(session, "wheel dropped out", null, CancellationToken.None);

            Assert.True(result.Success);
            using var zip = ZipFile.OpenRead(Directory.GetFiles(result.LocalFolder, "*.zip").Single());
            Assert.NotNull(zip.GetEntry("general.log"));
            using (var reader = new StreamReader(zip.GetEntry("comment.txt").Open()))
                Assert.Equal("wheel dropped out", reader.ReadToEnd());
            // The upload code is also written into the session folder's upload file.
            Assert.Contains(result.Code, File.ReadAllText(Path.Combine(dir, LogSessionManager.UploadFileName)));
        }

        [Fact]
        public async Task ShutdownClosesTheSessionAndItsTestUploadOutlivesTheNextStart()
        {
            LogSessionManager.Initialise();
            SettingsManager.ActiveSettings.SupportUploadEndpoint = "test";
            var session = LogSessionManager.GetSessions().Single(s => s.IsCurrent);
            var upload = await LogUploader.UploadAsync(session, "", null, CancellationToken.None);

            await RaceDirector.Classes.Start.Shutdown();
            Assert.NotNull(LogSessionManager.GetSessions().Single(s => s.Name == session.Name).End);

            // Clearing _initialised lets Initialise run again as on a fresh start; the closed
            // session's zip must survive it.
            typeof(LogSessionManager).GetField("_initialised", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            LogSessionManager.Initialise(); // the next start
            Assert.True(File.Exists(Path.Combine(upload.LocalFolder, session.Name + ".zip")));
        }

        /// <summary>A V2 shift-point file of one car with one threshold, obfuscated as the database reads it.</summary>
        private static byte[] ShiftDataFile(string name, ushort maxRpm, byte gear, ushort rpm)
        {
            // The entry puts the name at 0, max rpm at 64, the LED count at 67 and the threshold
            // count at 79. One threshold starts at 83 with gear, rpm and the value 255 at 86, and
            // the entry is 89 bytes long.
            var entry = new byte[83 + 3 + 3];
            Encoding.UTF8.GetBytes(name).CopyTo(entry, 0);
            BitConverter.GetBytes(maxRpm).CopyTo(entry, 64);
            entry[67] = 1; // LedCount
            BitConverter.GetBytes((ushort)1).CopyTo(entry, 79); // NumThresholds
            entry[83] = gear;
            BitConverter.GetBytes(rpm).CopyTo(entry, 84);
            entry[86] = 255;
            byte[] magic = Encoding.ASCII.GetBytes("SRD2");
            // Every entry byte is XORed with the magic bytes taken in turn, four apart, as the
            // database expects.
            for (int i = 0; i < entry.Length; i++)
                entry[i] ^= magic[i % 4];

            // The header is 20 bytes, with the magic at 0, the value 1 at 4 and at 8, and 20 at
            // 16. That 20 equals the header length, so the entry starts right after it.
            var header = new byte[20];
            magic.CopyTo(header, 0);
            BitConverter.GetBytes(1u).CopyTo(header, 4);
            BitConverter.GetBytes(1u).CopyTo(header, 8);
            BitConverter.GetBytes(20u).CopyTo(header, 16);
            return header.Concat(entry).ToArray();
        }
    }
}
