using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using Newtonsoft.Json;
using static RaceDirector.Hardware.Miscellaneous.MLD;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// Shows the current gear on the button box's 5x5 buttons (LED = row * 5 + column) in the MLD
    /// pixel font, squeezed from six rows to five, on a background colour.
    /// </summary>
    public class ButtonboxGearDisplayEffect : LedEffect
    {
        private const int GridSize = 5;

        private Color _numberColor = Color.FromRgb(255, 255, 255);
        private Color _backgroundColor = Color.FromRgb(0, 0, 0);

        public override string EffectName => "Gear Display";

        [JsonIgnore]
        public override bool SupportsDevicePreview => true;

        public ButtonboxGearDisplayEffect()
        {
            Binding = "alwaysOn";
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
            RefreshTargetColours();
        }

        public Color NumberColor
        {
            get => _numberColor;
            set
            {
                if (SetField(ref _numberColor, value)) RefreshTargetColours();
            }
        }

        public Color BackgroundColor
        {
            get => _backgroundColor;
            set => SetField(ref _backgroundColor, value);
        }

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            if (!Previewing && !Binding.Contains("alwaysOn") && !(Expression?.GetValue() is true))
                return new ObservableCollection<KeyValuePair<int, Color>>();

            string gear = SimConnectorManager.SimDataStruct.gear;
            if (string.IsNullOrEmpty(gear) && Previewing) gear = GearDisplayEffect.PreviewGear;

            bool[] lit = Render(gear);
            var leds = new ObservableCollection<KeyValuePair<int, Color>>();
            for (int i = 0; i < GridSize * GridSize; i++)
                leds.Add(new KeyValuePair<int, Color>(i, lit[i] ? _numberColor : _backgroundColor));
            return leds;
        }

        /// <summary>
        /// The lit buttons for the first character of <paramref name="gear"/>. The glyph's six rows
        /// lose the first row that repeats the one below it, else the fifth (the fourth when the fifth
        /// is the widest).
        /// </summary>
        internal static bool[] Render(string gear)
        {
            var lit = new bool[GridSize * GridSize];
            if (string.IsNullOrEmpty(gear) || !PixelFont.TryGetValue(char.ToUpperInvariant(gear[0]), out byte[] rows))
                return lit;

            int dropped = -1;
            for (int row = 0; row + 1 < rows.Length && dropped < 0; row++)
                if (rows[row] == rows[row + 1]) dropped = row;
            if (dropped < 0)
            {
                // The fifth row, unless it is the glyph's widest (the bar of a 4): then the fourth.
                int widest = 0;
                foreach (byte row in rows) widest = System.Math.Max(widest, BitCount(row));
                dropped = BitCount(rows[4]) == widest ? 3 : 4;
            }

            int target = 0;
            for (int row = 0; row < rows.Length && target < GridSize; row++)
            {
                if (row == dropped) continue;
                for (int col = 0; col < GridSize; col++)
                    lit[target * GridSize + col] = (rows[row] & (1 << (4 - col))) != 0;
                target++;
            }
            return lit;
        }

        private static int BitCount(byte row) => System.Numerics.BitOperations.PopCount(row);

        /// <summary>The editor's LED picture: the preview gear's buttons in the number colour.</summary>
        private void RefreshTargetColours()
        {
            bool[] lit = Render(GearDisplayEffect.PreviewGear);
            TargetColours.Clear();
            for (int i = 0; i < lit.Length; i++)
                if (lit[i]) TargetColours.Add(new KeyValuePair<int, Color>(i, _numberColor));
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            TargetColours ??= new ObservableCollection<KeyValuePair<int, Color>>();
            RefreshTargetColours();
        }
    }
}
