/*
 * Holds the LED ring's settings as static values and turns them into one 0xRRGGBB color per frame.
 * ApplyFrom copies settings in from a profile and raises Changed, and WriteTo copies them back
 * out. The BPM, rainbow-period and brightness setters clamp every value they receive. Snapshot
 * copies the current values, plus the caller's flag and force options, into one LedRingSettings.
 * Frame renders from that copy, so a single frame does not read each volatile field separately.
 */
using System;

namespace RaceDirector.Classes
{
    internal static class DdsLedRing
    {
        public const int MinBpm = 10, MaxBpm = 30, DefaultBpm = 20;
        public const uint DefaultFixedColor = 0xFFFFFFu;
        public const uint DefaultHeartbeatColor = 0xFF0000u;
        public const int MinRainbowSeconds = 10, MaxRainbowSeconds = 240, DefaultRainbowSeconds = 80;
        public const int DefaultBrightness = 100;

        /// <summary>
        /// Each field is volatile, so every read sees the latest write; a set of values taken
        /// together comes only from Snapshot.
        /// </summary>
        public static volatile bool ForceRainbow;
        public static volatile bool FixedEnabled;
        private static volatile int _fixedWhen = (int)LedFixedWhen.Always;
        public static volatile uint FixedColorRgb = DefaultFixedColor;
        public static volatile bool FixedRainbow;
        public static volatile bool HeartbeatEnabled;
        public static volatile uint HeartbeatColorRgb = DefaultHeartbeatColor;
        public static volatile bool HeartbeatRainbow;
        private static volatile int _heartbeatBpm = DefaultBpm;
        private static volatile int _rainbowSeconds = DefaultRainbowSeconds;
        private static volatile int _brightness = DefaultBrightness;

        public static int RainbowSeconds
        {
            get => _rainbowSeconds;
            // Clamped to 10..240 seconds, so 5 becomes 10 and 300 becomes 240.
            set => _rainbowSeconds = Math.Max(MinRainbowSeconds, Math.Min(MaxRainbowSeconds, value));
        }
        public static int Brightness
        {
            get => _brightness;
            // Clamped to 0..100 percent, with DefaultBrightness doubling as the upper bound; Frame
            // divides it by 100.
            set => _brightness = Math.Max(0, Math.Min(DefaultBrightness, value));
        }

        public static bool AnyRainbow => ForceRainbow || FixedRainbow || HeartbeatRainbow;
        public static LedFixedWhen FixedWhen { get => (LedFixedWhen)_fixedWhen; set => _fixedWhen = (int)value; }
        public static int HeartbeatBpm
        {
            get => _heartbeatBpm;
            // Clamped to 10..30 beats per minute, so 0 becomes 10.
            set => _heartbeatBpm = Math.Max(MinBpm, Math.Min(MaxBpm, value));
        }

        /// <summary>
        /// Raised by ApplyFrom and NotifyChanged only; the setters do not raise it, so code that
        /// sets fields directly must call NotifyChanged.
        /// </summary>
        public static event Action Changed;

        public static void NotifyChanged() => Changed?.Invoke();

        /// <summary>
        /// A null profile changes nothing and raises no event. Colors that fail to parse fall back
        /// to the defaults, and numbers pass through the clamping setters.
        /// </summary>
        public static void ApplyFrom(DDSProfile profile)
        {
            if (profile == null) return;
            ForceRainbow = profile.TfbLedForceRainbow;
            FixedEnabled = profile.TfbLedFixed;
            FixedWhen = ParseWhen(profile.TfbLedFixedWhen);
            FixedColorRgb = ParseRgb(profile.TfbLedFixedColor, DefaultFixedColor);
            FixedRainbow = profile.TfbLedFixedRainbow;
            HeartbeatEnabled = profile.TfbLedHeartbeat;
            HeartbeatColorRgb = ParseRgb(profile.TfbLedHeartbeatColor, DefaultHeartbeatColor);
            HeartbeatRainbow = profile.TfbLedHeartbeatRainbow;
            HeartbeatBpm = profile.TfbLedHeartbeatBpm;
            RainbowSeconds = profile.TfbLedRainbowSeconds;
            Brightness = profile.TfbLedBrightness;
            // Raised once, after every field is assigned, rather than once per field.
            Changed?.Invoke();
        }

        /// <summary>
        /// Mirror of ApplyFrom: FixedWhen is stored by enum name and colors as "#RRGGBB", the forms
        /// ParseWhen and ParseRgb read back. Changed is not raised.
        /// </summary>
        public static void WriteTo(DDSProfile profile)
        {
            if (profile == null) return;
            profile.TfbLedForceRainbow = ForceRainbow;
            profile.TfbLedFixed = FixedEnabled;
            profile.TfbLedFixedWhen = FixedWhen.ToString();
            profile.TfbLedFixedColor = ToHex(FixedColorRgb);
            profile.TfbLedFixedRainbow = FixedRainbow;
            profile.TfbLedHeartbeat = HeartbeatEnabled;
            profile.TfbLedHeartbeatColor = ToHex(HeartbeatColorRgb);
            profile.TfbLedHeartbeatRainbow = HeartbeatRainbow;
            profile.TfbLedHeartbeatBpm = HeartbeatBpm;
            profile.TfbLedRainbowSeconds = RainbowSeconds;
            profile.TfbLedBrightness = Brightness;
        }

        /// <summary>
        /// Applies a fresh DDSProfile and so also raises Changed.
        /// </summary>
        public static void ResetDefaults() => ApplyFrom(new DDSProfile());

        /// <summary>
        /// Matches names case-insensitively. IsDefined rejects numeric text such as "7", which
        /// TryParse accepts even though no member has that value. Null, empty or unknown text gives
        /// Always.
        /// </summary>
        internal static LedFixedWhen ParseWhen(string text) =>
            Enum.TryParse(text, true, out LedFixedWhen when) && Enum.IsDefined(typeof(LedFixedWhen), when)
                ? when
                : LedFixedWhen.Always;

        /// <summary>
        /// Accepts "#RRGGBB", "RRGGBB" and eight digits, whose first two are dropped: "#80FF8000"
        /// becomes "FF8000", giving 0xFF8000. Any other length or a non-hex digit returns fallback.
        /// </summary>
        internal static uint ParseRgb(string hex, uint fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            hex = hex.Trim().TrimStart('#');
            if (hex.Length == 8) hex = hex.Substring(2);
            return hex.Length == 6 && uint.TryParse(hex,
                       System.Globalization.NumberStyles.HexNumber, null, out uint rgb)
                ? rgb
                : fallback;
        }
        /// <summary>
        /// Bits above the low 24 are dropped, so 0x12FF8000 gives "#FF8000".
        /// </summary>
        internal static string ToHex(uint rgb) => $"#{(rgb >> 16) & 0xFF:X2}{(rgb >> 8) & 0xFF:X2}{rgb & 0xFF:X2}";

        public static LedRingSettings Snapshot(bool showFlags, bool showForce, uint forceColorRgb) => new LedRingSettings
        {
            ShowFlags = showFlags,
            ShowForce = showForce,
            ForceColorRgb = forceColorRgb,
            ForceRainbow = ForceRainbow,
            FixedEnabled = FixedEnabled,
            FixedWhen = FixedWhen,
            FixedColorRgb = FixedColorRgb,
            FixedRainbow = FixedRainbow,
            HeartbeatEnabled = HeartbeatEnabled,
            HeartbeatColorRgb = HeartbeatColorRgb,
            HeartbeatRainbow = HeartbeatRainbow,
            HeartbeatBpm = HeartbeatBpm,
            RainbowSeconds = RainbowSeconds,
            Brightness = Brightness
        };

        /// <summary>
        /// Brightness is applied last, flag colors included: at 50, 0xFF8000 becomes 0x804000,
        /// because 127.5 rounds to 128.
        /// </summary>
        public static uint Frame(in LedRingSettings s, bool simRunning, uint? flagRgb,
            double forceNorm, double seconds)
            => Scale(FullBrightnessFrame(in s, simRunning, flagRgb, forceNorm, seconds),
                s.Brightness / 100.0);

        // Composition order: a flag overrides everything; otherwise the "fixed" layer (or dark),
        // blended toward the force color when the sim runs, else toward the heartbeat when the
        // sim is off.
        private static uint FullBrightnessFrame(in LedRingSettings s, bool simRunning, uint? flagRgb,
            double forceNorm, double seconds)
        {
            // A flag color wins only while flags are shown; a null flagRgb falls through to the
            // layers.
            if (s.ShowFlags && flagRgb.HasValue) return flagRgb.Value;
            // The fixed layer is black when it is disabled or when FixedWhen does not match the
            // sim state.
            uint led = s.FixedEnabled && FixedShows(s.FixedWhen, simRunning)
                ? ColorOf(s.FixedColorRgb, s.FixedRainbow, seconds, s.RainbowSeconds)
                : 0u;
            // forceNorm 0 keeps the fixed layer and 1 shows only the force color. Force applies
            // only while the sim runs and heartbeat only while it does not, so at most one of them
            // overlays the fixed layer.
            if (simRunning && s.ShowForce)
                return Blend(led, ColorOf(s.ForceColorRgb, s.ForceRainbow, seconds,
                    s.RainbowSeconds), forceNorm);
            if (!simRunning && s.HeartbeatEnabled)
                return Blend(led, ColorOf(s.HeartbeatColorRgb, s.HeartbeatRainbow, seconds,
                    s.RainbowSeconds), HeartbeatLevel(seconds, s.HeartbeatBpm));
            return led;
        }

        /// <summary>
        /// Any other enum value shows nothing; &amp;&amp; binds tighter than ||.
        /// </summary>
        internal static bool FixedShows(LedFixedWhen when, bool simRunning)
            => when == LedFixedWhen.Always
               || when == LedFixedWhen.SimRunning && simRunning
               || when == LedFixedWhen.SimNotRunning && !simRunning;

        internal static uint ColorOf(uint rgb, bool rainbow, double seconds, double rainbowSeconds)
            => rainbow ? Rainbow(seconds, rainbowSeconds) : rgb;

        /// <summary>
        /// Hue advances through 360 degrees once per period: with period 80 s at 100 s, phase is
        /// 1.25, the fraction is 0.25 and the hue is 90. A non-positive period uses 80 s instead.
        /// </summary>
        internal static uint Rainbow(double seconds, double periodSeconds)
        {
            if (periodSeconds <= 0) periodSeconds = DefaultRainbowSeconds;
            double phase = seconds / periodSeconds;
            double hue = (phase - Math.Floor(phase)) * 360.0;
            return HueToRgb(hue);
        }

        internal static uint HueToRgb(double hue)
        {
            // Brings any hue into [0, 360), negatives included: -30 becomes 330.
            hue = ((hue % 360.0) + 360.0) % 360.0;
            // In each 60-degree sector one channel is 1, one is 0 and the third ramps by c. At hue
            // 90, r = c = 0.5 and g = 1, giving 0x80FF00.
            double c = 1.0 - Math.Abs((hue / 60.0) % 2.0 - 1.0);
            double r, g, b;
            if (hue < 60) { r = 1; g = c; b = 0; }
            else if (hue < 120) { r = c; g = 1; b = 0; }
            else if (hue < 180) { r = 0; g = 1; b = c; }
            else if (hue < 240) { r = 0; g = c; b = 1; }
            else if (hue < 300) { r = c; g = 0; b = 1; }
            else { r = 1; g = 0; b = c; }
            return ((uint)Math.Round(r * 255) << 16) | ((uint)Math.Round(g * 255) << 8)
                   | (uint)Math.Round(b * 255);
        }

        // Lub-dub: a first peak 0.13 s into each beat and a weaker second one 0.25 s later;
        // each rises over 0.13 s and falls over 0.3 s, the second falling three times as long.
        internal const double HeartbeatFirstPeak = 0.13;
        /// <summary>
        /// 0.13 + 0.25; its 0.9 s fall carries the second pulse to 1.28 s into the beat.
        /// </summary>
        internal const double HeartbeatSecondPeak = 0.38;
        internal const double HeartbeatRise = 0.13;
        internal const double HeartbeatFall = 0.30;
        internal const double HeartbeatSecondFall = HeartbeatFall * 3;
        internal const double HeartbeatSecondStrength = 0.6;

        internal static double HeartbeatLevel(double seconds, int bpm)
        {
            // Clamped again because callers may pass a BPM that never went through the setter.
            bpm = Math.Max(MinBpm, Math.Min(MaxBpm, bpm));
            double period = 60.0 / bpm;
            // A floor-based remainder keeps phase in [0, period) even for negative seconds, which
            // % would not. At 20 BPM the period is 3 s, so 6.13 s gives phase 0.13: the first
            // pulse is at its peak (1) and the second is 0.
            double phase = seconds - Math.Floor(seconds / period) * period;
            double firstLevel = Pulse(phase, HeartbeatFirstPeak, HeartbeatRise, HeartbeatFall);
            double secondLevel = HeartbeatSecondStrength *
                                 Pulse(phase, HeartbeatSecondPeak, HeartbeatRise, HeartbeatSecondFall);
            // Max rather than sum keeps the level within 0..1 where the two pulses overlap.
            return Math.Max(firstLevel, secondLevel);
        }

        // Raised-cosine pulse: rises from nothing to the peak over `rise` seconds (before it)
        // and falls back to nothing over `fall` seconds (after it).
        private static double Pulse(double phase, double peak, double rise, double fall)
        {
            double d = phase - peak;
            // Outside the window the level is 0. At both window edges the cosine gives 0 too, so
            // the pulse is continuous.
            if (d <= -rise || d >= fall) return 0;
            double span = d < 0 ? rise : fall;
            return 0.5 * (1 + Math.Cos(Math.PI * d / span));
        }

        /// <summary>
        /// Each channel is interpolated separately with t clamped to 0..1: from 0 to 0xFF0000 at t
        /// = 0.5 gives 0x800000.
        /// </summary>
        internal static uint Blend(uint from, uint to, double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            uint Lerp(int shift)
            {
                double a = (from >> shift) & 0xFF, b = (to >> shift) & 0xFF;
                return (uint)Math.Round(a + (b - a) * t) << shift;
            }
            return Lerp(16) | Lerp(8) | Lerp(0);
        }

        /// <summary>
        /// Each channel is multiplied by the clamped level and rounded; the low 24 bits of the
        /// result hold the color.
        /// </summary>
        internal static uint Scale(uint rgb, double level)
        {
            level = Math.Max(0, Math.Min(1, level));
            uint r = (uint)Math.Round(((rgb >> 16) & 0xFF) * level);
            uint g = (uint)Math.Round(((rgb >> 8) & 0xFF) * level);
            uint b = (uint)Math.Round((rgb & 0xFF) * level);
            return (r << 16) | (g << 8) | b;
        }
    }
}
