using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Miscellaneous;
using RaceDirector.Hardware.Steering_Wheels;
using Xunit;

namespace RaceDirector.Tests.Hardware
{
    public class HardwareTests
    {
        // Controller page of a W15 in virtual mode: the bite point slider and the wheel mode buttons reach the wheel
        // through its ButtonDevice.
        [Fact]
        public void W15TakesBitePointAndWheelModeThroughItsButtonDevice()
        {
            var w15 = new Mercedes_W15 { ButtonDevice = new VirtualButtonDevice(0x04D8, 0xE5DB, true) };

            w15.Bitepoint = 65;
            w15.SetWheelMode(DeviceProperties.WheelMode.Simple);

            // The wheel's WheelMode is checked as well, after the device's.
            Assert.Equal(65, w15.ButtonDevice.GetBitePoint());
            Assert.Equal(DeviceProperties.WheelMode.Simple, w15.ButtonDevice.GetWheelMode());
            Assert.Equal(DeviceProperties.WheelMode.Simple, w15.WheelMode);
        }

        // Detecting a HID wheel where none is attached finds nothing (and does not throw).
        [Fact]
        public async Task HidSearchFindsNoDeviceWhereNoneIsAttached()
        {
            // The same device ids as the W15's button device in the test above.
            var found = await new ButtonDevice(0x04D8, 0xE5DB, true).SearchForAvailableDevices();

            Assert.Empty(found);
        }

        // The XB-1's curve read over HID: the handbrake's answer to a read of setting 0x29, as the reader hands it on,
        // comes back from GetHandbrakeCurvePoints with its five points and no extra ones.
        [Fact]
        public async Task HidHandbrakeCurveIsReadWithItsFivePoints()
        {
            // No device is attached; the reply goes in through the private HandleReply by
            // reflection, so renaming it breaks this test only when it runs.
            var hid = new HidDevice(null);
            var reply = new byte[64];
            // After 0x02, 0x01 and setting 0x29 come five X,Y pairs: (0,0), (25,10), (50,35),
            // (75,70), (100,100). The zeros that fill the rest of the 64 bytes must not become
            // points.
            new byte[] { 0x02, 0x01, 0x29, 0, 0, 25, 10, 50, 35, 75, 70, 100, 100 }.CopyTo(reply, 0);
            typeof(HidDevice).GetMethod("HandleReply", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hid, new object[] { reply });

            var profile = await hid.GetHandbrakeCurvePoints();

            Assert.Equal(new[] { 0, 0, 25, 10, 50, 35, 75, 70, 100, 100 }, profile.Pedals[0].chartPoints.SelectMany(p => new[] { p.X, p.Y }));
        }

        // The pedals keep their profiles in Settings/Pedals: the default profile is written there on the first
        // start and read back with its three pedal curves.
        [Fact]
        public async Task PedalProfilesAreWrittenToTheirFolderAndReadBack()
        {
            var pedals = new XP_1Pedals { ButtonDevice = new VirtualButtonDevice(0x04D8, 0xE75F, false) };

            Assert.True(await pedals.Initialise());

            var profiles = await pedals.ButtonDevice.PedalProfiles;
            var profile = Assert.Single(profiles, p => p.ProfileName == "XP1 Pedals");
            Assert.Equal(new[] { "clutch", "brake", "throttle" }, profile.Pedals.Select(p => p.PedalName.ToLowerInvariant()));
            // The file is named after the profile, under the build output's Settings/Pedals.
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "Pedals", "XP1 Pedals.json")));
        }

        // A broken or empty file among the pedal profiles is skipped; the others still load.
        [Fact]
        public async Task BrokenPedalProfileFilesAreSkipped()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "Cut.json"), @"{ ""ProfileName"": ");
            File.WriteAllText(Path.Combine(dir, "Empty.json"), "");
            try
            {
                // The folder holds only the two broken files, so the single profile expected is
                // not one read from it.
                var profiles = await RaceDirector.Classes.MiscProfileManager.LoadPedalProfiles(dir, "XP_1PedalsBrokenFiles");

                Assert.Equal("XP1 Pedals", Assert.Single(profiles).ProfileName);
            }
            finally
            {
                // In finally, so the temporary folder goes even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
