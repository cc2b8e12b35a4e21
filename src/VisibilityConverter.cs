/*
 * WPF binding converter that shows an element only when the bound value's string form equals the
 * converter parameter's, and collapses it otherwise; it is one-way, as ConvertBack throws
 * NotSupportedException.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace dalroren
{
    public class VisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            if (value.ToString() == parameter.ToString())
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }
 
        public object ConvertBack(object value, Type targetTypes,
           object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
