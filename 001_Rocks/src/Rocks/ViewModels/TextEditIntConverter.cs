/*
 * Converts between an int binding and text: null shows as empty text, and text that int.TryParse
 * rejects, such as "12a" or an empty string, goes back as null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Rocks.ViewModels
{
    public class TextEditIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (int.TryParse(value as string, out int result))
            {
                return result;
            }

            return null;
        }
    }
}
