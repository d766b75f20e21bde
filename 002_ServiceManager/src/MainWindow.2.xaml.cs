/*
 * Code-behind for a WPF control panel window that starts, stops and refreshes a Windows service,
 * shows and clears a log file, reports password status, lets devices be allowed or blocked, checks
 * Windows Firewall rules and switches the UI language. Window1_Loaded sets the shared state the
 * click handlers rely on: it creates the log and service handlers on the UI thread and queues
 * background work that lazily creates the AuthenticationHandler. That background work sends every
 * UI change back through Dispatcher.BeginInvoke. The password panels, the device buttons and
 * UpdatePasswordStatus all reuse the same AuthenticationHandler instance. Firewall access goes
 * through the COM interfaces declared in NetFwTypeLib.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using NetFwTypeLib;
using System.Globalization;
using System.Resources;
using System.ComponentModel;
using Service_Manager.Properties;
using WPFLocalizeExtension;
using WPFLocalizeExtension.Engine;
using WPFLocalizeExtension.Extensions;
namespace Service_Manager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null until Window1_Loaded runs, so btnLoadLog_Click and btnClearLog_Click depend
        /// on the window having loaded first.
        /// </summary>
        private LogFileHandler logReader { get; set; }
        /// <summary>
        /// Created in Window1_Loaded; the start, stop and refresh handlers read IsServiceRunning
        /// from it right after acting, to decide the button states.
        /// </summary>
        private AppServiceHandler service { get; set; }
        /// <summary>
        /// Created lazily by the first background check in Window1_Loaded or UpdatePasswordStatus,
        /// then handed to every MasterPasswordManager panel and used by the allow and block
        /// buttons.
        /// </summary>
        private AuthenticationHandler authentication;
        private SecurityManager security { get; set; }
        

        /// <summary>
        /// Gets or sets the logfile handlers logfile status
        /// </summary>
        public string SecurityLog { get; set; }

        /// <summary>
        /// Gets the folder of the security log
        /// </summary>
        public string Path_SecurityLogFile
        {
            get
            {
                // Resolves to a "Droid Sync Manager" folder inside the current user's roaming
                // application data folder.
                return Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Droid Sync Manager");
            }
        }
        Type NetFwMgrType;
        INetFwMgr mgr;
        /// <summary>
        /// Gets the path of the app
        /// </summary>
        public string AppPath
        {
            get
            {
                // Removing the executable file name leaves the folder with its trailing separator,
                // so a location ending in \DSM Control Panel.exe becomes that folder ending in a
                // backslash. If the executable has any other name, the full location is returned
                // unchanged.
                String path = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("DSM Control Panel.exe", string.Empty);
                return path;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts the daemon
        /// </summary>
        /// <param name="sender">Sender of the event handler (ribBtnStartService)</param>
        /// <param name="e">Data associated with the event</param>
        private void btnStartService_Click(object sender, RoutedEventArgs e)
        {

            // The button states set below match the running branch of Window1_Loaded: refresh and
            // stop are enabled and start is disabled.
            service.StartService();
            if (service.IsServiceRunning)
            {
                blkServiceStatus.Text = "Running";
                blkServiceStatus.Foreground = Brushes.Green;
                ribBtnRefreshService.IsEnabled = true;
                ribBtnStartService.IsEnabled = false;
                ribBtnStopService.IsEnabled = true;
            }
            else
            {
                MessageBox.Show("Failed to start service", Utils.GetUIString("Service_Controller"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Loads the log file
        /// </summary>
        /// <param name="sender">Sender of the event handler (btnLoadLog)</param>
        /// <param name="e">Data associated with the event</param>
        private void btnLoadLog_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the whole text box content with what the handler returns; nothing is
            // appended.
            txtLog.Text = logReader.ReadLogFile();
        }




        /// <summary>
        /// Checks if the service is running
        /// </summary>
        /// <param name="sender">Sender of the event handler (Window1)</param>
        /// <param name="e">Data associated with the event</param>
        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            //Initialize the logReader and ServiceHandler
            logReader = new LogFileHandler();
            // Both handlers must exist before the status check below and before any service or log
            // button is used.
            service = new AppServiceHandler();


            //Check if the service is running.
            if (service.IsServiceRunning)
            {
                // Running state: only refresh and stop are offered. The else branch is the mirror
                // image, with only start offered.
                blkServiceStatus.Text = Utils.GetUIString("Running");
                blkServiceStatus.Foreground = Brushes.Green;
                ribBtnRefreshService.IsEnabled = true;
                ribBtnStartService.IsEnabled = false;
                ribBtnStopService.IsEnabled = true;
            }
            else
            {
                blkServiceStatus.Text = Utils.GetUIString("NotRunning");
                blkServiceStatus.Foreground = Brushes.Red;
                ribBtnRefreshService.IsEnabled = false;
                ribBtnStartService.IsEnabled = true;
                ribBtnStopService.IsEnabled = false;
            }

            blkServiceStatus.FontWeight = FontWeights.Bold;

            //check is password exists, if not ask to set one.
            ThreadPool.QueueUserWorkItem(obj =>
            {
                // Runs on a thread-pool thread so the password lookups and the firewall
                // enumeration stay off the UI thread; each control change inside is posted back
                // with Dispatcher.BeginInvoke.
                if (authentication == null)
                    authentication = new AuthenticationHandler();
                // "-1" is the value this code treats as no master password. In that case the
                // status turns red and the password panel opens straight away.
                if (authentication.getAdminPassword() == "-1")
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {

                        blkMasterStatus.Text = Utils.GetUIString("No_Master_Password");
                        blkMasterStatus.Foreground = Brushes.Red;
                        blkMasterStatus.FontWeight = FontWeights.Bold;

                        // ShowMasterPassword touches scroll1 and the window resources, so it is
                        // called inside the dispatched action and not on the worker thread.
                        ShowMasterPassword();
                    }));
                }
                else
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        blkMasterStatus.Text = Utils.GetUIString("Found_Master_password");
                        blkMasterStatus.Foreground = Brushes.Green;
                        blkMasterStatus.FontWeight = FontWeights.Bold;
                    }));

                }

                //check is user password was set
                bool isUserPasswordSet = (authentication.getUserPassword() == "-1" ? true : false);
                // Both flags are true when the handler returns "-1", so each set button is enabled
                // only while its password is absent. For example, getAdminPassword returning "-1"
                // gives isMasterPasswordSet true, which enables ribBtnSetMasterPassword.
                bool isMasterPasswordSet = (authentication.getAdminPassword() == "-1" ? true : false);

                // The two flags are computed on the worker thread first; the lambda only captures
                // their values.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ribBtnSetUserPassword.IsEnabled = isUserPasswordSet;
                    ribBtnSetMasterPassword.IsEnabled = isMasterPasswordSet;
                    // getRegisteredDevices is called inside the dispatched action, so it runs on
                    // the UI thread.
                    lstConnectedDevices.ItemsSource = authentication.getRegisteredDevices();

                }));




                // Only the rule name is compared. When no rule has this name, the user is told,
                // and a helper program is launched from the application folder.
                if (!isAllowedThroughFirewall("Droid Sync Manager"))
                {
                    MessageBox.Show(Utils.GetUIString("Add_Firewall_Exception"), Utils.GetUIString("Service_Controller"), MessageBoxButton.OK, MessageBoxImage.Information);
                    try
                    {
                        // AppPath already ends with a separator, so Path.Combine yields the file
                        // directly inside the application folder. Any exception while starting it
                        // becomes the Failed_To_Find message.
                        Process.Start(Path.Combine(AppPath, "Programs and Features.exe"));
                    }
                    catch (Exception te)
                    {
                        MessageBox.Show(Utils.GetUIString("Failed_To_Find"), Utils.GetUIString("Service_Controller"), MessageBoxButton.OK, MessageBoxImage.Error);

                    }
                }

            });








        }

        /// <summary>
        /// Clears the log file.
        /// </summary>
        /// <param name="sender">Sender of the event handler (btnClerLog)</param>
        /// <param name="e">Data associated with the event.</param>
        private void btnClearLog_Click(object sender, RoutedEventArgs e)
        {
            //Try to delete the log file
            MessageBox.Show(Utils.GetUIString("Clear_Logfile") + logReader.DeleteLogFile(), Utils.GetUIString("Service_Controller"), MessageBoxButton.OK, MessageBoxImage.Information);
            // The result of DeleteLogFile is appended to the message text. The text box is cleared
            // only after the user dismisses that message.
            txtLog.Text = string.Empty;
        }

        private void ribbon1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void ribBtnStopService_Click(object sender, RoutedEventArgs e)
        {
            // Mirrors btnStartService_Click: the buttons flip only when the service reports it is
            // no longer running, and an error message is shown otherwise.
            service.StopService();
            if (!service.IsServiceRunning)
            {
                blkServiceStatus.Text = Utils.GetUIString("Stopped");
                blkServiceStatus.Foreground = Brushes.Red;
                ribBtnRefreshService.IsEnabled = false;
                ribBtnStartService.IsEnabled = true;
                ribBtnStopService.IsEnabled = false;
            }
            else
            {
                MessageBox.Show(Utils.GetUIString("Fialed_To_stop"), Utils.GetUIString("Service_Controller"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ribBtnRestartService_Click(object sender, RoutedEventArgs e)
        {
            // No status text or button state is updated after the refresh.
            service.RefreshService();
        }


        private void ribBtnSetMasterPassword_Click(object sender, RoutedEventArgs e)
        {
            ShowMasterPassword();
        }

        /// <summary>
        /// Clearing the children first keeps a single panel in scroll1. The panel starts at opacity
        /// 0, and the ShowMessage storyboard from the window resources is then begun.
        /// </summary>
        private void ShowMasterPassword()
        {
            scroll1.Visibility = Visibility.Visible;
            scroll1.Opacity = 0;
            if (scroll1.Children.Count > 0)
            {
                scroll1.Children.Clear();
            }
            // No startupFlag is set here. The change-master, set-user and change-user handlers
            // build the same panel with flags 1, 2 and 3.
            scroll1.Children.Add(new MasterPasswordManager(authentication) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            BeginStoryboard((Storyboard)this.Resources["ShowMessage"]);
        }


        /// <summary>
        /// Gets status of the password
        /// </summary>
        public void UpdatePasswordStatus()
        {
            // Same "-1" check as Window1_Loaded, but it uses fixed English texts and neither opens
            // the panel nor changes the ribbon buttons.
            ThreadPool.QueueUserWorkItem(obj =>
            {
                if (authentication == null)
                    authentication = new AuthenticationHandler();
                if (authentication.getAdminPassword() == "-1")
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        blkMasterStatus.Text = "No master password found - Unauthorized access can be made to your computer.";
                        blkMasterStatus.Foreground = Brushes.Red;
                        blkMasterStatus.FontWeight = FontWeights.Bold;
                    }));
                }
                else
                {
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        blkMasterStatus.Text = "Master password found - System is secure";
                        blkMasterStatus.Foreground = Brushes.Green;
                        blkMasterStatus.FontWeight = FontWeights.Bold;
                    }));

                }

            });
        }

        private void btnAllow_Click(object sender, RoutedEventArgs e)
        {
            // lstConnectedDevices_SelectionChanged disables this button while no item is selected.
            Device device = (Device)lstConnectedDevices.SelectedItem;
            // The device is identified to the handler only by its serial number; a false result
            // shows Failed_To_Allow and leaves the list as it is.
            if (authentication.AllowDevice(device.SerialNumber))
            {
                MessageBox.Show(Utils.GetUIString("Device_Allowed"), Utils.GetUIString("Service_Controller"), MessageBoxButton.OK, MessageBoxImage.Information);

                // Clearing ItemsSource first makes the list rebind even if getRegisteredDevices
                // returns the same collection instance.
                lstConnectedDevices.ItemsSource = null;
                lstConnectedDevices.ItemsSource = authentication.getRegisteredDevices();

            }
            else
            {
                MessageBox.Show(Utils.GetUIString("Failed_To_Allow"), Utils.GetUIString("Service_Controller"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void btnBlock_Click(object sender, RoutedEventArgs e)
        {
            Device device = (Device)lstConnectedDevices.SelectedItem;
            if (authentication.BlockDevice(device.SerialNumber))
            {
                MessageBox.Show(Utils.GetUIString("Device_Blocked"), Utils.GetUIString("Service_Controller"), MessageBoxButton.OK, MessageBoxImage.Information);

                // Same rebind sequence as in btnAllow_Click, so the list refreshes after a
                // successful block.
                lstConnectedDevices.ItemsSource = null;
                lstConnectedDevices.ItemsSource = authentication.getRegisteredDevices();
            }
            else
            {
                MessageBox.Show(Utils.GetUIString("Failed_To_Block"), Utils.GetUIString("Service_Controller"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void lstConnectedDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected; both device buttons are always
            // switched together.
            if (lstConnectedDevices.SelectedIndex == -1)
            {
                btnBlock.IsEnabled = false;
                btnAllow.IsEnabled = false;
            }
            else
            {
                btnBlock.IsEnabled = true;
                btnAllow.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the password panel like ShowMasterPassword, with startupFlag 1.
        /// </summary>
        private void rbBtnChangeMasterPassword_Click(object sender, RoutedEventArgs e)
        {
            scroll1.Visibility = Visibility.Visible;
            scroll1.Opacity = 0;
            if (scroll1.Children.Count > 0)
            {
                scroll1.Children.Clear();
            }
            scroll1.Children.Add(new MasterPasswordManager(authentication) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, startupFlag = 1 });
            BeginStoryboard((Storyboard)this.Resources["ShowMessage"]);
        }

        /// <summary>
        /// Opens the password panel like ShowMasterPassword, with startupFlag 2.
        /// </summary>
        private void ribBtnSetUserPassword_Click(object sender, RoutedEventArgs e)
        {
            scroll1.Visibility = Visibility.Visible;
            scroll1.Opacity = 0;
            if (scroll1.Children.Count > 0)
            {
                scroll1.Children.Clear();
            }
            scroll1.Children.Add(new MasterPasswordManager(authentication) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, startupFlag = 2 });
            BeginStoryboard((Storyboard)this.Resources["ShowMessage"]);
        }

        /// <summary>
        /// Opens the password panel like ShowMasterPassword, with startupFlag 3.
        /// </summary>
        private void ribBtnChangeUserPassword_Click(object sender, RoutedEventArgs e)
        {
            scroll1.Visibility = Visibility.Visible;
            scroll1.Opacity = 0;
            if (scroll1.Children.Count > 0)
            {
                scroll1.Children.Clear();
            }
            scroll1.Children.Add(new MasterPasswordManager(authentication) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, startupFlag = 3 });
            BeginStoryboard((Storyboard)this.Resources["ShowMessage"]);

        }

        private void ExitWindow_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        private void ribBtnFAQ_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks this handler until the Download window is closed.
            Download download = new Download();
            download.ShowDialog();


        }

        /// <summary>
        /// Creates the firewall policy object through its COM ProgID and walks every rule. It
        /// returns true at the first rule whose name matches exactly, using a case-sensitive string
        /// comparison, and returns false for an empty rule set or no match. Enabled state, action
        /// and application path are not checked.
        /// </summary>
        private bool isAllowedThroughFirewall(string Appname)
        {

            //Check if our rule exists
            INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            foreach (INetFwRule firewallRule in firewallPolicy.Rules)
            {
                if (firewallRule.Name == Appname)
                {
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Builds an enabled allow rule for the given executable path on all interface types and
        /// adds it to the firewall policy. Any exception while creating or adding the rule yields
        /// false instead of propagating. The name given here is the value isAllowedThroughFirewall
        /// later matches.
        /// </summary>
        public Boolean AllowFirewall(String AppName, String AppPath, String Description)
        {
            try
            {
                INetFwRule firewallRule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));

                firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                firewallRule.Description = Description;
                firewallRule.ApplicationName = AppPath;
                firewallRule.Enabled = true;
                firewallRule.InterfaceTypes = "All";
                firewallRule.Name = AppName;

                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                firewallPolicy.Rules.Add(firewallRule);
                return true;
            }//try
            catch (Exception FirewallException)
            {
                return false;
            }//catch
        }//AllowFirewall


        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each language item carries a culture name in its Tag, such as "en", which is also
            // the settings default.
            ComboBoxItem item = ((ComboBox)sender).SelectedItem as ComboBoxItem;
            
                // The choice is saved to user-scoped settings before it is applied. A tag that is
                // not a known culture name makes GetCultureInfo throw after the value has already
                // been saved.
                AppSettings.Default.DefaultLanguage = item.Tag.ToString();
                AppSettings.Default.Save();


            // Assigning the culture to LocalizeDictionary switches the localized texts to the
            // chosen language.
            LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo(AppSettings.Default.DefaultLanguage);
        }


    }
}
