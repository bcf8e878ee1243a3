/*
 * Round-trips DDS profiles and presets through the static DDSProfileManager and DDSPresetManager,
 * which keep their data in files under the test output's Settings folder. Each test removes what
 * it adds in a finally block, so later tests start from the same files.
 */
using System;
using System.IO;
using System.Linq;
using RaceDirector.Classes;
using Xunit;

namespace RaceDirector.Tests.Dds
{
    public class DdsProfileTests
    {
        [Fact]
        public void SavedProfileIsLoadedWithItsValues()
        {
            var profile = new DDSProfile { ProfileName = "Test saved", CurrentLimit = 14.5, EndStop = 720, TfbMasterGain = 35 };
            try
            {
                // SaveProfile writes the profile so that LoadProfilesSync for the "DDS" type finds
                // it next to the built-in "DDS Default".
                Assert.True(DDSProfileManager.SaveProfile(profile));

                var loaded = DDSProfileManager.LoadProfilesSync("DDS");

                var saved = Assert.Single(loaded, p => p.ProfileName == "Test saved");
                Assert.Equal(14.5, saved.CurrentLimit);
                Assert.Equal(720, saved.EndStop);
                Assert.Equal(35, saved.TfbMasterGain);
                Assert.Contains(loaded, p => p.ProfileName == "DDS Default");
            }
            finally
            {
                // Removed even when an assertion fails, as the saved profile would otherwise stay
                // for later tests.
                DDSProfileManager.DeleteProfile("Test saved");
            }
        }

        [Fact]
        public void ExportedProfileIsImportedAsUserProfile()
        {
            string file = Path.Combine(Path.GetTempPath(), "dds-export-" + Guid.NewGuid() + ".json");
            var profile = new DDSProfile { ProfileName = "Shared", IsProtected = true, SpeedLimit = 650, Bumpstop = 40 };
            try
            {
                // Exported as protected, yet the imported copy comes back with IsProtected false:
                // importing yields an editable user profile.
                Assert.True(DDSProfileManager.ExportProfile(profile, file));

                var imported = DDSProfileManager.ImportProfile(file);

                Assert.Equal("Shared", imported.ProfileName);
                Assert.Equal(650, imported.SpeedLimit);
                Assert.Equal(40, imported.Bumpstop);
                Assert.False(imported.IsProtected);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FirstEnabledMatchingPresetWins()
        {
            // Only the disabled preset names a track too; it would fit the first query exactly but
            // is passed over.
            var disabled = new DDSPreset { Simulator = "iRacing", Car = "mx5", Track = "monza", ProfileName = "Off", Enabled = false };
            var exact = new DDSPreset { Simulator = "iRacing", Car = "MX5", ProfileName = "Mx5" };
            var any = new DDSPreset { ProfileName = "Fallback" };
            foreach (var preset in new[] { disabled, exact, any }) DDSPresetManager.AddPreset(preset);
            try
            {
                DDSPresetManager.Reload();

                // The query's "iracing" and "mx5" match "iRacing" and "MX5", so matching ignores
                // case, and the unset track of exact matches monza.
                Assert.Equal("Mx5", DDSPresetManager.FindMatchingPreset("iracing", "mx5", "monza")?.ProfileName);
                // No preset names gt3, so the one with nothing set, added last, is returned.
                Assert.Equal("Fallback", DDSPresetManager.FindMatchingPreset("iRacing", "gt3", "spa")?.ProfileName);
            }
            finally
            {
                foreach (var preset in new[] { disabled, exact, any }) DDSPresetManager.RemovePreset(preset.Id);
            }
        }

        // An unreadable presets file is kept as presets.json.bak before the next save writes over it.
        [Fact]
        public void UnreadablePresetsFileIsKeptBeforeTheNextSave()
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Settings", "Presets", "presets.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Cut off after its first key, so the file cannot be parsed.
            File.WriteAllText(file, @"[ { ""Simulator"": ");
            var preset = new DDSPreset { ProfileName = "New" };
            try
            {
                DDSPresetManager.Reload();
                DDSPresetManager.AddPreset(preset);

                // The save made by AddPreset first kept the unreadable content, unchanged, as
                // presets.json.bak.
                Assert.Equal(@"[ { ""Simulator"": ", File.ReadAllText(file + ".bak"));
            }
            finally
            {
                DDSPresetManager.RemovePreset(preset.Id);
                // presets.json itself stays, rewritten by the save; only the backup is removed.
                File.Delete(file + ".bak");
            }
        }
    }
}
