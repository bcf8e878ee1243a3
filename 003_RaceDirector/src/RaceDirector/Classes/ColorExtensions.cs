/*
 * Wraps a WPF Color in a new SolidColorBrush built from its four channels.
 */
using System.Windows.Media;

namespace RaceDirector.Classes
{
    public static class ColorExtensions
    {
        public static SolidColorBrush ToSolidColorBrush(this Color colour)
        {
            return new SolidColorBrush(Color.FromArgb(colour.A, colour.R, colour.G, colour.B));
        }
    }
}
