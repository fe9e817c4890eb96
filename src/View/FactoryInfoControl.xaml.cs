/*
 * Loads its XAML layout of log, upload and server labels with a button, and holds no other logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace NimbusConfigurator.View
{
    /// <summary>
    /// Interaction logic for FactoryInfoControl.xaml
    /// </summary>
    public partial class FactoryInfoControl : UserControl
    {
        public FactoryInfoControl()
        {
            InitializeComponent();
        }
    }
}
