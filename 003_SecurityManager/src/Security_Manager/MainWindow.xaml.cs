/*
 * Lists three fixed programs, reports whether each is installed and allowed through the firewall,
 * and lets the user open a settings panel or launch a program. Installation is detected by
 * searching the machine's uninstall registry keys for a matching display name. Window_Loaded
 * creates the program list and the shared SecurityHandler, so the selection, refresh and launch
 * handlers rely on it having run first. Selecting a program reuses one settings panel and sets its
 * buttons from fresh checks. Refresh and launch instead work with the Yes/No text stored on each
 * item.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;
using static ProgramsAndFeatures.Classes.EnumsAndTags;
using System.Diagnostics;
using System.IO;



namespace Security_Manager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// On 64-bit Windows, 32-bit programs register their uninstall entries under Wow6432Node,
        /// so CheckInstalled searches this path as well as the native one.
        /// </summary>
        static readonly string uninstallKeyWow6432 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        static readonly string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        #region Private Instances

        /// <summary>
        /// Stays null until the first selection; after that, the same panel is reused for every
        /// selected program.
        /// </summary>
        private SecuritySettingsTemplate settings;
        /// <summary>
        /// Created in Window_Loaded and used by both the selection and refresh handlers.
        /// </summary>
        private SecurityHandler securityhandler;
        /// <summary>
        /// The order of items fixes the indexes that Button_Click reads from each button's Tag.
        /// </summary>
        private ObservableCollection<ApplicationInformation> lstApps;

        #endregion
        #region Constructor
        public MainWindow()
        {
            InitializeComponent();
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Returns true at the first uninstall entry, in either path, whose DisplayName contains
        /// Name as a case-sensitive substring. For example, "Droid Manager" also matches an entry
        /// named "Droid Manager Service". Entries with no string DisplayName are skipped, and the
        /// parent key is closed before each return.
        /// </summary>
        public static bool CheckInstalled(string Name)
        {
            string displayName;
            //for 32 bit OS
            var key = Registry.LocalMachine.OpenSubKey(uninstallKey);
            if (key != null)
            {
                foreach (var subkey in key.GetSubKeyNames()
                    .Select(keyName => key.OpenSubKey(keyName)))
                {
                    displayName = subkey.GetValue("DisplayName") as string;
                    subkey.Close();
                    if (displayName != null && displayName.Contains(Name))
                    {
                        key.Close();
                        return true;
                    }
                }

                key.Close();
            
            }
            //for 64bit OS
            key = Registry.LocalMachine.OpenSubKey(uninstallKeyWow6432);
            if (key != null)
            {
                foreach (var subkey in key.GetSubKeyNames()
                    .Select(keyName => key.OpenSubKey(keyName)))
                {
                    displayName = subkey.GetValue("DisplayName") as string;
                    subkey.Close();
                    if (displayName != null && displayName.Contains(Name))
                    {
                        key.Close();
                        return true;
                    }
                }

                key.Close();

            }
            return false;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Fills the shared panel for the selected program and sets its buttons from registry and
        /// firewall checks made now, not from the values cached by refresh.
        /// </summary>
        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var app = (ApplicationInformation)lstView.SelectedItem;
            if (settings == null)
            {
                // The panel gets the window's SecurityHandler, so its buttons and this window
                // check the firewall through the same instance.
                settings = new SecuritySettingsTemplate();
                settings.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                settings.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                settings.Security_Handler = securityhandler;
                grd.Children.Add(settings);
            }

            settings.appInfo = app;
            settings.AppName = app.AppName;
            settings.ProgramTitle = app.Program_Title;
            // The installed check drives the install, startup and firewall buttons.
            var installed = CheckInstalled(app.AppName);
            // Message Center's firewall rule is named "Droid Manager Service", as Refresh reads it.
            var Allowed = securityhandler.isAllowedThroughFirewall(app.Program_Title == Programs.MessageCenter ? "Droid Manager Service" : app.AppName);
            var logExists = false;
            var valid = true;
            switch (app.Program_Title)
            {
                case Programs.DroidManager:
                    // Only Droid Manager gets the taller panel with its two Android checkboxes;
                    // the other two programs get height 141 and a log file check instead.
                    settings.Height = 353;
                    logExists = false;
                    settings.chkSendToAndroid.IsChecked = app.CheckSendToAndroid();
                    settings.chkSyncWithAndroid.IsChecked = app.CheckSyncWithAndroid();
                    break;
                case Programs.DroidSyncManager:
                    settings.Height = 141;
                    // The Open Log button is enabled only if the log file exists at the path the
                    // panel exposes.
                    logExists = File.Exists(settings.DroidSyncManagerLog);
                    break;
                case Programs.MessageCenter:
                    settings.Height = 141;
                    logExists = File.Exists(settings.DroidManagerServiceLog);
                    break;
                default:
                    logExists = false;
                    break;
            }
            // The firewall button is enabled exactly when Allowed and installed differ. For
            // example, installed but not allowed enables it, and installed and allowed disables
            // it.
            if (Allowed && installed)//Enable Allow Through Firewall button
                settings.btnAllowFirewall.IsEnabled = false;
            else if (!Allowed && installed)
                settings.btnAllowFirewall.IsEnabled = true;
            else if (!Allowed && !installed)
                settings.btnAllowFirewall.IsEnabled = false;
            else if (Allowed && !installed)
                settings.btnAllowFirewall.IsEnabled = true;

            //Enable Install button
            settings.btnInstall.IsEnabled = !installed;
            settings.btnOpenLog.IsEnabled = logExists;
            // The Run On Startup button requires an installed program, which is the opposite rule
            // to the Install button.
            settings.btnRunOnStartup.IsEnabled = installed;
            if (!valid)
            {
                grd.Children.Remove(settings);
                settings = null;
            }
            else
            {
                settings.ShowHideControl(true);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Each TagIndex set below equals the item's position in the list, from 0 to 2.
            lstApps = new ObservableCollection<ApplicationInformation>();
            securityhandler = new SecurityHandler();
            //Droid Manager
            var app = new ApplicationInformation();
            app.AppName = "Droid Manager";
         
            app.TagIndex = 0;
            app.Program_Title = Programs.DroidManager;
            lstApps.Add(app);

            //Droid Sync Manager
            app = new ApplicationInformation();
            app.AppName = "Droid Sync Manager";
            app.Program_Title = Programs.DroidSyncManager;
            
            app.TagIndex = 1;
            lstApps.Add(app);

            app = new ApplicationInformation();
            app.AppName = "Message Center";
            app.TagIndex = 2;
            app.Program_Title = Programs.MessageCenter;
            lstApps.Add(app);

            lstView.ItemsSource = lstApps;
        }

        private void menuExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void menuSettings_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Rewrites each item's Yes/No text. The firewall rule names match those
        /// ListView_SelectionChanged checks.
        /// </summary>
        private void menuRefresh_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in lstApps)
            {
                switch (item.Program_Title)
                {
                    case Programs.DroidManager:
                        item.IsAllowedThroughFireWall = securityhandler.isAllowedThroughFirewall("Droid Manager") ? "Yes" : "No";
                        break;

                        case Programs.DroidSyncManager:
                        item.IsAllowedThroughFireWall = securityhandler.isAllowedThroughFirewall("Droid Sync Manager") ? "Yes" : "No";
                        break;

                        case Programs.MessageCenter:
                        item.IsAllowedThroughFireWall = securityhandler.isAllowedThroughFirewall("Droid Manager Service") ? "Yes" : "No";
                        break;
                }
                // The install check uses AppName for every program, including Message Center,
                // whose firewall check uses the service rule name instead.
                item.IsInstalled = CheckInstalled(item.AppName) ? "Yes" : "No";
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must parse as an int, and it is used directly as an index into the list
            // view's items, so it has to match the positions set in Window_Loaded.
            var idx = int.Parse((sender as Button).Tag.ToString());
            var app =(ApplicationInformation) lstView.Items[idx];
            // IsInstalled holds the text written by menuRefresh_Click, so whether the program
            // launches depends on the last refresh rather than a new registry check.
            if (app.IsInstalled == "Yes")
            {
                try
                {
                    // An exception from the launch is shown to the user.
                    Process.Start(app.AppPath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("The program could not be started: " + ex.Message, "Programs and Features", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // After the warning, the clicked button is disabled.
                MessageBox.Show("App is not installed", "Programs and Features", MessageBoxButton.OK, MessageBoxImage.Warning);
                ((Button)sender).IsEnabled = false;
           
            }
           
        }
        #endregion




    }
}
