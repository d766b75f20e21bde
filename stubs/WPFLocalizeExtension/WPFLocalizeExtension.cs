// Stand-in for the WPFLocalizeExtension package, which is not served here. It holds only the members
// the control panel calls: LocalizeDictionary.Instance.Culture, and LocExtension, which resolves a
// key "Assembly:Dictionary:Key" from the named assembly's embedded "Dictionary" resources for that
// culture.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();

        public CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;
    }
}

namespace WPFLocalizeExtension.Extensions
{
    using WPFLocalizeExtension.Engine;

    public class LocExtension
    {
        private readonly string key;

        public LocExtension(string key)
        {
            this.key = key;
        }

        /// <summary>Gives the key's text, or null when it can't be found; returns whether it was.</summary>
        public bool ResolveLocalizedValue(out string value)
        {
            string[] parts = key.Split(':');
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == parts[0])
                ?? Assembly.Load(parts[0]);
            string resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n == parts[1] + ".resources" || n.EndsWith("." + parts[1] + ".resources"));
            value = resource == null
                ? null
                : new ResourceManager(resource.Substring(0, resource.Length - ".resources".Length), assembly)
                    .GetString(parts[2], LocalizeDictionary.Instance.Culture);
            return value != null;
        }
    }
}
