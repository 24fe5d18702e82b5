using System.Configuration;

namespace CefSharpScraper.Properties
{
    /// <summary>
    /// The program's settings; application settings can be changed in the program's .config file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The activation server; the shipped value is the license-server stand-in on this machine.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("http://127.0.0.1:8765/activate/")]
        public string ActivatorURL => (string)this[nameof(ActivatorURL)];

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SkipNewDatabaseMessage
        {
            get => (bool)this[nameof(SkipNewDatabaseMessage)];
            set => this[nameof(SkipNewDatabaseMessage)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SkipSaveAsMessage
        {
            get => (bool)this[nameof(SkipSaveAsMessage)];
            set => this[nameof(SkipSaveAsMessage)] = value;
        }

        /// <summary>The projects opened last, newest first.</summary>
        [UserScopedSetting]
        public System.Collections.Specialized.StringCollection RecentFiles
        {
            get => (System.Collections.Specialized.StringCollection)this[nameof(RecentFiles)];
            set => this[nameof(RecentFiles)] = value;
        }
    }
}
