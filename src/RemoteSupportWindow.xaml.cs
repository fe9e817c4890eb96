/*
 * Links the gateway's serial connection to a remote support server through a GatewaySimulator that
 * uses the gateway's IMEI and the configured host and port. Every line the gateway receives is
 * queued for upload to the server. Every AT command from the server is sent to the gateway.
 * GatewayComms response processing is turned off while the window is open and turned back on when
 * it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NimbusConfigurator
{
    /// <summary>
    /// Interaction logic for RemoteSupportWindow.xaml
    /// </summary>
    public partial class RemoteSupportWindow : Window
    {
        GatewayComms m_GatewayComms;
        GatewaySimulator m_Simulator;

        public RemoteSupportWindow(GatewayComms Comms)
        {
            InitializeComponent();
            DataContext = this;

            m_GatewayComms = Comms;
            m_Simulator = new GatewaySimulator(Comms.IMEI, Properties.Settings.Default.RemoteSupportHost, Properties.Settings.Default.RemoteSupportPort);
            m_Simulator.ATCommand += m_Simulator_ATCommand;
            m_Simulator.Start();

            m_GatewayComms.ReceiveDebugEvent += ReceiveDebugEvent;
            m_GatewayComms.DisableResponseProcessing = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stop blocks until the simulator thread ends, which can take up to about 2 s.
            m_Simulator.Stop();

            m_GatewayComms.ReceiveDebugEvent -= ReceiveDebugEvent;
            m_GatewayComms.DisableResponseProcessing = false;

            base.OnClosed(e);
        }

        /// <summary>
        /// Runs on the serial port thread. WriteDebugLog locks its buffer, and the added "\n" keeps
        /// lines apart in the uploaded text.
        /// </summary>
        private void ReceiveDebugEvent(string sReceived)
        {
            m_Simulator.WriteDebugLog(sReceived + "\n");
        }

        private void m_Simulator_ATCommand(string sATCommand)
        {
            // Runs on the simulator's read-callback thread.
            m_GatewayComms.SendRequest(sATCommand);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
