/*
 * Drives a password panel shown inside the main window, which creates or changes the admin or user
 * password through a shared AuthenticationHandler. The caller sets startupFlag before Save is
 * pressed to choose the operation. Save and Cancel both close the panel by playing the main
 * window's HideMessage storyboard.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Service_Manager
{
    /// <summary>
    /// Interaction logic for MasterPasswordManager.xaml
    /// </summary>
    public partial class MasterPasswordManager : UserControl
    {
        /// <summary>
        /// Selects the Save action: 0 sets the admin password, 1 changes it, 2 sets the user
        /// password, and any other value changes the user password. If the caller never assigns it,
        /// it stays 0 and Save creates an admin password.
        /// </summary>
        public int startupFlag;
        AuthenticationHandler authentication;

        public MasterPasswordManager(AuthenticationHandler _authentication)
        {
            InitializeComponent();

            this.authentication = _authentication;
        }

        /// <summary>
        /// Focusing the box when the panel loads lets the user type the password straight away.
        /// </summary>
        private void Border_Loaded(object sender, RoutedEventArgs e)
        {
            txtPasswordBox.Focus();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (startupFlag == 0)
                {
                    if (authentication.setAdminPassword(txtPasswordBox.Password))
                        MessageBox.Show("New admin password is now assigned", "Service Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        MessageBox.Show("Failed to create Admin password", "Service Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (startupFlag == 1)
                {
                    if (authentication.ChangeAdminPassword(txtPasswordBox.Password))
                        MessageBox.Show("Admin password Changed", "Service Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        MessageBox.Show("Failed to change Admin password", "Service Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (startupFlag == 2)
                {
                    if (authentication.setUserPassword(txtPasswordBox.Password))
                        MessageBox.Show("New user password is now assigned", "Service Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        MessageBox.Show("Failed to create User password", "Service Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    if (authentication.ChangeUserPassword(txtPasswordBox.Password))
                        MessageBox.Show("User password Changed", "Service Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                    else
                        MessageBox.Show("Failed to change User password", "Service Manager", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // This runs after both the success and the failure message, so the panel closes
                // whatever the handler returned. If the handler throws, control jumps to the catch
                // and the panel stays open.
                HideWindow();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            HideWindow();
        }

        private static void HideWindow()
        {
            // The cast assumes the application's main window is a MainWindow, because the
            // HideMessage storyboard is taken from its resources.
            var mainWindow = (MainWindow)Application.Current.MainWindow;
            mainWindow.BeginStoryboard((System.Windows.Media.Animation.Storyboard)(mainWindow.Resources["HideMessage"]));
        }
    }
}
