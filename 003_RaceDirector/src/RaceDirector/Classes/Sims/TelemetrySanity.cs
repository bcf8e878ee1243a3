/*
 * Range checks for sim telemetry values, called with a sim name, a value label and a limit. A
 * value fails when it is NaN, infinite or larger in magnitude than the limit. Failing calls go to
 * Report, which throttles warnings per sim and label under a lock and counts the rejections it
 * held back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RaceDirector.Classes.Sims
{
    /// <summary>
    /// Gemeinsame Plausibilitaetspruefung fuer Sim-Werte. Werte ausserhalb der
    /// Grenzen werden verworfen und je Wert hoechstens alle 30 Sekunden gemeldet.
    /// </summary>
    internal static class TelemetrySanity
    {
        /// <summary>
        /// Each limit bounds the absolute value, so it applies to both signs; a value equal to the
        /// limit still passes.
        /// </summary>
        internal const float MaxShockVelMs = 15f;
        internal const float MaxDerivedShockVelMs = 1000f;
        internal const float MaxRumblePitchHz = 1000f;
        internal const float MaxShockDeflM = 1f;
        internal const float MaxRoadVibration = 5f;

        private const int ReportIntervalMs = 30_000;
        private static readonly object ReportLock = new object();
        /// <summary>
        /// Both maps are keyed by "sim/what" and are only touched under ReportLock.
        /// </summary>
        private static readonly Dictionary<string, int> LastReportTick = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> RejectedSinceReport = new Dictionary<string, int>();

        internal static bool IsPlausible(float value, float limit)
            => !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= limit;

        internal static bool AllPlausible(float limit, float lf, float lr, float rf, float rr)
            => IsPlausible(lf, limit) && IsPlausible(lr, limit)
            && IsPlausible(rf, limit) && IsPlausible(rr, limit);

        /// <summary>
        /// Prueft vier Werte (LF, LR, RF, RR); unplausible werden gemeldet.
        /// </summary>
        internal static bool ShocksPlausible(string sim, string what, float limit,
            float lf, float lr, float rf, float rr)
        {
            if (AllPlausible(limit, lf, lr, rf, rr)) return true;
            // All four values are logged even when only one of them is out of range.
            Report(sim, what, string.Format(CultureInfo.InvariantCulture,
                "LF={0:G4} LR={1:G4} RF={2:G4} RR={3:G4} (limit {4:G4})",
                lf, lr, rf, rr, limit));
            return false;
        }

        /// <summary>Fuer einen EINZELWERT.</summary>
        internal static bool ValuePlausible(string sim, string what, float limit,
            float value)
        {
            if (IsPlausible(value, limit)) return true;
            Report(sim, what, string.Format(CultureInfo.InvariantCulture,
                "value={0:G4} (limit {1:G4})", value, limit));
            return false;
        }
        private static void Report(string sim, string what, string values)
        {
            string key = sim + "/" + what;
            int now = Environment.TickCount;
            int skippedSince;
            lock (ReportLock)
            {
                // skippedSince includes the current rejection, and a key with no earlier report is
                // logged at once; e.g. a first rejection logs 1, three more within 30 seconds are
                // only counted, and the next one after the interval logs 4.
                RejectedSinceReport.TryGetValue(key, out skippedSince);
                skippedSince++;
                if (LastReportTick.TryGetValue(key, out int last)
                    && unchecked(now - last) < ReportIntervalMs)
                {
                    RejectedSinceReport[key] = skippedSince;
                    return;
                }
                LastReportTick[key] = now;
                RejectedSinceReport[key] = 0;
            }
            // The message is built and logged outside the lock, using the count captured inside
            // it.
            string message = $"ROAD: {sim} {what} out of range: {values} - skipped for " +
                $"the road / rumble effect ({skippedSince} tick(s) since the last report)";
            Logging.Warn(message);
            SoloCommsLog.Log(message);
        }
   }
}
