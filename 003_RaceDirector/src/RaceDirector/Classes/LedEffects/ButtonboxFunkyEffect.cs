/*
 * Plays short LED animations on eight buttonbox LEDs when one of seven switch actions is
 * triggered, separate from the regular per-tick colour output. ButtonMap turns an input index into
 * an action, and TriggerEffect takes that action and a device. TriggerEffect cancels whatever
 * animation is running through a shared cancellation source, then starts a new async animation
 * without waiting for it. Direction actions fade one LED, Push fades all eight, and the rotate
 * actions sweep a lit LED with dimmer neighbours around the ring. Each animation writes physical
 * LED overrides and ends, finished or cancelled, by blacking out and clearing those overrides.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Newtonsoft.Json;
using RaceDirector.Hardware;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// Buttonbox-only LED effect for the 7-way direction switch (Up/Right/Down/Left/Push/RotateRight/RotateLeft).
    /// Fires whenever an event is received for one of the seven switch inputs,
    /// independently of the group binding system.
    /// </summary>
    public class ButtonboxFunkyEffect : LedEffect
    {
        // Physical LED order (board layout): 100,101,102,103,104,105,106,107
        // Button map:  102=Up 101=Right 100=Down 103=Left 104=Push 105=RotateRight 106=RotateLeft
        private static readonly int[] FunkyLedsCW = { 100, 101, 102, 103, 104, 105, 106, 107 };
        /// <summary>
        /// Same LEDs as FunkyLedsCW, used for every blackout and for the final override clear.
        /// </summary>
        private static readonly int[] AllFunkyLeds = { 100, 101, 102, 103, 104, 105, 106, 107 };

        /// <summary>
        /// The keys are input indices, and the LED numbers use the same range; 107 is lit by the
        /// animations but has no action here.
        /// </summary>
        public static readonly Dictionary<int, ButtonboxFunkyAction> ButtonMap
            = new Dictionary<int, ButtonboxFunkyAction>
            {
                { 102, ButtonboxFunkyAction.Up          },
                { 101, ButtonboxFunkyAction.Right       },
                { 100, ButtonboxFunkyAction.Down        },
                { 103, ButtonboxFunkyAction.Left        },
                { 104, ButtonboxFunkyAction.Push        },
                { 105, ButtonboxFunkyAction.RotateRight },
                { 106, ButtonboxFunkyAction.RotateLeft  },
            };

        /// <summary>
        /// Only the four directions have entries, and a direction does not light the LED with its
        /// own input number: Up (input 102) lights LED 100. RunDirectionFlashEffect returns early
        /// for any action missing here.
        /// </summary>
        private static readonly Dictionary<ButtonboxFunkyAction, int[]> DirectionLeds
            = new Dictionary<ButtonboxFunkyAction, int[]>
            {
                { ButtonboxFunkyAction.Up,    new[] { 100 } },
                { ButtonboxFunkyAction.Right, new[] { 102 } },
                { ButtonboxFunkyAction.Down,  new[] { 104 } },
                { ButtonboxFunkyAction.Left,  new[] { 106 } },
            };

        /// <summary>
        /// Static initializers run in textual order, so ButtonMap is already filled when this set
        /// copies its keys.
        /// </summary>
        public static readonly HashSet<int> ButtonIndices =
            new HashSet<int>(ButtonMap.Keys);

        public override string EffectName => "Buttonbox 7 Way Switch Effect";

        /// <summary>
        /// JsonProperty makes these private fields part of the saved settings; the default colour
        /// is orange (255, 165, 0).
        /// </summary>
        [JsonProperty] private Color effectColor = Color.FromRgb(255, 165, 0);
        public Color EffectColor
        {
            get => effectColor;
            set => SetField(ref effectColor, value);
        }

        /// <summary>
        /// Number of full sweeps; zero or a negative value skips the sweep and only blacks out and
        /// clears the LEDs.
        /// </summary>
        [JsonProperty] private int rotationCount = 1;
        public int RotationCount
        {
            get => rotationCount;
            set => SetField(ref rotationCount, value);
        }

        /// <summary>
        /// Milliseconds per position; with 8 positions, one sweep at the default 40 takes about 320
        /// ms.
        /// </summary>
        [JsonProperty] private int rotationSpeed = 40;
        public int RotationSpeed
        {
            get => rotationSpeed;
            set => SetField(ref rotationSpeed, value);
        }

        /// <summary>
        /// Number of fade-up/fade-down cycles. At the defaults, one cycle is 3×15 + 50 + 3×15 + 25
        /// = 165 ms, so three cycles take about 495 ms.
        /// </summary>
        [JsonProperty] private int flashCount = 3;
        public int FlashCount
        {
            get => flashCount;
            set => SetField(ref flashCount, value);
        }

        /// <summary>
        /// Milliseconds held at full brightness; the pause after fading down is half of this, using
        /// integer division (25 at the default).
        /// </summary>
        [JsonProperty] private int flashSpeed = 50;
        public int FlashSpeed
        {
            get => flashSpeed;
            set => SetField(ref flashSpeed, value);
        }

        /// <summary>
        /// Replaced on every trigger, and each animation reads its token once at start, so
        /// cancelling this source stops only the animation that is running.
        /// </summary>
        [JsonIgnore]
        private CancellationTokenSource _effectCts;

        /// <summary>
        /// Static, so it guards the cancel-and-replace step across all instances.
        /// </summary>
        [JsonIgnore]
        private static readonly object _effectLock = new object();

        public ButtonboxFunkyEffect()
        {
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
            Binding = "alwaysOn";
            Enabled = true;
        }

        /// <summary>
        /// Returns a fresh empty collection, so this effect adds nothing to per-tick output; its
        /// LEDs change only through the overrides that TriggerEffect starts.
        /// </summary>
        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            return new ObservableCollection<KeyValuePair<int, Color>>();
        }

        /// <summary>
        /// Does nothing when disabled or without a device. The previous animation is cancelled
        /// before the new one starts: its next Task.Delay throws, and its catch runs
        /// TurnOffFunkyLeds.
        /// </summary>
        public void TriggerEffect(ButtonboxFunkyAction action, LedDevice ledDevice)
        {
            if (!Enabled || ledDevice == null) return;

            lock (_effectLock)
            {
                _effectCts?.Cancel();
                _effectCts = new CancellationTokenSource();
            }
            
            // An action outside these seven cases still cancels the running animation but starts
            // nothing.
            switch (action)
            {
                case ButtonboxFunkyAction.Up:
                case ButtonboxFunkyAction.Right:
                case ButtonboxFunkyAction.Down:
                case ButtonboxFunkyAction.Left:
                    // The task is discarded, so TriggerEffect returns while the animation keeps
                    // running.
                    _ = RunDirectionFlashEffect(action, ledDevice);
                    break;
                case ButtonboxFunkyAction.Push:
                    _ = RunPushFlashEffect(ledDevice);
                    break;
                case ButtonboxFunkyAction.RotateRight:
                    _ = RunRotateEffect(ledDevice, clockwise: true);
                    break;
                case ButtonboxFunkyAction.RotateLeft:
                    _ = RunRotateEffect(ledDevice, clockwise: false);
                    break;
            }
        }

        /// <summary>
        /// Sets each LED to black before clearing the overrides, so the LEDs go dark. With a null
        /// device the loop skips every LED and the clear is not called.
        /// </summary>
        private void TurnOffFunkyLeds(LedDevice ledDevice)
        {
            foreach (int led in AllFunkyLeds)
            {
                if (ledDevice == null)
                {
                    continue;
                }

                ledDevice.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
            }
            ledDevice?.ClearPhysicalLedOverrides(AllFunkyLeds);
        }

        private async Task RunDirectionFlashEffect(ButtonboxFunkyAction action, LedDevice ledDevice)
        {
            // An async method runs synchronously up to its first await, so this reads the source
            // that TriggerEffect has just created.
            var token = _effectCts?.Token ?? CancellationToken.None;
            if (token.IsCancellationRequested) return;

            try
            {
                // Inside the try so that an unmapped action returns before any LED is touched.
                if (!DirectionLeds.TryGetValue(action, out int[] directionLeds)) return;

                // Three brightness steps: 0.33, 0.66, 1.0
                const int stepDelay = 15;

                // Blacks out all eight LEDs so that any LED left lit by a cancelled animation
                // turns off.
                foreach (int led in AllFunkyLeds)
                {
                    ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                }

                for (int i = 0; i < flashCount && !token.IsCancellationRequested; i++)
                {
                    // Fade up through 3 steps
                    for (int step = 1; step <= 3 && !token.IsCancellationRequested; step++)
                    {
                        // Intensity goes 1/3, 2/3, 1. With orange, red runs 85, 170, 255 and green
                        // runs 55, 110, 165.
                        float intensity = step / 3f;
                        Color fadeColor = Color.FromRgb(
                            (byte)(effectColor.R * intensity),
                            (byte)(effectColor.G * intensity),
                            (byte)(effectColor.B * intensity));
                        foreach (int led in directionLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeColor);
                        }
                        await Task.Delay(stepDelay, token);
                    }

                    // Hold at full brightness; this delay and each step delay throw
                    // OperationCanceledException when cancelled.
                    await Task.Delay(flashSpeed, token);

                    // Fade down through 3 steps
                    for (int step = 2; step >= 0 && !token.IsCancellationRequested; step--)
                    {
                        // Intensity goes 2/3, 1/3, 0, so the last step leaves the LED black.
                        float intensity = step / 3f;
                        Color fadeColor = Color.FromRgb(
                            (byte)(effectColor.R * intensity),
                            (byte)(effectColor.G * intensity),
                            (byte)(effectColor.B * intensity));
                        foreach (int led in directionLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, fadeColor);
                        }
                        await Task.Delay(stepDelay, token);
                    }

                    await Task.Delay(flashSpeed / 2, token);
                }

                // Normal completion also blacks out and clears the overrides, returning the LEDs
                // to the device's other output.
                TurnOffFunkyLeds(ledDevice);
            }
            catch (OperationCanceledException)
            {
                // Cancellation can only arrive from a Task.Delay, so the LEDs may be mid-fade;
                // they are turned off here.
                TurnOffFunkyLeds(ledDevice);
            }
        }

        /// <summary>
        /// Flashes all 8 switch LEDs repeatedly with a three-step brightness fade.
        /// </summary>
        private async Task RunPushFlashEffect(LedDevice ledDevice)
        {
            // Same token capture as the direction effect; the animation below differs only in
            // lighting all eight LEDs instead of one.
            var token = _effectCts?.Token ?? CancellationToken.None;
            if (token.IsCancellationRequested) return;

            try
            {
                const int stepDelay = 15;

                foreach (int led in AllFunkyLeds)
                {
                    ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                }

                for (int i = 0; i < flashCount && !token.IsCancellationRequested; i++)
                {
                    // Fade up through 3 steps
                    for (int step = 1; step <= 3 && !token.IsCancellationRequested; step++)
                    {
                        float intensity = step / 3f;
                        Color fadeColor = Color.FromRgb(
                            (byte)(effectColor.R * intensity),
                            (byte)(effectColor.G * intensity),
                            (byte)(effectColor.B * intensity));
                        // Every switch LED gets the same faded colour on each step.
                        foreach (int l in AllFunkyLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(l, fadeColor);
                        }
                        await Task.Delay(stepDelay, token);
                    }

                    await Task.Delay(flashSpeed, token);

                    // Fade down through 3 steps
                    for (int step = 2; step >= 0 && !token.IsCancellationRequested; step--)
                    {
                        float intensity = step / 3f;
                        Color fadeColor = Color.FromRgb(
                            (byte)(effectColor.R * intensity),
                            (byte)(effectColor.G * intensity),
                            (byte)(effectColor.B * intensity));
                        foreach (int l in AllFunkyLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(l, fadeColor);
                        }
                        await Task.Delay(stepDelay, token);
                    }

                    await Task.Delay(flashSpeed / 2, token);
                }

                TurnOffFunkyLeds(ledDevice);
            }
            catch (OperationCanceledException)
            {
                // Reached when a newer trigger cancels this flash.
                TurnOffFunkyLeds(ledDevice);
            }
        }

        /// <summary>
        /// Lights one LED at a time (with half-bright neighbours), stepping through all 8 switch LEDs in order,
        /// rotationCount times. Clockwise uses board order; counter-clockwise reverses it.
        /// </summary>
        private async Task RunRotateEffect(LedDevice ledDevice, bool clockwise)
        {
            var token = _effectCts?.Token ?? CancellationToken.None;
            if (token.IsCancellationRequested) return;

            try
            {
                // Reverse comes from LINQ and yields 107 down to 100; ToArray makes it indexable
                // for the wrap-around below.
                int[] leds = clockwise ? FunkyLedsCW : FunkyLedsCW.Reverse().ToArray();

                // Half colour for neighbour LEDs
                Color halfColor = Color.FromRgb(
                    (byte)(effectColor.R / 2),
                    (byte)(effectColor.G / 2),
                    (byte)(effectColor.B / 2));

                // Return to all black before starting
                foreach (int led in AllFunkyLeds)
                {
                    ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                }

                // halfColor is computed once before the sweep, so a colour change during the sweep
                // affects only the centre LED.
                for (int rotation = 0; rotation < rotationCount && !token.IsCancellationRequested; rotation++)
                {
                    for (int i = 0; i < leds.Length && !token.IsCancellationRequested; i++)
                    {
                        // Clearing every LED at each position erases the previous triple before
                        // the next one is drawn.
                        foreach (int led in AllFunkyLeds)
                        {
                            ledDevice?.SetPhysicalLedOverride(led, Color.FromRgb(0, 0, 0));
                        }

                        // Wraps at the ends: at i = 0 in board order, prevIdx is 7, so 107 and 101
                        // are half-bright around 100.
                        int prevIdx = (i - 1 + leds.Length) % leds.Length;
                        ledDevice?.SetPhysicalLedOverride(leds[prevIdx], halfColor);

                        ledDevice?.SetPhysicalLedOverride(leds[i], effectColor);

                        int nextIdx = (i + 1) % leds.Length;
                        ledDevice?.SetPhysicalLedOverride(leds[nextIdx], halfColor);

                        // Each position stays lit for rotationSpeed milliseconds, and this delay
                        // is where cancellation stops the sweep.
                        await Task.Delay(rotationSpeed, token);
                    }
                }

                // After the last sweep, the LEDs are turned off and the overrides cleared, just as
                // on cancellation.
                TurnOffFunkyLeds(ledDevice);
            }
            catch (OperationCanceledException)
            {
                TurnOffFunkyLeds(ledDevice);
            }
        }
    }
}
