using System;
using System.Windows;
using AudioFilter.Services;
using AudioFilter.Properties;

namespace AudioFilter
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (!Settings.Default.SettingsUpgraded)
            {
                try
                {
                    // Carry settings over from an earlier version of the app
                    Settings.Default.Upgrade();
                    Settings.Default.SettingsUpgraded = true;
                    Settings.Default.Save();
                }
                catch { /* Not critical */ }
            }

            // Create the shared services before the main window is shown
            var themeService = new ThemeService();
            themeService.ApplyTheme();

            var creditService = new CreditService();

            Current.Resources["ThemeService"] = themeService;
            Current.Resources["CreditService"] = creditService;

            // Check the version in the background shortly after the main window is ready
            EventHandler? onActivated = null;
            onActivated = async (_, _) =>
            {
                Current.Activated -= onActivated;
                await VersionChecker.CheckAndEnforceAsync();
            };
            Current.Activated += onActivated;
        }
    }
}
