/*
 * Loads its XAML layout of Ethernet labels, a button and an overlay grid, and holds no other
 * logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace NimbusConfigurator.View
{
    /// <summary>
    /// Interaction logic for EthernetInfoControl.xaml
    /// </summary>
    public partial class EthernetInfoControl : UserControl
    {
        public EthernetInfoControl()
        {
            InitializeComponent();
        }
    }
}
