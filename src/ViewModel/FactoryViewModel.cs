/*
 * The view model of a login at the Factory level; MainWindow shows it with View/FactoryView.
 */
namespace NimbusConfigurator.ViewModel
{
    public class FactoryViewModel : MainWindowViewModel
    {
        public FactoryViewModel(GatewayComms comms)
            : base(comms)
        {
        }
    }
}
