/*
 * Drives a strip of shift-light LEDs from live sim telemetry and returns the colour for each LED
 * on every Update call. Update reads RPM, gear and car id from SimConnectorManager.SimDataStruct
 * and refreshes a per-car profile cache only when the car id changes. With a profile it renders
 * the redline (solid or blinking) or a per-RPM/gear LED state. Without one it lights a leading
 * slice of TargetColours in proportion to the RPM percentage between two bounds. Blink timing
 * lives in instance fields across calls, and a static flag shares one background database update
 * check between all instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RaceDirector.Classes.LedEffects
{
    public class GearBasedShiftLightsEffectGTSL_Pro : LedEffect
    {
        public override string EffectName => "Car-Based Shift Lights (GTSL Pro)";

        // Optional percentage-based fallback for unknown cars
        [JsonProperty] public double FallbackMinPercent { get; set; } = 76.0;
        [JsonProperty] public double FallbackMaxPercent { get; set; } = 95.0;
        [JsonProperty] public bool UseFallbackProfile { get; set; } = true;

        /// <summary>
        /// Starts true so IsUsingFallback reports fallback before the first lookup; it is cleared
        /// only when the database returns data for the current car.
        /// </summary>
        private bool _usingFallback = true;
        /// <summary>
        /// Starts null, so if the first car id is also null the cache check treats it as unchanged
        /// and no lookup is made.
        /// </summary>
        private string _cachedCarId;
        private CarShiftDataV2 _cachedCarData;
        
        /// <summary>
        /// MinValue means no blink cycle is running; it is reset whenever RPM drops below redline,
        /// so each redline entry begins in the on phase.
        /// </summary>
        private DateTime _blinkStartTime = DateTime.MinValue;
        private bool _blinkOn = true;

        // Static flag to track if we've checked for updates this session
        private static bool _updateCheckTriggered = false;

        public GearBasedShiftLightsEffectGTSL_Pro()
        {
            Binding = "[dd.RPM]";
            Expression = LedBindings.EvaluateExpression(Binding);
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
            
            // Trigger background update check on first construction
            if (!_updateCheckTriggered)
            {
                // The flag is set before the task starts, so later constructions skip the check;
                // the task is discarded and runs in the background.
                _updateCheckTriggered = true;
                _ = TriggerUpdateCheck();
            }
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the RPM binding and the one-time
        /// update check happen before the colours and fallback bounds are overwritten.
        /// </summary>
        public GearBasedShiftLightsEffectGTSL_Pro(
            ObservableCollection<KeyValuePair<int, Color>> targetColours,
            double fallbackMin = 76, double fallbackMax = 95) : this()
        {
            TargetColours = targetColours;
            FallbackMinPercent = fallbackMin;
            FallbackMaxPercent = fallbackMax;
        }

        private static async Task TriggerUpdateCheck()
        {
            // The task is discarded by its caller, so a failed check is caught here and only
            // logged as a warning.
            try
            {
                await CarShiftPointDatabaseGTSL_Pro.CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                Logging.Warn($"GearBasedShiftLightsEffectGTSL_Pro: Update check failed: {ex.Message}", "C:\\Users\\Lorronia\\RiderProjects\\RD\\RaceDirector\\Classes\\LEDEffects\\GearBasedShiftLightsEffectGTSL_Pro.cs");
            }
        }

        /// <summary>
        /// Returns only the LEDs to light as index/colour pairs; an empty collection means nothing
        /// is lit.
        /// </summary>
        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            var ledsToLight = new ObservableCollection<KeyValuePair<int, Color>>();
            var data = SimConnectorManager.SimDataStruct;
            float currentRpm = data.RPM;
            int currentGear = ParseGear(data.gear);
            string carId = data.carId;

            // Must run before the branch below, because it sets both _cachedCarData and
            // _usingFallback for the current car.
            UpdateCarDataCache(carId);

            // If we have car-specific data from the new detailed profile, use it
            if (_cachedCarData != null && !_usingFallback)
            {
                return BuildLedsFromCarData(currentRpm, currentGear);
            }

            // Fallback mode: use percentage-based calculation
            if (!UseFallbackProfile)
            {
                return ledsToLight;
            }

            // Computed from the sim's percentage value, not from raw RPM, so the fallback ignores
            // per-car RPM limits.
            int fallbackLedsToLight = CalculateLedsFromPercentage(data.rpmPercentage);

            if (TargetColours == null || TargetColours.Count == 0)
            {
                return ledsToLight;
            }

            // Keeps TargetColours in list order and takes the first N entries with their own keys;
            // with 8 colours and 4 to light, entries 0 to 3 are returned.
            return new ObservableCollection<KeyValuePair<int, Color>>(
                TargetColours.Select((x, index) => new KeyValuePair<int, Color>(x.Key, x.Value))
                    .Where((x, index) => index < fallbackLedsToLight)
                    .ToList());
        }

        private void UpdateCarDataCache(string carId)
        {
            // Returns early when the car is unchanged, so the database is queried once per car
            // change rather than every frame.
            if (carId == _cachedCarId) return;
            
            _cachedCarId = carId;
            _cachedCarData = null;
            _usingFallback = true;

            if (CarShiftPointDatabaseGTSL_Pro.TryGetCarDataV2(carId, out var carData))
            {
                _cachedCarData = carData;
                _usingFallback = false;
            }
        }

        private ObservableCollection<KeyValuePair<int, Color>> BuildLedsFromCarData(float currentRpm, int currentGear)
        {
            var ledsToLight = new ObservableCollection<KeyValuePair<int, Color>>();

            if (_cachedCarData == null) return ledsToLight;

            // Check if we're in redline
            bool inRedline = _cachedCarData.RedlineActivateRpm > 0 && currentRpm >= _cachedCarData.RedlineActivateRpm;

            // Handle redline blink - separate from pattern animation
            if (inRedline && _cachedCarData.RedlineBlinkMs > 0)
            {
                if (_blinkStartTime == DateTime.MinValue)
                {
                    _blinkStartTime = DateTime.Now;
                    _blinkOn = true;
                }

                // With RedlineBlinkMs 100 the cycle is 200 ms; at 250 ms elapsed the position is
                // 50, so the LEDs are on, and at 330 ms it is 130, so they are off.
                var elapsed = (DateTime.Now - _blinkStartTime).TotalMilliseconds;
                var cycleTime = _cachedCarData.RedlineBlinkMs * 2;
                var position = elapsed % cycleTime;
                _blinkOn = position < _cachedCarData.RedlineBlinkMs;

                if (!_blinkOn)
                {
                    // Blink is off - use RedlineColor2 if defined, otherwise OFF
                    bool hasColor2 = _cachedCarData.RedlineColor2.Item1 != 0 || 
                                    _cachedCarData.RedlineColor2.Item2 != 0 || 
                                    _cachedCarData.RedlineColor2.Item3 != 0;
                    
                    if (hasColor2)
                    {
                        var color2 = Color.FromRgb(
                            _cachedCarData.RedlineColor2.Item1,
                            _cachedCarData.RedlineColor2.Item2,
                            _cachedCarData.RedlineColor2.Item3
                        );
                        for (int i = 0; i < _cachedCarData.LedCount; i++)
                        {
                            ledsToLight.Add(new KeyValuePair<int, Color>(
                                _cachedCarData.StartLed + i, color2));
                        }
                        return ledsToLight;
                    }
                    else
                    {
                        // No second color, blink off means nothing
                        return ledsToLight;
                    }
                }
            }
            else if (!inRedline)
            {
                // A redline with RedlineBlinkMs of 0 takes neither branch, so the blink start is
                // left unchanged until RPM leaves redline.
                _blinkStartTime = DateTime.MinValue;
            }

            // If in redline with pattern blink off, use solid redline color
            if (inRedline && !_cachedCarData.RedlinePatternBlink)
            {
                var redlineColor = Color.FromRgb(
                    _cachedCarData.RedlineColor.Item1,
                    _cachedCarData.RedlineColor.Item2,
                    _cachedCarData.RedlineColor.Item3
                );
                for (int i = 0; i < _cachedCarData.LedCount; i++)
                {
                    ledsToLight.Add(new KeyValuePair<int, Color>(
                        _cachedCarData.StartLed + i, redlineColor));
                }
                return ledsToLight;
            }

            // Get LED state for current RPM/gear (normal or transient pattern)
            var ledState = _cachedCarData.GetLedStateForRpm(currentRpm, currentGear);
            if (ledState == null) return ledsToLight;

            // Build overrides from LED state
            for (int i = 0; i < ledState.Leds.Count && i < _cachedCarData.LedCount; i++)
            {
                var color = ledState.Leds[i];
                if (color.Item1 == 0 && color.Item2 == 0 && color.Item3 == 0) continue;

                ledsToLight.Add(new KeyValuePair<int, Color>(
                    _cachedCarData.StartLed + i,
                    Color.FromRgb(color.Item1, color.Item2, color.Item3)
                ));
            }

            return ledsToLight;
        }

        private int CalculateLedsFromPercentage(float rpmPercentage)
        {
            // Clamps to the bounds; with bounds 76 and 95, 8 colours and 85.5 percent, the scale
            // is 0.5 and 4 LEDs light, while 95 or more lights all 8.
            double percent = Math.Max(FallbackMinPercent, Math.Min((double)rpmPercentage, FallbackMaxPercent));
            // Returns 0 when the bounds are equal or reversed, which also avoids dividing by zero
            // or a negative range.
            if (FallbackMaxPercent <= FallbackMinPercent) return 0;
            
            double scale = (percent - FallbackMinPercent) / (FallbackMaxPercent - FallbackMinPercent);
            // The cast truncates, so an LED lights only once its full share of the range is
            // reached.
            return (int)(scale * TargetColours.Count);
        }

        /// <summary>
        /// Neutral, reverse, empty and non-numeric gears all map to 0, so the profile sees reverse
        /// and neutral as the same gear.
        /// </summary>
        private static int ParseGear(string gearString)
        {
            if (string.IsNullOrEmpty(gearString)) return 0;
            if (gearString == "N" || gearString == "R") return 0;
            if (int.TryParse(gearString, out int gear)) return gear;
            return 0;
        }

        /// <summary>Check if currently using percentage fallback (no car data available)</summary>
        public bool IsUsingFallback => _usingFallback;

        /// <summary>Current car ID being used for lookup</summary>
        public string CurrentCarId => _cachedCarId;
    }
}
