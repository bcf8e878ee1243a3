using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Media;
using Newtonsoft.Json;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// A lap timer on the MLD: the running lap time, and for a few seconds after each lap the delta
    /// of that lap, in the faster or the slower colour. Drawn in a narrow digit font so m:ss.ff fits
    /// the 25 columns.
    /// </summary>
    public class LapTimerEffect : LedEffect
    {
        private const int GridWidth = 25;
        private const int GridHeight = 6;
        private const int TotalLeds = GridWidth * GridHeight;

        /// <summary>How long the delta stays up after a lap, in seconds.</summary>
        private const double DeltaSeconds = 3;

        // Three columns by five rows a digit; ':' and '.' one column.
        private static readonly Dictionary<char, string[]> Digits = new Dictionary<char, string[]>
        {
            { '0', new[] { "XXX", "X.X", "X.X", "X.X", "XXX" } },
            { '1', new[] { ".X.", "XX.", ".X.", ".X.", "XXX" } },
            { '2', new[] { "XXX", "..X", "XXX", "X..", "XXX" } },
            { '3', new[] { "XXX", "..X", "XXX", "..X", "XXX" } },
            { '4', new[] { "X.X", "X.X", "XXX", "..X", "..X" } },
            { '5', new[] { "XXX", "X..", "XXX", "..X", "XXX" } },
            { '6', new[] { "XXX", "X..", "XXX", "X.X", "XXX" } },
            { '7', new[] { "XXX", "..X", ".X.", ".X.", ".X." } },
            { '8', new[] { "XXX", "X.X", "XXX", "X.X", "XXX" } },
            { '9', new[] { "XXX", "X.X", "XXX", "..X", "XXX" } },
            { ':', new[] { ".", "X", ".", "X", "." } },
            { '.', new[] { ".", ".", ".", ".", "X" } },
            { '-', new[] { "...", "...", "XXX", "...", "..." } },
            { '+', new[] { "...", ".X.", "XXX", ".X.", "..." } },
        };

        private Color _timerColor = Color.FromRgb(255, 255, 255);
        private Color _fasterColor = Color.FromRgb(0, 255, 0);
        private Color _slowerColor = Color.FromRgb(255, 0, 0);
        private Color _backgroundColor = Color.FromRgb(0, 0, 0);

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private int _lap;
        private double _deltaUntil = double.MinValue;

        public override string EffectName => "Lap Timer";

        [JsonIgnore]
        public override bool SupportsDevicePreview => true;

        public LapTimerEffect()
        {
            Binding = "alwaysOn";
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
        }

        public Color TimerColor
        {
            get => _timerColor;
            set => SetField(ref _timerColor, value);
        }

        public Color FasterColor
        {
            get => _fasterColor;
            set => SetField(ref _fasterColor, value);
        }

        public Color SlowerColor
        {
            get => _slowerColor;
            set => SetField(ref _slowerColor, value);
        }

        public Color BackgroundColor
        {
            get => _backgroundColor;
            set => SetField(ref _backgroundColor, value);
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            var leds = new ObservableCollection<KeyValuePair<int, Color>>();
            if (!Previewing && !Binding.Contains("alwaysOn") && !(Expression?.GetValue() is true))
                return leds;

            var data = SimConnectorManager.SimDataStruct;
            double now = _clock.Elapsed.TotalSeconds;
            if (data.currentLap != _lap)
            {
                // A lap completed (not the first lap starting or a new session): show its delta.
                if (_lap > 0 && data.currentLap > _lap) _deltaUntil = now + DeltaSeconds;
                _lap = data.currentLap;
            }

            var display = now < _deltaUntil
                ? new LapTimerDisplay(LapTimerDisplayKind.Delta, data.bestLapDeltaPreviousLap)
                : new LapTimerDisplay(LapTimerDisplayKind.Timer, data.currentLapTime / 1000);   // the sims give the lap time in ms
            Color colour = display.Kind != LapTimerDisplayKind.Delta ? _timerColor
                : display.Value <= 0 ? _fasterColor : _slowerColor;

            bool[,] on = Layout(LapTimerText.Format(display));
            for (int row = 0; row < GridHeight; row++)
                for (int col = 0; col < GridWidth; col++)
                    leds.Add(new KeyValuePair<int, Color>(row * GridWidth + col, on[row, col] ? colour : _backgroundColor));
            return leds;
        }

        /// <summary>
        /// The lit pixels ([row, column]) of <paramref name="text"/> in the timer's digit font, centred
        /// on the 25x6 grid, one blank column between characters. Characters without a glyph are left out.
        /// </summary>
        public static bool[,] Layout(string text)
        {
            var on = new bool[GridHeight, GridWidth];
            var glyphs = new List<string[]>();
            int width = -1;
            foreach (char c in text ?? string.Empty)
            {
                if (!Digits.TryGetValue(c, out string[] glyph)) continue;
                glyphs.Add(glyph);
                width += glyph[0].Length + 1;
            }

            int x = Math.Max(0, (GridWidth - width) / 2);
            foreach (string[] glyph in glyphs)
            {
                for (int row = 0; row < glyph.Length; row++)
                    for (int col = 0; col < glyph[row].Length; col++)
                        if (glyph[row][col] == 'X' && x + col < GridWidth)
                            on[row, x + col] = true;
                x += glyph[0].Length + 1;
            }
            return on;
        }
    }
}
