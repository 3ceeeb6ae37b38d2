using System.Configuration;

namespace AudioFilter.Properties
{
    /// <summary>
    /// The user's saved settings.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SettingsUpgraded
        {
            get => (bool)this[nameof(SettingsUpgraded)];
            set => this[nameof(SettingsUpgraded)] = value;
        }

        /// <summary>
        /// Base address of the AudioFilter server (credits, payments, newest version).
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("http://localhost:5080/")]
        public string ServerUrl
        {
            get => (string)this[nameof(ServerUrl)];
            set => this[nameof(ServerUrl)] = value;
        }

        /// <summary>
        /// The chosen theme: "Light" or "Dark".
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Light")]
        public string Theme
        {
            get => (string)this[nameof(Theme)];
            set => this[nameof(Theme)] = value;
        }
    }
}
