/*
 * Sets the localization culture before the application starts up. The saved DefaultLanguage
 * setting is used as a culture name, and the value "-1" selects English instead. The culture is
 * assigned before base.OnStartup runs, so handlers of the Startup event already see it.
 */
namespace Service_Manager
{
    #region Using Directives

    using System.Windows;
    using Service_Manager.Properties;

    #endregion

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            

            if (AppSettings.Default.DefaultLanguage.Equals("-1"))
            {
                WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture = System.Globalization.CultureInfo.GetCultureInfo(
                "en");
            }
            else
            {
                WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture = System.Globalization.CultureInfo.GetCultureInfo(
                    AppSettings.Default.DefaultLanguage);
            }

            base.OnStartup(e);
        }
    }
}
