/*
 * Keeps per-expansion settings keyed by expansion key and acts on them: choosing a game folder,
 * starting a download, launching, tracking running clients, verifying, clearing the cache and
 * deleting a client. A single lazily created instance loads the settings from the application's
 * saved JSON string, upgrades old entries and drops half-configured downloads before any caller
 * gets it. Every change is made on the shared settings objects and then written back whole through
 * SaveSettings. Downloads and checks go to DownloadManager, TorrentDownloadManager or
 * CdnDownloadManager, picked by the Source stored for the expansion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using FenroTor.Models;
using FenroTor.Properties;
using FenroTor.Views;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;

namespace FenroTor.Data.Modules
{
    /// <summary>
    /// Per-expansion settings storage and operations:
    /// folder selection, launching, locale, cache, verification.
    /// </summary>
    internal class ExpansionWorker
    {
        /// <summary>
        /// Lazy builds the instance on first access to Instance, so the loading, migration and
        /// cleanup in the constructor run once and before any other member is used.
        /// </summary>
        private static readonly Lazy<ExpansionWorker> _instance = new Lazy<ExpansionWorker>(() => { return new ExpansionWorker(); });
        public static ExpansionWorker Instance { get { return _instance.Value; } }

        /// <summary>
        /// Not readonly because LoadSettings swaps in the dictionary read from JSON; GetSettings
        /// hands out the stored objects themselves, so callers that change them must call
        /// SaveSettings to persist the change.
        /// </summary>
        private static ConcurrentDictionary<string, ExpansionSettings> _settings = new ConcurrentDictionary<string, ExpansionSettings>();

        /// <summary>Client processes started by this launcher, per expansion.</summary>
        private static readonly ConcurrentDictionary<string, Process> _running = new ConcurrentDictionary<string, Process>();


        /// <summary>
        /// The order matters: migration and orphan cleanup both walk the dictionary that
        /// LoadSettings fills, and each saves only if it changed an entry.
        /// </summary>
        private ExpansionWorker()
        {
            this.LoadSettings();
            this.MigrateLegacySettings();
            this.DropOrphanedDownloads();
        }

        /// <summary>
        /// Clears the install source state of downloads that have no game folder,
        /// so the user can pick the game folder again.
        /// </summary>
        private void DropOrphanedDownloads()
        {
            // Tracks whether any entry was reset, so settings are written at most once and not at
            // all when nothing changed.
            bool l_Changed = false;

            foreach (KeyValuePair<string, ExpansionSettings> l_Pair in _settings)
            {
                ExpansionSettings l_Settings = l_Pair.Value;

                // An entry that still has a game folder is a real install or a download in
                // progress, which HasPendingDownload reports, so it is kept.
                if (!string.IsNullOrEmpty(l_Settings.GameFolder))
                    continue;

                // An entry with no folder and no download URL has nothing to drop; only
                // URL-without-folder entries are reset.
                if (string.IsNullOrEmpty(l_Settings.TorrentUrl) && string.IsNullOrEmpty(l_Settings.CdnUrl))
                    continue;

                ForgetInstall(l_Settings);
                l_Changed = true;
                Logger.Instance.Log(new LogMessage(LogTypes.Log, "ExpansionWorker. Dropped a download without a folder for " + l_Pair.Key + ".", true));
            }

            if (l_Changed)
                this.SaveSettings();
        }

        /// <summary>Resets everything tied to a specific install source.</summary>
        private static void ForgetInstall(ExpansionSettings p_Settings)
        {
            // Locale is left untouched, so a chosen language survives re-installing or deleting
            // the client.
            p_Settings.GameFolder = string.Empty;
            p_Settings.LaunchExe = string.Empty;

            p_Settings.TorrentUrl = string.Empty;
            p_Settings.TorrentSavePath = string.Empty;
            p_Settings.VerifyTorrentUrl = string.Empty;

            p_Settings.CdnUrl = string.Empty;

            p_Settings.Source = ClientSource.None;
        }

        /// <summary>Does a previous install still have a started-but-incomplete download?</summary>
        public bool HasPendingDownload(string p_ExpansionKey)
        {
            // GetSettings adds an empty entry for an unknown key, so this returns false rather
            // than failing for expansions never configured.
            ExpansionSettings l_Settings = this.GetSettings(p_ExpansionKey);
            return (!string.IsNullOrEmpty(l_Settings.TorrentUrl) || !string.IsNullOrEmpty(l_Settings.CdnUrl))
                && !string.IsNullOrEmpty(l_Settings.GameFolder);
        }

        /// <summary>
        /// Settings saved before <see cref="ClientSource"/> existed carry a .torrent
        /// link in TorrentSavePath and nothing in Source; give them a proper Source once.
        /// </summary>
        private void MigrateLegacySettings()
        {
            // Runs only on entries with no Source and a non-empty TorrentSavePath, and only when
            // the registry's full-client URL ends in .torrent; entries that fail any test are left
            // as they are.
            bool l_Changed = false;

            foreach (KeyValuePair<string, ExpansionSettings> l_Pair in _settings)
            {
                ExpansionSettings l_Settings = l_Pair.Value;

                if (l_Settings.Source != ClientSource.None || string.IsNullOrEmpty(l_Settings.TorrentSavePath))
                    continue;

                ExpansionInfo? l_Info;
                // Keys saved for expansions no longer in the registry are skipped, since there is
                // no URL to verify against.
                if (!ExpansionRegistry.Expansions.TryGetValue(l_Pair.Key, out l_Info))
                    continue;

                if (string.IsNullOrEmpty(l_Info.FullClientUrl) || !l_Info.FullClientUrl.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
                    continue;

                l_Settings.Source = ClientSource.Torrent;
                // The registry URL becomes the verify URL, which lets
                // TorrentDownloadManager.CanVerify accept these old installs.
                l_Settings.VerifyTorrentUrl = l_Info.FullClientUrl;

                l_Changed = true;
                Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. Marked " + l_Pair.Key + " as a torrent install from legacy settings.", true));
            }

            if (l_Changed)
                this.SaveSettings();
        }

        private void LoadSettings()
        {
            string l_Json = Settings.Default.ExpansionSettingsJson;
            if (!string.IsNullOrEmpty(l_Json))
            {
                // A JSON value of "null" deserializes to null, so the fallback keeps _settings
                // non-null; a parse error also starts from an empty dictionary and only logs a
                // warning.
                try { _settings = JsonConvert.DeserializeObject<ConcurrentDictionary<string, ExpansionSettings>>(l_Json) ?? new ConcurrentDictionary<string, ExpansionSettings>(); }
                catch (Exception ex) { Logger.Instance.Log(new LogMessage(LogTypes.Warning, "ExpansionWorker. Failed to load settings: " + ex.Message)); _settings = new ConcurrentDictionary<string, ExpansionSettings>(); }
            }
        }

        public void SaveSettings()
        {
            try
            {
                // The whole dictionary is serialized each time, so one save persists changes made
                // to any expansion's settings object.
                Settings.Default.ExpansionSettingsJson = JsonConvert.SerializeObject(_settings);
                Settings.Default.Save();
            }
            catch (Exception ex)
            {
                // Save failures are only logged; the in-memory settings stay changed and are
                // written again by the next successful save.
                Logger.Instance.Log(new LogMessage(LogTypes.Error, "ExpansionWorker. Failed to save settings: " + ex.Message));
            }
        }

        /// <summary>
        /// Returns the stored object, adding an empty one on first use, so two calls for one key
        /// give the same instance.
        /// </summary>
        public ExpansionSettings GetSettings(string p_ExpansionKey)
        {
            return _settings.GetOrAdd(p_ExpansionKey, _ => new ExpansionSettings());
        }

        /// <summary>
        /// Either adopts an existing client in the chosen folder or, when no known exe is there,
        /// offers to download one into it. Nothing is chosen while any download manager is busy or
        /// while this expansion already has a pending download, so one install cannot overwrite
        /// another in progress.
        /// </summary>
        public void SelectFolder(string p_ExpansionKey, ExpansionInfo p_Info, Window? p_Owner = null)
        {
            if (DownloadManager.Instance.IsDownloading || TorrentDownloadManager.Instance.IsDownloading || CdnDownloadManager.Instance.IsDownloading)
            {
                MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleClient"), Localization.GetLocalizedStr("MsgBoxVerifyBusy"), MessageBoxButton.OK, p_Owner);
                return;
            }

            ExpansionSettings l_Settings = this.GetSettings(p_ExpansionKey);

            if (this.HasPendingDownload(p_ExpansionKey))
            {
                MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleClient"), string.Format(Localization.GetLocalizedStr("MsgBoxDownloadPending"), l_Settings.GameFolder), MessageBoxButton.OK, p_Owner);
                return;
            }

            VistaFolderBrowserDialog l_Dialog = new VistaFolderBrowserDialog { Description = "Select game folder for " + p_Info.Title, UseDescriptionForTitle = true };
            if (l_Dialog.ShowDialog() != true)
                return;

            string l_Folder = l_Dialog.SelectedPath;
            // True when the user chose the folder the current install already uses, either as game
            // folder or as torrent save folder; in that case a torrent or CDN source is kept, so
            // CheckClient can still verify it.
            bool l_FolderClaims = IsSamePath(l_Folder, l_Settings.GameFolder) || IsSamePath(l_Folder, l_Settings.TorrentSavePath);

            // Only exes listed for the expansion and actually present in the folder count; one
            // match is taken without asking, several open the picker.
            string[] l_AvailableExes = p_Info.AvailableExes.Where(p_Exe => File.Exists(Path.Combine(l_Folder, p_Exe))).ToArray();
            if (l_AvailableExes.Length > 0)
            {
                string? l_ExeName = l_AvailableExes.Length == 1 ? l_AvailableExes[0] : this.PickExe(l_AvailableExes, p_Info, p_Owner);
                if (l_ExeName == null)
                    return;

                l_Settings = this.GetSettings(p_ExpansionKey);
                l_Settings.GameFolder = l_Folder;
                l_Settings.LaunchExe = l_ExeName;

                // Any other folder, or a source that cannot be verified, resets the download
                // state, so a user-supplied client is treated as a plain install with Source None.
                if (!l_FolderClaims || (l_Settings.Source != ClientSource.Torrent && l_Settings.Source != ClientSource.Cdn))
                {
                    l_Settings.Source = ClientSource.None;
                    l_Settings.TorrentUrl = string.Empty;
                    l_Settings.TorrentSavePath = string.Empty;
                    l_Settings.VerifyTorrentUrl = string.Empty;
                    l_Settings.CdnUrl = string.Empty;
                }

                this.SaveSettings();
                Logger.Instance.Log(new LogMessage(LogTypes.Debug, string.Format("ExpansionWorker. Folder set: {0}, exe: {1}, source: {2}", l_Folder, l_ExeName, l_Settings.Source), true));
                return;
            }

            // From here no known exe was found, so the folder is treated as a download target.
            string? l_DownloadUrl = p_Info.FullClientUrl;
            bool l_HasFull = !string.IsNullOrEmpty(p_Info.FullClientUrl);
            // CDN install needs both the CDN URL and the minimal client URL; the full client needs
            // only FullClientUrl.
            bool l_HasCdn = !string.IsNullOrEmpty(p_Info.CdnUrl) && !string.IsNullOrEmpty(p_Info.MinClientUrl);

            bool l_UseCdn;
            if (l_HasCdn && l_HasFull)
            {
                MessageBoxResult l_Answer = MsgBox.Show(
                    Localization.GetLocalizedStr("MsgBoxTitleClient"),
                    Localization.GetLocalizedStr("MsgBoxClientNotFound"),
                    new string[] { Localization.GetLocalizedStr("AnswerCdn"), Localization.GetLocalizedStr("AnswerFull") },
                    p_Owner);

                // None means the two-choice dialog was closed without an answer; OK is taken as
                // the CDN answer and any other result as the full client.
                if (l_Answer == MessageBoxResult.None)
                    return;

                l_UseCdn = l_Answer == MessageBoxResult.OK;
            }
            else if (l_HasCdn || l_HasFull)
            {
                string l_Key = l_HasCdn ? "MsgBoxClientNotFoundCdnOnly" : "MsgBoxClientNotFoundFullOnly";
                if (MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleClient"), Localization.GetLocalizedStr(l_Key), MessageBoxButton.YesNo, p_Owner) != MessageBoxResult.Yes)
                    return;

                // With one source available the Yes/No answer only confirms it, so l_UseCdn
                // follows whichever source exists.
                l_UseCdn = l_HasCdn;
            }
            else
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "ExpansionWorker. No download URLs configured for this expansion.", false));
                return;
            }

            string l_InstallFolder;
            string l_TorrentSavePath = string.Empty;

            // The full client goes under a folder named after the expansion while the torrent
            // saves into the chosen folder; for example D:\Games with title T gives game folder
            // D:\Games\T and save path D:\Games.
            if (!l_UseCdn)
            {
                l_InstallFolder = Path.Combine(l_Folder, p_Info.Title);
                l_TorrentSavePath = l_Folder;
            }
            else
            {
                // Null means creating the subfolder failed and the user was already told, so the
                // install is abandoned with settings unchanged.
                string? l_Resolved = this.ResolveInstallFolder(l_Folder, p_Info.Title, p_Owner);
                if (l_Resolved == null)
                    return;

                l_InstallFolder = l_Resolved;
            }

            ExpansionSettings l_InstallSettings = this.GetSettings(p_ExpansionKey);
            // Clears every trace of an earlier source before the new one is recorded, then saves,
            // so the folder is persisted even if the download start below fails.
            ForgetInstall(l_InstallSettings);

            l_InstallSettings.GameFolder = l_InstallFolder;
            l_InstallSettings.TorrentSavePath = l_TorrentSavePath;
            l_InstallSettings.LaunchExe = p_Info.DefaultExe;
            this.SaveSettings();

            Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. Install folder set: " + l_InstallFolder + ", download URL: " + (l_UseCdn ? p_Info.CdnUrl : l_DownloadUrl), true));

            // Source and URL are saved before the download starts, which lets the constructor's
            // orphan check and HasPendingDownload see this install if the launcher closes
            // mid-download.
            if (l_UseCdn)
            {
                l_InstallSettings.CdnUrl = p_Info.CdnUrl;
                l_InstallSettings.Source = ClientSource.Cdn;
                this.SaveSettings();

                CdnDownloadManager.Instance.StartAsync(p_ExpansionKey);
            }
            else if (l_DownloadUrl!.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase))
            {
                // l_TorrentSavePath is always set on the non-CDN branch, so the fallback to the
                // install folder applies only if the dialog returned an empty path.
                string l_TorrentFolder = string.IsNullOrEmpty(l_TorrentSavePath) ? l_InstallFolder : l_TorrentSavePath;

                l_InstallSettings.TorrentUrl = l_DownloadUrl!;
                l_InstallSettings.VerifyTorrentUrl = l_DownloadUrl!;
                l_InstallSettings.TorrentSavePath = l_TorrentFolder;
                l_InstallSettings.Source = ClientSource.Torrent;
                this.SaveSettings();

                TorrentDownloadManager.Instance.StartAsync(l_DownloadUrl!, l_TorrentFolder, p_ExpansionKey);
            }
            else
            {
                // Any full-client URL that is not a .torrent is handled as an archive, downloaded
                // and extracted straight into the install folder.
                l_InstallSettings.Source = ClientSource.Archive;
                this.SaveSettings();

                DownloadManager.Instance.DownloadAndExtractAsync(l_DownloadUrl!, l_InstallFolder);
            }
        }

        /// <summary>Compares two paths after normalization.</summary>
        private static bool IsSamePath(string p_First, string p_Second)
        {
            // An empty path never matches, so an unset GameFolder or TorrentSavePath cannot make a
            // new folder count as the current install.
            if (string.IsNullOrEmpty(p_First) || string.IsNullOrEmpty(p_Second))
                return false;

            try
            {
                // Full paths with one trailing separator trimmed are compared ignoring case, so
                // "C:\Games\" and "c:\games" are equal; a path GetFullPath rejects makes the
                // result false.
                return string.Equals(
                    Path.GetFullPath(p_First).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(p_Second).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the picker is cancelled, which callers treat as abandoning the whole
        /// operation.
        /// </summary>
        private string? PickExe(string[] p_Exes, ExpansionInfo p_Info, Window? p_Owner)
        {
            ExePickerWindow l_Window = new ExePickerWindow(p_Exes, p_Info.DefaultExe, p_Info.Title) { Owner = p_Owner };
            if (l_Window.ShowDialog() != true)
                return null;

            return l_Window.SelectedExe;
        }

        /// <summary>Picking a folder with stuff in it is most likely by mistake, so just make a sub-folder if thats the case</summary>
        private string? ResolveInstallFolder(string p_Folder, string p_ExpansionTitle, Window? p_Owner)
        {
            // Used only for CDN installs: an empty folder is used as it is, while one with any
            // file or subfolder gets a subfolder named after the expansion title.
            if (!Directory.EnumerateFileSystemEntries(p_Folder).Any())
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. Install folder is empty, using as-is: " + p_Folder, true));
                return p_Folder;
            }

            string l_SubFolder = Path.Combine(p_Folder, p_ExpansionTitle);
            Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. Folder is not empty, creating subfolder: " + l_SubFolder, true));

            try
            {
                // CreateDirectory does not fail when the subfolder already exists, so picking the
                // same non-empty folder twice reuses the same subfolder.
                Directory.CreateDirectory(l_SubFolder);
                return l_SubFolder;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, "ExpansionWorker. Failed to create subfolder: " + ex.Message, false));
                MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleError"), Localization.GetLocalizedStr("MsgBoxSubfolderError") + "\n" + l_SubFolder + "\n\n" + ex.Message, MessageBoxButton.OK, p_Owner);
                return null;
            }
        }

        /// <summary>
        /// True only when both folder and exe are set and the exe file exists at their combined
        /// path right now.
        /// </summary>
        public bool CanLaunch(string p_ExpansionKey)
        {
            ExpansionSettings l_Settings = this.GetSettings(p_ExpansionKey);
            if (string.IsNullOrEmpty(l_Settings.GameFolder) || string.IsNullOrEmpty(l_Settings.LaunchExe))
                return false;

            return File.Exists(Path.Combine(l_Settings.GameFolder, l_Settings.LaunchExe));
        }

        public void Launch(string p_ExpansionKey)
        {
            ExpansionSettings l_Settings = this.GetSettings(p_ExpansionKey);
            if (string.IsNullOrEmpty(l_Settings.GameFolder) || string.IsNullOrEmpty(l_Settings.LaunchExe))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "ExpansionWorker. Launch failed — folder or exe not set for " + p_ExpansionKey + ".", false));
                return;
            }

            string l_FullPath = Path.Combine(l_Settings.GameFolder, l_Settings.LaunchExe);
            if (!File.Exists(l_FullPath))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "ExpansionWorker. Exe not found: " + l_FullPath, false));
                return;
            }

            // The client configuration is written with the stored locale before every start, so a
            // locale changed while the client was missing still takes effect.
            ClientConfig.Apply(l_Settings.GameFolder, l_Settings.Locale);

            try
            {
                // The working directory is set to the game folder so the client resolves its
                // relative files there rather than from the launcher's directory.
                Process? l_Process = Process.Start(new ProcessStartInfo { FileName = l_FullPath, WorkingDirectory = l_Settings.GameFolder });
                if (l_Process != null)
                {
                    // Exited is raised only when EnableRaisingEvents is true, which the cleanup
                    // handler below needs.
                    l_Process.EnableRaisingEvents = true;
                    // The handler drops only this launch's own entry, so a later launch stays
                    // tracked, and disposes this process even when a later launch replaced it.
                    l_Process.Exited += (p_Sender, p_EventArgs) =>
                    {
                        ((ICollection<KeyValuePair<string, Process>>)_running).Remove(new KeyValuePair<string, Process>(p_ExpansionKey, l_Process));
                        l_Process.Dispose();
                    };
                    // Replaces any earlier entry for this key; the earlier process stays disposed
                    // only through its own Exited handler.
                    _running[p_ExpansionKey] = l_Process;
                }

                Logger.Instance.Log(new LogMessage(LogTypes.Log, "ExpansionWorker. Launched: " + l_FullPath, true));
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, "ExpansionWorker. Launch error: " + ex.Message, false));
            }
        }

        /// <summary>
        /// A tracked process that is still alive answers at once; otherwise the entry is dropped
        /// and the check falls back to scanning running processes, which also finds clients started
        /// outside this launcher.
        /// </summary>
        public bool IsRunning(string p_ExpansionKey)
        {
            if (_running.TryGetValue(p_ExpansionKey, out Process? l_Process))
            {
                try
                {
                    // HasExited can throw for a process that can no longer be queried; the empty
                    // catch treats that the same as having exited.
                    if (!l_Process.HasExited)
                        return true;
                }
                catch (Exception) { }

                this.Forget(p_ExpansionKey);
            }

            return IsExeRunning(this.GetSettings(p_ExpansionKey));
        }

        /// <summary>
        /// Removes and disposes the tracked process; a missing key does nothing.
        /// </summary>
        private void Forget(string p_ExpansionKey)
        {
            if (_running.TryRemove(p_ExpansionKey, out Process? l_Process))
                l_Process.Dispose();
        }

        /// <summary>
        /// Matches processes by exe name without extension and then by full module path, so a
        /// same-named exe from another folder does not count.
        /// </summary>
        private static bool IsExeRunning(ExpansionSettings p_Settings)
        {
            if (string.IsNullOrEmpty(p_Settings.GameFolder) || string.IsNullOrEmpty(p_Settings.LaunchExe))
                return false;

            string l_FullPath = Path.Combine(p_Settings.GameFolder, p_Settings.LaunchExe);
            string l_ProcessName = Path.GetFileNameWithoutExtension(p_Settings.LaunchExe);

            bool l_Found = false;
            foreach (Process l_Process in Process.GetProcessesByName(l_ProcessName))
            {
                try
                {
                    // MainModule can throw for processes that cannot be inspected; those are
                    // skipped rather than counted as a match.
                    if (!l_Found && string.Equals(l_Process.MainModule!.FileName, l_FullPath, StringComparison.OrdinalIgnoreCase))
                        l_Found = true;
                }
                catch (Exception) { }

                // Every process returned by GetProcessesByName is disposed, including those
                // checked after a match was found.
                l_Process.Dispose();
            }

            return l_Found;
        }

        public async Task ClearCacheAsync(string p_ExpansionKey, Window? p_Owner = null)
        {
            string? l_GameFolder = this.GetSettings(p_ExpansionKey).GameFolder;
            if (string.IsNullOrEmpty(l_GameFolder))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "ExpansionWorker. ClearCache — game folder not set.", false));
                return;
            }

            // Only the Cache subfolder of the game folder is removed; a missing one is reported to
            // the user as nothing to clear.
            string l_CachePath = Path.Combine(l_GameFolder, "Cache");

            if (!Directory.Exists(l_CachePath))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. ClearCache — Cache folder not found, nothing to delete.", true));
                MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleCache"), Localization.GetLocalizedStr("MsgBoxCacheEmpty"), MessageBoxButton.OK, p_Owner);
                return;
            }

            try
            {
                // The recursive delete runs on the thread pool so a large cache does not block the
                // window; the message boxes after the await run back on the caller's context.
                await Task.Run(() => { Directory.Delete(l_CachePath, true); });

                Logger.Instance.Log(new LogMessage(LogTypes.Log, "ExpansionWorker. Cache cleared: " + l_CachePath, true));
                MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleCache"), Localization.GetLocalizedStr("MsgBoxCacheCleared"), MessageBoxButton.OK, p_Owner);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, "ExpansionWorker. ClearCache error: " + ex.Message, false));
                MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleError"), string.Format(Localization.GetLocalizedStr("MsgBoxCacheError"), ex.Message), MessageBoxButton.OK, p_Owner);
            }
        }

        /// <summary>
        /// Recreates the vendor folder under CommonApplicationData: it checks write access, deletes
        /// any existing copy and then downloads and extracts the archive into CommonApplicationData
        /// itself. It returns early if the plain DownloadManager is busy.
        /// </summary>
        private async Task Fix114Async(string p_ExpansionKey)
        {
            const string DL_ZIP = "https://cdn.gameserver.example/launcher/Blizzard%20Entertainment.zip";

            string l_ProgramData    = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string l_TargetFolder   = Path.Combine(l_ProgramData, "Blizzard Entertainment");

            Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. Fix114 called for " + p_ExpansionKey + ". Target: " + l_TargetFolder, true));

            if (DownloadManager.Instance.IsDownloading)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "Fix114. Another download is already in progress.", true));
                return;
            }

            // Write access is probed first so the user gets the access message before anything is
            // deleted.
            if (!TryCheckWriteAccess(l_ProgramData))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "Fix114. No write access to " + l_ProgramData + ".", true));
                MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleError"), string.Format(Localization.GetLocalizedStr("Fix114NoAccess"), l_TargetFolder));
                return;
            }

            if (Directory.Exists(l_TargetFolder))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Debug, "Fix114. Deleting " + l_TargetFolder + "...", true));

                try
                {
                    // Each failure kind gets its own message: access denied, a locked file
                    // (IOException) or any other error; all stop before the download.
                    await Task.Run(() => { Directory.Delete(l_TargetFolder, true); });
                    Logger.Instance.Log(new LogMessage(LogTypes.Log, "Fix114. Deleted " + l_TargetFolder + ".", true));
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Error, "Fix114. Access denied while deleting: " + ex.Message, true));
                    MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleError"), string.Format(Localization.GetLocalizedStr("Fix114NoAccess"), l_TargetFolder));
                    return;
                }
                catch (IOException ex)
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Error, "Fix114. File is locked: " + ex.Message, true));
                    MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleError"), Localization.GetLocalizedStr("Fix114FileLocked"));
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Error, "Fix114. Failed to delete folder: " + ex.Message, true));
                    MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleError"), string.Format(Localization.GetLocalizedStr("Fix114DeleteFailed"), ex.Message));
                    return;
                }
            }

            await DownloadManager.Instance.DownloadAndExtractAsync(DL_ZIP, l_ProgramData, "Fix114");
        }

        /// <summary>
        /// Probes writing by creating, then deleting, an empty file with a random GUID name, so it
        /// cannot clash with an existing file; the directory is created first if missing and any
        /// exception means no access.
        /// </summary>
        private static bool TryCheckWriteAccess(string p_Path)
        {
            string l_TestFile = Path.Combine(p_Path, ".fix114_test_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(p_Path);
                File.WriteAllBytes(l_TestFile, Array.Empty<byte>());
                File.Delete(l_TestFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the saved install has been forgotten: either its folder was
        /// already gone or it was deleted after the user confirmed. No folder set, a declined
        /// prompt or a failed delete return false and leave the settings as they were, so the user
        /// can try again.
        /// </summary>
        public async Task<bool> DeleteClientAsync(string p_ExpansionKey, Window? p_Owner = null)
        {
            string? l_Folder = this.GetSettings(p_ExpansionKey).GameFolder;
            if (string.IsNullOrEmpty(l_Folder))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "ExpansionWorker. DeleteClient — game folder not set.", false));
                return false;
            }

            if (!Directory.Exists(l_Folder))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "ExpansionWorker. DeleteClient — folder not found: " + l_Folder, false));
                // A folder that no longer exists is not an error; its settings are cleared without
                // asking.
                ForgetInstall(this.GetSettings(p_ExpansionKey));
                this.SaveSettings();
                return true;
            }

            if (MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleDelete"), Localization.GetLocalizedStr("MsgBoxDeleteConfirm") + "\n\n" + l_Folder, MessageBoxButton.YesNo, p_Owner) != MessageBoxResult.Yes)
                return false;

            try
            {
                await Task.Run(() =>
                {
                    // Files are counted before deleting, because afterwards there is nothing left
                    // to measure for the log line.
                    this.CountClientFiles(l_Folder, out int l_FileCount, out double l_SizeGb);

                    Stopwatch l_Watch = Stopwatch.StartNew();
                    Directory.Delete(l_Folder, true);
                    l_Watch.Stop();
                    double l_Seconds = Math.Round(l_Watch.Elapsed.TotalSeconds, 2);

                    Logger.Instance.Log(new LogMessage(LogTypes.Log, string.Format("ExpansionWorker. Client deleted {0} ({1} files, {2} GB, {3}s)", l_Folder, l_FileCount, l_SizeGb, l_Seconds), true));
                });
            }
            catch (Exception ex)
            {
                // After a failed delete the folder is counted again to log how much is left; the
                // settings are kept so the remaining files can still be found.
                string l_Remaining = await Task.Run(() =>
                {
                    this.CountClientFiles(l_Folder, out int l_FileCount, out double l_SizeGb);
                    return string.Format("{0} files ({1} GB)", l_FileCount, l_SizeGb);
                });

                Logger.Instance.Log(new LogMessage(LogTypes.Error, "ExpansionWorker. DeleteClient failed — " + l_Remaining + " remain. Error: " + ex.Message, false));
                return false;
            }

            ForgetInstall(this.GetSettings(p_ExpansionKey));
            this.SaveSettings();
            return true;
        }

        /// <summary>
        /// Walks every file in all subfolders; a missing folder gives zero files and 0 GB.
        /// </summary>
        private void CountClientFiles(string p_Folder, out int p_FileCount, out double p_SizeGb)
        {
            p_FileCount = 0;
            long l_SizeBytes = 0;

            if (Directory.Exists(p_Folder))
            {
                foreach (FileInfo l_File in new DirectoryInfo(p_Folder).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    p_FileCount++;
                    l_SizeBytes += l_File.Length;
                }
            }

            // Bytes are divided by 1024³ and rounded to two places, for example 5,368,709,120
            // bytes gives 5 GB.
            p_SizeGb = Math.Round(l_SizeBytes / (1024.0 * 1024 * 1024), 2);
        }

        /// <summary>
        /// The locale is saved first and then written to the client configuration at once, so the
        /// game picks it up even when it is started without Launch.
        /// </summary>
        public void SetLocale(string p_ExpansionKey, string p_Locale)
        {
            ExpansionSettings l_Settings = this.GetSettings(p_ExpansionKey);
            l_Settings.Locale = p_Locale;
            this.SaveSettings();

            ClientConfig.Apply(l_Settings.GameFolder, p_Locale);
            Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. Locale set to " + p_Locale + " for " + p_ExpansionKey + ".", true));
        }

        public string GetLocale(string p_ExpansionKey)
        {
            return this.GetSettings(p_ExpansionKey).Locale;
        }

        /// <summary>
        /// Dispatches the extra per-expansion buttons; any other flag is only logged as unknown.
        /// </summary>
        public void ExecuteButton(string p_ExpansionKey, ExpansionFlags p_Button, Window? p_Owner = null)
        {
            switch (p_Button)
            {
                case ExpansionFlags.ClearCache: this.ClearCacheAsync(p_ExpansionKey, p_Owner); break;
                case ExpansionFlags.Fix114: this.Fix114Async(p_ExpansionKey); break;
                case ExpansionFlags.CheckClient: this.CheckClient(p_ExpansionKey, p_Owner); break;
                default: Logger.Instance.Log(new LogMessage(LogTypes.Warning, $"ExpansionWorker. Unknown button: {p_Button}", true)); break;
            }
        }

        /// <summary>
        /// Starts a file check of the installed client through the download manager that can verify
        /// it. It refuses when no game folder exists, when any download is running or when the
        /// client itself is running.
        /// </summary>
        public void CheckClient(string p_ExpansionKey, Window? p_Owner = null)
        {
            ExpansionSettings l_Settings = this.GetSettings(p_ExpansionKey);

            if (string.IsNullOrEmpty(l_Settings.GameFolder) || !Directory.Exists(l_Settings.GameFolder))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "ExpansionWorker. CheckClient — game folder not set.", false));
                return;
            }

            if (DownloadManager.Instance.IsDownloading || TorrentDownloadManager.Instance.IsDownloading || CdnDownloadManager.Instance.IsDownloading)
            {
                MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleVerify"), Localization.GetLocalizedStr("MsgBoxVerifyBusy"), MessageBoxButton.OK, p_Owner);
                return;
            }

            if (this.IsRunning(p_ExpansionKey))
            {
                MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleVerify"), Localization.GetLocalizedStr("MsgBoxVerifyClientRunning"), MessageBoxButton.OK, p_Owner);
                return;
            }

            // A CDN check is preferred; a torrent hash check is used only when CDN verification is
            // not possible for these settings.
            if (CdnDownloadManager.CanVerify(l_Settings))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Log, "ExpansionWorker. CheckClient — starting CDN check for " + p_ExpansionKey + ".", true));
                CdnDownloadManager.Instance.VerifyAsync(p_ExpansionKey);
            }
            else if (TorrentDownloadManager.CanVerify(l_Settings))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Log, "ExpansionWorker. CheckClient — starting hash check for " + p_ExpansionKey + ".", true));
                TorrentDownloadManager.Instance.VerifyAsync(p_ExpansionKey);
            }
            else
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. CheckClient — no torrent to verify against for " + p_ExpansionKey + ".", true));
                MsgBox.Show(Localization.GetLocalizedStr("MsgBoxTitleVerify"), Localization.GetLocalizedStr("MsgBoxVerifyUnavailable"), MessageBoxButton.OK, p_Owner);
            }
        }

        /// <summary>
        /// Run after a download finishes, to find which known exe it produced and store it as the
        /// launch exe.
        /// </summary>
        public void PickExeAfterDownload(string p_ExpansionKey, ExpansionInfo p_Info, Window? p_Owner = null)
        {
            ExpansionSettings l_Settings = this.GetSettings(p_ExpansionKey);
            string? l_Folder = l_Settings.GameFolder;
            if (string.IsNullOrEmpty(l_Folder) || !Directory.Exists(l_Folder))
                return;

            string[] l_AvailableExes = p_Info.AvailableExes.Where(p_Exe => File.Exists(Path.Combine(l_Folder, p_Exe))).ToArray();

            // The client may have been extracted into a doubled folder (common for cdn zips), if so, look one level deeper:
            if (l_AvailableExes.Length == 0)
            {
                // Only the first subfolder holding any known exe is taken, and GameFolder is moved
                // to it; this change is persisted by the save below or by any later SaveSettings,
                // even if the picker is cancelled.
                foreach (string l_SubDir in Directory.GetDirectories(l_Folder))
                {
                    string[] l_SubExes = p_Info.AvailableExes.Where(p_Exe => File.Exists(Path.Combine(l_SubDir, p_Exe))).ToArray();
                    if (l_SubExes.Length != 0)
                    {
                        l_Folder = l_SubDir;
                        l_Settings.GameFolder = l_SubDir;
                        l_AvailableExes = l_SubExes;
                        Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. Exes found in subfolder after download: " + l_SubDir, true));
                        break;
                    }
                }

                if (l_AvailableExes.Length == 0)
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, "ExpansionWorker. No known exe found in " + l_Settings.GameFolder + " or its subfolders after download.", false));
                    return;
                }
            }

            // As in SelectFolder, one exe is taken directly and several open the picker, where
            // cancelling leaves LaunchExe unchanged.
            string? l_ChosenExe = l_AvailableExes.Length == 1 ? l_AvailableExes[0] : this.PickExe(l_AvailableExes, p_Info, p_Owner);
            if (l_ChosenExe == null)
                return;

            l_Settings.LaunchExe = l_ChosenExe;
            this.SaveSettings();

            Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. Exe set after download: " + l_ChosenExe, true));
        }

        /// <summary>
        /// Forgets the install and saves before touching the disk, so settings are cleared even if
        /// the folder cleanup fails.
        /// </summary>
        public void ResetFolder(string p_ExpansionKey)
        {
            ExpansionSettings l_Settings = this.GetSettings(p_ExpansionKey);
            string? l_OldFolder = l_Settings.GameFolder;

            ForgetInstall(l_Settings);
            this.SaveSettings();

            if (!string.IsNullOrEmpty(l_OldFolder) && Directory.Exists(l_OldFolder))
            {
                try
                {
                    // Only an empty old folder is removed, with a non-recursive delete; a folder
                    // with any content is kept and just logged.
                    bool l_IsEmpty = !Directory.EnumerateFileSystemEntries(l_OldFolder).Any();
                    if (l_IsEmpty)
                    {
                        Directory.Delete(l_OldFolder);
                        Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. Cleaned up empty folder: " + l_OldFolder, true));
                    }
                    else
                    {
                        Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. Folder not empty, keeping: " + l_OldFolder, true));
                    }
                }
                catch (Exception l_Ex)
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, "ExpansionWorker. Failed to clean up folder: " + l_Ex.Message, false));
                }
            }

            Logger.Instance.Log(new LogMessage(LogTypes.Debug, "ExpansionWorker. Folder reset for " + p_ExpansionKey + ".", true));
        }
    }
}
