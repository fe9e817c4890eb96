/*
 * Loads its XAML layout, an empty grid, and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace NimbusConfigurator.View
{
    /// <summary>
    /// Interaction logic for EngineerView.xaml
    /// </summary>
    public partial class EngineerView : UserControl
    {
        public EngineerView()
        {
            InitializeComponent();
        }
    }
}
