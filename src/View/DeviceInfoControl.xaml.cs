/*
 * Loads its XAML layout of device identity, mode and clock fields, and holds no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace NimbusConfigurator.View
{
    /// <summary>
    /// Interaction logic for DeviceInfoControl.xaml
    /// </summary>
    public partial class DeviceInfoControl : UserControl
    {
        public DeviceInfoControl()
        {
            InitializeComponent();
        }
    }
}
