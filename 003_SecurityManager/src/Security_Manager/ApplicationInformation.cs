/*
 * Holds the display state for one application and fills most of it from the local machine as its
 * properties are set. Setting AppName looks for a same-named value under the current user's Run
 * key and for a matching DisplayName in the machine's uninstall lists, and stores each result as
 * "Yes" or "No". Setting Program_Title picks a firewall rule name for the chosen program and
 * records whether a rule with exactly that name exists. AppPath and AppDescription are worked out
 * again on every read from whatever Program_Title holds at that moment. The status strings raise
 * PropertyChanged through OnPropertyChanged, while CurrentVersion, LatestVersion and TagIndex only
 * store values.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using NetFwTypeLib;
using ProgramsAndFeatures.Classes;

namespace Security_Manager
{
    class ApplicationInformation : INotifyPropertyChanged
    {
        private string _name;
        private string _installed;
        private string _allowed;
        private EnumsAndTags.Programs _progTitle;
        private string _runOnStartup;
        private string _path;

        private string _appdescription;
        private string _currentVersion;
        private string _latestversion;
        private Type NetFwMgrType;
        INetFwMgr mgr;


        public string AppName
        {
            get { return _name; }
            set
            {
                // The name is stored before the two lookups below because CheckStartUp reads
                // AppName back through the getter. Reversing the order would look up the previous
                // name.
                _name = value;
                OnPropertyChanged("AppName");
                // CheckStartUp returns "-1" only when no Run value with this name exists, so any
                // registered command, even an empty one, counts as "Yes".
                RunOnStartup = CheckStartUp() == "-1" ? "No" : "Yes";
                IsInstalled = checkInstalled(value) ? "Yes" : "No";
            }
        }

        public string IsInstalled
        {
            get { return _installed; }
            set
            {
                _installed = value; OnPropertyChanged("IsInstalled");
            }
        }

        public string IsAllowedThroughFireWall
        {
            get { return _allowed; }
            set { _allowed = value; OnPropertyChanged("IsAllowedThroughFireWall"); }
        }

        public EnumsAndTags.Programs Program_Title
        {
            get { return _progTitle; }
            set
            {
                // Each program maps to the firewall rule name it is expected to use. Values not
                // listed leave IsAllowedThroughFireWall as it was.
                switch (value)
                {
                    case EnumsAndTags.Programs.DroidManager:
                        IsAllowedThroughFireWall = isAllowedThroughFirewall("Droid Manager") ? "Yes" : "No";
                        break;
                    case EnumsAndTags.Programs.DroidSyncManager:
                        IsAllowedThroughFireWall = isAllowedThroughFirewall("Droid Sync Manager") ? "Yes" : "No";
                        break;
                    case EnumsAndTags.Programs.MessageCenter:
                        IsAllowedThroughFireWall = isAllowedThroughFirewall("Droid Manager Service") ? "Yes" : "No";
                        break;
                    default:
                        break;
                }
                // The enum is stored only after the firewall check, and AppPath and AppDescription
                // read it later.
                _progTitle = value;
            }
        }

        public string RunOnStartup
        {
            get { return _runOnStartup; }
            set { _runOnStartup = value; OnPropertyChanged("RunOnStartup"); }
        }

        private string CheckStartUp()
        {

            // Registry.GetValue takes a full path starting with the hive name, and opens and closes
            // the key itself.
            return Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                                                                             AppName, "-1").ToString();
        }

        public bool CheckSendToAndroid()
        {
            try
            {
                // If the Send To Android shell key is missing, OpenSubKey yields null and reading
                // its Name throws. The catch turns that into false. Otherwise the key's default
                // value is read, and "-1" means it is absent.
                return Registry.GetValue(Registry.ClassesRoot.OpenSubKey(@"*\Shell\Send To Android\command").Name,
                                                                String.Empty, "-1").ToString() != "-1";
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool CheckSyncWithAndroid()
        {

            try
            {
                // This works like CheckSendToAndroid but reads the directory shell verb under
                // HKLM, so it also depends on read access to that hive.
                return Registry.GetValue(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Directory\shell\Sync with Android\command").Name,
                                                               String.Empty, "-1").ToString() != "-1";
            }
            catch (Exception)
            {
                return false;
            }

        }



        public string AppPath
        {
            get
            {
                // The folder is found by taking the running assembly's location and removing the
                // executable name. For example, a location of X:\Apps\Programs and Features.exe
                // becomes X:\Apps\, and DroidManager.exe is then joined onto it.
                string _defaultPath = Assembly.GetExecutingAssembly().Location.Replace(@"file:\", "").Replace("Programs and Features.exe", string.Empty);

                switch (Program_Title)
                {
                    case EnumsAndTags.Programs.DroidManager:
                        _path = Path.Combine(_defaultPath, @"DroidManager.exe");
                        break;
                    case EnumsAndTags.Programs.DroidSyncManager:
                        _path = Path.Combine(_defaultPath, @"DSM Control Panel.exe");
                        break;
                    case EnumsAndTags.Programs.MessageCenter:
                        _path = Path.Combine(_defaultPath, @"DM Service Control Panel.exe");
                        break;
                    default:
                        // An unlisted Program_Title leaves _path unchanged, so the getter returns
                        // whatever an earlier read stored, or null if there was none.
                        break;
                }
                return _path;
            }
        }

        public string AppDescription
        {
            get
            {
                switch (Program_Title)
                {
                    case EnumsAndTags.Programs.DroidManager:
                        _appdescription = @"provides a toolkit that brings an impressive set of utilities to the workbench. 
Utilizing Droid Manager, you can accomplish not one or two operations but several within the “boundaries” of a sole application. You can rapidly perceive this as soon as you launch the program and the ‘Start Up’ screen welcomes you.
The fact that you can do so much even before actually starting the application is completely bewildering. You can choose to backup and restore tweaks, access custom ROM tools as well as WiFi and Boot.img tools. Once you enter the main interface window of Droid Manager, you are presented the various section of the program including the File / App / Build.prop / Init.d manager.
Each and every area holds quite an impressive array of options that makes almost any imaginable job both approachable and achievable at the same time. It’s like diving into a pool of possibilities with little to no chance at all to start a task and not successfully wrap it up.";
                        break;
                    case EnumsAndTags.Programs.DroidSyncManager:
                        _appdescription = "Browse and share files between your Computer and your Android device";
                        break;
                    case EnumsAndTags.Programs.MessageCenter:
                        _appdescription = "Never miss an sms notification. Get notified right on your desktop," +
                                          " choose to read, reply or simply ignore and carry on with your life!";
                        break;
                    // As with AppPath, an unlisted program returns the description cached by the
                    // last successful read.
                    default:
                        break;
                }
                return _appdescription;
            }

        }

        public string CurrentVersion
        {
            get { return _currentVersion; }
            set { _currentVersion = value; }
        }


        public string LatestVersion
        {
            get { return _latestversion; }
            set { _latestversion = value; }
        }


        public int TagIndex { get; set; }


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Scans installed-program entries for a DisplayName that contains c_name as a
        /// case-sensitive substring. For example, "Droid Manager" also matches "Droid Manager
        /// Service".
        /// </summary>
        private bool checkInstalled(string c_name)
        {
            string displayName;

            string regKey;
            RegistryKey key;

            // This is the native uninstall list. The Wow6432Node list below holds 32-bit entries
            // on 64-bit Windows, so both are searched.
            regKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            key = Registry.LocalMachine.OpenSubKey(regKey);

            if (key != null)
            {
                // Each subkey is opened lazily and disposed as soon as its DisplayName is read.
                // Entries without a string DisplayName give null and are skipped.
                foreach (string s in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName)).Select(subkey => { using (subkey) return subkey.GetValue("DisplayName") as string; }))
                {
                    displayName = s;

                    if (displayName != null && displayName.Contains(c_name))
                    {
                        // The parent key is closed on both the early-return path and the
                        // fall-through path, so no handle stays open.
                        key.Close();
                        return true;
                    }
                }
                key.Close();
            }

            // The search is only reached when the first list had no match or could not be opened.
            regKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

            key = Registry.LocalMachine.OpenSubKey(regKey);

            if (key != null)
            {
                foreach (string s in key.GetSubKeyNames().Select(keyName => key.OpenSubKey(keyName)).Select(subkey => { using (subkey) return subkey.GetValue("DisplayName") as string; }))
                {
                    displayName = s;

                    if (displayName != null && displayName.Contains(c_name))
                    {
                        key.Close();
                        return true;
                    }
                }
                key.Close();
            }
            return false;

        }

        private bool isAllowedThroughFirewall(string Appname)
        {
            // A new firewall policy COM object is created through its ProgID on every call. The
            // object is not cached.
            INetFwPolicy2 firewallPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            foreach (INetFwRule r in firewallPolicy.Rules)
            {
                // The rule name must match exactly and case-sensitively. Only rule names are
                // compared, not the program path or direction.
                if (r.Name == Appname)
                    return true;
            }
            return false;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a subscriber that detaches between the
            // null check and the call cannot cause a call on null.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
