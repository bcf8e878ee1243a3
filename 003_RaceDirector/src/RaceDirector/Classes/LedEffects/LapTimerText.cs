using System;
using System.Globalization;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// One value the lap timer shows: what it is and its number of seconds.
    /// </summary>
    internal readonly struct LapTimerDisplay
    {
        public LapTimerDisplay(LapTimerDisplayKind kind, double value)
        {
            Kind = kind;
            Value = value;
        }

        public LapTimerDisplayKind Kind { get; }

        public double Value { get; }
    }

    /// <summary>
    /// The lap timer's text: times as m:ss.ff (ss.ff under a minute), deltas signed with two decimals.
    /// </summary>
    internal static class LapTimerText
    {
        public static string FormatTime(double seconds)
        {
            if (double.IsNaN(seconds) || seconds < 0) seconds = 0;

            // Rounded to hundredths first, so 59.999 reads 1:00.00 and not 0:60.00.
            long hundredths = (long)Math.Round(seconds * 100, MidpointRounding.AwayFromZero);
            long minutes = hundredths / 6000;
            double rest = (hundredths % 6000) / 100d;
            return minutes > 0
                ? minutes.ToString(CultureInfo.InvariantCulture) + ":" + rest.ToString("00.00", CultureInfo.InvariantCulture)
                : rest.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string Format(LapTimerDisplay display)
        {
            if (display.Kind != LapTimerDisplayKind.Delta) return FormatTime(display.Value);

            double delta = double.IsNaN(display.Value) ? 0 : display.Value;
            return (delta < 0 ? "-" : "+") + Math.Abs(delta).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
