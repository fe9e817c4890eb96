/*
 * Maps a boolean binding value to a WPF grid size: true gives Auto, while false or null gives
 * zero. Converting back returns the value unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NimbusConfigurator.Converters
{
    public class BooleanToGridLength : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            GridLength resultGridLength = new GridLength(0);
            // A value that is not a boolean makes the cast throw. The exception is swallowed, so
            // the zero length stays as the result.
            try
            {
                if (value != null && (bool)value)
                {
                    resultGridLength = GridLength.Auto;
                }
            }
            catch (Exception ex)
            {
            }

            return resultGridLength;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
