/*
 * Shows an element only when the bound authorization level is at or above Distributor, using the
 * numeric order of the level enum. Null counts as None, and converting back returns the value
 * unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NimbusConfigurator.Converters
{
    public class DistributerVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility resultVisible = Visibility.Visible;
            try
            {
                // A value of another type makes the cast throw. The exception is swallowed and the
                // initial Visible is returned, so the element stays shown in that case.
                GatewayComms.AuthLevel authLevel = value == null ? GatewayComms.AuthLevel.None : (GatewayComms.AuthLevel)value;
                if (authLevel >= GatewayComms.AuthLevel.Distributor)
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

            return resultVisible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
