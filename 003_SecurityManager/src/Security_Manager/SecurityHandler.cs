using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using NetFwTypeLib;

// this class is what handles setting firewall permissions
namespace Security_Manager
{
    class SecurityHandler
    {
        private Type NetFwMgrType;
        private INetFwMgr mgr; 

        public SecurityHandler()
        {
            NetFwMgrType = Type.GetTypeFromProgID("HNetCfg.FwMgr", false);
            mgr = (INetFwMgr)Activator.CreateInstance(NetFwMgrType);
        }

        public bool AllowFirewall(string AppName, string AppPath, string Description)
        {
            if (Environment.OSVersion.Version.Major == 5)
            {
                MessageBox.Show("This feature is not supported on Windows XP or Windows Server 2003. Support will be added later", "Progeams and Features", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }
            else
            {
                try
                {
                    INetFwRule newRule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                    newRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                    newRule.Description = Description;
                    newRule.ApplicationName = AppPath;
                    newRule.Enabled = true;
                    newRule.InterfaceTypes = "All";
                    newRule.Name = AppName;
                    INetFwPolicy2 firewallpolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                    firewallpolicy.Rules.Add(newRule);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        protected internal object GetInstance(string typeName)
        {
            Type type = null;
            switch (typeName)
            {
                case "INetFwMgr":
                    type = Type.GetTypeFromCLSID(new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}"));
                    return Activator.CreateInstance(type);

                case "INetAuthApp":
                    type = Type.GetTypeFromCLSID(new Guid("{EC9846B3-2762-4A6B-A214-6ACB603462D2}"));
                    return Activator.CreateInstance(type);

                case "INetOpenPort":
                    type = Type.GetTypeFromCLSID(new Guid("{0CA545C6-37AD-4A6C-BF92-9F7610067EF5}"));
                    return Activator.CreateInstance(type);

                default:
                    return null;
            }
        }

        public bool isAllowedThroughFirewall(string Appname)
        {
            INetFwPolicy2 firewallpolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            foreach (INetFwRule rule in firewallpolicy.Rules)
            {
                if (rule.Name == Appname)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
