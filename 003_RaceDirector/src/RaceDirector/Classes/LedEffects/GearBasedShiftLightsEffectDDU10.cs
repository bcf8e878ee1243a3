/*
 * Turns the current simulator snapshot into a set of lit LED indices and colours on each Update
 * call. Update first refreshes a per-instance cache keyed by car id through
 * CarShiftPointDatabaseDDU10. When a car profile was found, BuildLedsFromCarData draws redline
 * blinking, a solid redline colour or the per-gear pattern. Otherwise, if the fallback profile is
 * enabled, CalculateLedsFromPercentage decides how many leading entries of TargetColours to light.
 * The blink timer fields persist between calls, so Update must be called repeatedly to animate the
 * redline, and the first instance constructed starts one background database update check for the
 * class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using Newtonsoft.Json;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// Gear-based shift lights for DDU10.
    /// Uses local CarShiftPointDatabaseDDU10.
    /// </summary>
    public class GearBasedShiftLightsEffectDDU10 : LedEffect
    {
        public override string EffectName => "Car-Based Shift Lights (DDU10)";

        /// <summary>
        /// Fallback lighting scales the RPM percentage from this lower bound up to
        /// FallbackMaxPercent across all TargetColours entries; both bounds are saved in the JSON
        /// settings.
        /// </summary>
        [JsonProperty] public double FallbackMinPercent { get; set; } = 76.0;
        [JsonProperty] public double FallbackMaxPercent { get; set; } = 95.0;
        [JsonProperty] public bool UseFallbackProfile { get; set; } = true;

        /// <summary>
        /// Car id the cache was last filled for; it starts null, so a null car id from the sim
        /// never triggers a lookup.
        /// </summary>
        private string _cachedCarId = null;
        private CarShiftDataV2 _cachedCarData = null;
        private bool _usingFallback = true;
        /// <summary>
        /// Static, so only the first instance of this class in the process starts the update check,
        /// not one per effect.
        /// </summary>
        private static bool _updateCheckTriggered = false;

        // Blink state tracking
        private DateTime _blinkStartTime = DateTime.MinValue;
        /// <summary>
        /// Blink phase from the last redline frame; it is recomputed from the elapsed time on every
        /// blinking frame.
        /// </summary>
        private bool _blinkOn = true;

        public GearBasedShiftLightsEffectDDU10()
        {
            Binding = "[dd.RPM]";
            Expression = LedBindings.EvaluateExpression(Binding);
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();

            if (!_updateCheckTriggered)
            {
                _updateCheckTriggered = true;
                _ = CarShiftPointDatabaseDDU10.CheckForUpdatesAsync();
            }
        }

        /// <summary>
        /// Runs the parameterless constructor first, so the binding and the one-time update check
        /// are set up before the colours and fallback range are replaced.
        /// </summary>
        public GearBasedShiftLightsEffectDDU10(
            ObservableCollection<KeyValuePair<int, Color>> targetColours,
            double fallbackMin = 76.0,
            double fallbackMax = 95.0)
            : this()
        {
            TargetColours = targetColours;
            FallbackMinPercent = fallbackMin;
            FallbackMaxPercent = fallbackMax;
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            var result = new ObservableCollection<KeyValuePair<int, Color>>();

            var simData = SimConnectorManager.SimDataStruct;
            float currentRpm = simData.RPM;
            int currentGear = ParseGear(simData.gear);
            string currentCarId = simData.carId;

            UpdateCarDataCache(currentCarId);

            // Both fields are set together in UpdateCarDataCache, so a found profile always takes
            // priority over the fallback.
            if (_cachedCarData != null && !_usingFallback) return BuildLedsFromCarData(currentRpm, currentGear);

            if (!UseFallbackProfile) return result;

            // With no car profile and the fallback on, the first n TargetColours entries are lit
            // in collection order.
            int n = CalculateLedsFromPercentage(simData.rpmPercentage);
            if (TargetColours == null || TargetColours.Count == 0) return result;

            return new ObservableCollection<KeyValuePair<int, Color>>(
                TargetColours
                    .Select((x, i) => new KeyValuePair<int, Color>(x.Key, x.Value))
                    .Where((x, i) => i < n)
                    .ToList());
        }

        private void UpdateCarDataCache(string carId)
        {
            // A lookup happens only when the car id changes; a failed lookup is not retried until
            // another car id arrives.
            if (carId == _cachedCarId) return;

            _cachedCarId = carId;
            _cachedCarData = null;
            _usingFallback = true;

            if (CarShiftPointDatabaseDDU10.TryGetCarDataV2(carId, out var carData))
            {
                _cachedCarData = carData;
                _usingFallback = false;
            }
        }

        private ObservableCollection<KeyValuePair<int, Color>> BuildLedsFromCarData(float currentRpm, int currentGear)
        {
            var result = new ObservableCollection<KeyValuePair<int, Color>>();
            if (_cachedCarData == null) return result;

            // A RedlineActivateRpm of zero or less turns the redline zone off entirely.
            bool inRedlineZone = _cachedCarData.RedlineActivateRpm > 0 && currentRpm >= _cachedCarData.RedlineActivateRpm;

            if (inRedlineZone && _cachedCarData.RedlineBlinkMs > 0)
            {
                if (_blinkStartTime == DateTime.MinValue)
                {
                    _blinkStartTime = DateTime.Now;
                    _blinkOn = true;
                }

                double elapsedMs = (DateTime.Now - _blinkStartTime).TotalMilliseconds;
                // The cycle is twice RedlineBlinkMs, on for the first half and off for the second.
                // With 100 ms, 250 ms elapsed gives 50 (on) and 330 ms gives 130 (off).
                _blinkOn = (elapsedMs % (_cachedCarData.RedlineBlinkMs * 2)) < _cachedCarData.RedlineBlinkMs;

                if (!_blinkOn)
                {
                    // An all-zero RedlineColor2 means there is no alternate colour, so the off
                    // phase returns no LEDs.
                    bool isConfirmEmpty = _cachedCarData.RedlineColor2.Item1 == 0 && _cachedCarData.RedlineColor2.Item2 == 0 && _cachedCarData.RedlineColor2.Item3 == 0;
                    if (!isConfirmEmpty)
                    {
                        var confirmColor = Color.FromRgb(_cachedCarData.RedlineColor2.Item1, _cachedCarData.RedlineColor2.Item2, _cachedCarData.RedlineColor2.Item3);
                        for (int i = 0; i < _cachedCarData.LedCount; i++)
                            result.Add(new KeyValuePair<int, Color>(_cachedCarData.StartLed + i, confirmColor));
                        return result;
                    }
                    return result;
                }
            }
            else if (!inRedlineZone) _blinkStartTime = DateTime.MinValue;

            // During the on phase, or with blinking disabled, RedlinePatternBlink chooses between
            // every LED in RedlineColor and the normal gear pattern below.
            if (inRedlineZone && !_cachedCarData.RedlinePatternBlink)
            {
                var redlineColor = Color.FromRgb(_cachedCarData.RedlineColor.Item1, _cachedCarData.RedlineColor.Item2, _cachedCarData.RedlineColor.Item3);
                for (int i = 0; i < _cachedCarData.LedCount; i++)
                    result.Add(new KeyValuePair<int, Color>(_cachedCarData.StartLed + i, redlineColor));
                return result;
            }

            // The gear comes from ParseGear, so neutral, reverse and unreadable gears are all
            // looked up as gear 0.
            var ledState = _cachedCarData.GetLedStateForRpm(currentRpm, currentGear);
            if (ledState == null) return result;

            for (int i = 0; i < ledState.Leds.Count && i < _cachedCarData.LedCount; i++)
            {
                var color = ledState.Leds[i];
                // Black entries are left out, so the result lists only lit LEDs, numbered from
                // StartLed; the loop also stops at LedCount even if the pattern is longer.
                if (color.Item1 == 0 && color.Item2 == 0 && color.Item3 == 0) continue;
                result.Add(new KeyValuePair<int, Color>(_cachedCarData.StartLed + i, Color.FromRgb(color.Item1, color.Item2, color.Item3)));
            }

            return result;
        }

        private int CalculateLedsFromPercentage(float rpmPercentage)
        {
            double clamped = Math.Max(FallbackMinPercent, Math.Min(rpmPercentage, FallbackMaxPercent));
            if (FallbackMaxPercent <= FallbackMinPercent) return 0;
            // Example with a range of 76 to 95 and 10 colours: 85.5 percent gives 9.5 / 19 = 0.5,
            // so 5 LEDs; anything at or above 95 lights all 10, and anything at or below 76 lights
            // none.
            return (int)(((clamped - FallbackMinPercent) / (FallbackMaxPercent - FallbackMinPercent)) * TargetColours.Count);
        }

        private static int ParseGear(string gearString)
        {
            if (string.IsNullOrEmpty(gearString) || gearString == "N" || gearString == "R") return 0;
            return int.TryParse(gearString, out int gear) ? gear : 0;
        }

        /// <summary>
        /// True whenever no car profile is loaded, even when UseFallbackProfile is off and Update
        /// returns nothing.
        /// </summary>
        public bool IsUsingFallback => _usingFallback;
        public string CurrentCarId => _cachedCarId;
    }
}
