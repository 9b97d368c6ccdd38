using FenroTor.Data.Modules;
using FenroTor.Views;
using System.Configuration;
using System.IO;
using System.Windows;

namespace FenroTor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs p_StartupEventArgs)
        {
            // Runs before the Loader window opens, so the window reads the carried-over values.
            UpgradeSettingsIfNeeded();

            base.OnStartup(p_StartupEventArgs);
            Loader loaderWindow = new Loader();
            loaderWindow.Show();
        }

        /// <summary>
        /// Carries settings over from the previous release. Without this every release build
        /// writes into a fresh user.config because its version is part of the folder name.
        /// </summary>
        private static void UpgradeSettingsIfNeeded()
        {
            if (!FenroTor.Properties.Settings.Default.UpgradeRequired)
            {
                return;
            }

            try
            {
                string configPath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;

                // Upgrade runs only when this build has no user.config yet. An existing file
                // already holds this version's settings, and Upgrade would overwrite them.
                if (!File.Exists(configPath))
                {
                    FenroTor.Properties.Settings.Default.Upgrade();
                }

                // The flag is cleared and saved in both cases, so later starts return early.
                FenroTor.Properties.Settings.Default.UpgradeRequired = false;
                FenroTor.Properties.Settings.Default.Save();
            }
            catch (System.Exception e)
            {
                // Startup continues. If the cleared flag was not saved, the next start tries
                // again.
                Logger.Instance.Log(new LogMessage(LogTypes.Error, $"App. Failed to carry settings over from the previous version: {e.Message}", false));
            }
        }

        protected override void OnExit(ExitEventArgs p_ExitEventArgs)
        {
            Logger.Instance.Dispose();

            base.OnExit(p_ExitEventArgs);
        }
    }
}
