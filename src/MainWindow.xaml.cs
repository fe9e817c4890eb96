/*
 * Hosts the view model chosen at login and subscribes to its SignOut event once loaded. On
 * sign-out it reopens the login window and closes itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NimbusConfigurator.ViewModel;

namespace NimbusConfigurator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            Loaded += new RoutedEventHandler(MainWindow_Loaded);          
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // ShowMainPage sets DataContext before Show, so it is in place when Loaded fires.
            MainWindowViewModel viewModel = DataContext as MainWindowViewModel;

            if ( viewModel != null )
            {
                viewModel.SignOut += viewModel_SignOut;
            }
        }

        private void viewModel_SignOut(object sender, EventArgs e)
        {
            LoginWindow loginWindow = new LoginWindow();
            loginWindow.Show();

            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposes the view model on close, which covers both sign-out and the user closing
            // the window directly.
            if (DataContext is IDisposable)
            {
                (DataContext as IDisposable).Dispose();
            }
            
            base.OnClosed(e);
        }
    }
}
