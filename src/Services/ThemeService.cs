using AudioFilter.Properties;
using System;
using System.Windows;
using System.Windows.Media;

namespace AudioFilter.Services
{
    public enum ThemeMode
    {
        Light,
        Dark
    }

    /// <summary>
    /// Applies the light or dark theme by setting the brushes that the windows use through
    /// DynamicResource, and saves the choice.
    /// </summary>
    public class ThemeService
    {
        public ThemeMode CurrentTheme { get; private set; }

        public ThemeService()
        {
            // An empty or unknown saved value falls back to Light.
            CurrentTheme = Enum.TryParse(Settings.Default.Theme, out ThemeMode saved) ? saved : ThemeMode.Light;
        }

        public void ApplyTheme()
        {
            bool dark = CurrentTheme == ThemeMode.Dark;
            // The brushes are set at application level and replaced rather than changed, so every
            // DynamicResource reference picks up the new brush at once.
            var resources = Application.Current.Resources;
            resources["WindowBackground"] = Brush(dark ? "#1E1E1E" : "#FFFFFF");
            resources["PanelBackground"] = Brush(dark ? "#2D2D30" : "#F3F3F3");
            resources["TextForeground"] = Brush(dark ? "#F1F1F1" : "#1E1E1E");
            resources["BorderBrush"] = Brush(dark ? "#3F3F46" : "#CCCCCC");
        }

        public void SetTheme(ThemeMode mode)
        {
            CurrentTheme = mode;
            ApplyTheme();
            // The choice is saved only after it has been applied, and only through SetTheme;
            // ApplyTheme alone saves nothing.
            Settings.Default.Theme = mode.ToString();
            Settings.Default.Save();
        }

        private static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));
    }
}
