/*
 * The view model of a login at the Engineer level; MainWindow shows it with View/EngineerView.
 */
namespace NimbusConfigurator.ViewModel
{
    public class EngineerViewModel : MainWindowViewModel
    {
        public EngineerViewModel(GatewayComms comms)
            : base(comms)
        {
        }
    }
}
