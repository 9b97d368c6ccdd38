/*
 * Holds the launcher's persisted options as typed properties over the ApplicationSettingsBase
 * indexer, keyed by property name, with defaults coming from the attributes. Changes stay in
 * memory and apply to the running app at once; they are written only when Save is called.
 */
using System.Configuration;

namespace FenroTor.Properties
{
    /// <summary>
    /// The launcher's user-scoped settings, kept in user.config between starts.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// The one shared instance goes through Synchronized because it is read both from the UI
        /// and from download code that runs on the thread pool.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get => (bool)this[nameof(UpgradeRequired)];
            set => this[nameof(UpgradeRequired)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool LoggerEnabled
        {
            get => (bool)this[nameof(LoggerEnabled)];
            set => this[nameof(LoggerEnabled)] = value;
        }

        // Milliseconds between two log saves.
        [UserScopedSetting, DefaultSettingValue("60000")]
        public int LoggerSaveInterval
        {
            get => (int)this[nameof(LoggerSaveInterval)];
            set => this[nameof(LoggerSaveInterval)] = value;
        }

        // Empty until a language is chosen; the Loader then takes "ru".
        [UserScopedSetting, DefaultSettingValue("")]
        public string Locale
        {
            get => (string)this[nameof(Locale)];
            set => this[nameof(Locale)] = value;
        }

        // KB/s; 0 means no limit.
        [UserScopedSetting, DefaultSettingValue("0")]
        public int MaxDownloadSpeed
        {
            get => (int)this[nameof(MaxDownloadSpeed)];
            set => this[nameof(MaxDownloadSpeed)] = value;
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ExpansionSettingsJson
        {
            get => (string)this[nameof(ExpansionSettingsJson)];
            set => this[nameof(ExpansionSettingsJson)] = value;
        }

        /// <summary>
        /// DownloadManager reads this only after a .zip has finished downloading.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoExtract
        {
            get => (bool)this[nameof(AutoExtract)];
            set => this[nameof(AutoExtract)] = value;
        }

        /// <summary>
        /// DownloadManager multiplies this by 1000 for the wait between failed attempts, so the
        /// default gives 5000 ms.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("5")]
        public int RetryDelaySeconds
        {
            get => (int)this[nameof(RetryDelaySeconds)];
            set => this[nameof(RetryDelaySeconds)] = value;
        }
    }
}
