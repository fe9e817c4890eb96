/*
 * Lets the user change the password for one authentication level over a GatewayComms link.
 * Change_Click requires all three inputs to be non-blank. It turns the chosen level text into a
 * GatewayComms.AuthLevel and starts the change with a callback. The callback may arrive on another
 * thread, so it re-posts itself to the UI thread. Success closes the window, and failure
 * re-enables the button and shows the error.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NimbusConfigurator
{
    /// <summary>
    /// Interaction logic for ChangePasswordWindow.xaml
    /// </summary>
    public partial class ChangePasswordWindow : Window
    {
        GatewayComms m_GatewayComms;

        public ChangePasswordWindow(GatewayComms Comms)
        {
            InitializeComponent();
            m_GatewayComms = Comms;
            // Binding to the window itself lets the XAML reach AuthLevels.
            DataContext = this;

            System.Windows.Input.FocusManager.SetFocusedElement(this, AuthLevel);
        }

        /// <summary>
        /// Asks GatewayComms for the list each time the binding reads it.
        /// </summary>
        public string[] AuthLevels {  get { return m_GatewayComms.GetChangePasswordAuthLevels(); } }

        private void Change_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(AuthLevel.Text))
            {
                MessageBox.Show("Please select the authentication level to change the password for!");
                return;
            }
            if (string.IsNullOrWhiteSpace(CurrentPassword.Password))
            {
                MessageBox.Show("Please enter the Current Password!");
                return;
            }
            if (string.IsNullOrWhiteSpace(NewPassword.Password))
            {
                MessageBox.Show("Please enter the New Password!");
                return;
            }
            ChangePassword(AuthLevel.Text, CurrentPassword.Password, NewPassword.Password);
        }

        private void ChangePassword(string sAuthLevel, string sCurrentPassword, string sNewPassword)
        {
            // The button stays disabled until the callback fails, which also blocks Enter in
            // Password_KeyDown from sending a second request meanwhile.
            Change.IsEnabled = false;

            // Enum.Parse needs the text to match an AuthLevel member name exactly, or it throws
            // ArgumentException.
            GatewayComms.AuthLevel authLevel = (GatewayComms.AuthLevel)Enum.Parse(typeof(GatewayComms.AuthLevel), sAuthLevel);
            m_GatewayComms.ChangePassword(authLevel, sCurrentPassword, sNewPassword, ChangePasswordCallback);
        }

        private void ChangePasswordCallback(bool bSuccessful, string sError)
        {
            // The first call on a background thread queues a second call with the same arguments
            // on the UI thread and returns, so the window is only touched from its own thread.
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                Dispatcher.BeginInvoke(new GatewayComms.CallbackHandler(ChangePasswordCallback), bSuccessful, sError);
                return;
            }
            if (bSuccessful)
            {
                Close();
                return;
            }
            Change.IsEnabled = true;
            MessageBox.Show(sError, "Failed to Change Password", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void Password_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if ((e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return) && Change.IsEnabled)
            {
                // Change_Click does not use its event argument, so passing null is fine here.
                Change_Click(this, null);
            }
        }
    }
}
