using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using Newtonsoft.Json;

namespace RaceDirector.Classes.LedEffects
{
    /// <summary>
    /// Shows the current gear on the MLD in the pixel font, centred, on a background colour. A unit
    /// mounted sideways (<see cref="Orientation"/> 90° or 270°) gets the digit turned so it reads
    /// upright; 180° is handled by the unit's LED remap.
    /// </summary>
    public class GearDisplayEffect : LedEffect
    {
        private const int GridWidth = MldText.GridWidth;
        private const int GridHeight = MldText.GridHeight;
        private const int TotalLeds = GridWidth * GridHeight;

        /// <summary>The gear the editor shows while no sim reports one.</summary>
        internal const string PreviewGear = "N";

        private static readonly Color Lit = Color.FromRgb(255, 255, 255);

        private Color _gearColor = Color.FromRgb(255, 255, 255);
        private Color _backgroundColor = Color.FromRgb(0, 0, 0);

        public override string EffectName => "Gear Display";

        [JsonIgnore]
        public override bool SupportsDevicePreview => true;

        public GearDisplayEffect()
        {
            Binding = "alwaysOn";
            TargetColours = new ObservableCollection<KeyValuePair<int, Color>>();
            RefreshTargetColours();
        }

        public Color GearColor
        {
            get => _gearColor;
            set
            {
                if (SetField(ref _gearColor, value)) RefreshTargetColours();
            }
        }

        public Color BackgroundColor
        {
            get => _backgroundColor;
            set => SetField(ref _backgroundColor, value);
        }

        /// <summary>How the unit this effect runs on is mounted; set by the MLD from the unit.</summary>
        [JsonIgnore]
        public MldOrientation Orientation { get; set; } = MldOrientation.Normal;

        public override ObservableCollection<KeyValuePair<int, Color>> Update()
        {
            if (!Previewing && !Binding.Contains("alwaysOn") && !(Expression?.GetValue() is true))
                return new ObservableCollection<KeyValuePair<int, Color>>();

            string gear = SimConnectorManager.SimDataStruct.gear;
            if (string.IsNullOrEmpty(gear) && Previewing) gear = PreviewGear;

            bool[] lit = Render(gear, Orientation);
            var leds = new ObservableCollection<KeyValuePair<int, Color>>();
            for (int i = 0; i < TotalLeds; i++)
                leds.Add(new KeyValuePair<int, Color>(i, lit[i] ? _gearColor : _backgroundColor));
            return leds;
        }

        /// <summary>
        /// The MLD's lit pixels for <paramref name="gear"/>: centred upright, or for a sideways unit
        /// centred in the 6-wide, 25-tall view the driver sees.
        /// </summary>
        internal static bool[] Render(string gear, MldOrientation orientation)
        {
            var frame = new Color[TotalLeds];
            int width = MldText.PixelWidth(gear);
            int x = MldText.CenterX(width);
            MldText.Draw(frame, gear, x, Lit);

            var lit = new bool[TotalLeds];
            bool sideways = orientation == MldOrientation.Rotated90CW || orientation == MldOrientation.Rotated270CW;
            for (int row = 0; row < GridHeight; row++)
                for (int col = 0; col < GridWidth; col++)
                {
                    if (frame[row * GridWidth + col] != Lit) continue;
                    if (!sideways)
                    {
                        lit[row * GridWidth + col] = true;
                        continue;
                    }

                    // The sideways view is 6 wide and 25 tall: the text sits in its middle.
                    int viewX = col - x + (GridHeight - width) / 2;
                    int viewY = row + (GridWidth - GridHeight) / 2;
                    int panelCol = orientation == MldOrientation.Rotated90CW ? viewY : GridWidth - 1 - viewY;
                    int panelRow = orientation == MldOrientation.Rotated90CW ? GridHeight - 1 - viewX : viewX;
                    if (panelRow >= 0 && panelRow < GridHeight)
                        lit[panelRow * GridWidth + panelCol] = true;
                }
            return lit;
        }

        /// <summary>The editor's LED picture: the preview gear's pixels in the gear colour.</summary>
        private void RefreshTargetColours()
        {
            bool[] lit = Render(PreviewGear, MldOrientation.Normal);
            TargetColours.Clear();
            for (int i = 0; i < TotalLeds; i++)
                if (lit[i]) TargetColours.Add(new KeyValuePair<int, Color>(i, _gearColor));
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            TargetColours ??= new ObservableCollection<KeyValuePair<int, Color>>();
            RefreshTargetColours();
        }
    }
}
