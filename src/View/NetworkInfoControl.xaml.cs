/*
 * Loads its XAML layout of network status labels and action buttons, and holds no other logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace NimbusConfigurator.View
{
    /// <summary>
    /// Interaction logic for NetworkInfoControl.xaml
    /// </summary>
    public partial class NetworkInfoControl : UserControl
    {
        public NetworkInfoControl()
        {
            InitializeComponent();
        }
    }
}
