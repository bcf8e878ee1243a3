using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Newtonsoft.Json;
using RaceDirector.Hardware;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// Button-press ripple: a short-lived external effect started through
    /// <see cref="TriggerPress"/> and drawn over the profile through
    /// <see cref="Hardware.LedDevice.SetPhysicalLedOverrides"/>.
    ///
    /// Targets the button box (5x5 grid, 25 buttons x 4 LEDs = 100 physical
    /// LEDs). Each LED is positioned by its within-button offset against the
    /// button's grid cell, and the ripple front travels in grid-cell units from
    /// the pressed button's centre.
    /// </summary>
    public class ButtonboxRippleEffect : LedEffect
    {
        public const int GridSize = 5;
        public const int ButtonCount = 25;
        public const int LedsPerButton = 4;
        public const int PhysicalLedCount = GridSize * GridSize * LedsPerButton; // 100
        private const int FrameMs = 20; // 50 Hz

        public override string EffectName => "Button Press Ripple Effect";

        [JsonProperty] private System.Windows.Media.Color rippleColor = System.Windows.Media.Color.FromRgb(0, 200, 255);
        public System.Windows.Media.Color RippleColor { get => rippleColor; set => SetField(ref rippleColor, value); }

        /// <summary>Ring travel time in ms per grid-cell unit.</summary>
        [JsonProperty] private int speed = 300;
        public int Speed { get => speed; set => SetField(ref speed, value); }

        [JsonProperty] private double ringWidth = 2.0;
        public double RingWidth { get => ringWidth; set => SetField(ref ringWidth, value); }

        [JsonProperty] private double reach = 6.0;
        public double Reach { get => reach; set => SetField(ref reach, value); }

        /// <summary>
        /// Lights-off mode: ripples are drawn over black instead of the profile
        /// colour, LEDs outside the ripples are held black while ripples run,
        /// and once the last ripple has decayed the held LEDs fade back in to
        /// their profile colours over <see cref="FadeInMs"/>.
        /// </summary>
        [JsonProperty] private bool lightsOff;
        public bool LightsOff { get => lightsOff; set => SetField(ref lightsOff, value); }

        /// <summary>Lead-in: the ripple starts fading in this long before the ring arrives.</summary>
        [JsonProperty] private int fadeOffMs = 150;
        public int FadeOffMs { get => fadeOffMs; set => SetField(ref fadeOffMs, value); }

        /// <summary>Fade-back duration: the ripple fades out over this time after the ring passes.</summary>
        [JsonProperty] private int fadeBackMs = 100;
        public int FadeBackMs { get => fadeBackMs; set => SetField(ref fadeBackMs, value); }

        /// <summary>Fade-in of the profile colours after the last ripple has decayed, when LightsOff is on.</summary>
        [JsonProperty] private int fadeInMs = 500;
        public int FadeInMs { get => fadeInMs; set => SetField(ref fadeInMs, value); }

        // Below this reach scale, the profile dip eases out towards zero.
        public const double FullDipBelow = 0.25;

        [JsonIgnore] private readonly List<Ripple> _ripples = new List<Ripple>();
        [JsonIgnore] private readonly object _lock = new object();
        [JsonIgnore] private readonly Stopwatch _clock = Stopwatch.StartNew();
        [JsonIgnore] private bool _loopRunning;
        [JsonIgnore] private readonly HashSet<int> _litLeds = new HashSet<int>();

        /// <summary>Within-button positions, in grid units, relative to the cell centre (4 corners).</summary>
        private static readonly (double X, double Y)[] LedOffsets =
        {
            (-0.3, -0.3), (0.3, -0.3), (0.3, 0.3), (-0.3, 0.3)
        };

        /// <summary>Longest distance from a button centre to an LED: corner to corner.</summary>
        public static readonly double MaxGridDistance = Math.Sqrt(2) * (GridSize - 0.7);

        public ButtonboxRippleEffect()
        {
            TargetColours = new ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>();
            // Always on: the ripple is triggered externally, not by telemetry.
            Binding = "alwaysOn";
            Enabled = true;
        }

        public override ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>> Update()
        {
            // Rendering happens in the frame loop; nothing to return here.
            return new ObservableCollection<KeyValuePair<int, System.Windows.Media.Color>>();
        }

        /// <summary>Grid position of a physical LED: button cell plus within-button offset.</summary>
        public static (double X, double Y) LedPosition(int physicalIndex)
        {
            // For example, index 27 is button 6, LED 3: column 1, row 1, offset (-0.3, 0.3),
            // giving position (0.7, 1.3).
            var buttonIndex = physicalIndex / LedsPerButton;
            var ledInButton = physicalIndex % LedsPerButton;
            var col = buttonIndex % GridSize;
            var row = buttonIndex / GridSize;
            var off = LedOffsets[ledInButton];
            return (col + off.X, row + off.Y);
        }

        /// <summary>Grid position of a button centre.</summary>
        public static (double X, double Y) ButtonCentre(int buttonIndex) =>
            (buttonIndex % GridSize, buttonIndex / GridSize);

        /// <summary>
        /// Ring strength for a button at <paramref name="distance"/> grid
        /// units from the pressed button, <paramref name="elapsedMs"/> after the
        /// trigger, without fade margins: a thin ring at the wavefront, weaker
        /// further from the pressed button and cut off past the reach. 0..1.
        /// </summary>
        public static double Brightness(double distance, double elapsedMs,
            int speedMsPerButton, double ringWidth, double reach) =>
            Shape(distance, elapsedMs, speedMsPerButton, ringWidth, reach, 0, 0).Ring;

        /// <summary>
        /// Ripple strength (profile dip: 0..1, ring: 0..1) for a button
        /// at <paramref name="distance"/> grid units from the pressed button,
        /// <paramref name="elapsedMs"/> after the trigger. The ring is a thin
        /// band at the wavefront, weaker further from the pressed button and cut
        /// off past the reach; the dip fades in <paramref name="fadeOffMs"/>
        /// before the ring and fades out <paramref name="fadeBackMs"/> after it.
        /// The last value tells whether the ripple touches the button at all.
        /// </summary>
        public static (double Brightness, double Ring, bool Touches) Shape(
            double distance, double elapsedMs, int speedMsPerButton, double ringWidth,
            double reach, int fadeOffMs, int fadeBackMs)
        {
            // Non-positive settings disable the ripple and also avoid dividing by zero below.
            if (speedMsPerButton <= 0 || ringWidth <= 0 || reach <= 0)
                return (0.0, 0.0, false);

            // A reach scale of 1 at the origin falls to 0 at the reach. For example, with reach 6
            // and distance 3 it is 0.5. It weakens the ring and, below FullDipBelow, the dip.
            var reachScale = 1 - distance / reach;
            if (reachScale <= 0) return (0.0, 0.0, false);

            // Wavefront position relative to this button, in grid units.
            var half = ringWidth / 2;
            // The front is measured in grid units relative to this LED: negative means the ring
            // has not arrived yet, positive means it has passed. For example, with speed 300, 900
            // ms elapsed and distance 2, the front is 3 - 2 = 1.
            var front = elapsedMs / speedMsPerButton - distance;
            var offMargin = Math.Max(0, fadeOffMs) / (double)speedMsPerButton;
            var backMargin = Math.Max(0, fadeBackMs) / (double)speedMsPerButton;
            // The LED is touched only while the front lies between -(half + offMargin) and half +
            // backMargin. With the defaults (width 2, speed 300, 150/100 ms fades) that window is
            // -1.5 to about 1.33 grid units.
            if (front < -(half + offMargin) || front > half + backMargin)
                return (0.0, 0.0, false);
            var strength = 1.0;
            // Strength ramps linearly from 0 to 1 across the lead-in margin, stays at 1 inside the
            // ring band, then ramps back to 0 across the fade-back margin.
            if (front < -half) strength = offMargin > 0 ? (front + half + offMargin) / offMargin : 1;
            else if (front <= half) strength = 1;
            else strength = backMargin > 0 ? 1 - (front - half) / backMargin : 0;

            // Thin bright ring at the wavefront, weaker further from the
            // pressed button.
            var ring = Math.Abs(front) <= half ? 1 - Math.Abs(front) / half : 0.0;

            // Profile dip, eased out towards the edge of the reach.
            var brightness = strength * Math.Min(1, reachScale / FullDipBelow);
            // The ring is scaled by reachScale. The dip is scaled only near the reach: at
            // reachScale 0.083 it keeps about a third of its strength.
            return (brightness, reachScale * ring, true);
        }

        /// <summary>Whether a ripple has faded out completely.</summary>
        public static bool IsFinished(double elapsedMs, int speedMsPerButton, double reach, double ringWidth, int fadeBackMs)
        {
            // Invalid settings count as finished, so the loop drops such ripples at once.
            if (speedMsPerButton <= 0 || reach <= 0) return true;
            // A LED just past the reach can still be lit by the trailing edge of
            // the ring (up to half the ring width behind the front, plus the
            // fade-back margin), so the ripple is not over until the front is
            // that far past the reach.
            var margin = Math.Min(reach, MaxGridDistance) + ringWidth / 2
                         + Math.Max(0, fadeBackMs) / (double)speedMsPerButton;
            return elapsedMs / speedMsPerButton >= margin;
        }

        /// <summary>Adds <paramref name="to"/> scaled by t (0..1) onto <paramref name="from"/>, clamped per channel.</summary>
        public static System.Windows.Media.Color Mix(System.Windows.Media.Color from,
            System.Windows.Media.Color to, double t)
        {
            if (t <= 0) return from;
            if (t > 1) t = 1;
            // The effect is additive and clamped per channel. For example, (100,100,100) plus
            // (0,200,255) at t 0.5 gives (100,200,228).
            return System.Windows.Media.Color.FromRgb(
                (byte)Math.Min(255, Math.Round(from.R + to.R * t)),
                (byte)Math.Min(255, Math.Round(from.G + to.G * t)),
                (byte)Math.Min(255, Math.Round(from.B + to.B * t)));
        }

        /// <summary>
        /// Scale a colour by t (0..1). Forced to exactly black at t&lt;=0 and
        /// returned unchanged at t&gt;=1.
        /// </summary>
        public static System.Windows.Media.Color Scale(System.Windows.Media.Color colour, double t)
        {
            if (t <= 0) return System.Windows.Media.Color.FromRgb(0, 0, 0);
            if (t >= 1) return colour;
            return System.Windows.Media.Color.FromRgb(
                (byte)Math.Round(colour.R * t),
                (byte)Math.Round(colour.G * t),
                (byte)Math.Round(colour.B * t));
        }

        /// <summary>
        /// Fires the ripple for the button at 5x5 grid index
        /// <paramref name="buttonIndex"/> (col + row * 5).
        /// Concurrent events queue as overlapping ripples.
        /// </summary>
        public void TriggerPress(int buttonIndex, LedDevice ledDevice, bool skipOrigin = false)
        {
            if (!Enabled || ledDevice == null) return;
            // Indices outside 0..24 are ignored rather than mapped to a cell.
            if (buttonIndex < 0 || buttonIndex >= ButtonCount) return;

            var (ox, oy) = ButtonCentre(buttonIndex);

            bool startLoop;
            lock (_lock)
            {
                _ripples.Add(new Ripple { OriginX = ox, OriginY = oy, StartTicks = _clock.ElapsedMilliseconds, SkipOrigin = skipOrigin, OriginButton = buttonIndex });
                // The check and the flag are set under the same lock that RunLoop uses to clear
                // the flag. So at most one loop runs, and a press arriving just after the loop
                // exits starts a fresh one.
                startLoop = !_loopRunning;
                _loopRunning = true;
            }

            // Fire-and-forget: RunLoop catches its own exceptions.
            if (startLoop) _ = RunLoop(ledDevice);
        }

        /// <summary>Whether a ripple is currently animating.</summary>
        [JsonIgnore]
        public bool IsAnimating
        {
            get { lock (_lock) return _ripples.Count > 0; }
        }

        private async Task RunLoop(LedDevice ledDevice)
        {
            HighResolutionTimer.Request();
            try
            {
                var nextDueMs = _clock.ElapsedMilliseconds;
                var fadeStartMs = -1L;
                while (true)
                {
                    // Fade-in runs after the ripples have decayed; a new press
                    // cancels it.
                    List<Ripple> ripples;
                    lock (_lock)
                    {
                        // Finished ripples are pruned using the current settings, so changing
                        // Speed or Reach mid-ripple moves its end.
                        _ripples.RemoveAll(r => IsFinished(
                            _clock.ElapsedMilliseconds - r.StartTicks,
                            speed, reach, ringWidth, fadeBackMs));

                        if (!Enabled)
                        {
                            // Disabling stops the loop at the next frame. The cleanup below still
                            // releases all overrides.
                            _ripples.Clear();
                            _loopRunning = false;
                            break;
                        }

                        if (_ripples.Count == 0)
                        {
                            // The fade-in starts once per idle period, and only if LightsOff left
                            // LEDs held.
                            if (fadeStartMs < 0 && lightsOff && fadeInMs > 0 && _litLeds.Count > 0)
                                fadeStartMs = _clock.ElapsedMilliseconds;

                            // The loop exits only when nothing is left to fade in. Clearing the
                            // flag inside the lock lets the next TriggerPress start a new loop.
                            if (fadeStartMs < 0 || _clock.ElapsedMilliseconds - fadeStartMs >= fadeInMs)
                            {
                                _loopRunning = false;
                                break;
                            }
                        }
                        else if (fadeStartMs >= 0)
                        {
                            // The next frame draws ripples again, and a later fade-in restarts
                            // from black.
                            fadeStartMs = -1; // interrupted by a new press
                        }

                        ripples = new List<Ripple>(_ripples);
                    }

                    if (fadeStartMs >= 0)
                        RenderFadeIn(ledDevice,
                            (_clock.ElapsedMilliseconds - fadeStartMs) / (double)fadeInMs);
                    else
                        RenderFrame(ledDevice, ripples);

                    // Drift-free 20 ms cadence.
                    nextDueMs += FrameMs;
                    // When a frame overruns, the schedule resyncs to now instead of firing a burst
                    // of catch-up frames.
                    var wait = nextDueMs - _clock.ElapsedMilliseconds;
                    if (wait > 0) await Task.Delay((int)wait);
                    else nextDueMs = _clock.ElapsedMilliseconds;
                }
            }
            catch (Exception)
            {
                // The flag and list are reset here, so a later press can start a new loop.
                // Execution then falls through to release the overrides.
                lock (_lock)
                {
                    _ripples.Clear();
                    _loopRunning = false;
                }
            }

            int[] remaining;
            lock (_lock)
            {
                remaining = _litLeds.ToArray();
                _litLeds.Clear();
            }
            // Hands every LED still overridden back to the device's own profile colour. This also
            // covers the last fade-in frame if it stopped short of t = 1.
            if (remaining.Length > 0) ledDevice.ClearPhysicalLedOverrides(remaining);
        }

        /// <summary>
        /// One frame of a LightsOff fade-in: lit LEDs are scaled from black up
        /// to their profile colours as t goes 0 -> 1.
        /// </summary>
        private void RenderFadeIn(LedDevice ledDevice, double t)
        {
            if (t > 1) t = 1;
            // Smoothstep gives t 0.25 -> 0.156, t 0.5 -> 0.5, and t 1 -> 1, so the last frame
            // lands on the profile colour.
            var scale = t * t * (3 - 2 * t); // smoothstep in, ends exactly at colour
            int[] lit;
            lock (_lock) lit = _litLeds.ToArray();
            if (lit.Length == 0) return;

            var colours = new List<KeyValuePair<int, System.Windows.Media.Color>>(lit.Length);
            foreach (var index in lit)
            {
                // The profile colour is looked up per button, so all four LEDs of a button fade to
                // the same colour.
                ledDevice.TryGetProfileColour(index / LedsPerButton, out var profile);
                colours.Add(new KeyValuePair<int, System.Windows.Media.Color>(index, Scale(profile, scale)));
            }
            ledDevice.SetPhysicalLedOverrides(colours);
        }

        private void RenderFrame(LedDevice ledDevice, List<Ripple> ripples)
        {
            var now = _clock.ElapsedMilliseconds;
            // The settings are copied once, so every LED in this frame uses the same values even
            // if a setter runs mid-frame.
            var spd = speed;
            var width = ringWidth;
            var rch = reach;
            var lOff = lightsOff;
            var fo = fadeOffMs;
            var fb = fadeBackMs;
            var ripple = rippleColor;

            var overrides = new List<KeyValuePair<int, System.Windows.Media.Color>>();
            var lit = new HashSet<int>();

            for (var p = 0; p < PhysicalLedCount; p++)
            {
                var (px, py) = LedPosition(p);
                var button = p / LedsPerButton;
                double strongest = 0, ringStrongest = 0;
                var any = false;
                foreach (var r in ripples)
                {
                    // With SkipOrigin the pressed button is left out of its own ripple.
                    if (r.SkipOrigin && button == r.OriginButton) continue;
                    var d = Math.Sqrt((px - r.OriginX) * (px - r.OriginX)
                                    + (py - r.OriginY) * (py - r.OriginY));
                    var shape = Shape(d, now - r.StartTicks, spd, width, rch, fo, fb);
                    if (!shape.Touches) continue;
                    any = true;
                    if (shape.Brightness > strongest) strongest = shape.Brightness;
                    if (shape.Ring > ringStrongest) ringStrongest = shape.Ring;
                }
                if (!any)
                {
                    // Outside every ripple: with LightsOff the LED is held black
                    // by an explicit override, except on a skipped origin button.
                    if (lOff && !ripples.Any(r => r.SkipOrigin && r.OriginButton == button)) { overrides.Add(new KeyValuePair<int, System.Windows.Media.Color>(p, System.Windows.Media.Color.FromRgb(0, 0, 0))); lit.Add(p); }
                continue;
                }

                // The ripple is added over the dipped profile colour, or over
                // black with LightsOff.
                var from = System.Windows.Media.Color.FromRgb(0, 0, 0);
                // The profile is dimmed by the strongest dip (1 gives black), and the ring is then
                // added on top. If no profile colour is found, the base stays black.
                if (!lOff && ledDevice.TryGetProfileColour(button, out var profile)) from = Scale(profile, 1 - strongest);
                overrides.Add(new KeyValuePair<int, System.Windows.Media.Color>(p, Mix(from, ripple, ringStrongest)));
                lit.Add(p);
            }

            int[] toRestore;
            lock (_lock)
            {
                // LEDs overridden last frame but not this one are released back to the profile.
                // Overrides are applied before releases, so no LED is both set and cleared in the
                // same frame.
                toRestore = _litLeds.Where(l => !lit.Contains(l)).ToArray();
                _litLeds.Clear();
                _litLeds.UnionWith(lit);
            }

            if (overrides.Count > 0) ledDevice.SetPhysicalLedOverrides(overrides);
            if (toRestore.Length > 0) ledDevice.ClearPhysicalLedOverrides(toRestore);
        }

        private sealed class Ripple
        {
            public double OriginX;
            public double OriginY;
            public long StartTicks;
            public bool SkipOrigin;
            public int OriginButton;
        }
    }
}
