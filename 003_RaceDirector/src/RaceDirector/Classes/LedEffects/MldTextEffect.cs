using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using static RaceDirector.Hardware.Miscellaneous.MLD;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// The MLD pixel font used by the display effect and its editor preview.
    /// </summary>
    internal static class MldText
    {
        /// <summary>
        /// One device panel's width.
        /// </summary>
        public const int GridWidth = 25;

        /// <summary>
        /// One device panel's height.
        /// </summary>
        public const int GridHeight = 6;

        /// <summary>
        /// The width of a space or of a glyph without ink.
        /// </summary>
        public const int SpaceWidth = 3;

        /// <summary>
        /// The visible letters in <paramref name="text"/>, in upper case.
        /// </summary>
        public static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            var result = new System.Text.StringBuilder(text.Length);
            var upper = text.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (IsSupported(c)) result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Whether <paramref name="c"/> has a glyph in the font.
        /// </summary>
        public static bool IsSupported(char c) => PixelFont.ContainsKey(char.ToUpperInvariant(c));

        /// <summary>
        /// The characters in <paramref name="text"/> that have no glyph, in order of first appearance.
        /// </summary>
        public static string Unsupported(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            var result = new System.Text.StringBuilder();
            foreach (char c in text)
            {
                // Control characters are never reported, and each unsupported character is listed
                // only once.
                if (char.IsControl(c) || IsSupported(c) || result.ToString().IndexOf(c) >= 0) continue;
                result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Whether <paramref name="text"/> holds anything but spaces.
        /// </summary>
        public static bool HasVisibleText(string text)
        {
            string value = Normalize(text);
            for (int i = 0; i < value.Length; i++)
                if (value[i] != ' ') return true;

            return false;
        }

        /// <summary>
        /// The pixel width of <paramref name="text"/>: its glyphs' widths and one blank column between them.
        /// </summary>
        public static int PixelWidth(string text)
        {
            string value = Normalize(text);
            int width = 0;
            for (int i = 0; i < value.Length; i++)
            {
                // There is one blank column between glyphs and none after the last. Example: two
                // 3-wide glyphs give 7.
                if (i > 0) width++;
                width += GlyphSpan(value[i], out _);
            }
            return width;
        }

        /// <summary>
        /// Lights <paramref name="text"/> into <paramref name="frame"/>, its left edge at column
        /// <paramref name="x"/> (which may be negative).
        /// </summary>
        public static void Draw(Color[] frame, string text, int x, Color color)
        {
            ForEachPixel(text, x, (col, row) =>
            {
                // Columns outside the panel are dropped, which lets x be negative or run past the
                // right edge.
                if (col >= 0 && col < GridWidth) frame[row * GridWidth + col] = color;
            });
        }

        /// <summary>
        /// Calls <paramref name="lit"/> for every inked pixel <paramref name="text"/> has with its left
        /// edge at canvas column <paramref name="x"/>.
        /// </summary>
        private static void ForEachPixel(string text, int x, Action<int, int> lit)
        {
            string value = Normalize(text);
            for (int i = 0; i < value.Length; i++)
            {
                // This steps over the blank column between glyphs, matching PixelWidth.
                if (i > 0) x++;

                char c = value[i];
                int width = GlyphSpan(c, out int first);
                // Only a space missing from the font reaches this branch: it advances SpaceWidth
                // columns with no ink.
                if (!PixelFont.TryGetValue(c, out byte[] glyph))
                {
                    x += width;
                    continue;
                }

                for (int row = 0; row < GridHeight && row < glyph.Length; row++)
                    for (int col = 0; col < width; col++)
                    {
                        // Bit 4 is the leftmost of five font columns. Adding first skips the
                        // glyph's blank left columns; with first 1, col 0 reads bit 3.
                        int bit = 4 - (first + col);
                        if ((glyph[row] & (1 << bit)) != 0) lit(x + col, row);
                    }

                x += width;
            }
        }

        /// <summary>
        /// The column where a scrolling text of <paramref name="textWidth"/> pixels starts after
        /// travelling <paramref name="pixels"/> on one panel.
        /// </summary>
        public static int ScrollX(double pixels, int textWidth) => ScrollX(pixels, textWidth, GridWidth);

        /// <summary>
        /// The canvas column where a scrolling text starts after travelling
        /// <paramref name="pixels"/>. The scroll runs off the left edge and restarts from the right,
        /// so one cycle is the text width plus <paramref name="canvasWidth"/>.
        /// </summary>
        public static int ScrollX(double pixels, int textWidth, int canvasWidth)
        {
            int cycle = textWidth + canvasWidth;
            // NaN, negative travel or an empty cycle place the text at the right edge, just off
            // the canvas.
            if (cycle <= 0 || double.IsNaN(pixels) || pixels < 0) return canvasWidth;

            // Example: a 20-pixel text on 25 columns cycles every 45; after 50 pixels it has
            // travelled 5, so it starts at column 20.
            int travelled = (int)Math.Floor(pixels % cycle);
            return canvasWidth - travelled;
        }

        /// <summary>
        /// The same loop as <see cref="ScrollX(double, int, int)"/>, without rounding: the text's column as a fraction.
        /// </summary>
        public static double ScrollPosition(double pixels, int textWidth, int canvasWidth)
        {
            int cycle = textWidth + canvasWidth;
            if (cycle <= 0 || double.IsNaN(pixels) || pixels < 0) return canvasWidth;

            // A double remainder keeps the fraction, so DrawSmooth can fade between columns.
            return canvasWidth - pixels % cycle;
        }

        /// <summary>
        /// Lights <paramref name="text"/> at fractional column <paramref name="x"/> (which may be negative)
        /// in <paramref name="color"/>: each column blends its own pixel with the one behind it by the
        /// fade share of the fraction. <paramref name="smoothness"/> 0 snaps from one column to the next,
        /// 1 fades over the whole step.
        /// </summary>
        public static void DrawSmooth(Color[] frame, string text, double x, Color color, double smoothness = 1)
        {
            // Floor, not truncation, so a negative x stays continuous: -1.3 gives base -2 and
            // fraction 0.7.
            int baseX = (int)System.Math.Floor(x);
            double fade = FadeShare(x - baseX, smoothness);

            // Every glyph pixel at its whole column, with one column of margin on each side.
            bool[,] lit = new bool[GridWidth + 2, GridHeight];
            // Glyphs are laid out at column 0 and shifted here. lit index = panel column + 1, so a
            // pixel one column left of the panel can still fade into column 0.
            ForEachPixel(text, 0, (col, row) =>
            {
                int drawn = baseX + col + 1;
                if (drawn >= 0 && drawn < GridWidth + 2) lit[drawn, row] = true;
            });

            for (int row = 0; row < GridHeight; row++)
            {
                for (int col = 0; col < GridWidth; col++)
                {
                    // Each column keeps 1 - fade of its own pixel and takes fade of the pixel one
                    // column to its left.
                    double share = (lit[col + 1, row] ? 1 - fade : 0) + (lit[col, row] ? fade : 0);
                    // Shares at or below 0.004 count as unlit and leave the frame pixel untouched.
                    if (share > 0.004)
                    {
                        // Two lit neighbours add up to 1; the clamp stops a rounding excess from
                        // overflowing a channel.
                        share = System.Math.Min(1, share);
                        frame[row * GridWidth + col] = Color.FromRgb(
                            (byte)System.Math.Round(color.R * share),
                            (byte)System.Math.Round(color.G * share),
                            (byte)System.Math.Round(color.B * share));
                    }
                }
            }
        }

        /// <summary>
        /// The share of a pixel's light that has moved to the next column when the text is at
        /// <paramref name="fraction"/> of the way into the step: 0 up to (1 - <paramref name="smoothness"/>) / 2,
        /// 1 from (1 + <paramref name="smoothness"/>) / 2, with an S curve between. At
        /// <paramref name="smoothness"/> 0 the change happens at 0.5.
        /// </summary>
        internal static double FadeShare(double fraction, double smoothness)
        {
            smoothness = System.Math.Max(0, System.Math.Min(1, smoothness));

            // Near-zero smoothness is a hard step, which avoids dividing by almost nothing below.
            if (smoothness <= 0.001) return fraction >= 0.5 ? 1 : 0;

            // Example: smoothness 0.4 ramps from 0.3 to 0.7, and fraction 0.5 gives t 0.5 and a
            // share of 0.5. The result is a smoothstep curve.
            double t = (fraction - (0.5 - smoothness / 2)) / smoothness;
            t = System.Math.Max(0, System.Math.Min(1, t));
            return t * t * (3 - (2 * t));
        }

        /// <summary>
        /// The start column that places a <paramref name="textWidth"/>-pixel text horizontally
        /// centred on one panel.
        /// </summary>
        public static int CenterX(int textWidth) => CenterX(textWidth, GridWidth);

        /// <summary>
        /// The start column that places a <paramref name="textWidth"/>-pixel text horizontally
        /// centred on the canvas.
        /// </summary>
        public static int CenterX(int textWidth, int canvasWidth) => (canvasWidth - textWidth) / 2;

        /// <summary>
        /// How many columns <paramref name="c"/> takes and the first column it inks: the span from its
        /// first to its last inked column, a space or a glyph without ink taking <see cref="SpaceWidth"/>.
        /// </summary>
        private static int GlyphSpan(char c, out int first)
        {
            first = 0;
            // A space is checked before the font lookup, so it has width even without a glyph
            // entry.
            if (c == ' ') return SpaceWidth;
            if (!PixelFont.TryGetValue(c, out byte[] rows)) return 0;

            int ink = 0;
            // OR-ing the rows gives every column inked in any row, so glyphs are trimmed to their
            // ink. Example: ink 01110 gives first 1, last 3 and width 3.
            foreach (byte row in rows) ink |= row;
            if (ink == 0) return SpaceWidth;

            int last = 4;
            first = 4;
            for (int col = 0; col < 5; col++)
            {
                if ((ink & (1 << (4 - col))) == 0) continue;
                first = Math.Min(first, col);
                last = col;
            }
            return last - first + 1;
        }
    }

    /// <summary>
    /// Shows text on the MLD, either scrolling right to left or held in the middle.
    /// </summary>
    public class MldTextEffect : LedEffect
    {
        /// <summary>
        /// What the MLD is: twenty-five columns by six rows.
        /// </summary>
        private const int TotalLeds = 150;

        /// <summary>The slowest scroll, in <see cref="MldTextEffect.Speed"/>'s unit: pixels a second.</summary>
        public const double MinSpeed = 2;

        /// <summary>The fastest scroll.</summary>
        public const double MaxSpeed = 40;

        /// <summary>The longest text the effect shows.</summary>
        public const int MaxTextLength = 100;

        /// <summary>
        /// Whether the text runs on over the other units' panels as one canvas.
        /// </summary>
        [JsonProperty]
        private bool _continueOnOtherUnits;

        /// <summary>
        /// A scroll's default smoothness (see <see cref="MldTextEffect.Smoothness"/>).
        /// </summary>
        public const double DefaultSmoothness = 0.4;

        /// <summary>
        /// Whether the last <see cref="Update"/> call played the effect.
        /// </summary>
        private bool _wasActive;

        /// <summary>
        /// Whether a local change asked for the run to start anew instead of joining the shared one.
        /// </summary>
        private bool _freshStart;

        /// <summary>
        /// When this instance's run started, on <see cref="SharedClock"/>.
        /// </summary>
        private double _epoch;

        /// <summary>
        /// The run start all instances join.
        /// </summary>
        private static double _sharedEpoch;

        /// <summary>
        /// The longest pause, in seconds, after which a run still continues.
        /// </summary>
        private const double RejoinGapSeconds = 0.5;

        /// <summary>
        /// Forgets when any instance last played, so the next run starts anew.
        /// </summary>
        internal static void ResetSharedClock()
        {
            // _lastActiveAt at MinValue makes the gap in the next Update exceed RejoinGapSeconds,
            // so a new shared epoch starts.
            lock (EpochLock)
            {
                _lastActiveAt = double.MinValue;
            }
        }

        private static readonly Color Black = Color.FromRgb(0, 0, 0);

        public override string EffectName => "Text";

        [JsonIgnore]
        public override bool SupportsDevicePreview => true;

        /// <summary>
        /// The text the MLD shows.
        /// </summary>
        [JsonProperty]
        private string _text = "ALNONOR";

        /// <summary>
        /// The colour of the text.
        /// </summary>
        [JsonProperty]
        private Color _color = Color.FromRgb(255, 255, 255);

        /// <summary>
        /// The scroll speed, in <see cref="MldTextEffect.MinSpeed"/> to <see cref="MldTextEffect.MaxSpeed"/>
        /// pixels a second.
        /// </summary>
        [JsonProperty]
        private double _speed = 10;

        /// <summary>
        /// Whether the text scrolls across the strip or stays in the middle.
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        private TextDisplayMode _mode = TextDisplayMode.Scroll;

        /// <summary>
        /// When the text is shown on the device (see <see cref="AnimationActiveWhen"/>).
        /// </summary>
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        private AnimationActiveWhen _activeWhen = AnimationActiveWhen.NotDriving;

        /// <summary>
        /// How gently a scrolling glyph moves from one column to the next, between 0 (a snap) and 1.
        /// </summary>
        [JsonProperty]
        private double _smoothness = DefaultSmoothness;

        /// <summary>
        /// How many units' panels the text spans.
        /// </summary>
        private volatile int _spanUnitCount = 1;

        /// <summary>
        /// The frame <see cref="Update"/> renders into.
        /// </summary>
        private readonly Color[] _frame = new Color[TotalLeds];

        /// <summary>
        /// Whether the scroll restarts at the next tick.
        /// </summary>
        private bool _restartPending = true;

        /// <summary>
        /// When <see cref="Update"/> last rendered this instance.
        /// </summary>
        private double _lastUpdateAt = double.MinValue;

        public MldTextEffect()
        {
            Binding = "alwaysOn";
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
            RefreshTargetColours();
        }

        /// <summary>
        /// The text the MLD shows.
        /// </summary>
        [JsonIgnore]
        public string Text
        {
            get => _text ?? string.Empty;
            set
            {
                value = value ?? string.Empty;
                // Truncation happens before the comparison, so a longer text that matches the
                // current one in its first 100 characters raises nothing.
                if (value.Length > MaxTextLength) value = value.Substring(0, MaxTextLength);

                if (!SetField(ref _text, value)) return;
                // _restartPending restarts this instance, and _freshStart makes that restart begin
                // a new shared run instead of joining one.
                _restartPending = _freshStart = true;
                RefreshTargetColours();
                OnPropertyChanged(nameof(Scrolls));
                OnPropertyChanged(nameof(UnsupportedCharacters));
                OnPropertyChanged(nameof(HasUnsupportedCharacters));
            }
        }

        /// <summary>
        /// The colour of the text.
        /// </summary>
        [JsonIgnore]
        public Color TextColor
        {
            get => _color;
            set
            {
                if (!SetField(ref _color, value)) return;
                RefreshTargetColours();
            }
        }

        /// <summary>
        /// The scroll speed in pixels a second, from two to forty.
        /// </summary>
        [JsonIgnore]
        public double Speed
        {
            // The getter clamps too, because _speed is deserialized directly and can hold any
            // value.
            get => Math.Max(MinSpeed, Math.Min(MaxSpeed, _speed));
            set
            {
                // Position is elapsed seconds times Speed, so a speed change without a restart
                // would make the text jump.
                if (SetField(ref _speed, Math.Max(MinSpeed, Math.Min(MaxSpeed, value)))) _restartPending = _freshStart = true;
            }
        }

        /// <summary>
        /// Whether the text scrolls across the strip or stays in the middle.
        /// </summary>
        [JsonIgnore]
        public TextDisplayMode DisplayMode
        {
            get => _mode;
            set
            {
                if (!SetField(ref _mode, value)) return;
                _restartPending = _freshStart = true;
                RefreshTargetColours();
                OnPropertyChanged(nameof(Scrolls));
            }
        }

        [JsonIgnore]
        public AnimationActiveWhen ActiveWhen
        {
            get => _activeWhen;
            set
            {
                if (SetField(ref _activeWhen, value)) OnPropertyChanged(nameof(UsesCondition));
            }
        }

        [JsonIgnore]
        public bool UsesCondition => _activeWhen == AnimationActiveWhen.OnCondition;

        /// <summary>
        /// Whether the text runs on over the other units' panels as one canvas.
        /// </summary>
        [JsonIgnore]
        public bool ContinueOnOtherUnits
        {
            get => _continueOnOtherUnits;
            set
            {
                if (!SetField(ref _continueOnOtherUnits, value)) return;
                _restartPending = _freshStart = true;
                OnPropertyChanged(nameof(Scrolls));
            }
        }

        /// <summary>
        /// How gently a scrolling glyph moves from one column to the next: 0 snaps it a whole column
        /// at once, 1 fades it over the whole step.
        /// </summary>
        [JsonIgnore]
        public double Smoothness
        {
            get => Math.Max(0, Math.Min(1, _smoothness));
            // Smoothness changes only the fade, not the position, so it does not restart the
            // scroll.
            set => SetField(ref _smoothness, Math.Max(0, Math.Min(1, value)));
        }

        /// <summary>
        /// How many units' panels the text spans; 1 while it does not continue on other units.
        /// Changing it restarts the run.
        /// </summary>
        [JsonIgnore]
        internal int SpanUnitCount
        {
            // The spanned count is kept while continuation is off, but reported as 1.
            get => _continueOnOtherUnits ? Math.Max(1, _spanUnitCount) : 1;
            set
            {
                value = Math.Max(1, value);
                if (_spanUnitCount == value) return;

                // The lock makes Update see the new count and the restart flags together.
                lock (EpochLock)
                {
                    _spanUnitCount = value;
                    _restartPending = _freshStart = true;
                }

                // Property-changed events are raised on the UI thread.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // The handler runs inline when there is no application, when already on the UI
                // thread, or when the dispatcher's thread has ended, since a queued call would
                // then never run.
                if (dispatcher == null || dispatcher.CheckAccess() || !dispatcher.Thread.IsAlive)
                    OnSpanWidthChanged();
                else
                    dispatcher.BeginInvoke((Action)OnSpanWidthChanged);
            }
        }

        private void OnSpanWidthChanged()
        {
            RefreshTargetColours();
            OnPropertyChanged(nameof(Scrolls));
        }

        /// <summary>
        /// The pixels the render works with: one panel's width for each unit spanned.
        /// </summary>
        private int CanvasWidth => MldText.GridWidth * SpanUnitCount;

        /// <summary>
        /// Whether the text scrolls: always in Scroll mode, and otherwise once it is too wide for the
        /// canvas to stay in the middle.
        /// </summary>
        [JsonIgnore]
        public bool Scrolls => _mode == TextDisplayMode.Scroll || MldText.PixelWidth(Text) > CanvasWidth;

        /// <summary>
        /// The visible characters the MLD font has no glyph for, in order. The effect leaves them out.
        /// </summary>
        [JsonIgnore]
        public string UnsupportedCharacters => MldText.Unsupported(Text);

        [JsonIgnore]
        public bool HasUnsupportedCharacters => UnsupportedCharacters.Length > 0;

        /// <summary>
        /// Whether the effect is on.
        /// </summary>
        public bool IsActiveNow()
        {
            return _activeWhen == AnimationActiveWhen.OnCondition ? ConditionMet() : AnimationEffect.IsActive(_activeWhen);
        }

        /// <summary>
        /// Whether the binding's condition holds.
        /// </summary>
        internal bool ConditionMet()
        {
            string binding = Binding ?? string.Empty;
            // Bindings without a "[dd." term are never met.
            if (!binding.Contains("[dd."))
                return false;
            // For alwaysOn, the condition fails if "False" appears anywhere in the binding text.
            if (binding.Contains("[dd.alwaysOn]"))
                return !binding.Contains("False");
            try
            {
                // Non-boolean results and evaluation errors count as not met.
                if (Expression?.GetValue() is bool met)
                    return met;
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            // Previewing renders regardless of the active condition.
            if (!Previewing && !IsActiveNow())
            {
                // Clearing this makes the next active tick rejoin or restart the run instead of
                // continuing.
                _wasActive = false;
                return new ObservableCollection<KeyValuePair<int, Color>>();
            }

            double now = SharedClock.Elapsed.TotalSeconds;
            lock (EpochLock)
            {
                // A run continues while this instance keeps ticking without a restart; otherwise it
                // joins the shared run, or starts it anew after a local change or a longer pause.
                if (!(_wasActive && !_restartPending) || now - _lastUpdateAt > RejoinGapSeconds)
                {
                    // heldRun means this instance was playing no more than RejoinGapSeconds ago.
                    bool heldRun = _wasActive && (now - _lastUpdateAt) <= RejoinGapSeconds;
                    // A new shared epoch starts when a local change restarts a held run, or when
                    // no instance has ticked within the gap. Otherwise the instance joins the
                    // running epoch and stays in step with the others.
                    if ((_freshStart && heldRun) || now - _lastActiveAt > RejoinGapSeconds)
                        _sharedEpoch = now;
                    _epoch = _sharedEpoch;
                    _wasActive = true;
                    _restartPending = false;
                    _freshStart = false;
                }
                // Every tick refreshes this, which keeps the shared run alive for instances that
                // rejoin.
                _lastActiveAt = now;
                _lastUpdateAt = now;
            }

            return RenderAt(now - _epoch);
        }

        /// <summary>
        /// The frame <see cref="Update"/> shows <paramref name="seconds"/> after the run starts.
        /// </summary>
        internal ObservableCollection<KeyValuePair<int, Color>> RenderAt(double seconds)
        {
            // This unit shows the last, rightmost panel, so scrolling text enters here first. The
            // other slots come from RenderOtherUnitSlice.
            DrawSlice(_frame, seconds, SpanUnitCount - 1);

            var result = new ObservableCollection<KeyValuePair<int, Color>>();
            // All 150 entries are sent, including black, so unlit pixels are cleared explicitly.
            for (int i = 0; i < TotalLeds; i++) result.Add(new KeyValuePair<int, Color>(i, _frame[i]));
            return result;
        }

        /// <summary>
        /// Whether <see cref="Update"/> is playing the effect right now.
        /// </summary>
        internal bool IsPlaying() => TryGetPlayingEpoch(out _, out _);

        /// <summary>
        /// Whether <see cref="Update"/> rendered a tick recently enough to still be playing, and the
        /// run start.
        /// </summary>
        private bool TryGetPlayingEpoch(out double now, out double epoch)
        {
            now = SharedClock.Elapsed.TotalSeconds;
            lock (EpochLock)
            {
                epoch = _epoch;
                return _wasActive && now - _lastUpdateAt <= RejoinGapSeconds;
            }
        }

        /// <summary>
        /// The current frame of panel <paramref name="slot"/> of the spanned canvas, or null when the
        /// text does not continue there or the effect is not playing.
        /// </summary>
        internal Color[] RenderOtherUnitSlice(int slot)
        {
            // Valid slots are 0 to SpanUnitCount - 2; the last slot belongs to this unit's own
            // Update.
            if (!_continueOnOtherUnits || slot < 0 || slot >= SpanUnitCount - 1) return null;

            return TryGetPlayingEpoch(out double now, out double epoch)
                ? SliceAt(now - epoch, slot)
                : null;
        }

        /// <summary>
        /// The frame of panel <paramref name="slot"/> <paramref name="seconds"/> after the run started.
        /// </summary>
        internal Color[] SliceAt(double seconds, int slot)
        {
            var result = new Color[TotalLeds];
            DrawSlice(result, seconds, slot);
            return result;
        }

        /// <summary>
        /// Draws panel <paramref name="slot"/> of the canvas into <paramref name="target"/> at
        /// <paramref name="seconds"/> into the run: the scroll's position, or the centred text.
        /// </summary>
        private void DrawSlice(Color[] target, double seconds, int slot)
        {
            string text = Text;
            int textWidth = MldText.PixelWidth(text);
            int canvasWidth = CanvasWidth;
            for (int i = 0; i < TotalLeds; i++) target[i] = Black;

            if (Scrolls)
            {
                // Negative elapsed time is treated as the start of the run.
                double position = MldText.ScrollPosition(Math.Max(0, seconds) * Speed, textWidth, canvasWidth);
                // Slot k shows canvas columns 25k to 25k + 24.
                MldText.DrawSmooth(target, text, position - (slot * MldText.GridWidth), _color, Smoothness);
            }
            else
            {
                // Static text is centred on the whole spanned canvas, not on one panel.
                MldText.Draw(target, text, MldText.CenterX(textWidth, canvasWidth) - (slot * MldText.GridWidth), _color);
            }
        }

        private void RefreshTargetColours()
        {
            var colours = new Color[TotalLeds];
            if (Scrolls)
            {
                int width = MldText.PixelWidth(Text);
                for (int i = 0; i < TotalLeds; i++) colours[i] = Black;
                // The editor colours ignore the span: wide text starts at column 0, and narrower
                // text is centred on one panel.
                MldText.Draw(colours, Text, width > MldText.GridWidth ? 0 : MldText.CenterX(width), _color);
            }
            else
            {
                // Static text uses the device's own panel at the start of the run.
                DrawSlice(colours, 0, SpanUnitCount - 1);
            }

            // Keep the collection's instance across renders: replace entries in place once its count matches.
            if (TargetColours.Count != TotalLeds)
            {
                TargetColours.Clear();
                for (int i = 0; i < TotalLeds; i++) TargetColours.Add(new KeyValuePair<int, Color>(i, colours[i]));
                return;
            }

            // Only changed entries are replaced, so listeners see item replacements rather than a
            // reset.
            for (int i = 0; i < TotalLeds; i++)
                if (TargetColours[i].Key != i || TargetColours[i].Value != colours[i])
                    TargetColours[i] = new KeyValuePair<int, Color>(i, colours[i]);
        }

        /// <summary>
        /// Drops the colours read from the saved file and rebuilds them from the loaded settings.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            if (TargetColours == null) TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
            // Clearing forces the count mismatch above, so all 150 entries are rebuilt from the
            // loaded settings.
            TargetColours.Clear();
            RefreshTargetColours();
        }

        /// <summary>
        /// The clock scrolls measure their runs on.
        /// </summary>
        private static readonly Stopwatch SharedClock = Stopwatch.StartNew();

        /// <summary>
        /// Guards the run bookkeeping shared by all instances.
        /// </summary>
        private static readonly object EpochLock = new object();

        /// <summary>
        /// When a tick last rendered in any instance.
        /// </summary>
        private static double _lastActiveAt = double.MinValue;
    }
}
