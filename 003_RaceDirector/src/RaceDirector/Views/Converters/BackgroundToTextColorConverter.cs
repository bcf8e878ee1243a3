using System.Windows.Media;

namespace RaceDirector.Views.Converters
{
    /// <summary>
    /// A readable text colour for a background colour: black on bright colours, white on dark ones.
    /// </summary>
    public static class BackgroundToTextColorConverter
    {
        public static Brush ForBackground(Color background)
        {
            // Relative luminance (ITU-R BT.601 weights) on a 0-255 scale
            double luminance = 0.299 * background.R + 0.587 * background.G + 0.114 * background.B;
            return luminance > 140 ? Brushes.Black : Brushes.White;
        }
    }
}
