using System;
using System.Linq;
using System.Windows;
using WPFLocalizeExtension.Extensions;

namespace Service_Manager
{
    class Utils
    {
        //Method To allow the usage of translation file for this strings
        public static string GetUIString(string key)
        {
            // This method adds no fallback, so the result is whatever LocExtension resolves for
            // the key.
            string retValue;
            var le = new LocExtension(String.Join(":", new string[] { "DSM Control Panel", "Strings", key })); // Assembly-Name:ResW-File-Name:Resource-Key)
            le.ResolveLocalizedValue(out retValue);
            return retValue;
        }
    }
}
