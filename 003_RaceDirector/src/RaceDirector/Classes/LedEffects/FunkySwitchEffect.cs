using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Media;
using Newtonsoft.Json;
using RaceDirector.Hardware;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// LED effect for F1-style 7-Way switches - fires on button releases
    /// ONLY ONE 7 Way switch should use this effect per game
    /// </summary>
    public class FunkySwitchEffect : LedEffect
    {
        #region Event System

        public static event Action<int> OnFunkyCaptured;

        public static void RaiseFunkyCaptured(int funkyIndex)
        {
            OnFunkyCaptured?.Invoke(funkyIndex);
        }

        #endregion

        #region Properties

        /// <summary>
        /// List of funky switches THIS effect handles
        /// ONLY control ONE funky effect it may SHARE it with others of course
        /// </summary>
        [JsonProperty]
        private List<int> funkyIndices = new List<int>(); // Initialize directly
        [JsonIgnore]
        public List<int> FunkyIndices
        {
            get
            {
                // Self-healing: gets called if there's an issue with the data integrity of duplicates.
                if (funkyIndices != null && funkyIndices.Count != funkyIndices.Distinct().Count())
                {
                    funkyIndices = funkyIndices.Distinct().OrderBy(x => x).ToList();
                }
                return funkyIndices;
            }
            set
            {
                funkyIndices = value?.Distinct().OrderBy(x => x).ToList() ?? new List<int>();
                OnPropertyChanged(nameof(FunkyIndices));
            }
        }

        /// <summary>
        /// Add a funky switch to this effect (only 1 or 2 allowed)
        /// </summary>
        public bool AddFunky(int index)
        {
            if (index >= 1 && index <= 2 && !funkyIndices.Contains(index))
            {
                funkyIndices.Add(index);
                funkyIndices.Sort();
                OnPropertyChanged(nameof(FunkyIndices));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Remove a funky switch from this effect
        /// </summary>
        public bool RemoveFunky(int index)
        {
            if (funkyIndices.Remove(index))
            {
                OnPropertyChanged(nameof(FunkyIndices));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if this effect handles a specific funky
        /// </summary>
        public bool HandlesFunky(int funky) => funkyIndices.Contains(funky);

        #region Individual Direction Controls

        [JsonProperty]
        private bool enableUp = true;
        public bool EnableUp
        {
            get => enableUp;
            set => SetField(ref enableUp, value);
        }

        [JsonProperty]
        private bool enableRight = true;
        public bool EnableRight
        {
            get => enableRight;
            set => SetField(ref enableRight, value);
        }

        [JsonProperty]
        private bool enableDown = true;
        public bool EnableDown
        {
            get => enableDown;
            set => SetField(ref enableDown, value);
        }

        [JsonProperty]
        private bool enableLeft = true;
        public bool EnableLeft
        {
            get => enableLeft;
            set => SetField(ref enableLeft, value);
        }

        [JsonProperty]
        private bool enablePush = true;
        public bool EnablePush
        {
            get => enablePush;
            set => SetField(ref enablePush, value);
        }

        [JsonProperty]
        private bool enableRotateRight = true;
        public bool EnableRotateRight
        {
            get => enableRotateRight;
            set => SetField(ref enableRotateRight, value);
        }

        [JsonProperty]
        private bool enableRotateLeft = true;
        public bool EnableRotateLeft
        {
            get => enableRotateLeft;
            set => SetField(ref enableRotateLeft, value);
        }

        #endregion
        #region Color Settings

        [JsonProperty]
        private Color effectColor = Color.FromRgb(255, 165, 0); // Default orange
        public Color EffectColor
        {
            get => effectColor;
            set => SetField(ref effectColor, value);
        }

        /// <summary>
        /// Per-funky colors (funkyIndex -> Color)
        /// </summary>
        [JsonProperty]
        private Dictionary<int, Color> funkyColors = new Dictionary<int, Color>();

        /// <summary>
        /// Get the color for a specific funky
        /// </summary>
        public Color GetFunkyColor(int funkyIndex)
        {
            return funkyColors != null && funkyColors.TryGetValue(funkyIndex, out Color color)
                ? color
                : effectColor;
        }

        /// <summary>
        /// Set the color for a specific funky
        /// </summary>
        public void SetFunkyColor(int funkyIndex, Color color)
        {
            if (funkyColors == null) funkyColors = new Dictionary<int, Color>();
            funkyColors[funkyIndex] = color;
            OnPropertyChanged(nameof(EffectColor));
        }

        /// <summary>
        /// Check if a funky has a custom color
        /// </summary>
        public bool HasCustomColor(int funkyIndex)
        {
            return funkyColors != null && funkyColors.ContainsKey(funkyIndex);
        }
        #endregion
        #region Effect Parameters

        [JsonProperty]
        private int flashCount = 3; // Renamed from breathCount
        public int FlashCount
        {
            get => flashCount;
            set => SetField(ref flashCount, Math.Max(1, Math.Min(10, value)));
        }

        [JsonIgnore]
        public int BreathCount
        {
            get => flashCount;
            set => FlashCount = value;
        }

        [JsonProperty]
        private int flashSpeed = 50; // Renamed from breathSpeed
        public int FlashSpeed
        {
            get => flashSpeed;
            set => SetField(ref flashSpeed, Math.Max(20, Math.Min(200, value)));
        }
        [JsonProperty]
        private int rotationCount = 1;
        public int RotationCount
        {
            get => rotationCount;
            set => SetField(ref rotationCount, Math.Max(1, Math.Min(10, value)));
        }

        [JsonProperty]
        private int rotationSpeed = 40;
        public int RotationSpeed
        {
            get => rotationSpeed;
            set => SetField(ref rotationSpeed, Math.Max(10, Math.Min(200, value)));
        }

        #endregion
        #endregion
        #region Implementation

        [JsonIgnore]
        private CancellationTokenSource _effectCts;

        [JsonIgnore]
        private static readonly Dictionary<string, CancellationTokenSource> _groupEffectCts = new Dictionary<string, CancellationTokenSource>();

        [JsonIgnore]
        private static readonly object _groupEffectLock = new object();

        [JsonIgnore]
        public override string EffectName => "7 Way Switch Effect";

        public FunkySwitchEffect()
        {
            // Initialize collections first to avoid conflicts
            funkyIndices = new List<int>();
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
            
            // Set properties
            Binding = "alwaysOn"; // Always on game binding
            Enabled = true;
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            return new ObservableCollection<KeyValuePair<int, Color>>();
            
        }

        /// <summary>
        /// Check if a specific action is enabled
        /// </summary>
        public bool IsActionEnabled(FunkyAction action)
        {
            switch (action)
            {
                case FunkyAction.Up: return enableUp;
                case FunkyAction.Right: return enableRight;
                case FunkyAction.Down: return enableDown;
                case FunkyAction.Left: return enableLeft;
                case FunkyAction.Push: return enablePush;
                case FunkyAction.RotateRight: return enableRotateRight;
                case FunkyAction.RotateLeft: return enableRotateLeft;
                default: return false;
            }
        }

        /// <summary>
        /// Called by FunkySwitchHandler to trigger the effect
        /// </summary>
        public void TriggerEffect(int funkyIndex, FunkyAction action, LedDevice ledDevice)
        {
            if (!Enabled || ledDevice == null) return;

            // Check if this specific action is enabled
            if (!IsActionEnabled(action))
            {
                return; // This direction is disabled in UI
            }

            // Cancel previous effect for this group
            string groupKey = $"Funky{funkyIndex}";

            lock (_groupEffectLock)
            {
                if (_groupEffectCts.TryGetValue(groupKey, out var oldCts))
                {
                    oldCts.Cancel();
                }

                var newCts = new CancellationTokenSource();
                _groupEffectCts[groupKey] = newCts;
                _effectCts = newCts;
            }

            // Flash effect for all actions

            switch (action)
            {
                case FunkyAction.Up:
                case FunkyAction.Right:
                case FunkyAction.Down:
                case FunkyAction.Left:
                    // Flash the specific LEDs for this action
                    _ = RunDirectionFlashEffect(funkyIndex, action, ledDevice);
                    break;

                case FunkyAction.Push:
                    // Flash all LEDs for push
                    _ = RunPushFlashEffect(funkyIndex, ledDevice);
                    break;

                case FunkyAction.RotateRight:
                    _ = RunRotateEffect(funkyIndex, ledDevice, clockwise: true);
                    break;

                case FunkyAction.RotateLeft:
                    _ = RunRotateEffect(funkyIndex, ledDevice, clockwise: false);
                    break;
            }
        }
        private async Task RunDirectionFlashEffect(int funkyIndex, FunkyAction action, LedDevice ledDevice)
        {
            var token = _effectCts?.Token ?? CancellationToken.None;
            if (token.IsCancellationRequested) return;

            try
            {
                if (!FunkyDirectionLeds.TryGetValue(funkyIndex, out var directionMap) ||
                    !directionMap.TryGetValue(action, out var directionLeds) ||
                    !FunkyLedsToTurnOff.TryGetValue(funkyIndex, out var ledsToTurnOff))
                    return;

                var funkyColor = GetFunkyColor(funkyIndex);

                // Pre-define fade parameters for smoother transitions
                const int fadeSteps = 3; // Number of intensity steps
                const int stepDelay = 15; // Ms between steps

                // Turn off other LEDs once at the start
                foreach (var led in ledsToTurnOff)
                {
                    ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                }

                for (int i = 0; i < flashCount && !token.IsCancellationRequested; i++)
                {
                    // Fade in - increase intensity gradually
                    for (int step = 1; step <= fadeSteps && !token.IsCancellationRequested; step++)
                    {
                        float intensity = (float)step / fadeSteps;
                        Color fadeColor = Color.FromRgb(
                            (byte)(funkyColor.R * intensity),
                            (byte)(funkyColor.G * intensity),
                            (byte)(funkyColor.B * intensity));

                        // Set LEDs at current intensity
                        foreach (var led in directionLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeColor);
                        }

                        await Task.Delay(stepDelay, token);
                    }

                    // Hold brightness
                    await Task.Delay(flashSpeed, token);

                    // Fade out - reduce intensity gradually
                    for (int step = fadeSteps - 1; step >= 0 && !token.IsCancellationRequested; step--)
                    {
                        float intensity = (float)step / fadeSteps;
                        Color fadeColor = Color.FromRgb(
                            (byte)(funkyColor.R * intensity),
                            (byte)(funkyColor.G * intensity),
                            (byte)(funkyColor.B * intensity));

                        // Set LEDs at current intensity
                        foreach (var led in directionLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeColor);
                        }

                        await Task.Delay(stepDelay, token);
                    }

                    // Brief pause before next flash
                    await Task.Delay(flashSpeed / 2, token);
                }

                // Clear our overrides
                ledDevice?.ClearPhysicalLedOverrides(ledsToTurnOff);
            }
            catch (OperationCanceledException)
            {
                // Expected when new action cancels current
            }
        }
        private async Task RunPushFlashEffect(int funkyIndex, LedDevice ledDevice)
        {
            var token = _effectCts?.Token ?? CancellationToken.None;
            if (token.IsCancellationRequested) return;

            try
            {

                // Get ALL LEDs for this funky
                if (!FunkyAllLeds.TryGetValue(funkyIndex, out var allLeds) ||
                    !FunkyLedsToTurnOff.TryGetValue(funkyIndex, out var ledsToTurnOff))
                    return;

                var funkyColor = GetFunkyColor(funkyIndex);

                // Pre-define fade parameters for smoother transitions
                const int fadeSteps = 3; // Number of intensity steps
                const int stepDelay = 15; // Ms between steps

                // Turn off other LEDs once at the start
                foreach (var led in ledsToTurnOff)
                {
                    ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                }

                for (int i = 0; i < flashCount && !token.IsCancellationRequested; i++)
                {
                    // Fade in - increase intensity gradually
                    for (int step = 1; step <= fadeSteps && !token.IsCancellationRequested; step++)
                    {
                        float intensity = (float)step / fadeSteps;
                        Color fadeColor = Color.FromRgb(
                            (byte)(funkyColor.R * intensity),
                            (byte)(funkyColor.G * intensity),
                            (byte)(funkyColor.B * intensity));

                        // Set LEDs at current intensity
                        foreach (var led in allLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeColor);
                        }

                        await Task.Delay(stepDelay, token);
                    }

                    // Hold brightness
                    await Task.Delay(flashSpeed, token);

                    // Fade out - reduce intensity gradually
                    for (int step = fadeSteps - 1; step >= 0 && !token.IsCancellationRequested; step--)
                    {
                        float intensity = (float)step / fadeSteps;
                        Color fadeColor = Color.FromRgb(
                            (byte)(funkyColor.R * intensity),
                            (byte)(funkyColor.G * intensity),
                            (byte)(funkyColor.B * intensity));

                        // Set LEDs at current intensity
                        foreach (var led in allLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeColor);
                        }

                        await Task.Delay(stepDelay, token);
                    }

                    // Brief pause before next flash
                    await Task.Delay(flashSpeed / 2, token);
                }

                // Clear our overrides
                ledDevice?.ClearPhysicalLedOverrides(ledsToTurnOff);
            }
            catch (OperationCanceledException)
            {
                // Expected when new action cancels current
            }
        }

        private async Task RunRotateEffect(int funkyIndex, LedDevice ledDevice, bool clockwise)
        {
            var token = _effectCts?.Token ?? CancellationToken.None;
            if (token.IsCancellationRequested) return;

            try
            {
                // Get ALL LEDs for calculating total
                if (!FunkyAllLeds.TryGetValue(funkyIndex, out var ledArray) ||
                    !FunkyLedsToTurnOff.TryGetValue(funkyIndex, out var ledsToTurnOff))
                    return;

                var funkyColor = GetFunkyColor(funkyIndex);

                // Reverse the LED order for clockwise rotation
                var leds = clockwise ? ledArray.Reverse().ToArray() : ledArray;
                var halfColor = Color.FromRgb((byte)(funkyColor.R / 2), (byte)(funkyColor.G / 2), (byte)(funkyColor.B / 2)); 

                // Turn off other LEDs once at the start
                foreach (var led in ledsToTurnOff)
                {
                    ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                }

                for (int rotation = 0; rotation < rotationCount && !token.IsCancellationRequested; rotation++)
                {
                    for (int i = 0; i < leds.Length && !token.IsCancellationRequested; i++)
                    {

                        foreach (var led in ledsToTurnOff)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                        }
                        // Previous LED at half brightness
                        int prevIdx = (i - 1 + leds.Length) % leds.Length;
                        ledDevice?.SetPhysicalLedOverride(leds[prevIdx], halfColor);

                        // Current LED at full brightness
                        ledDevice?.SetPhysicalLedOverride(leds[i], funkyColor);

                        // Next LED at half brightness
                        int nextIdx = (i + 1) % leds.Length;
                        ledDevice?.SetPhysicalLedOverride(leds[nextIdx], halfColor);

                        await Task.Delay(rotationSpeed, token);
                    }
                }

                // Clear our overrides
                ledDevice?.ClearPhysicalLedOverrides(ledsToTurnOff);
            }
            catch (OperationCanceledException)
            {
                // Expected when new action cancels current
            }
        }

        #region Helper Methods

        private static readonly Dictionary<int, Dictionary<FunkyAction, int[]>> FunkyDirectionLeds = new()
        {
            {
                1, new Dictionary<FunkyAction, int[]>
                {
                    { FunkyAction.Up, new[] { 33 } },
                    { FunkyAction.Right, new[] { 36 } },
                    { FunkyAction.Down, new[] { 38, 39 } },
                    { FunkyAction.Left, new[] { 41 } }
                }
            },
            {
                2, new Dictionary<FunkyAction, int[]>
                {
                    { FunkyAction.Up, new[] { 77 } },
                    { FunkyAction.Right, new[] { 80 } },
                    { FunkyAction.Down, new[] { 82, 83 } },
                    { FunkyAction.Left, new[] { 85 } }
                }
            }
        };

        // Complete array of all directional LEDs
        private static readonly Dictionary<int, int[]> FunkyAllLeds = new()
        {
            { 1, new[] { 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 32 } },
            { 2, new[] { 77, 78, 79, 80, 81, 82, 83, 84, 85, 86, 76 } }
        };

        private static readonly Dictionary<int, int[]> FunkyLedsToTurnOff = new()
        {
            { 1, new[] { 32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42 } },
            { 2, new[] { 77, 78, 79, 80, 81, 82, 83, 84, 85, 86, 76 } }
        };
        // Button to funky mapping
        // Button numbers are 1-based
        public static readonly Dictionary<int, (int FunkyIndex, FunkyAction Action)> FunkyButtonMap = new()
        {
            // F1 12+ 7 Way Switch 1
            { 12, (1, FunkyAction.Up) },        // 7 Way Up
            { 11, (1, FunkyAction.Right) },      // 7 Way Right  
            { 10, (1, FunkyAction.Down) },    // 7 Way Down
            { 13, (1, FunkyAction.Left) },       // 7 Way Left
            { 14, (1, FunkyAction.Push) },    // 7 Way Push
            { 50, (1, FunkyAction.RotateRight) }, // 7 Way Rotate Right (omp)
            { 49, (1, FunkyAction.RotateLeft) },  // 7 Way Rotate Left (smp)

            // F1 12+ 7 Way Switch 2
            { 17, (2, FunkyAction.Up) },        // 7 Way Up
            { 16, (2, FunkyAction.Right) },      // 7 Way Right
            { 15, (2, FunkyAction.Down) },    // 7 Way Down
            { 18, (2, FunkyAction.Left) },       // 7 Way Left
            { 19, (2, FunkyAction.Push) },    // 7 Way Push
            { 52, (2, FunkyAction.RotateRight) }, // 7 Way Rotate Right (omp)
            { 51, (2, FunkyAction.RotateLeft) },  // 7 Way Rotate Left (smp)
        };

        // Faster lookups for a hot code path
        public static readonly HashSet<int> FunkyButtonIndices = new(FunkyButtonMap.Keys);
        #endregion
        #region Static Display Helpers

        /// <summary>
        /// Get display name for a funky switch index
        /// </summary>
        public static string GetFunkyDisplayName(int index) => index switch
        {
            1 => "7 Way Switch Left",
            2 => "7 Way Switch Right",
            _ => $"7 Way Switch {index}"
        };

        /// <summary>
        /// Get available funky switches (1, 2)
        /// </summary>
        public static IEnumerable<int> GetAvailableFunkySwitches()
        {
            return new[] { 1, 2 }; // Left and Right funky switches for F1 12+
        }

        #endregion

        #endregion
    }
}
