using AudioFilter.Properties;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace AudioFilter.Services
{
    /// <summary>
    /// Compares the installed version with the newest one that the AudioFilter server names, and
    /// requires the update when the server's is newer.
    /// </summary>
    public static class VersionChecker
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        public static string InstalledVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

        /// <summary>
        /// True when the installed version is the newest; false when an update is required (the
        /// user is told and taken to the download) or when the server gives no answer.
        /// </summary>
        public static async Task<bool> CheckAndEnforceAsync()
        {
            Version newest;
            try
            {
                var answer = await Http.GetFromJsonAsync<JsonElement>(new Uri(new Uri(Settings.Default.ServerUrl), "api/version"));
                newest = Version.Parse(answer.GetProperty("version").GetString() ?? "");
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                           or System.Collections.Generic.KeyNotFoundException or FormatException or ArgumentException)
            {
                return false;
            }

            if (newest <= Version.Parse(InstalledVersion)) return true;

            MessageBox.Show(
                $"A new version of AudioFilter ({newest}) is available. An update is required to keep using the program.\n\nThe download will open now.",
                "Update Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            ((MainWindow)Application.Current.MainWindow).NavigateToSettingsTab(startDownload: true);
            return false;
        }
    }
}
