using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using ProgramsAndFeatures.Classes;
using System.Threading;
using System.Reflection;

namespace Security_Manager
{
    public partial class SecuritySettingsTemplate : UserControl
    {
        internal EnumsAndTags.Programs ProgramTitle;
        internal ApplicationInformation appInfo;
        public void ShowHideControl(bool ShowControl)
        {
            if (ShowControl)
            {
                blkAppName.Text = AppName;
                this.BeginStoryboard((Storyboard)this.Resources["ShowItemsToMove"]);
            }
            else
            {
                this.BeginStoryboard((Storyboard)this.Resources["HideItemsToMove"]);
            }

            if (appInfo.RunOnStartup == "Yes")
            {
                btnRunOnStartup.Content = "Disable Running on Startup";
            }
            else
                btnRunOnStartup.Content = "Run on Startup";
            
        }

        public string AppName
        {
            get;
            set;
        }

        string InstallPath = string.Empty;
        public string DroidManagerServiceLog
        {
            get
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Droid Manager", "DroidManagerServiceLog.txt");
            }

        }

        internal string DroidSyncManagerLog = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Droid Sync Manager", "ServiceLog.txt");

        internal SecurityHandler Security_Handler
        {
            get;
            set;
        }
        public SecuritySettingsTemplate()
        {
            InitializeComponent();
            InstallPath = Assembly.GetExecutingAssembly().Location
                                  .Replace("file:\\", "")
                                  .Replace("Programs and Features.exe", string.Empty);
        }


        private void btnAllowFirewall_Click(object sender, RoutedEventArgs e)
        {
            bool Allowed;
            switch (ProgramTitle)
            {
                case EnumsAndTags.Programs.DroidManager:
                    Allowed = Security_Handler.AllowFirewall("Droid Manager", System.IO.Path.Combine(InstallPath, "DroidManagerService.exe"), "Allow Droid Manager Service through firewall");
                    break;
                case EnumsAndTags.Programs.DroidSyncManager:
                    Allowed = Security_Handler.AllowFirewall("Droid Sync Manager", System.IO.Path.Combine(InstallPath, "Droid Sync Manager.exe"), "Allow Droid Manager Service through firewall");
                    break;
                case EnumsAndTags.Programs.MessageCenter:
                    Allowed = Security_Handler.AllowFirewall("Droid Manager Service", System.IO.Path.Combine(InstallPath, "DroidManagerService.exe"), "Allow Droid Manager Service through firewall");

                    if (appInfo.RunOnStartup == "No")
                    {
                        btnRunOnStartup_Click(this, new RoutedEventArgs());
                    }
                    break;
                default:
                    Allowed = false;
                    break;
            }
            appInfo.IsAllowedThroughFireWall = Allowed ? "Yes" : "No";
        }

        private void btnOpenLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                switch (ProgramTitle)
                {
                    case EnumsAndTags.Programs.DroidManager:
                        Process.Start(DroidManagerServiceLog);
                        break;
                    case EnumsAndTags.Programs.DroidSyncManager:
                        Process.Start(DroidSyncManagerLog);
                        break;
                    default:
                        break;
                } 
            }
            catch (Exception)
            {
                MessageBox.Show("Cannot find log file", "Control Center", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            
        }

        private void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            FileInfo fi = new FileInfo(InstallPath);
            string InstallerPath = string.Empty;
            try
            {
                switch (ProgramTitle)
                {
                    case EnumsAndTags.Programs.DroidManager:
                        InstallerPath = Path.Combine(fi.DirectoryName,"Extras", "Droid Manager Pro Setup.exe");
                        break;
                    case EnumsAndTags.Programs.DroidSyncManager:
                        InstallerPath = Path.Combine(fi.DirectoryName, "Extras", "DSMSetup.exe");

                        break;
                    case EnumsAndTags.Programs.MessageCenter:
                        InstallerPath = Path.Combine(fi.DirectoryName, "Extras", "MCSetup.exe");
                        break;
                    default:
                        break;
                } 
            }
            catch (Exception)
            {

            }
            ThreadPool.QueueUserWorkItem(delegate(object obj)
            {
                Process p = new Process();
                ProcessStartInfo PSI = new ProcessStartInfo(InstallerPath);
                if (InstallerPath.Trim().Length == 0)
                {
                    MessageBox.Show("Could not determine which app to install", "Programs and Features", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return ;
                }

                p.StartInfo = PSI;
                p.Start();
                p.WaitForExit();

                this.Dispatcher.BeginInvoke(new Action(()=> {
                    appInfo.IsInstalled = MainWindow.CheckInstalled(appInfo.AppName) ? "Yes" : "No";
                    btnAllowFirewall.IsEnabled = true;
                    btnInstall.IsEnabled = false;
                    btnRunOnStartup.IsEnabled = true;
                }));
            });
        }

        private void btnRunOnStartup_Click(object sender, RoutedEventArgs e)
        {
            if (appInfo.RunOnStartup == "Yes")
            {
                if (appInfo.Program_Title == EnumsAndTags.Programs.MessageCenter)
                {
                    MessageBox.Show("Cannot disable startup up for this app. Disabling startup of this app will turn off functionality for SMS Center", "Programs and Features", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    btnRunOnStartup.Content = "Run on Startup";
                    appInfo.RunOnStartup = "No";
                    SetStartup(false);
                }

            }
            else
            {
                btnRunOnStartup.Content = "Disable Running on Startup";
                appInfo.RunOnStartup = "Yes";
                SetStartup(true);
            }
        }

        private void SetStartup(bool Run)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (Run)
            {
                rk.SetValue(appInfo.AppName, appInfo.AppPath);
            }
            else
            {
                rk.DeleteValue(appInfo.AppName, false);
            }
        }

        private void SendToAndroid()
        {
            if (this.IsLoaded)
            {
                RegistryKey registry = null;
                if (!appInfo.CheckSendToAndroid())
                {
                    if (Registry.ClassesRoot.GetValue(@"*\Shell\", "-1").ToString() == "-1")
                    {
                        registry = Registry.ClassesRoot.OpenSubKey("*", true);
                        registry.CreateSubKey("Shell");
                    }

                    registry = Registry.ClassesRoot.OpenSubKey(@"*\Shell\", true);
                    registry.CreateSubKey("Send To Android");

                    registry = Registry.ClassesRoot.OpenSubKey(@"*\Shell\Send To Android", true);
                    registry.CreateSubKey("command");

                    registry = Registry.ClassesRoot.OpenSubKey(@"*\Shell\Send To Android\command", true);
                    registry.SetValue(string.Empty, string.Join(" ", new string[] { "\"" + Path.Combine(InstallPath, "DroidManager.exe") + "\"", "-s", "\"%1\"" }));

                }
                else
                {
                    registry = Registry.ClassesRoot.OpenSubKey(@"*\Shell", true);
                    registry.DeleteSubKeyTree("Send To Android", false);
                }
            }

        }
        private void SyncWithAndroid()
        {
            if (this.IsLoaded)
            {
                RegistryKey registry = null;
                  
                if (!appInfo.CheckSyncWithAndroid())
                {
                    registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Directory\shell",true);
                    registry.SetValue(string.Empty, "none");
                    registry.CreateSubKey("Sync with Android");
                    
                    registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Directory\shell\Sync with Android", true);
                    registry.CreateSubKey("command");

                    registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Directory\shell\Sync with Android\command", true);
                    registry.SetValue(string.Empty, string.Join(" ", new string[] { "\"" + Path.Combine(InstallPath, "DroidManager.exe") + "\"", "-i", "\"%1\"" }));
                }
                else
                {
                    registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Directory\shell", true);
                    registry.DeleteSubKeyTree("Sync with Android", true);
                }
            }
        }

        private void SettingsTemplate_Loaded(object sender, RoutedEventArgs e)
        {
            if (appInfo.RunOnStartup == "Yes")
            {
                btnRunOnStartup.Content = "Disable Running on Startup";
            }
        }

        private void chkSendToAndroid_Checked(object sender, RoutedEventArgs e)
        {
            SendToAndroid();
        }

        private void chkSyncWithAndroid_Checked(object sender, RoutedEventArgs e)
        {
            SyncWithAndroid();
        }

        private void chkSendToAndroid_Unchecked(object sender, RoutedEventArgs e)
        {
            SendToAndroid();
        }

        private void chkSyncWithAndroid_Unchecked(object sender, RoutedEventArgs e)
        {
            SyncWithAndroid();
        }
    }
}
