using System;
using System.Collections.Generic;

namespace RaceDirector.Classes
{
    // Versioned migrations for DDS profiles.
    //
    // Many profile fields store a slider position in [0..100] standing for a real
    // value in a per-field range:
    //
    //     real    = min + t * (max - min),   t = slider / 100
    //
    // When a range changes, a profile written under the old range keeps the same
    // 0..100 numbers but would decode to a different real value (for example
    // CurrentControllerKp / Ki going from 0.005..0.9 to 0.004..1.08).
    //
    // At load time each changed field is decoded against the OLD range, clamped
    // to the NEW range and re-encoded, so the profile keeps its meaning. Steps
    // are pure functions profile -> profile.
    internal static class DDSProfileMigrations
    {
        // Files without a schema version field are treated as this version.
        internal const int BaselineVersion = 1;

        // The version every profile written by this build carries.
        internal const int CurrentVersion = 5;

        // The slider ranges the current build uses: logical field name -> real
        // [Min, Max] that the 0..100 slider spans.
        internal static readonly IReadOnlyDictionary<string, ValueRange> CurrentRealRanges =
            new Dictionary<string, ValueRange>
            {
                { "InertiaEffect",         new ValueRange(0.0,   10.0) },
                { "FrictionEffect",        new ValueRange(0.0,   1.0)  },
                { "SpringCentering",       new ValueRange(0.0,   0.3)  },
                { "NonlinearDamping",      new ValueRange(0.0,   1.0)  },
                { "CurrentControllerKp",   new ValueRange(0.004, 1.08) },
                { "CurrentControllerKi",   new ValueRange(0.004, 0.048) },
                { "Bumpstop",              new ValueRange(1.0,   7.0)  },
                { "TorqueSync",            new ValueRange(0.0,   0.4)  },
                { "TfbEngineVibration",    new ValueRange(0.0,   20.0) },
                { "TfbRumbleStrip",        new ValueRange(0.0,   50.0) },
                { "TfbGearChange",         new ValueRange(0.0,   25.0) },
                { "TfbRevLimiter",         new ValueRange(0.0,   30.0) },
                { "TfbTractionControl",    new ValueRange(0.0,   40.0) },
                { "TfbPitLimiter",         new ValueRange(0.0,   15.0) },
                { "TfbLockup",             new ValueRange(0.0,   40.0) },
                { "TfbWheelSpin",          new ValueRange(0.0,   40.0) },
                { "TfbUndersteer",         new ValueRange(0.0,   100.0) },
                { "TfbOversteer",          new ValueRange(0.0,   100.0) },
                { "TfbCorneringForce",     new ValueRange(0.0,   12.0) },
                { "TfbSurfaceRumble",      new ValueRange(0.0,   40.0) },
                { "TfbBottoming",          new ValueRange(0.0,   50.0) },
                { "TfbGroupGain",          new ValueRange(0.0,   1.0)  },
            };

        // Decodes a stored value against the old stored/real ranges, clamps the real
        // value into the new real range and encodes it against the new stored range.
        internal static double RemapStored(double oldStored, ValueRange oldStoredRange, ValueRange oldRealRange,
                                           ValueRange newStoredRange, ValueRange newRealRange)
        {
            double real = oldRealRange.Lerp(oldStoredRange.InverseLerp(oldStored));
            double clampedReal = newRealRange.Clamp(real);
            double newStored = newStoredRange.Lerp(newRealRange.InverseLerp(clampedReal));
            return newStoredRange.Clamp(newStored);
        }

        // === Migration steps =================================================

        // One version step: every profile field whose range changed in this
        // step, each with the conversion applied to its stored value.
        // Schema-only bumps carry no changes.
        private static readonly VersionStep[] Steps = new VersionStep[]
        {
            new VersionStep(
                1, "Versioning introduced; telemetry effect groups added (new fields only).",
                Array.Empty<FieldChange>()),

            new VersionStep(
                2, "TorqueSync slider ceiling lowered from real 1.0 to real 0.4.",
                new[]
                {
                    Slider0To100("TorqueSync",
                        p => p.TorqueSync, (p, v) => p.TorqueSync = v,
                        oldRealMin: 0.0, oldRealMax: 1.0, newRealMin: 0.0, newRealMax: 0.4)
                }),

            new VersionStep(
                3, "Torque controller Kp / Ki ranges widened by 20 % at both ends.",
                new[]
                {
                    Slider0To100Rounded("CurrentControllerKp",
                        p => p.CurrentControllerKp, (p, v) => p.CurrentControllerKp = v,
                        oldRealMin: 0.005, oldRealMax: 0.9,
                        newRealMin: 0.004, newRealMax: 1.08),
                    Slider0To100Rounded("CurrentControllerKi",
                        p => p.CurrentControllerKi, (p, v) => p.CurrentControllerKi = v,
                        oldRealMin: 0.005, oldRealMax: 0.04,
                        newRealMin: 0.004, newRealMax: 0.048)
                }),

            new VersionStep(
                4, "Telemetry group gains limited to 0-100 % (no amplifying).",
                new[]
                {
                    RealUnits("TfbRoadGroupGain",
                        p => p.TfbRoadGroupGain, (p, v) => p.TfbRoadGroupGain = v,
                        newRealMin: 0, newRealMax: 100),
                    RealUnits("TfbCarGroupGain",
                        p => p.TfbCarGroupGain, (p, v) => p.TfbCarGroupGain = v,
                        newRealMin: 0, newRealMax: 100),
                    RealUnits("TfbTireGroupGain",
                        p => p.TfbTireGroupGain, (p, v) => p.TfbTireGroupGain = v,
                        newRealMin: 0, newRealMax: 100),
                    RealUnits("TfbForceGroupGain",
                        p => p.TfbForceGroupGain, (p, v) => p.TfbForceGroupGain = v,
                        newRealMin: 0, newRealMax: 100)
                }),
        };

        // What a migration changes about ONE field and how.
        // Convert maps the stored value (what the profile holds) to the value to store.
        private sealed class FieldChange
        {
            internal readonly string Field;
            internal readonly Func<DDSProfile, double> Get;
            internal readonly Action<DDSProfile, double> Set;
            internal readonly Func<double, double> Convert;

            internal FieldChange(string field, Func<DDSProfile, double> get,
                                 Action<DDSProfile, double> set, Func<double, double> convert)
            {
                Field = field;
                Get = get;
                Set = set;
                Convert = convert;
            }
        }

        // A slider-range change: decode with the old range, clamp to the new.
        private static FieldChange Slider0To100(string field,
            Func<DDSProfile, double> get, Action<DDSProfile, double> set,
            double oldRealMin, double oldRealMax, double newRealMin, double newRealMax)
        {
            var stored = new ValueRange(0.0, 100.0);
            var oldReal = new ValueRange(oldRealMin, oldRealMax);
            var newReal = new ValueRange(newRealMin, newRealMax);
            return new FieldChange(field, get, set,
                v => RemapStored(v, stored, oldReal, stored, newReal));
        }

        // Same as Slider0To100, but the remapped slider value is rounded to a
        // whole number.
        private static FieldChange Slider0To100Rounded(string field,
            Func<DDSProfile, double> get, Action<DDSProfile, double> set,
            double oldRealMin, double oldRealMax, double newRealMin, double newRealMax)
        {
            var stored = new ValueRange(0.0, 100.0);
            var oldReal = new ValueRange(oldRealMin, oldRealMax);
            var newReal = new ValueRange(newRealMin, newRealMax);
            return new FieldChange(field, get, set,
                v => Math.Round(RemapStored(v, stored, oldReal, stored, newReal)));
        }

        // A field whose stored number IS its real value in [0..100] (the TFB
        // group gains): remapping would be a no-op - only the clamp moves, so
        // old profiles land on the current limit instead of amplifying.
        private static FieldChange RealUnits(string field,
            Func<DDSProfile, double> get, Action<DDSProfile, double> set,
            double newRealMin, double newRealMax)
        {
            var newReal = new ValueRange(newRealMin, newRealMax);
            return new FieldChange(field, get, set, v => newReal.Clamp(v));
        }

        // === Migration entry point ===========================================

        // Applies every step from the profile's SchemaVersion up to CurrentVersion
        // and advances SchemaVersion. No-op (returns false) when the profile is
        // already at CurrentVersion or newer. Returns true when the profile was
        // upgraded and should be written back.
        internal static bool Migrate(DDSProfile profile, string source = null)
        {
            if (profile == null) return false;
            string label = source ?? profile.ProfileName ?? "(unnamed)";

            int fromVersion = profile.SchemaVersion;
            if (fromVersion > CurrentVersion)
            {
                Logging.Warn($"DDSProfileMigrations: '{label}' is schema v{fromVersion}, newer than this " +
                             $"build's v{CurrentVersion}. Left as-is; some values may not apply correctly.");
                return false;
            }
            if (fromVersion == CurrentVersion) return false;

            if (fromVersion < 1) fromVersion = 1; // ancient imports that never declared one

            int stepStart = fromVersion;
            while (fromVersion < CurrentVersion)
            {
                VersionStep step = FindStep(fromVersion);
                if (step == null)
                {
                    Logging.Error($"DDSProfileMigrations: no migration step from v{fromVersion} - " +
                                  $"'{label}' stops at v{fromVersion} instead of v{CurrentVersion}.");
                    profile.SchemaVersion = fromVersion;
                    return profile.SchemaVersion != stepStart;
                }

                foreach (FieldChange change in step.Changes)
                {
                    double oldValue = change.Get(profile);
                    double newValue = change.Convert(oldValue);
                    change.Set(profile, newValue);

                    if (Math.Abs(newValue - oldValue) > 1e-9)
                        Logging.Info(FormattableString.Invariant(
                            $"DDSProfileMigrations: '{label}' v{step.From}->v{step.From + 1} {change.Field} {oldValue:0.###} -> {newValue:0.###}"));
                }

                fromVersion = step.From + 1;
            }

            profile.SchemaVersion = CurrentVersion;
            Logging.Info($"DDSProfileMigrations: migrated '{label}' from schema v{stepStart} to v{CurrentVersion}.");
            return true;
        }

        private static VersionStep FindStep(int fromVersion)
        {
            foreach (VersionStep step in Steps)
                if (step.From == fromVersion) return step;
            return null;
        }

        // One version bump: the change step that takes profiles from schema
        // `From` to `From + 1`.
        private sealed class VersionStep
        {
            internal readonly int From;
            internal readonly string Description;
            internal readonly FieldChange[] Changes;

            internal VersionStep(int from, string description, FieldChange[] changes)
            {
                From = from;
                Description = description;
                Changes = changes ?? Array.Empty<FieldChange>();
            }
        }

        // One slider's real span. Min > Max is allowed.
        internal struct ValueRange
        {
            internal readonly double Min;
            internal readonly double Max;

            internal ValueRange(double min, double max)
            {
                Min = min;
                Max = max;
            }

            internal double Lerp(double t) => Min + t * (Max - Min);

            internal double InverseLerp(double value)
            {
                double span = Max - Min;
                if (Math.Abs(span) < 1e-12) return 0.0;
                return (value - Min) / span;
            }

            // Clamps to the numeric envelope whatever the endpoint order is.
            internal double Clamp(double value)
            {
                double lo = Math.Min(Min, Max);
                double hi = Math.Max(Min, Max);
                if (value < lo) return lo;
                if (value > hi) return hi;
                return value;
            }

            public override string ToString() =>
                FormattableString.Invariant($"{Min}..{Max}");
        }
    }
}
