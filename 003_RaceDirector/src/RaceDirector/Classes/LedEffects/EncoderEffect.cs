using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using RaceDirector.Hardware;
using RaceDirector.Hardware.Steering_Wheels;
using System.Collections.ObjectModel;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// Plays a short animation on the LEDs of the encoder that moved: a sweep for a clockwise or
    /// counter-clockwise turn and a breath for a push. A Porsche_911_RSR parent device uses its own
    /// LED tables and indices 1-8; other wheels use 1-9.
    /// </summary>
    public class EncoderEffect : LedEffect
    {
        [JsonIgnore]
        private CancellationTokenSource _effectCts;

        public override string EffectName => "Encoder Effect";

        // Encoder action event
        public static event Action<int> OnEncoderCaptured;
        /// <summary>
        /// Static, so one event is shared by all effect instances. With no subscribers the call
        /// does nothing.
        /// </summary>
        public static void RaiseEncoderCaptured(int encoderIndex)
        {
            OnEncoderCaptured?.Invoke(encoderIndex);
        }

        // Encoder indices that this effect should trigger on
        [JsonProperty]
        private List<int> encoderIndices = new List<int>();

        [JsonIgnore]
        public List<int> EncoderIndices
        {
            get
            {
                // A deserialized list can hold duplicates. The first read after that replaces it
                // with a distinct, ascending copy, e.g. [3, 1, 3] becomes [1, 3]. A list without
                // duplicates is returned as stored, sorted or not, and this rewrite raises no
                // change notification.
                if (encoderIndices != null && encoderIndices.Count != encoderIndices.Distinct().Count())
                {
                    encoderIndices = encoderIndices.Distinct().OrderBy(x => x).ToList();
                }
                return encoderIndices;
            }
            set
            {
                // Null becomes an empty list. Input is deduplicated and sorted, but no 1-9 range
                // check is applied.
                encoderIndices = value?.Distinct().OrderBy(x => x).ToList() ?? new List<int>();
                OnPropertyChanged(nameof(EncoderIndices));
            }
        }

        public bool AddEncoder(int index)
        {
            // Accepts 1-9, the non-RSR range, regardless of wheel. The RSR tables map only 1-8, so
            // a 9 added here never triggers there. Returns false for an out-of-range or already
            // present index.
            if (index >= 1 && index <= 9 && !encoderIndices.Contains(index))
            {
                encoderIndices.Add(index);
                // Keeps the list ascending, matching what the setter produces.
                encoderIndices.Sort();
                OnPropertyChanged(nameof(EncoderIndices));
                return true;
            }
            return false;
        }

        public bool RemoveEncoder(int index)
        {
            // Returns false, with no notification, when the index is not in the list.
            if (encoderIndices.Remove(index))
            {
                OnPropertyChanged(nameof(EncoderIndices));
                return true;
            }
            return false;
        }

        public bool HandlesEncoder(int encoder) => encoderIndices.Contains(encoder);
        
        // Encoder actions to trigger on
        [JsonProperty]
        private bool enableClockwise = true;

        public bool EnableClockwise
        {
            get => enableClockwise;
            set => SetField(ref enableClockwise, value);
        }
        
        [JsonProperty]
        private bool enableCounterClockwise = true;

        public bool EnableCounterClockwise
        {
            get => enableCounterClockwise;
            set => SetField(ref enableCounterClockwise, value);
        }
        
        [JsonProperty]
        private bool enablePush = true;

        public bool EnablePush
        {
            get => enablePush;
            set => SetField(ref enablePush, value);
        }
        
        // Effect colour
        [JsonProperty]
        private Color effectColor = Color.FromRgb(0, 255, 255); // Cyan by default

        public Color EffectColor
        {
            get => effectColor;
            set => SetField(ref effectColor, value);
        }
        
        // Per-encoder LED colors (optional - falls back to effectColor if not set)
        [JsonProperty]
        private Dictionary<int, Color> encoderColors = new Dictionary<int, Color>();
        
        public Color GetEncoderColor(int encoderIndex)
        {
            // The map can be null after deserialization. The null check lets a missing map fall
            // back to effectColor.
            if (encoderColors != null && encoderColors.TryGetValue(encoderIndex, out Color color))
            {
                return color;
            }
            return effectColor; // Fall back to default color
        }
        
        public void SetEncoderColor(int encoderIndex, Color color)
        {
            if (encoderColors == null)
                encoderColors = new Dictionary<int, Color>();
            
            encoderColors[encoderIndex] = color;
            // No property exposes the per-encoder colours, so this EffectColor notification is how
            // listeners learn something changed.
            OnPropertyChanged(nameof(EffectColor)); // Trigger update
        }
        
        public bool HasCustomColor(int encoderIndex)
        {
            return encoderColors != null && encoderColors.ContainsKey(encoderIndex);
        }
        
        // Overlay mode - use overlay renderer vs base solid colour
        [JsonProperty]
        private bool overlayMode = false;
        
        public bool OverlayMode
        {
            get => overlayMode;
            set => SetField(ref overlayMode, value);
        }
        
        // Circular LED parameters
        [JsonProperty]
        private int rotationCount = 1; // Number of revolutions
        
        public int RotationCount
        {
            get => rotationCount;
            // Clamped to 1-10 revolutions, e.g. 0 becomes 1 and 25 becomes 10.
            set => SetField(ref rotationCount, Math.Max(1, Math.Min(10, value)));
        }
        
        [JsonProperty]
        private int rotationSpeed = 50; // Milliseconds per LED step
        
        public int RotationSpeed
        {
            get => rotationSpeed;
            // Clamped to 10-200 ms per step. The side sweeps use it as the hold time per group.
            set => SetField(ref rotationSpeed, Math.Max(10, Math.Min(200, value)));
        }
        
        // Breath effect parameters
        [JsonProperty]
        private int breathCount = 2; // Number of flashes
        
        public int BreathCount
        {
            get => breathCount;
            // Clamped to 1-10 breaths.
            set => SetField(ref breathCount, Math.Max(1, Math.Min(10, value)));
        }

        [JsonIgnore]
        private readonly object _effectLock = new object();
        [JsonIgnore]
        private bool _effectRunning = false;
        
        // Physical LED mappings for each front encoder
        private static readonly Dictionary<int, int[]> FrontEncoderLeds = new Dictionary<int, int[]>
        {
            { 1, new[] { 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 32 } }, // Front1
            { 2, new[] { 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 43 } }, // Front2
            { 3, new[] { 55, 56, 57, 58, 59, 60, 61, 62, 63, 64, 54 } }, // Front3
            { 4, new[] { 66, 67, 68, 69, 70, 71, 72, 73, 74, 75, 65 } }, // Front4
            { 5, new[] { 77, 78, 79, 80, 81, 82, 83, 84, 85, 86, 76 } }, // Front5
        };
        
        // Physical LED mappings for each side encoder
        private static readonly Dictionary<int, int[][]> SideEncoderLedGroups = new Dictionary<int, int[][]>
        {
            // Encoders 6 & 7 share LEDs 0-15, encoders 8 & 9 share LEDs 16-31 (4 groups of 4 each)
            { 6, new[] { new[] { 0, 1, 2, 3 }, new[] { 4, 5, 6, 7 }, new[] { 8, 9, 10, 11 }, new[] { 12, 13, 14, 15 } } }, // Side1
            { 7, new[] { new[] { 0, 1, 2, 3 }, new[] { 4, 5, 6, 7 }, new[] { 8, 9, 10, 11 }, new[] { 12, 13, 14, 15 } } }, // Side2
            { 8, new[] { new[] { 16, 17, 18, 19 }, new[] { 20, 21, 22, 23 }, new[] { 24, 25, 26, 27 }, new[] { 28, 29, 30, 31 } } }, // Side3
            { 9, new[] { new[] { 16, 17, 18, 19 }, new[] { 20, 21, 22, 23 }, new[] { 24, 25, 26, 27 }, new[] { 28, 29, 30, 31 } } }, // Side4
        };
        
        /// <summary>
        /// These names are the keys used for cancellation in _groupEffectCts. Encoders that share a
        /// name share LEDs and interrupt each other. Encoders 1-5 each have their own group, so
        /// they can animate at the same time.
        /// </summary>
        private static readonly Dictionary<int, string> EncoderLedGroup = new Dictionary<int, string>
        {
            { 1, "Front1" }, { 2, "Front2" }, { 3, "Front3" }, { 4, "Front4" }, { 5, "Front5" },
            { 6, "SideA" }, { 7, "SideA" }, // Encoders 6 and 7 share the same LED group
            { 8, "SideB" }, { 9, "SideB" }  // Encoders 8 and 9 share the same LED group
        };
        
        // RSR front encoder LED mappings
        private static readonly Dictionary<int, int[]> RSRFrontEncoderLeds = new Dictionary<int, int[]>
        {
            { 1, new[] { 64, 65, 66, 67 } }, // Encoder 1: LEDs 64-67
            { 2, new[] { 68, 69, 70, 71 } }, // Encoder 2: LEDs 68-71
            { 3, new[] { 72, 73, 74, 75 } }, // Encoder 3: LEDs 72-75
            { 4, new[] { 76, 77, 78, 79 } }, // Encoder 4: LEDs 76-79
        };
        
        /// <summary>
        /// Six segments of four, so an RSR side sweep takes six steps per revolution instead of
        /// four. The pairs 5/6 and 7/8 draw on identical LEDs.
        /// </summary>
        private static readonly Dictionary<int, int[][]> RSRSideEncoderLedGroups = new Dictionary<int, int[][]>
        {
            // Encoders 5 & 6 share LEDs 16-39 (24 LEDs in 6 arrays of 4)
            { 5, new[] { new[] { 16, 17, 18, 19 }, new[] { 20, 21, 22, 23 }, new[] { 24, 25, 26, 27 }, new[] { 28, 29, 30, 31 }, new[] { 32, 33, 34, 35 }, new[] { 36, 37, 38, 39 } } },
            { 6, new[] { new[] { 16, 17, 18, 19 }, new[] { 20, 21, 22, 23 }, new[] { 24, 25, 26, 27 }, new[] { 28, 29, 30, 31 }, new[] { 32, 33, 34, 35 }, new[] { 36, 37, 38, 39 } } },
            
            // Encoders 7 & 8 share LEDs 40-63 (24 LEDs in 6 arrays of 4)
            { 7, new[] { new[] { 40, 41, 42, 43 }, new[] { 44, 45, 46, 47 }, new[] { 48, 49, 50, 51 }, new[] { 52, 53, 54, 55 }, new[] { 56, 57, 58, 59 }, new[] { 60, 61, 62, 63 } } },
            { 8, new[] { new[] { 40, 41, 42, 43 }, new[] { 44, 45, 46, 47 }, new[] { 48, 49, 50, 51 }, new[] { 52, 53, 54, 55 }, new[] { 56, 57, 58, 59 }, new[] { 60, 61, 62, 63 } } },
        };
        
        /// <summary>
        /// Same role as EncoderLedGroup for the RSR wheel, which has no encoder 9.
        /// </summary>
        private static readonly Dictionary<int, string> RSREncoderLedGroup = new Dictionary<int, string>
        {
            { 1, "RSRFront1" }, { 2, "RSRFront2" }, { 3, "RSRFront3" }, { 4, "RSRFront4" },
            { 5, "RSRSideAB" }, { 6, "RSRSideAB" }, // Encoders 5 & 6 share the same LED group
            { 7, "RSRSideCD" }, { 8, "RSRSideCD" }  // Encoders 7 & 8 share the same LED group
        };
        
        // RSR button-to-encoder-action mappings
        public static readonly Dictionary<int, (int encoderIndex, EncoderAction action)> RSREncoderButtonMap = new Dictionary<int, (int, EncoderAction)>
        {
            // Front encoders (1-5); encoder five has push as well
            { 22, (1, EncoderAction.CounterClockwise) },
            { 23, (1, EncoderAction.Clockwise) },
            { 24, (2, EncoderAction.CounterClockwise) },
            { 25, (2, EncoderAction.Clockwise) },
            { 26, (3, EncoderAction.Clockwise) },
            { 27, (3, EncoderAction.CounterClockwise) },
            { 28, (4, EncoderAction.Clockwise) },
            { 29, (4, EncoderAction.CounterClockwise) },
            { 14, (5, EncoderAction.Clockwise) },
            { 15, (5, EncoderAction.CounterClockwise) },
            { 32, (5, EncoderAction.Push) },
            
            // Side Encoders A & B (6 & 7): CW, CCW and push
            { 18, (6, EncoderAction.Clockwise) },
            { 19, (6, EncoderAction.CounterClockwise) },
            { 34, (6, EncoderAction.Push) },
            { 17, (7, EncoderAction.Clockwise) },
            { 16, (7, EncoderAction.CounterClockwise) },
            { 33, (7, EncoderAction.Push) },
            
            // Side Encoder C (8): CW, CCW and push
            { 21, (8, EncoderAction.Clockwise) },
            { 20, (8, EncoderAction.CounterClockwise) },
            { 35, (8, EncoderAction.Push) }
        };
        
        // Button indices that map to RSR encoder actions
        public static readonly HashSet<int> RSREncoderButtonIndices = new HashSet<int>(RSREncoderButtonMap.Keys);
        
        // Track running effects by LED group to ensure physical encoders in same group use same animation
        [JsonIgnore]
        private static readonly Dictionary<string, CancellationTokenSource> _groupEffectCts = new Dictionary<string, CancellationTokenSource>();
        [JsonIgnore]
        private static readonly object _groupEffectLock = new object();
        
        public EncoderEffect()
        {
            encoderIndices = new List<int>();
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
            Binding = "alwaysOn";
            Enabled = true;
        }

        public EncoderEffect(IEnumerable<int> encoders, bool enableCW = true, bool enableCCW = true, bool enablePush = true, Color? color = null, bool overlay = false, int rotations = 1, int speed = 50, int breaths = 2)
        {
            // Arguments go straight into the fields. They skip the dedup and sort of
            // EncoderIndices, the 1-9 check of AddEncoder and the clamps in the property setters.
            encoderIndices = encoders?.ToList() ?? new List<int>();
            this.enableClockwise = enableCW;
            this.enableCounterClockwise = enableCCW;
            this.enablePush = enablePush;
            this.effectColor = color ?? Color.FromRgb(0, 255, 255);
            this.overlayMode = overlay;
            this.rotationCount = rotations;
            this.rotationSpeed = speed;
            this.breathCount = breaths;
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
            Binding = "alwaysOn";
            Enabled = true;
        }

        /// <summary>
        /// Returns a new empty collection on every call. LEDs are driven through
        /// SetPhysicalLedOverride from TriggerEffect instead.
        /// </summary>
        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            // Encoder effects use TriggerEffect method, not the Update method
            return new ObservableCollection<KeyValuePair<int, Color>>();
        }

        public bool IsActionEnabled(EncoderAction action)
        {
            // Any other action value counts as disabled, so TriggerEffect ignores it.
            return action switch
            {
                EncoderAction.Clockwise => this.enableClockwise,
                EncoderAction.CounterClockwise => this.enableCounterClockwise,
                EncoderAction.Push => this.enablePush,
                _ => false
            };
        }

        public void TriggerEffect(int encoderIndex, EncoderAction action, LedDevice ledDevice)
        {
            // Checked before any group token is touched, so a disabled effect or disabled action
            // never interrupts another effect's animation.
            if (!this.Enabled || ledDevice == null)
                return;
            
            // Check if this specific action is enabled
            if (!this.IsActionEnabled(action))
                return;

            // Detect if this is an RSR wheel
            bool isRSR = ledDevice.ParentDevice is Porsche_911_RSR;
            
            // Get the encoder group for this encoder
            Dictionary<int, string> ledGroupDict = isRSR ? RSREncoderLedGroup : EncoderLedGroup;
            // An index with no entry for this wheel type, such as 9 on an RSR, returns here before
            // any running effect is cancelled.
            if (!ledGroupDict.TryGetValue(encoderIndex, out string encoderGroup))
                return;
            
            // RSR only has push LEDs on encoders 5-8; leave any running effect untouched otherwise
            if (isRSR && action == EncoderAction.Push && encoderIndex < 5)
                return;
            
            // Cancel any currently running effect in this group
            lock (_groupEffectLock)
            {
                // Group tokens sit in a static dictionary shared by every EncoderEffect instance.
                // A trigger on any effect therefore cancels the animation another effect is
                // running on the same LED group, and the last trigger wins.
                if (_groupEffectCts.TryGetValue(encoderGroup, out var oldCts))
                {
                    oldCts.Cancel();
                }
                
                // Create a new cancellation token for this effect
                var cts = new CancellationTokenSource();
                // Keyed by group name rather than encoder index. On a non-RSR wheel, turning
                // encoder 7 cancels a running encoder 6 sweep because both draw on LEDs 0-15.
                _groupEffectCts[encoderGroup] = cts;
                _effectCts = cts;
            }

            if (isRSR)
            {
                // RSR-specific animations
                switch (action)
                {
                    case EncoderAction.Clockwise:
                        // Started without awaiting, so TriggerEffect returns at once. An async
                        // method runs synchronously up to its first await, so the run reads
                        // _effectCts before this call returns and picks up the token stored in the
                        // lock above.
                        _ = RunRSRCircularEffect(encoderIndex, ledDevice, true);
                        break;
                    case EncoderAction.CounterClockwise:
                        _ = RunRSRCircularEffect(encoderIndex, ledDevice, false);
                        break;
                    case EncoderAction.Push:
                        // RSR only has push LEDs on encoders 5-8
                        if (encoderIndex >= 5 && encoderIndex <= 8)
                        {
                            _ = RunRSRBreathEffect(encoderIndex, ledDevice);
                        }
                        break;
                }
            }
            else
            {
                // STCM/SBPro animations
                switch (action)
                {
                    case EncoderAction.Clockwise:
                        _ = RunCircularEffect(encoderIndex, ledDevice, true);
                        break;
                    case EncoderAction.CounterClockwise:
                        _ = RunCircularEffect(encoderIndex, ledDevice, false);
                        break;
                    case EncoderAction.Push:
                        _ = RunBreathEffect(encoderIndex, ledDevice);
                        break;
                }
            }
        }

        private async Task RunCircularEffect(int encoderIndex, LedDevice ledDevice, bool clockwise)
        {
            // Check for cancellation before starting
            var token = _effectCts?.Token ?? CancellationToken.None;
            // Skips the run when the group was re-triggered between the lock in TriggerEffect and
            // this point.
            if (token.IsCancellationRequested)
                return;

            try
            {
                // Cleared in finally, so the flag also drops on cancellation.
                _effectRunning = true;
                
                // Check if this is a front encoder (1-5) or side encoder (6-9)
                if (encoderIndex >= 1 && encoderIndex <= 5 && FrontEncoderLeds.TryGetValue(encoderIndex, out var physicalLeds))
                {
                    // Front encoder - use physical LED directly
                    await RunFrontEncoderCircularEffect(ledDevice, physicalLeds, clockwise, encoderIndex, token);
                }
                else if (encoderIndex >= 6 && encoderIndex <= 9 && SideEncoderLedGroups.TryGetValue(encoderIndex, out var ledGroups))
                {
                    // Side encoder - use shared LED group
                    await RunSideEncoderCircularEffect(ledDevice, ledGroups, clockwise, encoderIndex, token);
                }
            }
            catch (OperationCanceledException)
            {
                // Animation was cancelled - this is expected behavior
            }
            finally
            {
                _effectRunning = false;
            }
        }

        private async Task RunFrontEncoderCircularEffect(LedDevice ledDevice, int[] physicalLeds, bool clockwise, int encoderIndex, CancellationToken token)
        {
            // Use the encoder's specific color
            var color = GetEncoderColor(encoderIndex);

            // Determine scan direction based on rotation direction
            var leds = clockwise ? physicalLeds : physicalLeds.Reverse().ToArray();
            
            // Half-intensity color for trailing LEDs
            var halfColor = Color.FromRgb((byte)(color.R / 2), (byte)(color.G / 2), (byte)(color.B / 2));
            
            // With 11 LEDs per front ring and the default 50 ms per step, one revolution lasts at
            // least 550 ms.
            for (int rotation = 0; rotation < rotationCount && !token.IsCancellationRequested; rotation++)
            {
                // Clear all LEDs first
                foreach (var led in physicalLeds)
                {
                    ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                }

                // Scan around in the chosen direction
                for (int i = 0; i < leds.Length && !token.IsCancellationRequested; i++)
                {
                    // Clear all LEDs
                    foreach (var led in physicalLeds)
                    {
                        ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                    }

                    // Show behind at half intensity
                    int behind = (i - 1 + leds.Length) % leds.Length;
                    ledDevice?.SetPhysicalLedOverride(leds[behind], halfColor);

                    // Show current at full intensity
                    ledDevice?.SetPhysicalLedOverride(leds[i], color);
                    
                    // Show ahead at half intensity
                    int ahead = (i + 1) % leds.Length;
                    ledDevice?.SetPhysicalLedOverride(leds[ahead], halfColor);

                    await Task.Delay(RotationSpeed, token);
                }
            }

            // Clear effect
            ledDevice?.ClearPhysicalLedOverrides(physicalLeds);
        }

        private async Task RunSideEncoderCircularEffect(LedDevice ledDevice, int[][] ledGroups, bool clockwise, int encoderIndex, CancellationToken token)
        {
            // Use the encoder's specific color
            var color = GetEncoderColor(encoderIndex);
            
            // Determine scan direction based on rotation direction
            var groups = clockwise ? ledGroups : ledGroups.Reverse().ToArray();
            
            for (int rotation = 0; rotation < rotationCount && !token.IsCancellationRequested; rotation++)
            {
                // Clear all segments first
                foreach (var group in ledGroups)
                {
                    foreach (var led in group)
                    {
                        ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                    }
                }

                // Scan around with 3-step fade animation
                for (int i = 0; i < groups.Length && !token.IsCancellationRequested; i++)
                {
                    int prevGroup = (i - 1 + groups.Length) % groups.Length;
                    // On the first step of the first revolution, the wrapped-around previous group
                    // is the last one, which was just cleared, so it is not faded. On later
                    // revolutions, the last group of the previous pass fades out while the first
                    // group fades in.
                    bool hasPrevious = (i > 0 || rotation > 0); // Previous exists if not first group or not first rotation
                    
                    // Faster animation for side encoders (15ms per step vs RotationSpeed per LED)
                    int stepDelay = 15;
                    
                    for (int step = 1; step <= 3 && !token.IsCancellationRequested; step++)
                    {
                        // Calculate fade values
                        float fadeIn = step / 3.0f;
                        // fadeIn goes 1/3, 2/3, 1 and fadeOut goes 2/3, 1/3, 0. For a 255 channel
                        // that is about 85, 170, 255 rising and 170, 85, 0 falling, so the
                        // previous group is dark after step 3.
                        float fadeOut = 1.0f - fadeIn;
                        
                        Color fadeInColor = Color.FromRgb(
                            (byte)(color.R * fadeIn),
                            (byte)(color.G * fadeIn),
                            (byte)(color.B * fadeIn)
                        );

                        // Set current segment color based on step
                        foreach (var led in groups[i])
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeInColor);
                        }

                        // Set previous segment color based on step (if previous exists)
                        if (hasPrevious)
                        {
                            Color fadeOutColor = Color.FromRgb(
                                (byte)(color.R * fadeOut),
                                (byte)(color.G * fadeOut),
                                (byte)(color.B * fadeOut)
                            );
                            foreach (var led in groups[prevGroup])
                            {
                                ledDevice?.SetPhysicalLedOverride(led, fadeOutColor);
                            }
                        }

                        // Each group costs 3 × 15 ms of fading plus the rotationSpeed hold. At the
                        // default 50 ms that is about 95 ms per group, or about 380 ms for the
                        // four side groups.
                        await Task.Delay(stepDelay, token);
                    }
                    
                    // Hold current group at full intensity before moving to next
                    await Task.Delay(rotationSpeed, token);
                }
            }

            // Clear effect
            var allLeds = ledGroups.SelectMany(g => g).ToArray();
            ledDevice?.ClearPhysicalLedOverrides(allLeds);
        }

        private async Task RunBreathEffect(int encoderIndex, LedDevice ledDevice)
        {
            // Check for cancellation before starting
            var token = _effectCts?.Token ?? CancellationToken.None;
            if (token.IsCancellationRequested)
                return;

            try
            {
                _effectRunning = true;
                
                // Use the encoder's specific color
                var encoderColor = GetEncoderColor(encoderIndex);

                // Determine which LEDs to use
                int[] allLeds;
                if (encoderIndex >= 1 && encoderIndex <= 5 && FrontEncoderLeds.TryGetValue(encoderIndex, out var physicalLeds))
                {
                    allLeds = physicalLeds;
                }
                else if (encoderIndex >= 6 && encoderIndex <= 9 && SideEncoderLedGroups.TryGetValue(encoderIndex, out var ledGroups))
                {
                    // Flattens the four side segments into 16 LEDs, so a push on encoder 6 or 7
                    // pulses LEDs 0-15 together.
                    allLeds = ledGroups.SelectMany(g => g).ToArray();
                }
                else
                {
                    // Unmapped indices exit here, and the finally block still clears
                    // _effectRunning.
                    return;
                }

                // Breathe effect
                for (int breath = 0; breath < breathCount && !token.IsCancellationRequested; breath++)
                {
                    // Fade in
                    for (int step = 0; step <= 20 && !token.IsCancellationRequested; step++)
                    {
                        // Intensity runs 0, 0.05, … 1.0 over 21 steps. A 255 channel at 0.5 gives
                        // 127 because the byte cast truncates.
                        float intensity = step / 20.0f;
                        Color fadeColor = Color.FromRgb(
                            (byte)(encoderColor.R * intensity),
                            (byte)(encoderColor.G * intensity),
                            (byte)(encoderColor.B * intensity)
                        );

                        foreach (var led in allLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeColor);
                        }

                        // 21 steps up and 21 down at 2 ms each give at least 84 ms per breath.
                        // Task.Delay can wait longer than asked, so the real length depends on the
                        // system timer.
                        await Task.Delay(2, token);
                    }

                    // Fade out
                    for (int step = 20; step >= 0 && !token.IsCancellationRequested; step--)
                    {
                        // The fade-out starts at step 20 again, so full brightness is written
                        // twice in a row at the peak.
                        float intensity = step / 20.0f;
                        Color fadeColor = Color.FromRgb(
                            (byte)(encoderColor.R * intensity),
                            (byte)(encoderColor.G * intensity),
                            (byte)(encoderColor.B * intensity)
                        );

                        foreach (var led in allLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeColor);
                        }

                        await Task.Delay(2, token);
                    }
                }
                
                // Reached when the loops end normally or stop on the token check in their
                // conditions. A cancel during Task.Delay throws instead and does not reach this
                // clear.
                ledDevice?.ClearPhysicalLedOverrides(allLeds);
            }
            catch (OperationCanceledException)
            {
                // Animation was cancelled - this is expected behavior
            }
            finally
            {
                _effectRunning = false;
            }
        }

        private async Task RunRSRCircularEffect(int encoderIndex, LedDevice ledDevice, bool clockwise)
        {
            // Check for cancellation before starting
            var token = _effectCts?.Token ?? CancellationToken.None;
            if (token.IsCancellationRequested)
                return;

            try
            {
                _effectRunning = true;
                
                // Check if this is a front encoder (1-4) or side encoder (5-8)
                if (encoderIndex >= 1 && encoderIndex <= 4 && RSRFrontEncoderLeds.TryGetValue(encoderIndex, out var physicalLeds))
                {
                    // Front encoder - use physical LED directly
                    await RunRSRFrontEncoderEffect(ledDevice, physicalLeds, clockwise, encoderIndex, token);
                }
                else if (encoderIndex >= 5 && encoderIndex <= 8 && RSRSideEncoderLedGroups.TryGetValue(encoderIndex, out var ledGroups))
                {
                    // Side encoder - use shared LED group
                    await RunRSRSideEncoderCircularEffect(ledDevice, ledGroups, clockwise, encoderIndex, token);
                }
            }
            catch (OperationCanceledException)
            {
                // Animation was cancelled - this is expected behavior
            }
            finally
            {
                _effectRunning = false;
            }
        }

        private async Task RunRSRFrontEncoderEffect(LedDevice ledDevice, int[] physicalLeds, bool clockwise, int encoderIndex, CancellationToken token)
        {
            // Use the encoder's specific color
            var color = GetEncoderColor(encoderIndex);
            
            // Determine LED direction based on rotation direction
            var leds = clockwise ? physicalLeds : physicalLeds.Reverse().ToArray();
            
            for (int rotation = 0; rotation < rotationCount && !token.IsCancellationRequested; rotation++)
            {
                // Clear all LEDs first
                foreach (var led in physicalLeds)
                {
                    ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                }

                // Scan around in specified direction (single color pulse, no half-intensity trails)
                for (int i = 0; i < leds.Length && !token.IsCancellationRequested; i++)
                {
                    // Clear previous LED
                    if (i > 0)
                    {
                        // Only the LED just passed is turned off, and this is skipped at i = 0.
                        // The last LED of the previous pass is dark only because of the
                        // per-rotation clear above.
                        ledDevice?.SetPhysicalLedOverride(leds[i - 1], Color.FromRgb(0, 0, 0));
                    }
                    
                    // Show current at full intensity
                    ledDevice?.SetPhysicalLedOverride(leds[i], color);

                    await Task.Delay(RotationSpeed, token);
                }
            }

            // Clear effect
            ledDevice?.ClearPhysicalLedOverrides(physicalLeds);
        }

        private async Task RunRSRSideEncoderCircularEffect(LedDevice ledDevice, int[][] ledGroups, bool clockwise, int encoderIndex, CancellationToken token)
        {
            // Use the encoder's specific color
            var color = GetEncoderColor(encoderIndex);
            
            // Determine scan direction based on intended rotation direction
            var groups = clockwise ? ledGroups : ledGroups.Reverse().ToArray();
            
            for (int rotation = 0; rotation < rotationCount && !token.IsCancellationRequested; rotation++)
            {
                // Clear all segments first
                foreach (var group in ledGroups)
                {
                    foreach (var led in group)
                    {
                        ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                    }
                }

                // Scan around with 3-step fade animation
                for (int i = 0; i < groups.Length && !token.IsCancellationRequested; i++)
                {
                    int prevGroup = (i - 1 + groups.Length) % groups.Length;
                    // Same rule as the other side sweep: no fade-out on the very first step,
                    // because the wrapped-to last group was just cleared.
                    bool hasPrevious = (i > 0 || rotation > 0); // Previous exists if not first group or not first rotation
                    
                    // Faster animation for side encoders (15ms per step)
                    int stepDelay = 15;
                    
                    for (int step = 1; step <= 3 && !token.IsCancellationRequested; step++)
                    {
                        // Calculate fade values
                        float fadeIn = step / 3.0f;
                        float fadeOut = 1.0f - fadeIn;
                        
                        Color fadeInColor = Color.FromRgb(
                            (byte)(color.R * fadeIn),
                            (byte)(color.G * fadeIn),
                            (byte)(color.B * fadeIn)
                        );

                        // Set current segment color based on step
                        foreach (var led in groups[i])
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeInColor);
                        }

                        // Set previous segment color based on step (if previous exists)
                        if (hasPrevious)
                        {
                            Color fadeOutColor = Color.FromRgb(
                                (byte)(color.R * fadeOut),
                                (byte)(color.G * fadeOut),
                                (byte)(color.B * fadeOut)
                            );
                            foreach (var led in groups[prevGroup])
                            {
                                ledDevice?.SetPhysicalLedOverride(led, fadeOutColor);
                            }
                        }

                        // With six groups per RSR side ring and the default 50 ms hold, one
                        // revolution takes about 6 × 95 = 570 ms.
                        await Task.Delay(stepDelay, token);
                    }
                    
                    // Hold current group at full intensity before moving to next
                    await Task.Delay(rotationSpeed, token);
                }
            }

            // Clear effect
            var allLeds = ledGroups.SelectMany(g => g).ToArray();
            ledDevice?.ClearPhysicalLedOverrides(allLeds);
        }

        private async Task RunRSRBreathEffect(int encoderIndex, LedDevice ledDevice)
        {
            // Check for cancellation before starting
            var token = _effectCts?.Token ?? CancellationToken.None;
            if (token.IsCancellationRequested)
                return;

            try
            {
                _effectRunning = true;
                
                // Use the encoder's specific color
                var encoderColor = GetEncoderColor(encoderIndex);

                // RSR push effects are only on side encoders (5-8)
                if (!RSRSideEncoderLedGroups.TryGetValue(encoderIndex, out var ledGroups))
                    return;
                
                // 24 LEDs for either RSR side pair, all pulsing together.
                var allLeds = ledGroups.SelectMany(g => g).ToArray();

                // Breathe effect
                for (int breath = 0; breath < breathCount && !token.IsCancellationRequested; breath++)
                {
                    // Fade in
                    for (int step = 0; step <= 20 && !token.IsCancellationRequested; step++)
                    {
                        float intensity = step / 20.0f;
                        Color fadeColor = Color.FromRgb(
                            (byte)(encoderColor.R * intensity),
                            (byte)(encoderColor.G * intensity),
                            (byte)(encoderColor.B * intensity)
                        );

                        foreach (var led in allLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeColor);
                        }

                        // At 7 ms per step, one RSR breath lasts at least 42 × 7 = 294 ms.
                        await Task.Delay(7, token);
                    }

                    // Fade out
                    for (int step = 20; step >= 0 && !token.IsCancellationRequested; step--)
                    {
                        float intensity = step / 20.0f;
                        Color fadeColor = Color.FromRgb(
                            (byte)(encoderColor.R * intensity),
                            (byte)(encoderColor.G * intensity),
                            (byte)(encoderColor.B * intensity)
                        );

                        foreach (var led in allLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeColor);
                        }

                        await Task.Delay(7, token);
                    }
                }
                
                ledDevice?.ClearPhysicalLedOverrides(allLeds);
            }
            catch (OperationCanceledException)
            {
                // Animation was cancelled - this is expected behavior
            }
            finally
            {
                _effectRunning = false;
            }
        }
        
        /// <summary>
        /// Gets the display name for an encoder index
        /// </summary>
        public static string GetEncoderDisplayName(int index)
        {
            if (index >= 1 && index <= 5)
                return $"Front {index}";
            // Unlike the RSR version there is no offset, so index 6 is shown as "Side 6".
            if (index >= 6 && index <= 9)
                return $"Side {index}";
            return $"Encoder {index}";
        }
        
        /// <summary>
        /// Gets the display name for an RSR encoder index
        /// </summary>
        public static string GetRSREncoderDisplayName(int index)
        {
            if (index >= 1 && index <= 4)
                return $"Front {index}";
            // For example, index 5 gives "Side 1" and 8 gives "Side 4".
            if (index >= 5 && index <= 8)
                return $"Side {index - 4}"; // Shows "Side 1" to "Side 4" for encoders 5-8
            return $"Encoder {index}";
        }
        
        /// <summary>
        /// Returns all available encoder indices for UI population
        /// </summary>
        public static IEnumerable<int> GetAvailableEncoders()
        {
            return Enumerable.Range(1, 9); // 1-9
        }
        
        /// <summary>
        /// Gets available encoders for RSR wheel (1-8) for UI population
        /// </summary>
        public static IEnumerable<int> GetAvailableRSREncoders()
        {
            return Enumerable.Range(1, 8); // 1-8 for RSR
        }
        
        /// <summary>
        /// Gets the physical LED indices for an encoder
        /// </summary>
        private static int[] GetEncoderLeds(int encoderIndex, bool isRSR)
        {
            if (isRSR)
            {
                if (RSRFrontEncoderLeds.TryGetValue(encoderIndex, out var frontLeds))
                    return frontLeds;
                if (RSRSideEncoderLedGroups.TryGetValue(encoderIndex, out var sideGroups))
                    return sideGroups.SelectMany(g => g).ToArray();
            }
            else
            {
                if (FrontEncoderLeds.TryGetValue(encoderIndex, out var frontLeds))
                    return frontLeds;
                if (SideEncoderLedGroups.TryGetValue(encoderIndex, out var sideGroups))
                    return sideGroups.SelectMany(g => g).ToArray();
            }
            // Null for an index with no entry for the given wheel type. Side encoders return their
            // segments flattened: 16 LEDs off the RSR and 24 on it.
            return null;
        }
    }
}
