/*
 * Runs one torrent download or verify at a time for an expansion through a lazily created single
 * instance. Progress is exposed as properties plus the ProgressChanged and Completed events.
 * RunAsync gets the .torrent, builds a MonoTorrent engine with the configured speed limit, adds
 * the torrent under the target folder, starts or hash-checks it, and then polls its state while a
 * timer copies statistics into the properties. StopInternalAsync shares _cts, _engine,
 * _torrentManager and IsDownloading with RunAsync: it cancels the run and tears the engine down. A
 * non-empty TorrentUrl in settings marks a pending download; success and discard clear it, and a
 * pause keeps it for ResumeAsync.
 */
using FenroTor.Helpers;
using MonoTorrent;
using MonoTorrent.Client;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FenroTor.Data.Modules
{
    /// <summary>
    /// Downloads an entire game folder via torrent, using MonoTorrent's client engine. The API
    /// mirrors <see cref="DownloadManager"/>.
    /// </summary>
    internal class TorrentDownloadManager
    {
        /// <summary>
        /// Created on first access to Instance. The constructor makes the cache and engine folders.
        /// </summary>
        private static readonly Lazy<TorrentDownloadManager> _instance =
            new Lazy<TorrentDownloadManager>(() => new TorrentDownloadManager());

        public static TorrentDownloadManager Instance => _instance.Value;

        // Extra trackers added to every torrent on top of its own.
        private static readonly string[] _extraTrackers =
        {
        };

        // Seeds added directly as peers, for swarms the trackers may not know about.
        private static readonly string[] _knownPeers =
        {
            "203.0.113.10:46286",
        };

        /// <summary>
        /// Shared by all .torrent fetches. A fetch that takes longer than five minutes fails, and
        /// the caller falls back to the cached copy.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient()
        {
            Timeout = TimeSpan.FromMinutes(5),
        };

        /// <summary>
        /// Holds one cached .torrent per expansion key, named after the key.
        /// </summary>
        private static readonly string _torrentCacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenroTor", "TorrentCache");

        /// <summary>
        /// Passed to the engine as its CacheDirectory. DiscardPartialDownloadAsync deletes its
        /// fastresume subfolder.
        /// </summary>
        private static readonly string _engineSettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FenroTor", "TorrentEngine");

        /// <summary>
        /// Poll step while waiting for the torrent to leave Stopped, and the minimum gap between
        /// unforced progress events.
        /// </summary>
        private const int _progressIntervalMs = 100;

        private ClientEngine         _engine;
        private TorrentManager       _torrentManager;
        /// <summary>
        /// Threading timer created once the torrent is running and disposed by TearDownEngineAsync.
        /// </summary>
        private Timer                _progressTimer;
        /// <summary>
        /// Cancelled by StopInternalAsync. RunAsync reads it to end its wait, and to stay silent
        /// about the errors the stop causes, because the stop path raises Completed itself.
        /// </summary>
        private CancellationTokenSource _cts;
        // The expansion the current or last run is for, whose files a cancel removes.
        private string _expansionKey;
        // Last speed limit applied to the engine; the progress timer picks up changes on its
        // next tick without restarting the engine.
        private int                  _appliedSpeedLimitKb = -1;

        // Set on a verify run. Cancelling such a run never discards files.
        public bool IsVerifying { get; private set; }

        // Raised from the progress timer thread, so handlers must dispatch onto the UI thread.
        public event Action<TorrentDownloadManager> ProgressChanged;
        /// <summary>
        /// Raised with true on success and with false plus the error message on failure.
        /// StopInternalAsync and CancelAsync raise it with false and "Cancelled" or "Paused".
        /// </summary>
        public event Action<TorrentDownloadManager, bool, string>? Completed; // success, errorMessage

        public string StatusText { get; private set; } = string.Empty;
        public bool IsDownloading { get; private set; }
        public double ProgressPercent { get; private set; }
        public long BytesReceived { get; private set; }
        public long TotalBytes { get; private set; }
        public double DownloadSpeed { get; private set; }
        public int Seeds { get; private set; }
        public int Leechs { get; private set; }
        public bool IsPaused { get; private set; }

        // A run that never reaches a peer is warned about once.
        private DateTime _runStartedUtc = DateTime.MinValue;
        private bool _stallWarned;
        /// <summary>
        /// Time of the last ProgressChanged, which RaiseProgress compares against when not forced.
        /// </summary>
        private DateTime _lastProgressRaise = DateTime.MinValue;

        private TorrentDownloadManager()
        {
            Directory.CreateDirectory(_torrentCacheDir);
            Directory.CreateDirectory(_engineSettingsDir);
        }

        #region Public API
        public Task StartAsync(string p_TorrentUrl, string p_TargetFolder, string p_ExpansionKey)
        {
            // A plain download run: the torrent starts without an explicit hash check first.
            return RunAsync(p_TorrentUrl, p_TargetFolder, p_ExpansionKey, false);
        }

        /// <summary>
        /// Hashes every piece of an installed folder against the torrent's metainfo, picks up
        /// whatever is missing or damaged, and reseeds. Nothing already correct is downloaded.
        /// </summary>
        public Task VerifyAsync(string p_ExpansionKey)
        {
            ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(p_ExpansionKey);
            // The scan root is the save path or, without one, the parent of GameFolder. Example:
            // GameFolder D:\Lib\Game gives D:\Lib. A multi-file torrent placed there gets its own
            // folder, which then lines up with the installed game.
            string l_ScanRoot = string.IsNullOrEmpty(l_Settings.TorrentSavePath)
                ? Directory.GetParent(l_Settings.GameFolder)?.FullName
                : l_Settings.TorrentSavePath;

            if (string.IsNullOrEmpty(l_ScanRoot))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning,
                    $"TorrentDM. Verify — cannot resolve save path for {p_ExpansionKey}.", AddHeaderTime: false));
                return Task.CompletedTask;
            }

            // Verify only runs against a game folder that lives under the save path.
            if (!IsInside(l_Settings.GameFolder, l_ScanRoot))
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning,
                    $"TorrentDM. Verify refused: {l_Settings.GameFolder} does not live under {l_ScanRoot}.", AddHeaderTime: false));
                return Task.CompletedTask;
            }

            // The metainfo comes from VerifyTorrentUrl but is cached under the same key file as a
            // download's .torrent. The verify flag is what CancelAsync checks.
            return RunAsync(l_Settings.VerifyTorrentUrl, l_ScanRoot, p_ExpansionKey, true);
        }

        public static bool CanVerify(ExpansionSettings p_Settings)
        {
            // Only copies installed from a torrent and having a verify URL qualify. The scan root
            // is derived as in VerifyAsync, so this check and the action agree.
            if (p_Settings.Source != ClientSource.Torrent ||
                string.IsNullOrEmpty(p_Settings.VerifyTorrentUrl))
            {
                return false;
            }

            string l_ScanRoot = string.IsNullOrEmpty(p_Settings.TorrentSavePath)
                ? Directory.GetParent(p_Settings.GameFolder ?? string.Empty)?.FullName
                : p_Settings.TorrentSavePath;

            return IsInside(p_Settings.GameFolder, l_ScanRoot);
        }

        private static bool IsInside(string p_Folder, string p_Root)
        {
            if (string.IsNullOrEmpty(p_Folder) || string.IsNullOrEmpty(p_Root))
            {
                return false;
            }

            try
            {
                // Both paths are made absolute and end in exactly one separator. Example: root
                // D:\Lib with folder D:\Lib\Game gives D:\Lib\ and D:\Lib\Game\, a match.
                // D:\LibOld\Game is rejected although it starts with D:\Lib as text, and a folder
                // equal to the root counts as inside.
                string l_Root = Path.GetFullPath(p_Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string l_Folder = Path.GetFullPath(p_Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return l_Folder.StartsWith(l_Root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // GetFullPath throws on malformed paths, and such a path counts as not inside.
                return false;
            }
        }

        private async Task RunAsync(string p_TorrentUrl, string p_TargetFolder, string p_ExpansionKey, bool p_Verify)
        {
            // IsDownloading is set before the first await below, so a call that arrives while a
            // run is active is turned away without raising Completed.
            if (IsDownloading)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "TorrentDM. Already downloading.", AddHeaderTime: false));
                return;
            }

            // Every counter and flag is reset here, so a new run never shows the figures of the
            // previous one.
            _cts = new CancellationTokenSource();
            _expansionKey = p_ExpansionKey;
            IsDownloading = true;
            IsVerifying = p_Verify;
            IsPaused = false;
            ProgressPercent = 0;
            BytesReceived = 0;
            TotalBytes = 0;
            DownloadSpeed = 0;
            Seeds = 0;
            Leechs = 0;
            _runStartedUtc = DateTime.UtcNow;
            _stallWarned = false;

            StatusText = Localization.GetLocalizedStr("TdmStatusStarting");
            RaiseProgress(true);

            Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"TorrentDM. Starting: {p_TorrentUrl} -> {p_TargetFolder} (verify={p_Verify})", AddHeaderTime: true));

            try
            {
                string l_TorrentPath = await GetTorrentFileAsync(p_TorrentUrl, p_ExpansionKey);

                Directory.CreateDirectory(p_TargetFolder);

                // Remembered so that ApplySpeedLimit pushes a new limit only when the setting
                // changes during the run.
                _appliedSpeedLimitKb = FenroTor.Properties.Settings.Default.MaxDownloadSpeed;

                // Settings hold KB/s, while the engine takes bytes per second. Example: 500
                // becomes 512000. Zero or a negative setting becomes 0, which the engine treats as
                // unlimited.
                EngineSettingsBuilder l_SettingsBuilder = new EngineSettingsBuilder
                {
                    CacheDirectory = _engineSettingsDir,
                    MaximumDownloadRate = _appliedSpeedLimitKb > 0 ? _appliedSpeedLimitKb * 1024 : 0,
                };

                _engine = new ClientEngine(l_SettingsBuilder.ToSettings());

                MonoTorrent.Torrent l_Torrent = await MonoTorrent.Torrent.LoadAsync(l_TorrentPath);

                // Correct GameFolder *before* downloading, so the path shown while downloading
                // already reflects where the files are going to live.
                if (l_Torrent.Files.Count > 1)
                {
                    CorrectGameFolder(p_ExpansionKey, p_TargetFolder, l_Torrent.Name);
                }

                // The engine places the files under p_TargetFolder. For a multi-file torrent that
                // is the folder CorrectGameFolder just recorded.
                _torrentManager = await _engine.AddAsync(l_Torrent, p_TargetFolder);

                await AddExtraTrackersAsync(_torrentManager);

                HookDiagnostics(_torrentManager);

                // The full payload size from the metainfo, also on a verify run where most of it
                // may already be on disk.
                TotalBytes = l_Torrent.Size;

                StatusText = Localization.GetLocalizedStr(p_Verify ? "TdmStatusVerifying" : "TdmStatusDownloading");
                RaiseProgress(true);

                // A verify run hashes first and starts the torrent itself when hashing finishes. A
                // download starts straight away.
                if (p_Verify)
                {
                    // Existing files are hashed against the metainfo before the torrent starts.
                    await _torrentManager.HashCheckAsync(autoStart: true);
                }
                else
                {
                    await _torrentManager.StartAsync();
                }

                // Add seeds the trackers may not know about.
                await AddKnownPeersAsync(_torrentManager);

                // The first tick fires at once and then every 500 ms on a pool thread, until
                // TearDownEngineAsync disposes the timer.
                _progressTimer = new Timer(_ => UpdateProgress(), null, 0, 500);

                await WaitForCompletionAsync();

                // A stop or cancel has already set the status and raised Completed in
                // StopInternalAsync, so the run just leaves through finally.
                if (_cts.IsCancellationRequested)
                    return;

                TorrentManager l_Manager = _torrentManager;
                // Null when a teardown ran in the meantime.
                if (l_Manager == null)
                    return;

                if (l_Manager.State == TorrentState.Error)
                    throw new Exception("Torrent download failed.");

                // The download is only done once the torrent holds all of its pieces.
                if (!l_Manager.Complete)
                {
                    // Example: a manager still Stopped after the start window ends the wait at,
                    // say, 42.5% and lands here, and the run reports it as a failure.
                    throw new Exception($"Torrent stopped before completing (state: {l_Manager.State}, progress: {ProgressPercent}%).");
                }

                // The torrent, now Seeding, is stopped before success is reported.
                await l_Manager.StopAsync();

                Logger.Instance.Log(new LogMessage(LogTypes.Log, $"TorrentDM. " + (p_Verify ? "Verify" : "Download") + $" complete: {DownloadManager.FormatSize(TotalBytes)}", AddHeaderTime: true));

                // Clears TorrentUrl so ResumeAsync no longer treats this expansion as pending. It
                // also sets the source to Torrent, which CanVerify requires.
                ClearPendingDownload(p_ExpansionKey);

                StatusText = Localization.GetLocalizedStr("DmStatusDone");
                ProgressPercent = 100;
                IsDownloading = false;
                RaiseProgress(true);
                Completed?.Invoke(this, true, null);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, $"TorrentDM. Error: {ex.Message}", AddHeaderTime: false));

                // Errors caused by a stop tearing down the engine are only logged, because
                // StopInternalAsync reports that outcome.
                if (!_cts.IsCancellationRequested)
                {
                    StatusText = Localization.GetLocalizedStr("DmStatusError");
                    IsDownloading = false;
                    RaiseProgress(true);
                    Completed?.Invoke(this, false, ex.Message);
                }
            }
            finally
            {
                IsVerifying = false;
                // Runs on every exit. After a stop the fields are already null, so this teardown
                // finds nothing left to release.
                await TearDownEngineAsync();
            }
        }

        /// <summary>
        /// Returns when the torrent reaches Seeding, Error or Stopped, when it is torn down, or on
        /// cancellation. RunAsync then decides what that end state means.
        /// </summary>
        private async Task WaitForCompletionAsync()
        {
            // Give the manager up to 10 seconds to leave the Stopped state.
            DateTime l_StartDeadline = DateTime.UtcNow.AddSeconds(10);
            // Right after starting, the manager may still report Stopped, which the main loop
            // below would take as finished. This phase waits up to 10 seconds for it to move on.
            while (!_cts.IsCancellationRequested && DateTime.UtcNow < l_StartDeadline)
            {
                TorrentManager? l_Starting = _torrentManager;
                if (l_Starting == null || l_Starting.State != TorrentState.Stopped)
                    break;
                await Task.Delay(_progressIntervalMs);
            }

            while (!_cts.IsCancellationRequested)
            {
                TorrentManager? l_Manager = _torrentManager;
                if (l_Manager == null)
                    break;

                TorrentState l_State = l_Manager.State;
                if (l_State == TorrentState.Seeding || l_State == TorrentState.Error || l_State == TorrentState.Stopped)
                    break;

                // The state is checked every half second. Progress reporting runs on its own
                // timer.
                await Task.Delay(500);
            }
        }
        #endregion

        #region Torrent File / Trackers
        private async Task<string> GetTorrentFileAsync(string p_TorrentUrl, string p_ExpansionKey)
        {
            // Download and verify runs for a key share this file, so each successful fetch
            // replaces whichever was cached last.
            string l_TorrentPath = Path.Combine(_torrentCacheDir, $"{p_ExpansionKey}.torrent");
            string? l_FetchError = null;

            // With no URL the cached file is the only source.
            if (!string.IsNullOrEmpty(p_TorrentUrl))
            {
                // Download to a temp file first, so a failed fetch can never clobber the last
                // good .torrent with an error page.
                string l_TempPath = l_TorrentPath + ".tmp";

                StatusText = Localization.GetLocalizedStr("TdmStatusFetchingTorrent");
                RaiseProgress(true);

                try
                {
                    byte[] l_Data = await _httpClient.GetByteArrayAsync(p_TorrentUrl);
                    File.WriteAllBytes(l_TempPath, l_Data);

                    // The parsed result is thrown away; the parse only serves as the check before
                    // the copy.
                    await MonoTorrent.Torrent.LoadAsync(l_TempPath);

                    File.Copy(l_TempPath, l_TorrentPath, overwrite: true);
                    Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"TorrentDM. Torrent file refreshed: {l_TorrentPath}", AddHeaderTime: true));
                    return l_TorrentPath;
                }
                catch (Exception ex)
                {
                    l_FetchError = ex.Message;
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, $"TorrentDM. Could not refresh the torrent file, falling back to cache: {ex.Message}", AddHeaderTime: true));
                }
                finally
                {
                    // The temp file is removed on every path, including success after the copy.
                    try { if (File.Exists(l_TempPath)) File.Delete(l_TempPath); } catch { }
                }
            }

            // Example: the fetch times out and no cached file exists yet, so the run fails with
            // the timeout message. With no URL and no cache, the message says nothing is cached.
            if (!File.Exists(l_TorrentPath))
            {
                throw new InvalidOperationException($"Could not get the torrent file {p_TorrentUrl}: {l_FetchError ?? "nothing is cached"}");
            }

            // Parsed so that a damaged cache file throws before this method reports it as used.
            await MonoTorrent.Torrent.LoadAsync(l_TorrentPath);
            Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"TorrentDM. Using cached torrent file: {l_TorrentPath}", AddHeaderTime: true));
            return l_TorrentPath;
        }

        private static async Task AddExtraTrackersAsync(TorrentManager p_Manager)
        {
            // Blank or non-absolute entries are skipped silently. A failing tracker is logged and
            // the rest are still tried, and an empty list adds nothing.
            foreach (string l_Raw in _extraTrackers)
            {
                if (!string.IsNullOrWhiteSpace(l_Raw) && Uri.TryCreate(l_Raw, UriKind.Absolute, out Uri? l_Uri))
                {
                    try
                    {
                        await p_Manager.TrackerManager.AddTrackerAsync(l_Uri);
                        Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"TorrentDM. Added tracker {l_Uri}", AddHeaderTime: true));
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Log(new LogMessage(LogTypes.Warning, $"TorrentDM. Failed to add tracker {l_Uri}: {ex.Message}", AddHeaderTime: true));
                    }
                }
            }
        }

        private static async Task AddKnownPeersAsync(TorrentManager p_Manager)
        {
            for (int l_Index = 0; l_Index < _knownPeers.Length; l_Index++)
            {
                string l_Host = _knownPeers[l_Index]?.Trim();
                if (string.IsNullOrEmpty(l_Host))
                    continue;

                try
                {
                    // Each entry is host:port and is wrapped in an ipv4 URI for PeerInfo. False
                    // means the manager declined the peer.
                    bool l_Added = await p_Manager.AddPeerAsync(new PeerInfo(new Uri($"ipv4://{l_Host}")));
                    Logger.Instance.Log(new LogMessage(LogTypes.Log,
                        $"TorrentDM. Known seed #{l_Index + 1} {(l_Added ? "added" : "rejected as a duplicate or banned")}.", AddHeaderTime: true));
                }
                catch (Exception ex)
                {
                    // Only the index and the exception type are logged, not the address.
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, $"TorrentDM. Known seed #{l_Index + 1} could not be added: {ex.GetType().Name}", AddHeaderTime: true));
                }
            }
        }

        // Diagnostics are wired to the manager's tracker and peer events.
        private void HookDiagnostics(TorrentManager p_Manager)
        {
            // The handlers are static methods, so UnhookDiagnostics can remove the same delegates
            // again.
            p_Manager.TrackerManager.AnnounceComplete += OnAnnounceComplete;
            p_Manager.PeersFound += OnPeersFound;
        }

        private void UnhookDiagnostics(TorrentManager p_Manager)
        {
            // Called by TearDownEngineAsync before the manager is stopped.
            p_Manager.TrackerManager.AnnounceComplete -= OnAnnounceComplete;
            p_Manager.PeersFound -= OnPeersFound;
        }

        private static void OnAnnounceComplete(object p_Sender, MonoTorrent.Trackers.AnnounceResponseEventArgs p_Args)
        {
            string l_Who = p_Args.Tracker == null ? "unknown" : p_Args.Tracker.ToString();
            Logger.Instance.Log(new LogMessage(LogTypes.Log,
                $"TorrentDM. Announce to {l_Who}: {(p_Args.Successful ? "ok" : "FAILED")}", AddHeaderTime: true));
        }

        private static void OnPeersFound(object p_Sender, PeersAddedEventArgs p_Args)
        {
            Logger.Instance.Log(new LogMessage(LogTypes.Log,
                $"TorrentDM. Peers found: {p_Args.NewPeers} new, {p_Args.ExistingPeers} known", AddHeaderTime: true));
        }
        #endregion

        #region Post Processing
        /// <summary>
        /// A torrent with multiple files contains its own root folder inside the download
        /// directory, so GameFolder is corrected to the directory the engine will create.
        /// </summary>
        private void CorrectGameFolder(string p_ExpansionKey, string p_DownloadDir, string p_TorrentName)
        {
            ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(p_ExpansionKey);
            // Example: download dir D:\Lib and torrent name Game give D:\Lib\Game. Settings are
            // saved only when this differs from GameFolder, ignoring case.
            string l_ActualFolder = Path.Combine(p_DownloadDir, p_TorrentName);

            if (string.Compare(l_Settings.GameFolder, l_ActualFolder, StringComparison.OrdinalIgnoreCase) != 0)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"TorrentDM. Correcting GameFolder to actual torrent directory: {l_ActualFolder}", AddHeaderTime: true));
                l_Settings.GameFolder = l_ActualFolder;
                ExpansionWorker.Instance.SaveSettings();
            }
        }

        private void ClearPendingDownload(string p_ExpansionKey)
        {
            ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(p_ExpansionKey);
            l_Settings.TorrentUrl = string.Empty;
            // Mark the installed copy as coming from a torrent.
            l_Settings.Source = ClientSource.Torrent;
            ExpansionWorker.Instance.SaveSettings();
        }

        /// <summary>
        /// Called on application startup — resumes a torrent download that was interrupted.
        /// </summary>
        public async Task ResumeAsync()
        {
            // Only the first expansion with both a pending URL and a GameFolder is resumed. The
            // loop returns after that run, because only one run is allowed at a time.
            foreach (var l_Entry in ExpansionRegistry.Expansions)
            {
                ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(l_Entry.Key);
                if (string.IsNullOrEmpty(l_Settings.TorrentUrl) || string.IsNullOrEmpty(l_Settings.GameFolder))
                    continue;

                Logger.Instance.Log(new LogMessage(LogTypes.Log, $"TorrentDM. Resuming download for {l_Entry.Key}: {l_Settings.TorrentUrl}", AddHeaderTime: true));

                // GameFolder already names the torrent's own folder, so without a save path the
                // download goes to its parent, where the partial data lies, as VerifyAsync reads it.
                string l_DownloadDir = string.IsNullOrEmpty(l_Settings.TorrentSavePath)
                    ? Directory.GetParent(l_Settings.GameFolder)?.FullName ?? l_Settings.GameFolder
                    : l_Settings.TorrentSavePath;

                // Awaited to the end of the run, so the resume pass finishes only when the
                // download ends, fails or is stopped.
                await StartAsync(l_Settings.TorrentUrl, l_DownloadDir, l_Entry.Key);
                return;
            }
        }

        /// <summary>
        /// Stops the running download and removes its partial files, those of the expansion it
        /// runs for, so nothing half-downloaded is left behind. The engine is torn down before
        /// the cleanup so its file handles are released. A verify run is only stopped, never
        /// discarded.
        /// </summary>
        public async Task CancelAsync(string p_ExpansionKey)
        {
            // A verify run is handled like a pause: it is stopped, its files are kept, and it is
            // reported as Paused.
            if (IsVerifying)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "TorrentDM. Cancel refused: a verify run never discards files.", AddHeaderTime: true));
                await StopInternalAsync(p_Discard: false, p_ExpansionKey: null);
                return;
            }

            if (IsDownloading)
            {
                // The files discarded belong to the expansion the active run was started for,
                // which may differ from p_ExpansionKey.
                await StopInternalAsync(p_Discard: true, _expansionKey);
                return;
            }

            // Nothing is running, for instance after a pause, so the given key's leftovers are
            // removed and Completed is raised here.
            IsPaused = false;
            await DiscardPartialDownloadAsync(p_ExpansionKey);

            StatusText = Localization.GetLocalizedStr("DmStatusCancelled");
            RaiseProgress(true);
            Completed?.Invoke(this, false, "Cancelled");

            Logger.Instance.Log(new LogMessage(LogTypes.Log, $"TorrentDM. Paused download for {p_ExpansionKey} discarded.", AddHeaderTime: true));
        }
        #endregion

        #region Pause / Resume
        public Task StopAsync()
        {
            return StopInternalAsync(p_Discard: false, p_ExpansionKey: null);
        }

        /// <summary>
        /// Cancels the run and tears down the engine. The files stay on disk unless discarded.
        /// </summary>
        private async Task StopInternalAsync(bool p_Discard, string? p_ExpansionKey)
        {
            // With no active run there is nothing to stop and no event is raised.
            if (!IsDownloading)
                return;

            // A pause leaves IsPaused true, and a cancel clears it.
            IsPaused = !p_Discard;
            // Cancelled before the teardown, so RunAsync's wait loop exits and its catch, seeing
            // the token, raises no Completed of its own.
            _cts?.Cancel();

            await TearDownEngineAsync();

            if (p_Discard)
            {
                await DiscardPartialDownloadAsync(p_ExpansionKey);
            }

            IsDownloading = false;
            StatusText = Localization.GetLocalizedStr(p_Discard ? "DmStatusCancelled" : "TdmStatusPaused");
            RaiseProgress(true);
            // Handlers can tell these outcomes apart from real errors by the Cancelled or Paused
            // text.
            Completed?.Invoke(this, false, p_Discard ? "Cancelled" : "Paused");

            Logger.Instance.Log(new LogMessage(LogTypes.Log, p_Discard ? "TorrentDM. Cancelled by user." : "TorrentDM. Paused by user.", AddHeaderTime: true));
        }

        /// <summary>
        /// Removes the partial game folder and the pending-download bookkeeping.
        /// Must run after the engine has released its file handles.
        /// </summary>
        private async Task DiscardPartialDownloadAsync(string p_ExpansionKey)
        {
            // Settings are read first, so the folder removed is whatever GameFolder holds at this
            // moment, corrected for a multi-file torrent or not.
            ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(p_ExpansionKey);
            string l_GameFolder = l_Settings.GameFolder;

            // Clear the pending download so the start-up resume pass does not pick it up again.
            l_Settings.TorrentUrl = string.Empty;
            ExpansionWorker.Instance.SaveSettings();

            TotalBytes = 0;
            BytesReceived = 0;
            ProgressPercent = 0;
            Seeds = 0;
            Leechs = 0;
            StatusText = Localization.GetLocalizedStr("TdmStatusDiscarding");
            RaiseProgress(true);

            // Deletion runs on a pool thread. Failures are logged and never thrown to the caller.
            await Task.Run(() =>
            {
                if (!string.IsNullOrEmpty(l_GameFolder) && Directory.Exists(l_GameFolder))
                {
                    try
                    {
                        Directory.Delete(l_GameFolder, recursive: true);
                        Logger.Instance.Log(new LogMessage(LogTypes.Log, $"TorrentDM. Partial download removed: {l_GameFolder}", AddHeaderTime: true));
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.Log(new LogMessage(LogTypes.Error, $"TorrentDM. Failed to remove partial download: {ex.Message}", AddHeaderTime: false));
                    }
                }

                // This is the engine's whole fastresume folder under the shared cache directory,
                // not only this torrent's entry.
                string l_FastResume = Path.Combine(_engineSettingsDir, "fastresume");
                try
                {
                    if (Directory.Exists(l_FastResume))
                        Directory.Delete(l_FastResume, recursive: true);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, $"TorrentDM. Failed to clear fast resume data: {ex.Message}", AddHeaderTime: true));
                }
            });
        }
        #endregion

        #region Engine Teardown
        private async Task TearDownEngineAsync()
        {
            // The progress timer is disposed first, so no further tick starts while the manager is
            // being stopped.
            _progressTimer?.Dispose();
            _progressTimer = null;

            TorrentManager? l_Manager = _torrentManager;
            // The fields are cleared before any await, so a concurrent or repeated teardown sees
            // null and skips the stop.
            _torrentManager = null;

            if (l_Manager != null)
            {
                UnhookDiagnostics(l_Manager);

                try { await l_Manager.StopAsync(); }
                catch (Exception ex)
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"TorrentDM. Manager stop failed: {ex.Message}", AddHeaderTime: true));
                }
            }

            ClientEngine? l_Engine = _engine;
            _engine = null;

            if (l_Engine != null)
            {
                try { await l_Engine.StopAllAsync(); }
                catch (Exception ex)
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"TorrentDM. Engine stop failed: {ex.Message}", AddHeaderTime: true));
                }

                // Dispose only after StopAllAsync has returned.
                try { l_Engine.Dispose(); }
                catch { }
            }
        }
        #endregion

        #region Progress
        private void UpdateProgress()
        {
            // A tick after the run has set its final status leaves that status alone.
            TorrentManager? l_Manager = _torrentManager;
            if (l_Manager == null || !IsDownloading)
                return;

            // DataBytesReceived counts payload bytes only.
            BytesReceived = l_Manager.Monitor.DataBytesReceived;
            // Bytes per second as measured by the manager's monitor.
            DownloadSpeed = l_Manager.Monitor.DownloadRate;
            // Progress runs from 0 to 100, rounded to one decimal. Example: 42.46 becomes 42.5.
            ProgressPercent = Math.Round(l_Manager.Progress, 1);
            Seeds = l_Manager.Peers.Seeds;
            Leechs = l_Manager.Peers.Leechs;

            StatusText = StatusForState(l_Manager.State);

            WarnIfNoPeers();
            ApplySpeedLimit();

            RaiseProgress(true);
        }

        /// <summary>
        /// Warns once when two minutes pass with no peer connected.
        /// </summary>
        private void WarnIfNoPeers()
        {
            // Example: if Seeds plus Leechs is still 0 two minutes after the run started, the
            // warning is logged once. _stallWarned is reset only by the next run.
            if (_stallWarned || Seeds + Leechs > 0 || (DateTime.UtcNow - _runStartedUtc).TotalMinutes < 2)
                return;

            _stallWarned = true;
            Logger.Instance.Log(new LogMessage(LogTypes.Warning,
                "TorrentDM. No peers after 2 minutes — trackers or DHT are likely unreachable on this network.", AddHeaderTime: true));
        }

        private void ApplySpeedLimit()
        {
            ClientEngine? l_Engine = _engine;
            if (l_Engine == null)
                return;

            // Read on every tick, so a changed setting reaches the engine within about half a
            // second.
            int l_LimitKb = FenroTor.Properties.Settings.Default.MaxDownloadSpeed;

            if (l_LimitKb == _appliedSpeedLimitKb)
                return;

            _appliedSpeedLimitKb = l_LimitKb;

            // The builder starts from the engine's current settings, so only the download rate
            // changes.
            EngineSettingsBuilder l_SettingsBuilder = new EngineSettingsBuilder(l_Engine.Settings)
            {
                // The limit is applied to the running engine without restarting it.
                MaximumDownloadRate = l_LimitKb > 0 ? l_LimitKb * 1024 : 0,
            };

            l_Engine.UpdateSettingsAsync(l_SettingsBuilder.ToSettings());

            Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"TorrentDM. Speed limit changed to {l_LimitKb} KB/s.", AddHeaderTime: true));
        }

        /// <summary>
        /// Hashing states show as verifying, and Seeding and Stopping show as finishing. Any state
        /// not listed, such as Stopped or Error, falls back to the downloading text.
        /// </summary>
        private static string StatusForState(TorrentState p_State)
        {
            switch (p_State)
            {
                case TorrentState.Hashing:
                case TorrentState.HashingPaused:
                    return Localization.GetLocalizedStr("TdmStatusVerifying");
                case TorrentState.Starting:
                case TorrentState.Metadata:
                case TorrentState.FetchingHashes:
                    return Localization.GetLocalizedStr("TdmStatusStarting");
                case TorrentState.Downloading:
                    return Localization.GetLocalizedStr("TdmStatusDownloading");
                case TorrentState.Seeding:
                case TorrentState.Stopping:
                    return Localization.GetLocalizedStr("TdmStatusFinishing");
                case TorrentState.Paused:
                    return Localization.GetLocalizedStr("TdmStatusPaused");
                default:
                    return Localization.GetLocalizedStr("TdmStatusDownloading");
            }
        }

        /// <summary>
        /// Raises ProgressChanged at most once per _progressIntervalMs, unless forced.
        /// </summary>
        private void RaiseProgress(bool p_Force)
        {
            DateTime l_Now = DateTime.UtcNow;

            if (!p_Force)
            {
                // Example: an unforced call 60 ms after the last raise is dropped. A forced call
                // always raises and restarts the window.
                if ((l_Now - _lastProgressRaise).TotalMilliseconds < _progressIntervalMs)
                    return;
            }

            _lastProgressRaise = l_Now;
            // Invoked on the caller's thread, which is a pool thread when the progress timer
            // ticks.
            ProgressChanged?.Invoke(this);
        }
        #endregion
    }
}
