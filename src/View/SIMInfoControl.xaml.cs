/*
 * Loads its XAML layout of SIM, signal and operator labels with a button, and holds no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace NimbusConfigurator.View
{
    /// <summary>
    /// Interaction logic for SIMInfoControl.xaml
    /// </summary>
    public partial class SIMInfoControl : UserControl
    {
        public SIMInfoControl()
        {
            InitializeComponent();
        }
    }
}
