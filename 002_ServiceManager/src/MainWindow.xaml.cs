/*
 * Drives the main window. On load it creates the log and service handlers on the UI thread, shows
 * the service state and sets the start, stop and refresh ribbon buttons to match. It then queues a
 * thread-pool work item that creates the shared AuthenticationHandler, checks the stored master
 * and user passwords, fills the device list and looks for a firewall rule by name, posting every
 * UI change back through Dispatcher.BeginInvoke. The button handlers then use the objects created
 * during load for device allow/block, log read/clear, service start/stop and the password panels
 * shown in scroll1. The file browser tab is built on first focus, and a language change is saved
 * for the next start.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Ribbon;
using Service_Manager.Properties;
using NetFwTypeLib;

#endregion

namespace Service_Manager
{

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        #region Fields

        /// <summary>
        /// Shared between the UI thread and the thread-pool work items, and created lazily inside
        /// those work items; it stays null until one of them has run, and the device and password
        /// handlers that use it rely on that having happened.
        /// </summary>
        private AuthenticationHandler authentication;

        private INetFwMgr mgr;
        private Type NetFwMgrType;
        /// <summary>
        /// Set once the file browser tab has received its content, so later GotFocus events leave
        /// the existing browser in place.
        /// </summary>
        private bool isloaded = false;

        #endregion

        #region Constructors

        public MainWindow()
        {
            
            this.InitializeComponent();

        }
               
        #endregion

        #region Properties

        /// <summary>
        /// Gets AppPath.
        /// </summary>
        public string AppPath
        {
            get
            {
                
                // Removes the executable's file name from the assembly location, leaving the
                // folder path with its trailing separator; the replacement is literal text, so a
                // location that does not contain that exact file name is returned whole.
                return System.Reflection.Assembly.GetExecutingAssembly().Location.Replace(
                        "DSM Control Panel.exe",
                        string.Empty);
            }
        }
        public string Path_SecurityLogFile
        {
            get
            {
                // Resolves to a folder under the current user's roaming application data
                // directory; it names the folder itself, not a file inside it.
                return  System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Droid Sync Manager");
            }
        }

        /// <summary>
        /// Gets or sets SecurityLog.
        /// </summary>
        public string SecurityLog { get; set; }

        /// <summary>
        /// Gets or sets Logreader.
        /// </summary>
        private LogFileHandler logReader { get; set; }

        /// <summary>
        /// Gets or sets Security.
        /// </summary>
        private SecurityManager Security { get; set; }

        /// <summary>
        /// Gets or sets Service.
        /// </summary>
        private AppServiceHandler Service { get; set; }
        
        #endregion
              
        #region Public Methods


        /// <summary>
        /// The allow firewall.
        /// </summary>
        /// <param name="AppName">
        /// The app name.
        /// </param>
        /// <param name="AppPath">
        /// The app path.
        /// </param>
        /// <param name="Description">
        /// The description.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool AllowFirewall(string AppName, string AppPath, string Description)
        {
            try
            {
                // Creates a Windows Firewall rule COM object from its ProgID. The rule allows the
                // program at AppPath on every interface type, and it is named AppName, which is
                // the only thing isAllowedThroughFirewall compares.
                INetFwRule firewallRule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                firewallRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                firewallRule.Description = Description;
                firewallRule.ApplicationName = AppPath;
                firewallRule.Enabled = true;
                firewallRule.InterfaceTypes = "All";
                firewallRule.Name = AppName;
                // The rule takes effect only once it is added to the current policy's rule
                // collection; any COM failure in these steps makes the method return false instead
                // of throwing.
                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                firewallPolicy.Rules.Add(firewallRule);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public void UpdatePasswordStatus()
        {
             // Does the password lookup off the UI thread, because getAdminPassword may block. The
             // status text is posted back with Dispatcher.BeginInvoke, since WPF controls may only
             // be changed on the thread that owns them. Unlike the check in Window1_Loaded, this
             // uses fixed English texts and does not open the password panel.
             ThreadPool.QueueUserWorkItem(
                (obj) =>
                {
                    try
                    {
                    // Reuses the handler if Window1_Loaded or an earlier call already created it.
                    if (this.authentication == null)
                    {
                        this.authentication = new AuthenticationHandler();
                    }
                    // A return value of "-1" is treated as no master password stored; any other
                    // value counts as set.
                    if (this.authentication.getAdminPassword() == "-1")
                    {
                        //show password message
                        this.Dispatcher.BeginInvoke(
                            new Action(
                                () =>
                                {
                                    this.blkMasterStatus.Text = "No master password found - Unauthorized access can be made to your computer.";
                                    this.blkMasterStatus.Foreground = Brushes.Red;
                                    this.blkMasterStatus.FontWeight = FontWeights.Bold;

                                }));
                       
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(
                                new Action(
                                    () =>
                                    {
                                        this.blkMasterStatus.Text = "Master password found - System is secure";
                                        this.blkMasterStatus.Foreground = Brushes.Green;
                                        this.blkMasterStatus.FontWeight = FontWeights.Bold;
                                    }));
                    }
                    }
                    catch (Exception ex)
                    {
                        // An exception that leaves a pool work item would end the program.
                        MessageBox.Show(ex.ToString(), "Database error");
                    }

                });
        }

        #endregion

        #region Methods

        /// <summary>
        /// The btn allow_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void btnAllow_Click(object sender, RoutedEventArgs e)
        {
            // Expects a selected device; lstConnectedDevices_SelectionChanged keeps this button
            // disabled while nothing is selected.
            Device SelectedDevice = (Device)this.lstConnectedDevices.SelectedItem;
            if (this.authentication.AllowDevice(SelectedDevice.SerialNumber))
            {
                MessageBox.Show(
                   Utils.GetUIString("Device_Allowed"),
                   Utils.GetUIString("Service_Controller"),
                   MessageBoxButton.OK,
                   MessageBoxImage.Asterisk);

                // Setting ItemsSource to null first makes the list rebind, so the collection from
                // getRegisteredDevices is shown even if it is the same object as before.
                this.lstConnectedDevices.ItemsSource = null;
                this.lstConnectedDevices.ItemsSource = this.authentication.getRegisteredDevices();
            }
            else
            {
                MessageBox.Show(
                Utils.GetUIString("Failed_To_Allow"),
                Utils.GetUIString("Service_Controller"),
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// The btn block_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void btnBlock_Click(object sender, RoutedEventArgs e)
        {
            Device SelectedDevice = (Device)this.lstConnectedDevices.SelectedItem;
            if (this.authentication.BlockDevice(SelectedDevice.SerialNumber))
            {
                MessageBox.Show(
                    Utils.GetUIString("Device_Blocked"),
                    Utils.GetUIString("Service_Controller"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);

                //refresh list
                this.lstConnectedDevices.ItemsSource = null;
                // Same rebind as in btnAllow_Click, so the list shows the device's new state.
                this.lstConnectedDevices.ItemsSource = this.authentication.getRegisteredDevices();
            }
            else
            {
                MessageBox.Show(
                Utils.GetUIString("Failed_To_Block"),
                Utils.GetUIString("Service_Controller"),
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// The btn clear log_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void btnClearLog_Click(object sender, RoutedEventArgs e)
        {

            // DeleteLogFile runs while the message text is built, so the file is deleted before
            // the dialog appears, and its return value is appended to the localized prefix.
            MessageBox.Show(
                Utils.GetUIString("Clear_Logfile") + this.logReader.DeleteLogFile(),
                Utils.GetUIString("Service_Controller"),
                MessageBoxButton.OK,
                MessageBoxImage.Asterisk);
            // The text box is emptied after the dialog closes, whatever DeleteLogFile returned.
            txtLog.Text = string.Empty;
        }

        /// <summary>
        /// The btn load log_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void btnLoadLog_Click(object sender, RoutedEventArgs e)
        {
          // Replaces the text box content with the whole log that ReadLogFile returns; logReader
          // is created in Window1_Loaded.
          txtLog.Text= logReader.ReadLogFile();
        }

        /// <summary>
        /// The btn start service_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void btnStartService_Click(object sender, RoutedEventArgs e)
        {
            {
                // The ribbon buttons change only if IsServiceRunning reports true after
                // StartService; otherwise the failure dialog is shown and the buttons keep their
                // state.
                this.Service.StartService();
                if (this.Service.IsServiceRunning)
                {
                    // This status text is a fixed English string, while Window1_Loaded takes its
                    // texts from Utils.GetUIString.
                    this.blkServiceStatus.Text = "Running";
                    this.blkServiceStatus.Foreground = Brushes.Green;
                    this.ribBtnRefreshService.IsEnabled = true;
                    this.ribBtnStartService.IsEnabled = false;
                    this.ribBtnStopService.IsEnabled = true;
                }
                else
                {
                    MessageBox.Show(
                        "Failed to start service",
                        Utils.GetUIString("Service_Controller"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                }
            }

           
        }

        /// <summary>
        /// The combo box_ selection changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void ComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The selected ComboBoxItem's Tag holds a culture name. It is saved as
            // DefaultLanguage, so App.OnStartup applies it on the next launch, and it is also set
            // on LocalizeDictionary, so localized bindings switch at once.
            var item = ((System.Windows.Controls.ComboBox)sender).SelectedItem as System.Windows.Controls.ComboBoxItem;

            AppSettings.Default.DefaultLanguage = item.Tag.ToString();
            AppSettings.Default.Save();
            WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture = System.Globalization.CultureInfo.GetCultureInfo(
               AppSettings.Default.DefaultLanguage);
        }

        /// <summary>
        /// The exit window_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void ExitWindow_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this window.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The is allowed through firewall.
        /// </summary>
        /// <param name="Appname">
        /// The appname.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool isAllowedThroughFirewall(string Appname)
        {

            // Any COM error is shown in a dialog and then handled as if the rule were absent, so
            // the method returns false.
            try
            {
                //retrieve the firewall policy
                INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(
                    Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

                //enumerate firewallrules
                var rules = firewallPolicy.Rules.GetEnumerator();

                // Walks the policy's rules with a non-generic enumerator and returns on the first
                // rule whose Name equals Appname exactly; string == is case-sensitive, and the
                // program path and the enabled state are not checked.
                while (rules.MoveNext())
                {
                    if (((INetFwRule)rules.Current).Name == Appname)
                    {
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Firewall Error");
            }
            return false;
        }

        /// <summary>
        /// The lst connected devices_ selection changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void lstConnectedDevices_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectedIndex -1 means nothing is selected, which also happens while the list is
            // rebound after Allow or Block; both buttons are enabled and disabled together.
            if (this.lstConnectedDevices.SelectedIndex == -1)
            {
                this.btnBlock.IsEnabled = false;
                this.btnAllow.IsEnabled = false;
            }
            else
            {
                this.btnBlock.IsEnabled = true;
                this.btnAllow.IsEnabled = true;
            }
        }

        /// <summary>
        /// The rb btn change master password_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void rbBtnChangeMasterPassword_Click(object sender, RoutedEventArgs e)
        {
            // Each password panel is shown in the same steps: make scroll1 visible at zero
            // opacity, remove any earlier panel, add a new MasterPasswordManager that shares the
            // authentication handler, then begin the ShowMessage storyboard.
            this.scroll1.Visibility = Visibility.Visible;
            this.scroll1.Opacity = 0;
            if (this.scroll1.Children.Count > 0)
            {
                this.scroll1.Children.Clear();
            }
            // The panel receives the shared handler as it is now, which is still null if the
            // background step in Window1_Loaded has not created it yet.
            MasterPasswordManager pwd = new MasterPasswordManager(this.authentication);
            pwd.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            pwd.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // startupFlag is 1 here, 2 in ribBtnSetUserPassword_Click and 3 in
            // ribBtnChangeUserPassword_Click; ShowMasterPassword leaves it unset.
            pwd.startupFlag = 1;
            this.scroll1.Children.Add(pwd);
            // The storyboard is looked up by key in this window's resources, and the cast throws
            // if that resource is missing or is not a Storyboard.
            this.BeginStoryboard((Storyboard)this.Resources["ShowMessage"]);
        }

        private void ribbon1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// The rib btn change user password_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void ribBtnChangeUserPassword_Click(object sender, RoutedEventArgs e)
        {
            this.scroll1.Visibility = Visibility.Visible;
            this.scroll1.Opacity = 0;
            if (this.scroll1.Children.Count > 0)
            {
                this.scroll1.Children.Clear();
            }
            // Same panel setup as rbBtnChangeMasterPassword_Click; only startupFlag differs.
            MasterPasswordManager pwd = new MasterPasswordManager(this.authentication);
            pwd.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            pwd.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // A value of 3 sets this panel apart from the other password panels.
            pwd.startupFlag = 3;
            this.scroll1.Children.Add(pwd);
            this.BeginStoryboard((Storyboard)this.Resources["ShowMessage"]);
        }

        private void ribBtnFAQ_Click(object sender, RoutedEventArgs e)
        {
           // ShowDialog is modal, so this window is blocked until the Download window closes.
           Download dl = new Download();
           dl.ShowDialog();
        }

        /// <summary>
        /// The rib btn restart service_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void ribBtnRestartService_Click(object sender, RoutedEventArgs e)
        {
            // Only calls RefreshService; the status text and ribbon buttons are not updated here.
            this.Service.RefreshService();
            
        }

        /// <summary>
        /// The rib btn set master password_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void ribBtnSetMasterPassword_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same panel as the missing-password branch in Window1_Loaded.
            ShowMasterPassword();
        }

        /// <summary>
        /// The rib btn set user password_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void ribBtnSetUserPassword_Click(object sender, RoutedEventArgs e)
        {
            this.scroll1.Visibility = Visibility.Visible;
            this.scroll1.Opacity = 0;
            if (this.scroll1.Children.Count > 0)
            {
                this.scroll1.Children.Clear();
            }
            MasterPasswordManager pwd = new MasterPasswordManager(this.authentication);
            pwd.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            pwd.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // A value of 2 sets this panel apart from the master-password panels.
            pwd.startupFlag = 2;
            this.scroll1.Children.Add(pwd);
            this.BeginStoryboard((Storyboard)this.Resources["ShowMessage"]);
        }

        /// <summary>
        /// The rib btn stop service_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void ribBtnStopService_Click(object sender, RoutedEventArgs e)
        {
            {
                // The buttons change only if IsServiceRunning reports false after StopService;
                // otherwise the localized failure message is shown and the current state is kept.
                this.Service.StopService();

                if (!this.Service.IsServiceRunning)
                {
                    this.blkServiceStatus.Text = Utils.GetUIString("Stopped");
                    this.blkServiceStatus.Foreground = Brushes.Red;
                    this.ribBtnRefreshService.IsEnabled = false;
                    this.ribBtnStartService.IsEnabled = true;
                    this.ribBtnStopService.IsEnabled = false;
                }
                else
                {
                    MessageBox.Show(
                        Utils.GetUIString("Fialed_To_stop"),
                        Utils.GetUIString("Service_Controller"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                }
            }
        }

        /// <summary>
        /// The show master password.
        /// </summary>
        private void ShowMasterPassword()
        {
            // Called from the ribbon and from the background check in Window1_Loaded; in that case
            // it runs inside a Dispatcher callback, so it always touches scroll1 on the UI thread.
            this.scroll1.Visibility = Visibility.Visible;
            this.scroll1.Opacity = 0;
            if (this.scroll1.Children.Count > 0)
            {
                this.scroll1.Children.Clear();
            }
            MasterPasswordManager pwd = new MasterPasswordManager(this.authentication);
            pwd.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            pwd.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            this.scroll1.Children.Add(pwd);
            this.BeginStoryboard((Storyboard)this.Resources["ShowMessage"]);
        }

        /// <summary>
        /// The window 1_ loaded.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {

                // These two are created synchronously, before any handler that calls them can run,
                // because the log and service handlers call them directly.
                this.logReader = new LogFileHandler();
                this.Service = new AppServiceHandler();

                // The buttons follow the state found now: Refresh and Stop are enabled only while
                // the service runs, and Start only while it is stopped.
                if (this.Service.IsServiceRunning)
                {
                    this.blkServiceStatus.Text = Utils.GetUIString("Running");
                    this.blkServiceStatus.Foreground = Brushes.Green;
                    this.ribBtnRefreshService.IsEnabled = true;
                    this.ribBtnStartService.IsEnabled = false;
                    this.ribBtnStopService.IsEnabled = true;
                }
                else
                {
                    this.blkServiceStatus.Text = Utils.GetUIString("NotRunning");
                    this.blkServiceStatus.Foreground = Brushes.Red;
                    this.ribBtnRefreshService.IsEnabled = false;
                    this.ribBtnStartService.IsEnabled = true;
                    this.ribBtnStopService.IsEnabled = false;
                }

                this.blkServiceStatus.FontWeight = FontWeights.Bold;

                // The rest of startup runs on a pool thread in this order: the master-password
                // check, then the password buttons and device list, then the firewall rule.
                // Exceptions in this lambda are not caught by the surrounding try, so it handles
                // them with its own try blocks.
                ThreadPool.QueueUserWorkItem(
                (obj) =>
                {
                    try
                    {
                    if (this.authentication == null)
                    {
                        this.authentication = new AuthenticationHandler();
                    }
                    // With no master password, the status turns red and the master-password panel
                    // opens at once; ShowMasterPassword is called inside the posted callback
                    // because it changes UI elements.
                    if (this.authentication.getAdminPassword() == "-1")
                    {
                        //show password message
                        this.Dispatcher.BeginInvoke(
                        new Action(
                        () =>
                        {
                            this.blkMasterStatus.Text = Utils.GetUIString("No_Master_Password");
                            this.blkMasterStatus.Foreground = Brushes.Red;
                            this.blkMasterStatus.FontWeight = FontWeights.Bold;
                            this.ShowMasterPassword();

                        }));
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(
                        new Action(
                        () =>
                        {
                            this.blkMasterStatus.Text = Utils.GetUIString("Found_Master_password");
                            this.blkMasterStatus.Foreground = Brushes.Green;
                            this.blkMasterStatus.FontWeight = FontWeights.Bold;
                        }));
                    }
                    }
                    catch (Exception ex)
                    {
                        // An exception that leaves a pool work item would end the program.
                        MessageBox.Show(ex.ToString(), "Database error");
                        // Returning here skips the device list and the firewall check when the
                        // handler cannot be created or queried.
                        return;
                    }

                    try
                    {
                        // All three values are read on the pool thread and captured by the lambda,
                        // so the UI-thread callback only assigns them. Each Set button is enabled
                        // only while its password reads as "-1".
                        bool UserPasswordIsMissing = this.authentication.getUserPassword() == "-1";
                        bool MasterPasswordIsMissing = this.authentication.getAdminPassword() == "-1";
                        IEnumerable devices = this.authentication.getRegisteredDevices();

                        this.Dispatcher.BeginInvoke(
                           new Action(
                         () =>
                         {
                             this.ribBtnSetUserPassword.IsEnabled = UserPasswordIsMissing;
                             this.ribBtnSetMasterPassword.IsEnabled = MasterPasswordIsMissing;
                             // The devices were read above, inside the try; this callback only
                             // shows them on the UI thread.
                             this.lstConnectedDevices.ItemsSource = devices;
                         }));
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), "Database error");
                    }

                    // The rule is looked up only by this fixed name. If none exists, the user is
                    // told and the helper program in the application folder is started; these
                    // dialogs are shown from the pool thread without an owner window.
                    if (!this.isAllowedThroughFirewall("Droid Sync Manager"))
                    {
                        MessageBox.Show(
                            Utils.GetUIString("Add_Firewall_Exception"),
                            Utils.GetUIString("Service_Controller"),
                            MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);

                        try
                        {
                            // AppPath points to the executable's own folder; if the helper cannot
                            // be started, only the localized Failed_To_Find message is shown.
                            Process.Start(Path.Combine(AppPath, "Programs and Features.exe"));
                        }
                        catch (Exception)
                        {
                            MessageBox.Show(
                                          Utils.GetUIString("Failed_To_Find"),
                                          Utils.GetUIString("Service_Controller"),
                                          MessageBoxButton.OK,
                                          MessageBoxImage.Error);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches failures only in the synchronous part above, such as creating the
                // handlers, setting the status or queuing the work item.
                MessageBox.Show(ex.ToString(), "General Error");
            }

            // Added outside the try, so the tab appears even if the setup above failed; its
            // content stays empty until the tab first gets focus.
            var fileBrowser = new  System.Windows.Controls.TabItem();
            fileBrowser.GotFocus += fileBrowser_GotFocus;
                    fileBrowser.Header = "File Browser";
            tabControl1.Items.Add(fileBrowser);
        }

        void fileBrowser_GotFocus(object sender, RoutedEventArgs e)
        {
            // GotFocus bubbles up from child elements as well, so without this flag every click
            // inside the browser would replace it with a new one.
            if (!isloaded)
            {
                var tab = (System.Windows.Controls.TabItem)sender;

                // The negative left margin moves the browser 15 units to the left inside the tab.
                tab.Content = new Service_Manager.Controls.FileBrowser()
                {
                    VerticalAlignment = VerticalAlignment.Stretch,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(-15, 0, 0, 0)
                };

                isloaded = true;
            }
        }
        #endregion
    }
}
