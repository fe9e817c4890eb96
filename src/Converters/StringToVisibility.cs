/*
 * Shows an element when the bound string equals the converter parameter and collapses it
 * otherwise. The result is then flipped if the parameter is "invert". Converting back returns the
 * value unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NimbusConfigurator.Converters
{
    public class StringToVisibility : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility resultVisible = Visibility.Collapsed;
            try
            {
                // A value or parameter that is not a string throws on the cast, and the catch
                // keeps Collapsed.
                if (value == null || (string)value != (string)parameter)
                {
                    resultVisible = Visibility.Collapsed;
                }
                else
                {
                    resultVisible = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
            }

            // The parameter "invert" is also the string being compared, so a value of "invert"
            // becomes Collapsed and every other value, null included, becomes Visible.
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
