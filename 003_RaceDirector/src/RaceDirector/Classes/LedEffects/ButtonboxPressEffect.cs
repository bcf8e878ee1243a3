/*
 * Drives LED override animations on a device when a mapped button is pressed, and clears them when
 * the animation ends. TriggerPress cancels any animation already running for that button, stores a
 * new CancellationTokenSource under a shared lock, and starts either the blink or the solid task
 * without awaiting it. Each task identifies itself by its token. It clears its LEDs only if it is
 * still the registered animation, so an older task never wipes a newer press. In hold mode the
 * animation runs until TriggerRelease cancels it.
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
    /// Buttonbox-only press effect. Fires when a press is received
    /// for a mapped button. Supports two modes:
    ///   - Blink: flashes PressColor N times then releases the LED overrides
    ///   - Solid: switches to PressColor for X ms then releases the LED overrides
    /// Fires independently of the group binding system.
    /// </summary>
    public class ButtonboxPressEffect : LedEffect
    {
        public override string EffectName => "Button Press Effect";

        /// <summary>
        /// Each logical LED maps to four consecutive physical LEDs; for example, index 2 gives 8,
        /// 9, 10 and 11.
        /// </summary>
        public static int[] GetPhysicalLeds(int logicalLedIndex)
        {
            int g = logicalLedIndex * 4;
            return new[] { g, g + 1, g + 2, g + 3 };
        }

        [JsonProperty]
        private Color pressColor = Color.FromRgb(255, 0, 0);
        public Color PressColor
        {
            get => pressColor;
            set => SetField(ref pressColor, value);
        }

        [JsonProperty] private bool blinkEnabled = true;
        public bool BlinkEnabled
        {
            get => blinkEnabled;
            set => SetField(ref blinkEnabled, value);
        }

        [JsonProperty] private int blinkCount = 3;
        public int BlinkCount
        {
            get => blinkCount;
            set => SetField(ref blinkCount, value);
        }

        [JsonProperty] private int blinkSpeed = 80;
        public int BlinkSpeed
        {
            get => blinkSpeed;
            set => SetField(ref blinkSpeed, value);
        }

        [JsonProperty] private int pressDuration = 500;
        public int PressDuration
        {
            get => pressDuration;
            set => SetField(ref pressDuration, value);
        }

        [JsonProperty] private bool holdMode = false;
        public bool HoldMode
        {
            get => holdMode;
            set => SetField(ref holdMode, value);
        }

        /// <summary>
        /// Maps a button index to the token source of the animation currently running for it.
        /// Entries are removed when that animation finishes or is released, and all access goes
        /// through _effectLock.
        /// </summary>
        [JsonIgnore]
        private readonly Dictionary<int, CancellationTokenSource> _buttonCts = new Dictionary<int, CancellationTokenSource>();
        [JsonIgnore]
        private readonly object _effectLock = new object();

        public ButtonboxPressEffect()
        {
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
            Binding = "alwaysOn";
            Enabled = true;
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            // When disabled, a fresh empty collection is returned instead of TargetColours, so no
            // colours are reported.
            if (!Enabled) return new ObservableCollection<KeyValuePair<int, Color>>();
            return TargetColours;
        }

        public void TriggerPress(int buttonIndex, LedDevice ledDevice)
        {
            if (!Enabled || ledDevice == null || TargetColours == null) return;
            // Only buttons listed in TargetColours animate; the first matching entry's colour
            // becomes the blink rest colour.
            if (!TargetColours.Any(tc => tc.Key == buttonIndex)) return;

            CancellationTokenSource cts;
            Color restColor;
            lock (_effectLock)
            {
                // The older task then throws on its delay. The new source is stored inside the
                // same lock, so that task's IsSuperseded check sees the newer entry and leaves the
                // LEDs alone.
                if (_buttonCts.TryGetValue(buttonIndex, out var existing))
                    existing.Cancel();
                cts = new CancellationTokenSource();
                _buttonCts[buttonIndex] = cts;
            }

            restColor = TargetColours.First(tc => tc.Key == buttonIndex).Value;

            // The task is not awaited, so TriggerPress returns immediately while the animation
            // runs.
            if (blinkEnabled)
                _ = RunBlinkEffect(buttonIndex, restColor, ledDevice, cts.Token);
            else
                _ = RunSolidEffect(buttonIndex, ledDevice, cts.Token);
        }

        /// <summary>
        /// Returns false when no entry exists, for example after TriggerRelease removed it, so a
        /// released task still clears its own LEDs.
        /// </summary>
        private bool IsSuperseded(int buttonIndex, CancellationToken token)
        {
            lock (_effectLock)
                return _buttonCts.TryGetValue(buttonIndex, out var cts) && cts.Token != token;
        }

        /// <summary>
        /// The entry is removed only when the token matches, so a late-finishing older animation
        /// can neither drop a newer press's entry nor clear its overrides.
        /// </summary>
        private void FinishAnimation(int buttonIndex, CancellationToken token, LedDevice ledDevice, int[] physicalLeds)
        {
            lock (_effectLock)
            {
                if (_buttonCts.TryGetValue(buttonIndex, out var cts) && cts.Token == token)
                    _buttonCts.Remove(buttonIndex);
                else return;
            }
            if (ledDevice == null) return;
            ledDevice.ClearPhysicalLedOverrides(physicalLeds);
        }

        public void TriggerRelease(int buttonIndex, LedDevice ledDevice)
        {
            // Outside hold mode, animations stop on their own after their blink count or duration.
            if (!holdMode) return;
            CancellationTokenSource cts;
            lock (_effectLock)
            {
                if (!_buttonCts.TryGetValue(buttonIndex, out cts)) return;
                // Removing the entry before cancelling makes IsSuperseded false in the cancelled
                // task, which then clears the overrides.
                _buttonCts.Remove(buttonIndex);
            }
            cts.Cancel();
        }

        private async Task RunBlinkEffect(int logicalLedIndex, Color restColor,
            LedDevice ledDevice, CancellationToken token)
        {
            if (token.IsCancellationRequested) return;
            int[] physicalLeds = GetPhysicalLeds(logicalLedIndex);
            // holdMode is read once, so toggling it mid-animation does not change whether this
            // loop is endless.
            bool hold = holdMode;
            try
            {
                // With blinkCount 3 and blinkSpeed 80 this gives three on/off cycles, about 480 ms
                // in total. Each cycle ends on restColor.
                for (int i = 0; (hold || i < blinkCount) && !token.IsCancellationRequested; i++)
                {
                    foreach (int led in physicalLeds)
                        ledDevice?.SetPhysicalLedOverride(led, pressColor);
                    // Cancelling the token makes the delay throw an
                    // OperationCanceledException-derived exception, which jumps to the catch.
                    await Task.Delay(blinkSpeed, token);

                    foreach (int led in physicalLeds)
                        ledDevice?.SetPhysicalLedOverride(led, restColor);
                    await Task.Delay(blinkSpeed, token);
                }
                FinishAnimation(logicalLedIndex, token, ledDevice, physicalLeds);
            }
            catch (OperationCanceledException)
            {
                if (!IsSuperseded(logicalLedIndex, token))
                    ledDevice?.ClearPhysicalLedOverrides(physicalLeds);
            }
        }

        private async Task RunSolidEffect(int logicalLedIndex, LedDevice ledDevice,
            CancellationToken token)
        {
            if (token.IsCancellationRequested) return;
            int[] physicalLeds = GetPhysicalLeds(logicalLedIndex);
            try
            {
                foreach (int led in physicalLeds)
                    ledDevice?.SetPhysicalLedOverride(led, pressColor);
                // A delay of -1 waits indefinitely, so in hold mode the colour stays until the
                // token is cancelled by a release or a new press.
                await Task.Delay(holdMode ? -1 : pressDuration, token);
                FinishAnimation(logicalLedIndex, token, ledDevice, physicalLeds);
            }
            catch (OperationCanceledException)
            {
                if (!IsSuperseded(logicalLedIndex, token))
                    ledDevice?.ClearPhysicalLedOverrides(physicalLeds);
            }
        }

        /// <summary>
        /// Returns true only when TargetColours is non-null and contains this button index.
        /// </summary>
        public bool HasLedsForButton(int buttonIndex) =>
            TargetColours?.Any(tc => tc.Key == buttonIndex) == true;
    }
}
