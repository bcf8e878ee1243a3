using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace RaceDirector.Classes.LedEffects
{
    // P963 variant: 10 LEDs starting at LED 15 (no manual configuration)
    public class GearBasedShiftLightsEffectP963 : LedEffect
    {
        // P963 device configuration constants
        private const int P963StartLed = 15;
        private const int P963LedCount = 10;

        // Cache for current car data
        private string _cachedCarId;
        private CarShiftDataV2 _cachedCarData;
        /// <summary>
        /// Static, so the shift-point update check starts at most once per process, not once per
        /// deserialized effect.
        /// </summary>
        private static bool _updateCheckTriggered = false;

        public override string EffectName => "Car-Based Shift Lights (P963)";

        [JsonProperty]
        public double FallbackMinPercent { get; set; } = 76.0;

        [JsonProperty]
        public double FallbackMaxPercent { get; set; } = 95.0;

        [JsonProperty]
        public int DefaultRpmRange { get; set; } = 2000;

        [JsonProperty]
        public bool UseFallbackProfile { get; set; } = true;

        // Track fallback state
        private bool _usingFallback = true;

        // Blink timing for redline
        private DateTime _blinkStartTime = DateTime.MinValue;
        private bool _blinkOn = true;

        // Parameterless constructor for JsonConvert.DeserializeObject
        public GearBasedShiftLightsEffectP963()
        {
            Binding = "[dd.RPM]";
            Expression = LedBindings.EvaluateExpression(Binding);
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();

            // Trigger update check once (runs in background, doesn't block)
            if (!_updateCheckTriggered)
            {
                _updateCheckTriggered = true;
                // The task is discarded so the constructor never waits; TriggerUpdateCheck logs
                // its own failures, so none escape here.
                _ = TriggerUpdateCheck();
            }
        }

        // Constructor for manual instantiation
        public GearBasedShiftLightsEffectP963(ObservableCollection<KeyValuePair<int, Color>> targetColours,
            double fallbackMin = 76.0, double fallbackMax = 95.0, int defaultRpmRange = 2000)
            : this()
        {
            TargetColours = targetColours;
            FallbackMinPercent = fallbackMin;
            FallbackMaxPercent = fallbackMax;
            DefaultRpmRange = defaultRpmRange;
        }

        private static async System.Threading.Tasks.Task TriggerUpdateCheck()
        {
            try
            {
                await CarShiftPointDatabase.CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                Logging.Warn($"GearBasedShiftLightsEffectP963: Update check failed: {ex.Message}");
            }
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            var toRet = new ObservableCollection<KeyValuePair<int, Color>>();

            // Read the current telemetry
            var data = SimConnectorManager.SimDataStruct;
            float currentRpm = data.RPM;
            int currentGear = ParseGear(data.gear);
            string carId = data.carId;

            // Update cache if car changed
            UpdateCarDataCache(carId);

            // Try to use car-specific data first
            if (_cachedCarData != null && !_usingFallback)
            {
                // The car-data path ignores TargetColours and the fallback percentages.
                return BuildLedsFromCarData(currentRpm, currentGear);
            }

            // Fall back to simple percentage-based approach if enabled
            if (!UseFallbackProfile)
            {
                return toRet; // No data, no fallback - show nothing
            }

            // Use fallback behavior - calculate leds from percentage
            int fallbackLedsToLight = CalculateLedsFromPercentage(data.rpmPercentage);

            if (TargetColours == null || TargetColours.Count == 0)
                return toRet;

            // Get the colours that should be applied to the shift lights
            return new ObservableCollection<KeyValuePair<int, Color>>(TargetColours
                .Select((x, index) => new KeyValuePair<int, Color>(x.Key, x.Value))
                .Where((x, index) => index < fallbackLedsToLight));
        }

        private void UpdateCarDataCache(string carId)
        {
            // The cache is rebuilt only when the car changes. Because _cachedCarId starts null, a
            // null carId on the first tick returns here and leaves the fallback active.
            if (carId == _cachedCarId)
                return;

            _cachedCarId = carId;
            _cachedCarData = null;
            // Reset before the lookup, so a car with no database entry ends up on the fallback
            // instead of keeping the previous car's data.
            _usingFallback = true;

            // Try to get car data from the shift point database
            if (CarShiftPointDatabase.TryGetCarDataV2(carId, out var carData))
            {
                _cachedCarData = carData;
                _usingFallback = false;
            }
        }

        private ObservableCollection<KeyValuePair<int, Color>> BuildLedsFromCarData(float currentRpm, int currentGear)
        {
            var result = new ObservableCollection<KeyValuePair<int, Color>>();

            if (_cachedCarData == null)
                return result;

            // P963: always 10 LEDs starting at LED 15

            // Calculate redline timing first
            bool isRedlineActive = _cachedCarData.RedlineActivateRpm > 0 && currentRpm >= _cachedCarData.RedlineActivateRpm;
            bool blinkOn = false;

            if (isRedlineActive && _cachedCarData.RedlineBlinkMs > 0)
            {
                // The blink is anchored at the first tick over the redline, so each redline entry
                // starts in the on phase.
                if (_blinkStartTime == DateTime.MinValue)
                {
                    _blinkStartTime = DateTime.Now;
                    _blinkOn = true;
                }

                // Example: RedlineBlinkMs 100 gives a 200 ms cycle; at 250 ms elapsed the position
                // is 50, which falls in the on phase.
                double elapsedMs = (DateTime.Now - _blinkStartTime).TotalMilliseconds;
                int cycleMs = _cachedCarData.RedlineBlinkMs * 2; // On + off
                double cyclePosition = elapsedMs % cycleMs;

                blinkOn = cyclePosition < _cachedCarData.RedlineBlinkMs;
                _blinkOn = blinkOn;

                if (!blinkOn)
                {
                    // Blink off phase - apply Color2 (blink off color)
                    // P963: apply to all 10 LEDs for redline flash effect
                    bool hasColor2 = _cachedCarData.RedlineColor2.r != 0 ||
                                    _cachedCarData.RedlineColor2.g != 0 ||
                                    _cachedCarData.RedlineColor2.b != 0;

                    // An all-zero Color2 means no blink-off colour. The empty result then leaves
                    // the LEDs dark during the off phase.
                    if (hasColor2)
                    {
                        Color blinkOffColor = Color.FromRgb(
                            _cachedCarData.RedlineColor2.r,
                            _cachedCarData.RedlineColor2.g,
                            _cachedCarData.RedlineColor2.b);

                        for (int i = 0; i < P963LedCount; i++)
                        {
                            result.Add(new KeyValuePair<int, Color>(P963StartLed + i, blinkOffColor));
                        }
                        return result;
                    }
                    else
                    {
                        // No blink-off color - don't apply anything
                        return result;
                    }
                }
            }
            else if (!isRedlineActive)
            {
                // The anchor is cleared only below the redline. Staying over it with
                // RedlineBlinkMs 0 keeps the old anchor.
                _blinkStartTime = DateTime.MinValue;
            }

            // Check for constant color redline (when ACT > 0 and not blinking)
            if (isRedlineActive)
            {
                // For P963: apply redline color to all 10 LEDs when ACT is set and blink is off
                if (!_cachedCarData.RedlinePatternBlink)
                {
                    // This colour is used only when RedlinePatternBlink is false, and it covers
                    // all ten LEDs even in the blink-on phase. With it true, the on phase falls
                    // through to the normal RPM pattern.
                    Color redlineColor = Color.FromRgb(
                        _cachedCarData.RedlineColor.r,
                        _cachedCarData.RedlineColor.g,
                        _cachedCarData.RedlineColor.b);

                    for (int i = 0; i < P963LedCount; i++)
                    {
                        result.Add(new KeyValuePair<int, Color>(P963StartLed + i, redlineColor));
                    }
                    return result;
                }
            }

            // Normal RPM-based coloring
            var ledState = _cachedCarData.GetLedStateForRpm(currentRpm, currentGear);

            if (ledState == null)
                return result;

            // Map LED array to colors - [0,0,0] entries are left out
            for (int i = 0; i < ledState.Leds.Count && i < P963LedCount; i++)
            {
                var (r, g, b) = ledState.Leds[i];
                // Black entries get no pair, so those LEDs receive nothing. Any states past the
                // tenth are ignored.
                if (r == 0 && g == 0 && b == 0)
                    continue;
                result.Add(new KeyValuePair<int, Color>(P963StartLed + i, Color.FromRgb(r, g, b)));
            }

            return result;
        }

        private int CalculateLedsFromPercentage(float rpmPercentage)
        {
            // This method is kept for fallback behavior
            double clampedPercentage = Math.Max(FallbackMinPercent, Math.Min(rpmPercentage, FallbackMaxPercent));

            // This check prevents division by zero when the bounds are equal or reversed.
            if (FallbackMaxPercent <= FallbackMinPercent)
                return 0;

            // Example: with min 76 and max 95, 85.5 % gives 0.5, so 10 colours light 5 LEDs.
            double proportion = (clampedPercentage - FallbackMinPercent) / (FallbackMaxPercent - FallbackMinPercent);
            // Truncation means the full count is reached only at FallbackMaxPercent.
            return (int)(proportion * TargetColours.Count);
        }

        private static int ParseGear(string gearString)
        {
            if (string.IsNullOrEmpty(gearString))
                return 0;

            // Neutral and reverse both count as gear 0, the same as an unparsable value.
            if (gearString == "N" || gearString == "R")
                return 0;

            if (int.TryParse(gearString, out int gear))
                return gear;

            return 0;
        }

        // Public property to check if using fallback
        [JsonIgnore]
        public bool UsingFallback => _usingFallback;

        // Public property to get current car ID
        [JsonIgnore]
        public string CurrentCarId => _cachedCarId;
    }
}
