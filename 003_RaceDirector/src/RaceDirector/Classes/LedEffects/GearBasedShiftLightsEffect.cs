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
    /// Shift lights from the car database: each car's RPM thresholds per gear, LED colours and
    /// redline colour or blink. Cars missing from the database fall back to an RPM-percentage bar
    /// over the target colours.
    /// </summary>
    public class GearBasedShiftLightsEffect : LedEffect
    {
        /// <summary>
        /// The car id the cached car data was looked up for.
        /// </summary>
        private string _cachedCarId;

        /// <summary>
        /// The current car's shift light data, or null when the car is not in the database.
        /// </summary>
        private CarShiftDataV2 _cachedCarData;

        public override string EffectName => "Car-Based Shift Lights";

        /// <summary>
        /// The RPM percentage at which the fallback bar starts.
        /// </summary>
        [JsonProperty]
        public double FallbackMinPercent { get; set; } = 76;

        /// <summary>
        /// The RPM percentage at which the fallback bar is full.
        /// </summary>
        [JsonProperty]
        public double FallbackMaxPercent { get; set; } = 95;

        /// <summary>
        /// The default RPM range.
        /// </summary>
        [JsonProperty]
        public int DefaultRpmRange { get; set; } = 2000;

        /// <summary>
        /// Whether a car missing from the database shows the fallback bar, or nothing.
        /// </summary>
        [JsonProperty]
        public bool UseFallbackProfile { get; set; } = true;

        /// <summary>
        /// Whether this instance is currently showing the fallback rather than car-specific data.
        /// </summary>
        private bool _usingFallback = true;

        /// <summary>
        /// When the current redline blink started, or <see cref="DateTime.MinValue"/> below the redline.
        /// </summary>
        private DateTime _blinkStartTime = DateTime.MinValue;

        /// <summary>
        /// Whether the redline blink is in its lit half.
        /// </summary>
        private bool _blinkOn = true;

        public GearBasedShiftLightsEffect()
        {
            Binding = "[dd.RPM]";
            Expression = LedBindings.EvaluateExpression(Binding);

            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();

            // Check for updates on first use (once per session)
            if (!_updateCheckTriggered)
            {
                // The static flag is set before the check starts, so only the first instance
                // created triggers it. The task is not awaited, and failures are only logged.
                _updateCheckTriggered = true;
                _ = TriggerUpdateCheck();
            }
        }

        public GearBasedShiftLightsEffect(ObservableCollection<KeyValuePair<int, Color>> targetColours,
            double fallbackMin = 76, double fallbackMax = 95,
            int defaultRpmRange = 2000) : this()
        {
            // this() has already run, so these values replace the defaults it set.
            TargetColours = targetColours;
            FallbackMinPercent = fallbackMin;
            FallbackMaxPercent = fallbackMax;
            DefaultRpmRange = defaultRpmRange;
        }

        private static async Task TriggerUpdateCheck()
        {
            try
            {
                await CarShiftPointDatabase.CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                Logging.Warn("GearBasedShiftLightsEffect: Update check failed: " + ex.Message);
            }
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            var output = new ObservableCollection<KeyValuePair<int, Color>>();

            var data = SimConnectorManager.SimDataStruct;
            float rpm = data.RPM;
            int gear = ParseGear(data.gear);
            string carId = data.carId;

            // Check if car changed and update cache if needed
            UpdateCarDataCache(carId);

            if (_cachedCarData != null && !_usingFallback)
                return BuildLedsFromCarData(rpm, gear);

            if (!UseFallbackProfile)
                return output;

            int fallbackLedsToLight = CalculateLedsFromPercentage(data.rpmPercentage);
            if (TargetColours == null || TargetColours.Count == 0)
                return output;

            // The first N target colours light in their listed order.
            return new ObservableCollection<KeyValuePair<int, Color>>(
                TargetColours.Where((x, index) => index < fallbackLedsToLight).ToList());
        }

        /// <summary>
        /// Looks up the car's data and fallback status when the car changes.
        /// </summary>
        /// <param name="carId">The current car's identifier.</param>
        private void UpdateCarDataCache(string carId)
        {
            // The database is looked up only when the car id changes. A null id on first use
            // matches the initial null, so no lookup happens and the fallback stays on.
            if (carId == _cachedCarId) return;

            _cachedCarId = carId;
            // Clearing first means a failed lookup leaves the fallback active instead of keeping
            // the previous car's data.
            _cachedCarData = null;
            _usingFallback = true;

            if (CarShiftPointDatabase.TryGetCarDataV2(carId, out CarShiftDataV2 carData))
            {
                _cachedCarData = carData;
                _usingFallback = false;
            }
        }

        /// <summary>
        /// The LEDs the car's data lights at <paramref name="currentRpm"/> in
        /// <paramref name="currentGear"/>: past the redline the whole strip in the redline colour,
        /// blinking to the second colour (or off) when a blink interval is set, otherwise the
        /// gear's LED state for the RPM.
        /// </summary>
        private ObservableCollection<KeyValuePair<int, Color>> BuildLedsFromCarData(float currentRpm, int currentGear)
        {
            var result = new ObservableCollection<KeyValuePair<int, Color>>();
            if (_cachedCarData == null) return result;

            // A redline RPM of zero or less turns off both the redline colour and the blink.
            bool atRedline = _cachedCarData.RedlineActivateRpm > 0 && currentRpm >= _cachedCarData.RedlineActivateRpm;

            if (atRedline && _cachedCarData.RedlineBlinkMs > 0)
            {
                if (_blinkStartTime == DateTime.MinValue)
                {
                    _blinkStartTime = DateTime.Now;
                    _blinkOn = true;
                }

                double elapsedMs = (DateTime.Now - _blinkStartTime).TotalMilliseconds;
                int period = _cachedCarData.RedlineBlinkMs * 2;
                // The blink phase comes from the time since the redline was reached, not from a
                // toggle per call, so the rate does not depend on how often Update runs. For
                // example, with RedlineBlinkMs 100 the period is 200, and at 250 ms elapsed 250 %
                // 200 = 50 < 100, so the strip is lit.
                _blinkOn = elapsedMs % period < _cachedCarData.RedlineBlinkMs;

                if (!_blinkOn)
                {
                    var offColor = _cachedCarData.RedlineColor2;
                    // An all-zero second colour means there is no second colour, so the dark half
                    // of the blink emits no LEDs at all.
                    bool hasSecondColor = offColor.Item1 != 0 || offColor.Item2 != 0 || offColor.Item3 != 0;
                    if (hasSecondColor)
                    {
                        Color second = Color.FromRgb(offColor.Item1, offColor.Item2, offColor.Item3);
                        for (int i = 0; i < _cachedCarData.LedCount; i++)
                            result.Add(new KeyValuePair<int, Color>(_cachedCarData.StartLed + i, second));
                    }
                    return result;
                }
            }
            else if (!atRedline)
            {
                // Resetting the start time below the redline makes the next redline always begin
                // in the lit half.
                _blinkStartTime = DateTime.MinValue;
            }

            // With a pattern blink, the redline does not paint the whole strip, and the gear's own
            // LED state is shown instead.
            if (atRedline && !_cachedCarData.RedlinePatternBlink)
            {
                Color redline = Color.FromRgb(_cachedCarData.RedlineColor.Item1, _cachedCarData.RedlineColor.Item2, _cachedCarData.RedlineColor.Item3);
                for (int i = 0; i < _cachedCarData.LedCount; i++)
                    result.Add(new KeyValuePair<int, Color>(_cachedCarData.StartLed + i, redline));
                return result;
            }

            LedThreshold state = _cachedCarData.GetLedStateForRpm(currentRpm, currentGear);
            if (state == null) return result;

            // Output is capped at LedCount even if the state lists more LEDs, and indices are
            // shifted by StartLed.
            for (int i = 0; i < state.Leds.Count && i < _cachedCarData.LedCount; i++)
            {
                var led = state.Leds[i];
                // Black entries are left out rather than sent as black, so those LEDs stay unlit.
                if (led.Item1 == 0 && led.Item2 == 0 && led.Item3 == 0) continue;
                result.Add(new KeyValuePair<int, Color>(_cachedCarData.StartLed + i, Color.FromRgb(led.Item1, led.Item2, led.Item3)));
            }

            return result;
        }

        /// <summary>
        /// Converts RPM percentage to LED count.
        /// </summary>
        private int CalculateLedsFromPercentage(float rpmPercentage)
        {
            double clampedPct = Math.Max(FallbackMinPercent, Math.Min((double)rpmPercentage, FallbackMaxPercent));

            // An empty or inverted range lights nothing and avoids dividing by zero or a negative
            // span.
            if (FallbackMaxPercent <= FallbackMinPercent)
                return 0;

            // For example, with a 76–95 range, 8 target colours and 85.5% RPM, normalized is 0.5
            // and 4 LEDs light. The cast truncates, so the last LED lights only at the max
            // percentage.
            double normalized = (clampedPct - FallbackMinPercent) / (FallbackMaxPercent - FallbackMinPercent);
            return (int)(normalized * TargetColours.Count);
        }

        /// <summary>
        /// The gear as a number: missing, neutral, reverse or invalid gear values read as 0.
        /// </summary>
        private static int ParseGear(string gearString)
        {
            if (string.IsNullOrEmpty(gearString)) return 0;
            // Reverse reads as 0, like neutral, not as a negative gear.
            if (gearString == "N" || gearString == "R") return 0;
            if (int.TryParse(gearString, out int gear)) return gear;
            return 0;
        }

        /// <summary>
        /// Gets whether the current instance is using fallback profile.
        /// </summary>
        [JsonIgnore]
        public bool UsingFallback => _usingFallback;

        /// <summary>
        /// Gets the current car ID being used.
        /// </summary>
        [JsonIgnore]
        public string CurrentCarId => _cachedCarId;

        private static bool _updateCheckTriggered = false;
    }
}
