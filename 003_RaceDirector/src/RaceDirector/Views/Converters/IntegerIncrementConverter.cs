using System;
using System.Globalization;
using System.Windows.Data;

namespace RaceDirector.Views.Converters
{
    /// <summary>
    /// Shows a zero-based LED index as the one-based number the user sees, and back.
    /// </summary>
    public class IntegerIncrementConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is int number ? number + 1 : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return int.TryParse(value?.ToString(), NumberStyles.Integer, culture, out int number) ? number - 1 : value;
        }
    }
}
