/*
 * Divides a bound signal reading by 31 to get a fraction, so 31 gives 1.0 and 15 gives about 0.48.
 * Converting back is unsupported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NimbusConfigurator.Converters
{
    public class SignalStrengthToPercent : FrameworkElement, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            //value is 0-31
            return System.Convert.ToInt32(value) / 31.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
