/*
 * Maps a bool to a Visibility that shows content only when the value is false; any non-bool input
 * collapses it, and ConvertBack returns true for anything other than Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace RaceDirector.Views.Buttonbox
{
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value is bool b && !b) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is Visibility visibility && visibility != Visibility.Visible;
        }
    }
}
