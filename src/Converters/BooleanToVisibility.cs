/*
 * Maps a boolean binding value to Visible for true and to Collapsed otherwise. The result is
 * flipped when the converter parameter's text is "invert". Converting back returns the value
 * unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NimbusConfigurator.Converters
{
    public class BooleanToVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility resultVisible = Visibility.Collapsed;
            // A value that is not a boolean throws on the cast. The exception is swallowed, which
            // leaves Collapsed in place.
            try
            {
                if (value != null && (bool)value)
                {
                    resultVisible = Visibility.Visible;
                }
                else
                {
                    resultVisible = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
            }

            // The inversion runs after the catch, so a null or non-boolean value with "invert"
            // ends up Visible.
            if (parameter != null && parameter.ToString() == "invert")
            {
                return resultVisible == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
            }

            return resultVisible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
