/*
 * Splash window that runs the launcher's startup sequence once it is shown, updating its status
 * text at each step. The order is fixed. It checks for a single instance, then starts the logger,
 * then loads localization, which must come before the localized status texts that follow. Next
 * come the launcher update check and the news prefetch, and finally it opens MainWindow and closes
 * itself. The update check may download an updater archive, unpack it beside the launcher, start
 * it and shut down, which skips the remaining steps. Any exception escaping a step is logged and
 * ends the application.
 */
using FenroTor.Data.Classes;
using FenroTor.Data.Modules;
using FenroTor.Properties;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace FenroTor.Views
{
    public partial class Loader : Window
    {
        /// <summary>
        /// Folder of the running launcher executable; the updater archive is unpacked and started
        /// here.
        /// </summary>
        private static readonly string _updaterDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        private const string _updaterUrl = "https://cdn.teltatro.example/launcher/DUpdater.zip";
        // Set once the updater runs and shutdown is asked for, so the start goes no further.
        private bool _updaterLaunched;

        public Loader()
        {
            InitializeComponent();
            LoaderText.Text = "Loading...";
            // Work waits until the window is loaded so the status text is visible; InitializeAsync
            // catches its own exceptions because nothing awaits this handler.
            Loaded += async (p_Sender, p_RoutedEventArgs) => await InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            try
            {
                // Returns before the logger starts, so a second instance writes no log.
                if (IsAlreadyRunning())
                    return;

                InitializeLogger();
                await InitializeLocalizationAsync();
                await CheckForUpdatesAsync();
                // Shutdown only asks the dispatcher to stop and this method keeps running, so
                // without this check it would still fetch news and open MainWindow.
                if (_updaterLaunched)
                    return;
                await InitializeNews();
                StartMainWindow();
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, $"Init failed: {ex}"));
                Application.Current.Shutdown();
            }
        }

        private void InitializeLogger()
        {
            SetStep("Initializing logger...");
            if (Settings.Default.LoggerEnabled)
            {
                Logger.Instance.ClearLog();
                // A non-positive interval setting falls back to 60000; e.g. 0 gives 60000, while
                // 30000 stays 30000.
                Logger.Instance.StartAutoSave(Settings.Default.LoggerSaveInterval > 0 ? Settings.Default.LoggerSaveInterval : 60000);
            }
        }

        private async Task InitializeLocalizationAsync()
        {
            SetStep("Initializing localization...");
            // Locales load on a worker thread so the splash stays responsive; an empty saved
            // locale falls back to "ru".
            await Task.Run(() =>
            {
                Localization.LoadLocales();
                Localization.SetLocale(string.IsNullOrEmpty(Settings.Default.Locale) ? "ru" : Settings.Default.Locale);
            });
        }

        private async Task CheckForUpdatesAsync()
        {
            SetStep(Localization.GetLocalizedStr("LoaderVersionCheck"));

            await CacheManager.Instance.FetchLauncherVersionAsync();

            // A missing or empty remote version skips the update quietly, and startup continues.
            if (!CacheManager.Instance.IsVersionLoaded ||
                CacheManager.Instance.LauncherVersion == null)
                return;

            var l_RemoteVersion = CacheManager.Instance.LauncherVersion.Version;
            if (string.IsNullOrEmpty(l_RemoteVersion))
                return;

            // The prompt appears only when VersionManager reports the remote version as newer than
            // the running one.
            if (!VersionManager.Instance.IsNewerVersion(l_RemoteVersion))
                return;

            var l_CurrentVersion = VersionManager.Instance.GetCurrentVersionString();
            Logger.Instance.Log(new LogMessage(LogTypes.Log, "Loader. Update available!"));
            var l_Body = string.Format(Localization.GetLocalizedStr("LoaderUpdateAvailable"), l_CurrentVersion, l_RemoteVersion);
            var l_Answer = MsgBox.Show(Localization.GetLocalizedStr("LoaderUpdateTitle"), l_Body, MessageBoxButton.YesNo);

            // Any answer but Yes, including closing the dialog (Result None), continues normal
            // startup.
            if (l_Answer != MessageBoxResult.Yes)
                return;

            await DownloadAndLaunchUpdaterAsync();
        }

        private async Task DownloadAndLaunchUpdaterAsync()
        {
            SetStep(Localization.GetLocalizedStr("LoaderUpdating"));

            // A GUID in the file name keeps separate downloads from colliding in the shared temp
            // folder.
            var l_TempZip = Path.Combine(Path.GetTempPath(), $"DUpdater_{Guid.NewGuid():N}.zip");

            try
            {
                // Uses its own client with a 5-minute timeout instead of CacheManager's 10-second
                // one; the client is disposed after the download.
                using (var l_Client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
                {
                    var l_Bytes = await l_Client.GetByteArrayAsync(_updaterUrl);
                    File.WriteAllBytes(l_TempZip, l_Bytes);
                }

                Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"Loader. Updater downloaded: {l_TempZip}"));

                using (var l_Archive = ZipFile.OpenRead(l_TempZip))
                {
                    // Every archive entry is passed to DownloadManager.ExtractEntry with the
                    // launcher folder as the target.
                    foreach (var l_Entry in l_Archive.Entries)
                        DownloadManager.ExtractEntry(l_Entry, _updaterDir);
                }

                Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"Loader. Updater extracted to: {_updaterDir}"));

                var l_UpdaterExe = Path.Combine(_updaterDir, "DUpdater.exe");
                // If the archive did not produce the executable, the flag stays false and startup
                // carries on with the current version.
                if (!File.Exists(l_UpdaterExe))
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Error, $"Loader. DUpdater.exe not found in {_updaterDir}", false));
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = l_UpdaterExe,
                    WorkingDirectory = _updaterDir
                });

                // Drops the cached version, so the next start fetches it again instead of reusing
                // the pre-update value.
                CacheManager.Instance.ClearCache();

                Logger.Instance.Log(new LogMessage(LogTypes.Log, "Loader. Updater launched, shutting down."));
                _updaterLaunched = true;
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // A failed download, a bad archive or a start error is logged, and startup
                // continues as if the update were declined.
                Logger.Instance.Log(new LogMessage(LogTypes.Error, $"Loader. Updater failed: {ex.Message}", false));
            }
            finally
            {
                // The temp archive is removed on every path, and a failed delete is ignored.
                if (File.Exists(l_TempZip))
                    try { File.Delete(l_TempZip); } catch { }
            }
        }

        private async Task InitializeNews()
        {
            SetStep(Localization.GetLocalizedStr("LoaderCacheInitStr"));
            await CacheManager.Instance.FetchNewsAsync();
        }

        private void StartMainWindow()
        {
            SetStep(Localization.GetLocalizedStr("LoaderStartingStr"));
            var l_MainWindow = new MainWindow();
            // Hands the application's main-window role from the splash to the new window before
            // the splash closes.
            Application.Current.MainWindow = l_MainWindow;
            l_MainWindow.Show();
            Close();
        }

        private void SetStep(string p_Text)
        {
            LoaderText.Text = p_Text;
        }

        private bool IsAlreadyRunning()
        {
            // The current process counts itself, so more than one match means another process with
            // the same executable name is running; e.g. 2 matches trigger shutdown.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Length > 1)
            {
                Application.Current.Shutdown();
                return true;
            }
            return false;
        }
    }
}
