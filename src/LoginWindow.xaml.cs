/*
 * Collects a serial port name and password, opens a GatewayComms on that port and asks it to
 * authenticate, then, back on the UI thread, picks a view model by the returned access level and
 * hands it to a new MainWindow. The window is its own binding source, so the port list binds to
 * SerialPorts and is re-read each time the drop-down opens. The gateway object is held only while
 * a login is pending: on success it passes to the view model, and on failure it is stopped and
 * dropped.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.IO.Ports;
using NimbusConfigurator.ViewModel;
using System.Windows.Threading;

namespace NimbusConfigurator
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned only on a successful login, before ShowMainPage reads it.
        /// </summary>
        private MainWindowViewModel m_ViewModel = null;
        
        /// <summary>
        /// Non-null only between DoLogin and LoginCallback, after which the view model takes it or
        /// it is stopped.
        /// </summary>
        private GatewayComms m_GatewayComms = null;
        
        public event PropertyChangedEventHandler PropertyChanged;

        public LoginWindow()
        {
            InitializeComponent();

            // Lets the combo box ItemsSource binding resolve SerialPorts on this window.
            DataContext = this;

            FocusManager.SetFocusedElement(this, Password);
        }

        public String[] AuthLevels
        {
            get { return GatewayComms.GetAuthenticationLevels(); }
        }

        public String[] SerialPorts
        {
            // Recomputed on every read, so raising PropertyChanged for this name refreshes the
            // list.
            get { return GatewayComms.GetSerialPorts(); }
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            // Tests the combo box text, not its selection, so any non-blank entry passes.
            if (string.IsNullOrWhiteSpace(SerialPort.Text))
            {
                MessageBox.Show("Please select the serial port!");
                return;
            }

            if (string.IsNullOrWhiteSpace(Password.Password))
            {
                MessageBox.Show("Please enter the Password!");
                return;
            }

            DoLogin(Password.Password, SerialPort.Text);
        }

        private void DoLogin(String sPassword, String sSerialPort)
        {
            // Stays disabled until a failed callback, so Enter or a second click cannot start an
            // overlapping login.
            Login.IsEnabled = false;

            m_GatewayComms = new GatewayComms(sSerialPort);

            m_GatewayComms.ReceiveDebugEvent += new ATSerialPort.ReceiveDebugEventHandler(App.GatewayComms_ReceiveDebugEvent);

            m_GatewayComms.Authenticate(sPassword, new GatewayComms.CallbackHandler(LoginCallback));
        }

        /// <summary>
        /// Handles the Login Callback.
        /// </summary>
        /// <param name="bSuccessful">If true the login was successful.</param>
        /// <param name="sError">If login unsuccesful a description of the error.</param>
        private void LoginCallback(bool bSuccessful, string sError)
        {
            // The callback may arrive on another thread, so it re-queues itself on the dispatcher
            // with the same arguments, because the code below touches controls.
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new GatewayComms.CallbackHandler(LoginCallback), bSuccessful, sError);
                return;
            }

            if (bSuccessful)
            {
                switch (m_GatewayComms.AuthenticationLevel)
                {
                    case GatewayComms.AuthLevel.Factory:
                        m_ViewModel = new FactoryViewModel(m_GatewayComms);
                        break;
                    
                    case GatewayComms.AuthLevel.Distributor:
                        m_ViewModel = new DistributerViewModel(m_GatewayComms);
                        break;
                    
                    case GatewayComms.AuthLevel.Engineer:
                        m_ViewModel = new EngineerViewModel(m_GatewayComms);
                        break;
                }

                // The view model now holds the connection, so this window keeps no reference to
                // it.
                m_GatewayComms = null;
                
                ShowMainPage();
            }
            else
            {
                Login.IsEnabled = true;

                // Stops the failed connection before dropping it, so a later attempt builds a new
                // one.
                m_GatewayComms.Stop();
                m_GatewayComms = null;

                MessageBox.Show(sError, "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }       
        }

        /// <summary>
        /// Closes the login window and shows the main window.
        /// </summary>
        private void ShowMainPage()
        {
            MainWindow Main = new MainWindow();
            Main.Left = Left;
            Main.Top = Top;
            Main.DataContext = m_ViewModel;
            Main.Show();

            // Owner is set and OnShown is called only after Show, so the view model sees a window
            // that already exists.
            m_ViewModel.Owner = Main;
            m_ViewModel.OnShown();

            this.Close();
        }
            
        private void Password_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && Login.IsEnabled)
            {
                // Enter runs the same checks as the button, and passing null works because
                // Login_Click never reads its event args.
                Login_Click(this, null);
            }
        }

        private void SerialPort_DropDownOpened(object sender, EventArgs e)
        {
            // Null when nothing has subscribed to this window's property changes.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("SerialPorts"));
            }
        }
    }
}
