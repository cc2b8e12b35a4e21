/*
 * Maps a string to true when it equals the parameter's text, and maps true back to that parameter
 * text and false to null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace dalroren
{
    public class SelectedNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (string)value == parameter.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(bool)value)
            {
                return null;
            }
            return parameter.ToString();
        }
    }
}
