/*
 * The view model of a login at the Distributor level; MainWindow shows it with View/DistributerView.
 */
namespace NimbusConfigurator.ViewModel
{
    public class DistributerViewModel : MainWindowViewModel
    {
        public DistributerViewModel(GatewayComms comms)
            : base(comms)
        {
        }
    }
}
