using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using Newtonsoft.Json;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// A colour gradient over a span of the MLD's 25 columns, from <see cref="Color1"/> at one end
    /// to <see cref="Color2"/> at the other, lit over all six rows while its binding holds.
    /// </summary>
    public class GradientEffect : LedEffect
    {
        private const int GridWidth = 25;
        private const int GridHeight = 6;

        private int _startPosition;
        private int _endPosition = GridWidth - 1;
        private bool _leftToRight = true;
        private Color _color1 = Color.FromRgb(0, 255, 0);
        private Color _color2 = Color.FromRgb(255, 0, 0);

        public override string EffectName => "Gradient";

        [JsonIgnore]
        public override bool SupportsDevicePreview => true;

        public GradientEffect()
        {
            Binding = "alwaysOn";
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
        }

        /// <summary>The first column of the span, 0 to 24.</summary>
        public int StartPosition
        {
            get => _startPosition;
            set => SetField(ref _startPosition, Math.Max(0, Math.Min(GridWidth - 1, value)));
        }

        /// <summary>The last column of the span, 0 to 24.</summary>
        public int EndPosition
        {
            get => _endPosition;
            set => SetField(ref _endPosition, Math.Max(0, Math.Min(GridWidth - 1, value)));
        }

        /// <summary>Whether <see cref="Color1"/> sits at the left end of the span.</summary>
        public bool LeftToRight
        {
            get => _leftToRight;
            set => SetField(ref _leftToRight, value);
        }

        public Color Color1
        {
            get => _color1;
            set => SetField(ref _color1, value);
        }

        public Color Color2
        {
            get => _color2;
            set => SetField(ref _color2, value);
        }

        /// <summary>
        /// One colour per column: the gradient inside the span, black outside it.
        /// </summary>
        public Color[] GetGradientPreview()
        {
            var colours = new Color[GridWidth];
            int first = Math.Min(_startPosition, _endPosition);
            int last = Math.Max(_startPosition, _endPosition);
            for (int col = 0; col < GridWidth; col++)
            {
                if (col < first || col > last)
                {
                    colours[col] = Color.FromRgb(0, 0, 0);
                    continue;
                }

                double share = last == first ? 0 : (col - first) / (double)(last - first);
                if (!_leftToRight) share = 1 - share;
                colours[col] = Color.FromRgb(
                    (byte)Math.Round(_color1.R + (_color2.R - _color1.R) * share),
                    (byte)Math.Round(_color1.G + (_color2.G - _color1.G) * share),
                    (byte)Math.Round(_color1.B + (_color2.B - _color1.B) * share));
            }
            return colours;
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            var leds = new ObservableCollection<KeyValuePair<int, Color>>();
            if (!Previewing && !Binding.Contains("alwaysOn") && !(Expression?.GetValue() is true))
                return leds;

            Color[] colours = GetGradientPreview();
            int first = Math.Min(_startPosition, _endPosition);
            int last = Math.Max(_startPosition, _endPosition);
            for (int row = 0; row < GridHeight; row++)
                for (int col = first; col <= last; col++)
                    leds.Add(new KeyValuePair<int, Color>(row * GridWidth + col, colours[col]));
            return leds;
        }
    }
}
