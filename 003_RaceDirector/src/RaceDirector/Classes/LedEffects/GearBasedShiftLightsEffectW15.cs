// Classes/LEDEffects/GearBasedShiftLightsEffectW15.cs
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Newtonsoft.Json;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// Gear-based shift lights for W15.
    /// Uses car-specific shift point data from CarShiftPointDatabaseW15.
    /// Falls back to percentage-based approach if car data isn't available.
    /// </summary>
    public class GearBasedShiftLightsEffectW15 : LedEffect
    {
        public override string EffectName => "Car-Based Shift Lights (W15)";

        // Fallback settings (same as GearBasedShiftLightsEffect)
        [JsonProperty] public double FallbackMinPercent { get; set; } = 76.0;
        /// <summary>
        /// Upper end of the fallback span; RPM percentages at or above it light every TargetColours
        /// entry.
        /// </summary>
        [JsonProperty] public double FallbackMaxPercent { get; set; } = 95.0;
        [JsonProperty] public bool UseFallbackProfile { get; set; } = true;

        // Cached state
        private string _cachedCarId = null;
        /// <summary>
        /// Profile found for the current car, or null; it drives the choice between the car-based
        /// and fallback display in Update.
        /// </summary>
        private CarShiftDataV2 _cachedCarData = null;
        private bool _usingFallback = true;
        /// <summary>
        /// Static per class, so the update check in the constructor runs only for the first
        /// instance created.
        /// </summary>
        private static bool _updateCheckTriggered = false;

        // Blink state tracking
        private DateTime _blinkStartTime = DateTime.MinValue;
        /// <summary>
        /// Paired with _blinkStartTime, which stays DateTime.MinValue whenever the RPM is below the
        /// redline activation point.
        /// </summary>
        private bool _blinkOn = true;

        /// <summary>
        /// Binds the effect to the sim RPM and starts with an empty colour list, so the fallback
        /// shows nothing until colours are set.
        /// </summary>
        public GearBasedShiftLightsEffectW15()
        {
            Binding = "[dd.RPM]";
            Expression = LedBindings.EvaluateExpression(Binding);
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();

            // Trigger background update check on startup (only once)
            if (!_updateCheckTriggered)
            {
                _updateCheckTriggered = true;
                // Fire-and-forget: the constructor does not wait, and failures are caught and
                // logged inside TriggerUpdateCheck rather than left in the discarded task.
                _ = TriggerUpdateCheck();
            }
        }

        /// <summary>
        /// Chains to the parameterless constructor, then replaces the colours and the fallback span
        /// with the given values.
        /// </summary>
        public GearBasedShiftLightsEffectW15(
            ObservableCollection<KeyValuePair<int, Color>> targetColours,
            double fallbackMin = 76.0,
            double fallbackMax = 95.0)
            : this()
        {
            TargetColours = targetColours;
            FallbackMinPercent = fallbackMin;
            FallbackMaxPercent = fallbackMax;
        }

        /// <summary>
        /// Wraps the database update check so that any exception it raises is caught and logged as
        /// a warning, instead of ending the task in a faulted state.
        /// </summary>
        private static async Task TriggerUpdateCheck()
        {
            try
            {
                await CarShiftPointDatabaseW15.CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the effect keeps working because the constructor
                // never awaited this task.
                Logging.Warn($"GearBasedShiftLightsEffectW15: Update check failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Called per frame; it builds a fresh collection each time from the current sim snapshot,
        /// choosing the car profile when one is cached and the percentage fallback otherwise.
        /// </summary>
        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            var result = new ObservableCollection<KeyValuePair<int, Color>>();

            var simData = SimConnectorManager.SimDataStruct;
            float currentRpm = simData.RPM;
            int currentGear = ParseGear(simData.gear);
            string currentCarId = simData.carId;

            // Update car data cache if car changed
            UpdateCarDataCache(currentCarId);

            // If we have car data, use it
            if (_cachedCarData != null && !_usingFallback)
            {
                // Takes priority over the fallback settings whenever a profile was found for this
                // car.
                return BuildLedsFromCarData(currentRpm, currentGear);
            }

            // Fallback to percentage-based approach
            if (!UseFallbackProfile)
            {
                return result;
            }

            // Number of leading TargetColours entries to light, between 0 and TargetColours.Count.
            int fallbackLedsToLight = CalculateLedsFromPercentage(simData.rpmPercentage);

            if (TargetColours == null || TargetColours.Count == 0)
            {
                return result;
            }

            // Keeps entries with an index below fallbackLedsToLight, so with 10 colours and a
            // count of 3, the first three keys in collection order are lit.
            return new ObservableCollection<KeyValuePair<int, Color>>(
                TargetColours
                    .Select((x, index) => new KeyValuePair<int, Color>(x.Key, x.Value))
                    .Where((x, index) => index < fallbackLedsToLight)
                    .ToList()
            );
        }

        private void UpdateCarDataCache(string carId)
        {
            // Compared on each frame so the database is looked up only on a car change; after a
            // failed lookup the effect stays on the fallback until the id changes.
            if (carId == _cachedCarId)
            {
                return; // No change, keep cached data
            }

            // Cleared first, so no data from the previous car survives a failed lookup.
            _cachedCarId = carId;
            _cachedCarData = null;
            _usingFallback = true;

            if (CarShiftPointDatabaseW15.TryGetCarDataV2(carId, out var carData))
            {
                _cachedCarData = carData;
                _usingFallback = false;
            }
        }

        /// <summary>
        /// Build LED pattern using car-specific thresholds from database.
        /// Supports redline flash effects for critical rev warnings.
        /// </summary>
        private ObservableCollection<KeyValuePair<int, Color>> BuildLedsFromCarData(float currentRpm, int currentGear)
        {
            var result = new ObservableCollection<KeyValuePair<int, Color>>();

            if (_cachedCarData == null)
                return result;

            // Check for redline flash effect
            bool inRedlineZone = _cachedCarData.RedlineActivateRpm > 0 && currentRpm >= _cachedCarData.RedlineActivateRpm;

            // The blink logic runs only in the redline zone with a positive RedlineBlinkMs;
            // otherwise the zone skips straight to the solid colour or the pattern.
            if (inRedlineZone && _cachedCarData.RedlineBlinkMs > 0)
            {
                // Track blink state
                if (_blinkStartTime == DateTime.MinValue)
                {
                    _blinkStartTime = DateTime.Now;
                    _blinkOn = true;
                }

                double elapsedMs = (DateTime.Now - _blinkStartTime).TotalMilliseconds;
                // One full cycle is an on phase and an off phase of RedlineBlinkMs each.
                int totalCycleMs = _cachedCarData.RedlineBlinkMs * 2;
                double cyclePosition = elapsedMs % totalCycleMs;
                // Example: a RedlineBlinkMs of 120 gives a 240 ms cycle; at 500 ms elapsed the
                // position is 20, which is on, and at 600 ms it is 120, which is off.
                _blinkOn = cyclePosition < _cachedCarData.RedlineBlinkMs;

                // During "off" phase of blink, show confirm color or nothing
                if (!_blinkOn)
                {
                    // An all-zero RedlineColor2 is treated as no colour.
                    var isConfirmEmpty = _cachedCarData.RedlineColor2.Item1 == 0 &&
                                         _cachedCarData.RedlineColor2.Item2 == 0 &&
                                         _cachedCarData.RedlineColor2.Item3 == 0;
                    if (!isConfirmEmpty)
                    {
                        // Show confirm color during off phase
                        var confirmColor = Color.FromRgb(
                            _cachedCarData.RedlineColor2.Item1,
                            _cachedCarData.RedlineColor2.Item2,
                            _cachedCarData.RedlineColor2.Item3);

                        // Every LED from StartLed to StartLed + LedCount − 1 gets the same colour.
                        for (int i = 0; i < _cachedCarData.LedCount; i++)
                        {
                            result.Add(new KeyValuePair<int, Color>(_cachedCarData.StartLed + i, confirmColor));
                        }
                        return result;
                    }
                    else
                    {
                        // No confirm color, show black (all off)
                        return result;
                    }
                }
            }
            else if (!inRedlineZone)
            {
                // Reset blink state when leaving redline zone
                _blinkStartTime = DateTime.MinValue;
            }

            // Reached in the on phase or with blinking off. When RedlinePatternBlink is false, all
            // LEDs are filled with RedlineColor; when it is true, the code falls through to the
            // gear pattern, which then alternates with the off phase.
            if (inRedlineZone && !_cachedCarData.RedlinePatternBlink)
            {
                // Solid color mode: all LEDs same color as redline threshold
                var redlineColor = Color.FromRgb(
                    _cachedCarData.RedlineColor.Item1,
                    _cachedCarData.RedlineColor.Item2,
                    _cachedCarData.RedlineColor.Item3);

                for (int i = 0; i < _cachedCarData.LedCount; i++)
                {
                    result.Add(new KeyValuePair<int, Color>(_cachedCarData.StartLed + i, redlineColor));
                }
                return result;
            }

            // Normal gear-based display (also used during redline pattern blink)
            var ledState = _cachedCarData.GetLedStateForRpm(currentRpm, currentGear);

            // No state from the profile means a dark frame.
            if (ledState == null)
                return result;

            // Stops at whichever is shorter, the state's colour list or LedCount, so extra pattern
            // entries are ignored.
            for (int i = 0; i < ledState.Leds.Count && i < _cachedCarData.LedCount; i++)
            {
                var color = ledState.Leds[i];

                // Skip black LEDs (off)
                if (color.Item1 == 0 && color.Item2 == 0 && color.Item3 == 0)
                    continue;

                result.Add(new KeyValuePair<int, Color>(
                    _cachedCarData.StartLed + i,
                    Color.FromRgb(color.Item1, color.Item2, color.Item3)
                ));
            }

            return result;
        }

        /// <summary>
        /// Maps the sim's RPM percentage onto a count of TargetColours entries, using the fallback
        /// span.
        /// </summary>
        private int CalculateLedsFromPercentage(float rpmPercentage)
        {
            // Same logic as the base GearBasedShiftLightsEffect
            double clampedPercent = Math.Max(FallbackMinPercent, Math.Min(rpmPercentage, FallbackMaxPercent));

            // A zero span would divide by zero and an inverted span would reverse the scale, so
            // either case lights nothing.
            if (FallbackMaxPercent <= FallbackMinPercent)
                return 0;

            // The clamp above keeps this between 0 and 1: a span of 76 to 95 with 85.5 percent
            // gives 0.5.
            double normalizedPosition = (clampedPercent - FallbackMinPercent) / (FallbackMaxPercent - FallbackMinPercent);
            // Truncating cast: 0.5 of 12 colours lights 6, and only a full 1.0, at or above the
            // maximum, lights every entry.
            return (int)(normalizedPosition * TargetColours.Count);
        }

        private static int ParseGear(string gearString)
        {
            // Neutral, reverse, null and empty gear strings all map to gear 0.
            if (string.IsNullOrEmpty(gearString) || gearString == "N" || gearString == "R")
                return 0;

            if (int.TryParse(gearString, out int gear))
                return gear;

            // Non-numeric gear text also ends up as gear 0 for the profile lookup.
            return 0;
        }

        /// <summary>
        /// Returns whether the effect is currently using fallback (percentage-based) or car-specific data.
        /// </summary>
        public bool IsUsingFallback => _usingFallback;

        /// <summary>
        /// Returns the current car ID being used.
        /// </summary>
        public string CurrentCarId => _cachedCarId;
    }
}
