/*
 * Returns the first bound number reduced by the fraction given as the second, that is, width times
 * one minus percent. For example, 200 and 0.25 give 150.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace NimbusConfigurator.Converters
{
    public class PercentToHeight : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // There is no try block here, so a missing or unconvertible value throws out of the
            // converter.
            double width = System.Convert.ToDouble(values[0]);
            double percent = System.Convert.ToDouble(values[1]);
            return width - (width * percent);
        }

        public object[] ConvertBack(object values, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
