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
                    // Migrar configuraciones de versiones anteriores al directorio persistente
                    Settings.Default.Upgrade();
                    Settings.Default.SettingsUpgraded = true;
                    Settings.Default.Save();
                }
                catch { /* No críticos */ }
            }

            // Inicializar servicios transversales antes de mostrar la ventana principal
            var themeService = new ThemeService();
            themeService.ApplyTheme();

            var creditService = new CreditService();

            Current.Resources["ThemeService"] = themeService;
            Current.Resources["CreditService"] = creditService;

            // Verificar versión en segundo plano poco después de que la ventana principal esté lista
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
