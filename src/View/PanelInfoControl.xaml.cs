/*
 * Loads its XAML layout of panel protocol and serial labels with a button, and holds no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace NimbusConfigurator.View
{
    /// <summary>
    /// Interaction logic for PanelInfoControl.xaml
    /// </summary>
    public partial class PanelInfoControl : UserControl
    {
        public PanelInfoControl()
        {
            InitializeComponent();
        }
    }
}
