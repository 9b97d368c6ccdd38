/*
 * Installs or verifies a game client from a CDN: StartAsync and VerifyAsync both run RunAsync,
 * which moves RunPipelineAsync onto the thread pool and turns its outcome into status, settings
 * and the Completed event. The pipeline reads .build.info, fetching a minimal client archive first
 * when an install has none, then loads configs and archive indices, fetches the encoding table and
 * manifests, and works out which encoded keys are missing or damaged. DownloadAsync plans merged
 * range jobs, worker tasks fetch them into a bounded queue, and one thread checks and writes each
 * piece. One token source per run serves pause and cancel, and _discardRequested tells them apart.
 */
using FenroTor.Data.Casc;
using FenroTor.Models;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FenroTor.Data.Modules
{
  /// <summary>
  /// Pulls a game client straight out of CDN by CASC key. Every piece of a range request
  /// is checked against its own key, so nothing on its way to the disk is taken on trust.
  /// Parallel connections plus Range requests saturate a link that a single transfer never
  /// uses on a remote CDN. Installing needs no previous version. Verify is the same walk
  /// over what is already on the disk.
  /// </summary>
  internal class CdnDownloadManager
  {
    // Concurrent connections. Parallel ranged fetches saturate a high latency link, the
    // cap then stops a large install from hammering the CDN.
    private const int _workers = 6;

    // An install fetches download manifest entries up to this priority, a verify checks
    // all of them.
    private const int _maxPriority = 1;

    // Pieces closer together than this are read as one request.
    private const int _rangeGap = 65536;
    /// <summary>
    /// Caps a merged range job: a piece joins the current job only if the span from the job's start
    /// to the piece's end stays within 4 MiB. A single piece larger than this still gets a job of
    /// its own, since the cap is only checked when joining.
    /// </summary>
    private const int _rangeMax = 4 * 1024 * 1024;

    // The storage index is written after this many unflushed bytes, so an interrupted
    // install keeps most of what it already wrote.
    private const long _flushEvery = 256 * 1024 * 1024;
    /// <summary>
    /// Extra free space that EnsureFreeSpace demands on top of the planned download, so the disk is
    /// not filled to the last byte.
    /// </summary>
    private const long _spaceReserve = 512 * 1024 * 1024;

    // Time without a single byte from the CDN before an attempt counts as dead.
    private const int _stallTimeoutMs = 60000;
    /// <summary>
    /// FetchAsync makes at most this many tries per request. After a failed try it waits 1000
    /// &lt;&lt; attempt ms, so the waits run 1, 2, 4 and 8 seconds, and the fifth failure ends in
    /// an IOException without a wait.
    /// </summary>
    private const int _attempts = 5;
    /// <summary>
    /// RaiseProgress drops a non-forced raise that comes sooner than this after the previous one.
    /// </summary>
    private const int _progressIntervalMs = 100;

    /// <summary>
    /// Lazily built single instance. The constructor is private, so Instance is the only way in.
    /// </summary>
    private static readonly Lazy<CdnDownloadManager> _instance = new Lazy<CdnDownloadManager>(() => new CdnDownloadManager());
    /// <summary>
    /// Tags that ParseTags falls back to when the active .build.info row gives none. They filter
    /// which download manifest entries are wanted.
    /// </summary>
    private static readonly string[] _defaultTags = new string[]
    { "Windows", "x86_32", "x86_64", "EU", "enUS", "ruRU", "speech", "text" };

    // One client and a pool of big buffers for the whole manager, not per instance.
    private static readonly HttpClient _httpClient = CreateHttpClient();
    /// <summary>
    /// Arrays up to 8 MiB, at most 24 per size bucket. Ranged job buffers are rented here and
    /// returned in WriteRange after the write, or in ReleaseFailedAttempt when a try fails.
    /// </summary>
    private static readonly ArrayPool<byte> _bufferPool = ArrayPool<byte>.Create(8 * 1024 * 1024, 24);

    /// <summary>
    /// Created fresh by each RunAsync and cancelled by StopAsync and CancelAsync. Its token reaches
    /// every fetch and the writer loop through linked sources.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Set by CancelAsync only while it waits for the run, so RunAsync's cancel branch returns
    /// without marking the install paused.
    /// </summary>
    private bool _discardRequested;
    // The expansion the current or last run is for, whose install a cancel removes.
    private string _expansionKey;
    /// <summary>
    /// Bytes counted for the current phase. It changes only through Interlocked because the worker
    /// tasks add to it at the same time. A failed try subtracts what it added, so retries do not
    /// count twice.
    /// </summary>
    private long _received;
    /// <summary>
    /// Loose files the CDN answered with 404. The workers count them, and DownloadAsync reports the
    /// total when it ends.
    /// </summary>
    private int _missingLoose;
    /// <summary>
    /// Fires UpdateProgress every 500 ms while a run is active. StopProgressTimer disposes it.
    /// </summary>
    private Timer _progressTimer;
    /// <summary>
    /// Byte count and time of the previous speed sample. _speedTime at MinValue marks that no
    /// sample exists yet.
    /// </summary>
    private long _speedBytes;
    private DateTime _speedTime;
    /// <summary>
    /// Bytes counted in the current one-second throttle window that starts at _limitWindow. Both
    /// change only under _limitLock, since every worker calls ThrottleAsync.
    /// </summary>
    private long _limitBytes;
    /// <summary>
    /// The running RunAsync, which StopAsync and CancelAsync await. It starts as a completed task
    /// so it is never null.
    /// </summary>
    private Task _runTask = Task.CompletedTask;
    /// <summary>
    /// Time of the last ProgressChanged raise, read by RaiseProgress for its interval check.
    /// </summary>
    private DateTime _lastProgressRaise = DateTime.MinValue;
    private readonly object _limitLock = new object();
    private DateTime _limitWindow = DateTime.MinValue;

    private CdnDownloadManager()
    {
    }

    public static CdnDownloadManager Instance => _instance.Value;

    /// <summary>
    /// True for both an install and a verify, from the start of RunAsync until its outcome is
    /// handled. Begin uses it to refuse a second run.
    /// </summary>
    public bool IsDownloading { get; private set; }

    /// <summary>
    /// Set together with IsDownloading for a verify and cleared in RunAsync's finally block.
    /// </summary>
    public bool IsVerifying { get; private set; }

    /// <summary>
    /// Set when a run was stopped without a discard. The next run or CancelAsync clears it.
    /// </summary>
    public bool IsPaused { get; private set; }

    /// <summary>
    /// Percentage of TotalBytes received, from 0 to 100 with one decimal. UpdateProgress sets it, a
    /// success sets it to 100, and DownloadAsync and DiscardAsync reset it.
    /// </summary>
    public double ProgressPercent { get; private set; }

    public long BytesReceived => Interlocked.Read(ref _received);

    /// <summary>
    /// Total for the current phase: the client archive length during a bootstrap, the stored bytes
    /// being checked during a verify, and the planned download bytes while fetching.
    /// </summary>
    public long TotalBytes { get; private set; }

    public double DownloadSpeed { get; private set; }

    /// <summary>
    /// Only a verify sets this: the keys fetched for repair plus the metadata blobs rewritten from
    /// memory.
    /// </summary>
    public int RepairedCount { get; private set; }

    public string StatusText { get; private set; } = string.Empty;

    private static HttpClient CreateHttpClient()
    {
      // .NET Framework caps plain HTTP at two connections per host unless raised. Parallel
      // ranged fetches are the whole point of this client, so they are allowed to be open.
      ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, _workers * 2);

      HttpClient l_Client = new HttpClient();
      // The client's timeout would cover the whole body, each attempt watches for a stall
      // itself instead.
      l_Client.Timeout = Timeout.InfiniteTimeSpan;
      l_Client.DefaultRequestHeaders.UserAgent.ParseAdd("FenroTor");
      return l_Client;
    }

    /// <summary>
    /// Pulls every file the build of <paramref name="p_ExpansionKey"/> needs straight from its CDN.
    /// The game folder may be empty, a minimal client archive is fetched first then.
    /// </summary>
    public Task StartAsync(string p_ExpansionKey) => Begin(p_ExpansionKey, false);

    /// <summary>
    /// Checks every file already on the disk against its key and fetches what is damaged or missing.
    /// </summary>
    public Task VerifyAsync(string p_ExpansionKey) => Begin(p_ExpansionKey, true);

    /// <summary>
    /// True only for a client installed from the CDN whose game folder holds Data/data, the local
    /// storage that a verify reads.
    /// </summary>
    public static bool CanVerify(ExpansionSettings p_Settings)
    {
      return p_Settings.Source == ClientSource.Cdn
        && !string.IsNullOrEmpty(p_Settings.GameFolder)
        && Directory.Exists(Path.Combine(p_Settings.GameFolder, "Data", "data"));
    }

    /// <summary>
    /// Refuses a second run while one is active. RunAsync sets IsDownloading before its first
    /// await, so the flag is already true when Begin returns and a call right after it is rejected.
    /// </summary>
    private Task Begin(string p_ExpansionKey, bool p_Verify)
    {
      if (IsDownloading)
      {
        Logger.Instance.Log(new LogMessage(LogTypes.Warning, "CdnDM. Already downloading.", false));
        return Task.CompletedTask;
      }

      _runTask = RunAsync(p_ExpansionKey, p_Verify);
      return _runTask;
    }

    /// <summary>Picks up an install that was left unfinished, so one interrupted by closing the manager comes back on its own.</summary>
    public async Task ResumeAsync()
    {
      // A successful install and a discard both clear the settings' CdnUrl, so a non-empty one
      // here marks an install that ended neither way. Only the first such expansion that is not
      // running is resumed, since a single run can be active at a time.
      foreach (KeyValuePair<string, ExpansionInfo> l_Pair in ExpansionRegistry.Expansions)
      {
        ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(l_Pair.Key);
        if (string.IsNullOrEmpty(l_Settings.CdnUrl) || string.IsNullOrEmpty(l_Settings.GameFolder))
          continue;
        // Resuming over a client the user is playing would fight the file handles the
        // game holds. The pipeline checks before it writes, this one skips the client
        // instead of logging an error on every restart.
        if (ExpansionWorker.Instance.IsRunning(l_Pair.Key))
        {
          Logger.Instance.Log(new LogMessage(LogTypes.Log, $"CdnDM. {l_Pair.Key} is running, the install waits for it to close.", true));
          continue;
        }
        Logger.Instance.Log(new LogMessage(LogTypes.Log, $"CdnDM. Resuming install for {l_Pair.Key}.", true));
        await StartAsync(l_Pair.Key);
        break;
      }
    }

    /// <summary>
    /// Cancels the run and waits for it. With _discardRequested unset, RunAsync's cancel branch
    /// leaves the install paused.
    /// </summary>
    public async Task StopAsync()
    {
      if (!IsDownloading)
        return;

      _cts?.Cancel();
      await _runTask;
    }

    /// <summary>
    /// Stops an install or a verify and, for an install, deletes the game folder so a
    /// later run starts from scratch. A running install is removed for the expansion it runs for.
    /// </summary>
    public async Task CancelAsync(string p_ExpansionKey)
    {
      // A verify works over an installed client, so cancelling it only stops it and deletes
      // nothing.
      if (IsVerifying)
      {
        await StopAsync();
        return;
      }

      if (IsDownloading)
      {
        // Set before cancelling so the run's cancel branch skips the paused status. It is reset
        // once the run has ended.
        _discardRequested = true;
        // The folder removed belongs to the running expansion, whatever key the caller passed.
        p_ExpansionKey = _expansionKey;
        _cts?.Cancel();
        await _runTask;
        _discardRequested = false;
      }

      // Also reached when nothing is running, so a paused install can be cancelled and removed
      // too.
      IsPaused = false;
      await DiscardAsync(p_ExpansionKey);
      StatusText = Localization.GetLocalizedStr("DmStatusCancelled");
      RaiseProgress(true);
      Completed?.Invoke(this, false, "Cancelled");
      Logger.Instance.Log(new LogMessage(LogTypes.Log, $"CdnDM. Install for {p_ExpansionKey} cancelled and removed.", true));
    }

    private async Task DiscardAsync(string p_ExpansionKey)
    {
      // Clears the CDN source in the settings before deleting, so ResumeAsync no longer finds this
      // install.
      ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(p_ExpansionKey);
      string l_Folder = l_Settings.GameFolder;
      l_Settings.CdnUrl = string.Empty;
      l_Settings.Source = ClientSource.None;
      ExpansionWorker.Instance.SaveSettings();
      TotalBytes = 0;
      ProgressPercent = 0;
      DownloadSpeed = 0;
      Interlocked.Exchange(ref _received, 0);
      StatusText = Localization.GetLocalizedStr("TdmStatusDiscarding");
      RaiseProgress(true);

      // The recursive delete runs on the thread pool. A failure is logged and not thrown, so the
      // cancel still completes.
      await Task.Run(() =>
      {
        if (string.IsNullOrEmpty(l_Folder) || !Directory.Exists(l_Folder))
          return;

        try
        {
          Directory.Delete(l_Folder, true);
          Logger.Instance.Log(new LogMessage(LogTypes.Log, $"CdnDM. Partial install removed: {l_Folder}", true));
        }
        catch (Exception l_Exc)
        {
          Logger.Instance.Log(new LogMessage(LogTypes.Error, $"CdnDM. Failed to remove partial install: {l_Exc.Message}", false));
        }
      });
    }

    private async Task RunAsync(string p_ExpansionKey, bool p_Verify)
    {
      // Every field a previous run left behind is reset here, before the first await, so Begin's
      // IsDownloading check already sees this run.
      _cts = new CancellationTokenSource();
      _expansionKey = p_ExpansionKey;
      CancellationToken l_Token = _cts.Token;
      IsDownloading = true;
      IsVerifying = p_Verify;
      IsPaused = false;
      RepairedCount = 0;
      ProgressPercent = 0;
      TotalBytes = 0;
      DownloadSpeed = 0;
      Interlocked.Exchange(ref _received, 0);
      _speedTime = DateTime.MinValue;
      // The timer first fires after 500 ms and then every 500 ms, driving UpdateProgress for speed
      // and percent.
      _progressTimer = new Timer(_ => UpdateProgress(), null, 500, 500);
      SetStatus("CdmStatusPreparing");
      Logger.Instance.Log(new LogMessage(LogTypes.Log, $"CdnDM. Starting {(p_Verify ? "verify" : "install")} for {p_ExpansionKey}.", true));

      try
      {
        // Task.Run keeps the synchronous parts of the pipeline, such as table parsing and the
        // verify reads, off the caller's thread.
        await Task.Run(() => RunPipelineAsync(p_ExpansionKey, p_Verify, l_Token));

        // After an install the client is marked as CDN sourced and CdnUrl is cleared, which keeps
        // ResumeAsync from picking it up again.
        if (!p_Verify)
        {
          ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(p_ExpansionKey);
          l_Settings.CdnUrl = string.Empty;
          l_Settings.Source = ClientSource.Cdn;
          ExpansionWorker.Instance.SaveSettings();
        }

        Logger.Instance.Log(new LogMessage(LogTypes.Log, "CdnDM. " + (p_Verify ? $"Verify complete, repaired {RepairedCount}" : "Install complete") + ".", true));
        StopProgressTimer();
        StatusText = Localization.GetLocalizedStr("DmStatusDone");
        ProgressPercent = 100;
        // IsDownloading is cleared before the forced raise, so handlers already see the run as
        // finished.
        IsDownloading = false;
        RaiseProgress(true);
        Completed?.Invoke(this, true, null);
      }
      catch (OperationCanceledException) when (l_Token.IsCancellationRequested)
      {
        // Only a cancellation of this run's own token lands here. Any other
        // OperationCanceledException falls through to the general handler as an error.
        StopProgressTimer();
        IsDownloading = false;
        // A cancel removes the install itself, a plain stop leaves it paused.
        if (_discardRequested)
          return;

        IsPaused = true;
        StatusText = Localization.GetLocalizedStr("TdmStatusPaused");
        RaiseProgress(true);
        Completed?.Invoke(this, false, "Paused");
        Logger.Instance.Log(new LogMessage(LogTypes.Log, "CdnDM. Paused by user.", true));
      }
      catch (Exception l_Exc)
      {
        Logger.Instance.Log(new LogMessage(LogTypes.Error, $"CdnDM. Error: {l_Exc}", false));
        StopProgressTimer();
        StatusText = Localization.GetLocalizedStr("DmStatusError");
        IsDownloading = false;
        RaiseProgress(true);
        Completed?.Invoke(this, false, l_Exc.Message);
      }
      finally
      {
        // Cleared whatever the outcome. StopProgressTimer nulls the timer, so calling it again
        // here does no harm.
        IsVerifying = false;
        StopProgressTimer();
      }
    }

    private async Task RunPipelineAsync(string p_ExpansionKey, bool p_Verify, CancellationToken p_Token)
    {
      ExpansionInfo l_Info;
      // The CDN root comes from the registry, not from the saved settings.
      if (!ExpansionRegistry.Expansions.TryGetValue(p_ExpansionKey, out l_Info) || string.IsNullOrEmpty(l_Info.CdnUrl))
        throw new InvalidOperationException($"No CDN configured for {p_ExpansionKey}.");

      string l_Folder = ExpansionWorker.Instance.GetSettings(p_ExpansionKey).GameFolder;
      if (string.IsNullOrEmpty(l_Folder))
        throw new InvalidOperationException("The game folder is not set.");

      // Writing into the storage of a running client is refused before anything is fetched.
      if (ExpansionWorker.Instance.IsRunning(p_ExpansionKey))
        throw new InvalidOperationException(Localization.GetLocalizedStr("CdmClientRunning"));

      string l_BuildInfoPath = Path.Combine(l_Folder, ".build.info");
      // An install into an empty folder starts by unpacking the minimal client archive, which
      // supplies .build.info. A verify without that file has nothing to compare against.
      if (!File.Exists(l_BuildInfoPath))
      {
        if (p_Verify)
          throw new FileNotFoundException("The client has no .build.info, nothing to verify against.");

        await BootstrapAsync(l_Info.MinClientUrl, l_Folder, p_Token);
      }

      SetStatus("CdmStatusPreparing");
      List<Dictionary<string, string>> l_BuildInfo = Tact.ParseTable(File.ReadAllText(l_BuildInfoPath));
      // The row whose Active column is 1 is used. Without one the first row is taken, and an empty
      // table gives an empty row, so the defaults below apply.
      Dictionary<string, string> l_Active = l_BuildInfo.Find(p_Row => p_Row.TryGetValue("Active", out string l_Value) && l_Value == "1")
        ?? (l_BuildInfo.Count > 0 ? l_BuildInfo[0] : new Dictionary<string, string>());
      // The Branch value chooses the rows of the versions and cdns tables. An empty or absent
      // value falls back to eu.
      string l_Region = l_Active.TryGetValue("Branch", out string l_Branch) && l_Branch.Length > 0 ? l_Branch : "eu";
      HashSet<string> l_Tags = ParseTags(l_Active.TryGetValue("Tags", out string l_TagText) ? l_TagText : null);

      string l_CdnRoot = l_Info.CdnUrl.TrimEnd('/');
      // PickRow falls back to the first row when no row matches the region, so a branch unknown to
      // the CDN still gets a build.
      Dictionary<string, string> l_Version = PickRow(Tact.ParseTable(await FetchTextAsync(l_CdnRoot + "/versions", p_Token)), "Region", l_Region);
      Dictionary<string, string> l_Cdn = PickRow(Tact.ParseTable(await FetchTextAsync(l_CdnRoot + "/cdns", p_Token)), "Name", l_Region);
      string l_Scheme = new Uri(l_CdnRoot).Scheme;
      string l_CdnPath = l_Cdn["Path"].Trim('/');
      List<string> l_Hosts = l_Cdn["Hosts"].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(p_Host => l_Scheme + "://" + p_Host + "/" + l_CdnPath)
        .ToList();
      if (l_Hosts.Count == 0)
        throw new InvalidDataException("The cdns file lists no hosts.");

      // The connection limit is raised for every host, so all workers can hold connections at
      // once.
      foreach (string l_Host in l_Hosts)
        ServicePointManager.FindServicePoint(new Uri(l_Host)).ConnectionLimit = _workers * 2;

      Logger.Instance.Log(new LogMessage(LogTypes.Log, $"CdnDM. Build {l_Version["BuildConfig"]}, cdn config {l_Version["CDNConfig"]}, {l_Hosts.Count} host(s), tags: {string.Join(" ", l_Tags)}", true));

      string l_ConfigDir = Path.Combine(l_Folder, "Data", "config");
      // Configs are read from the local config folder when their MD5 matches the key and fetched
      // otherwise. The CDN config's archives list fixes the archive numbers that the index uses.
      Dictionary<string, string[]> l_BuildConfig = Tact.ParseConfig(await GetConfigAsync(l_Hosts, l_ConfigDir, l_Version["BuildConfig"], p_Token));
      Dictionary<string, string[]> l_CdnConfig = Tact.ParseConfig(await GetConfigAsync(l_Hosts, l_ConfigDir, l_Version["CDNConfig"], p_Token));
      string[] l_Archives = l_CdnConfig["archives"];

      string l_IndexDir = Path.Combine(l_Folder, "Data", "indices");
      Dictionary<Key16, CdnLocation> l_Index = new Dictionary<Key16, CdnLocation>();
      // Each archive's index is loaded under the archive's position in that list, filling one map
      // from encoded key to archive, offset and size.
      for (int l_Archive = 0; l_Archive < l_Archives.Length; l_Archive++)
      {
        p_Token.ThrowIfCancellationRequested();
        Tact.LoadArchiveIndex(await GetIndexAsync(l_Hosts, l_IndexDir, l_Archives[l_Archive], p_Token), l_Archive, l_Index);
      }

      // The encoding table and the manifests it leads to are stored alongside the game files.
      Dictionary<Key16, byte[]> l_MetaBlobs = new Dictionary<Key16, byte[]>();
      byte[] l_Download;
      List<DownloadEntry> l_Wanted;
      using (MD5 l_Md5 = MD5.Create())
      {
        // The second value of the encoding entry is used as the encoded key of the encoding file,
        // which is fetched and MD5 checked like any blob.
        Key16 l_EncodingKey = Key16.FromHex(l_BuildConfig["encoding"][1]);
        byte[] l_EncodingBlob = await FetchBlobAsync(l_Hosts, l_Archives, l_Index, l_EncodingKey, l_Md5, p_Token);
        l_MetaBlobs[l_EncodingKey] = l_EncodingBlob;
        // The encoding table resolves the root, install and download manifests to encoded keys. A
        // key already fetched is not fetched again.
        Dictionary<string, Key16> l_MetaKeys = ResolveMetaKeys(l_BuildConfig, Tact.DecodeBlte(l_EncodingBlob));
        foreach (Key16 l_Key in l_MetaKeys.Values)
        {
          if (!l_MetaBlobs.ContainsKey(l_Key))
            l_MetaBlobs[l_Key] = await FetchBlobAsync(l_Hosts, l_Archives, l_Index, l_Key, l_Md5, p_Token);
        }

        // An install wants only the download entries that match the tags, up to _maxPriority.
        l_Download = Tact.DecodeBlte(l_MetaBlobs[l_MetaKeys["download"]]);
        l_Wanted = Tact.SelectDownload(l_Download, l_Tags, _maxPriority);
      }

      using (CascStorage l_Storage = new CascStorage(Path.Combine(l_Folder, "Data", "data")))
      {
        try
        {
          Dictionary<Key16, long> l_Todo = new Dictionary<Key16, long>();
          HashSet<Key16> l_Damaged = new HashSet<Key16>();
          // A verify checks every tagged entry at any priority, plus the metadata blobs, whose
          // known size is their length in memory. Damaged ones go into the to-do set with that
          // size.
          if (p_Verify)
          {
            Dictionary<Key16, long> l_Known = new Dictionary<Key16, long>();
            foreach (DownloadEntry l_Entry in Tact.SelectDownload(l_Download, l_Tags, int.MaxValue))
              l_Known[l_Entry.EKey] = l_Entry.Size;
            foreach (KeyValuePair<Key16, byte[]> l_Meta in l_MetaBlobs)
              l_Known[l_Meta.Key] = l_Meta.Value.Length;

            l_Damaged = CheckStored(l_Storage, l_Known, p_Token);
            foreach (Key16 l_Key in l_Damaged)
              l_Todo[l_Key] = l_Known[l_Key];
          }

          // A wanted entry missing from the storage index is fetched in both modes.
          foreach (DownloadEntry l_Entry in l_Wanted)
          {
            if (!l_Storage.Contains(l_Entry.EKey))
              l_Todo[l_Entry.EKey] = l_Entry.Size;
          }

          // The metadata is already in memory and checked, it is written without a fetch.
          int l_MetaWritten = 0;
          foreach (KeyValuePair<Key16, byte[]> l_Meta in l_MetaBlobs)
          {
            // Metadata is written straight from memory when it is missing or damaged. It is then
            // removed from the to-do list so it is not fetched again.
            if (!l_Storage.Contains(l_Meta.Key) || l_Damaged.Contains(l_Meta.Key))
            {
              l_Storage.Add(l_Meta.Key, l_Meta.Value, 0, l_Meta.Value.Length);
              l_Todo.Remove(l_Meta.Key);
              l_MetaWritten++;
            }
          }

          // For a verify, the repaired count is the keys still to fetch plus the metadata
          // rewritten.
          if (p_Verify)
            RepairedCount = l_Todo.Count + l_MetaWritten;

          Logger.Instance.Log(new LogMessage(LogTypes.Log, $"CdnDM. {l_Wanted.Count} files wanted, {l_Todo.Count} to fetch ({DownloadManager.FormatSize(l_Todo.Values.Sum())}).", true));

          if (l_Todo.Count > 0)
          {
            SetStatus(p_Verify ? "CdmStatusRepairing" : "CdmStatusDownloading");
            await DownloadAsync(l_Storage, l_Hosts, l_Archives, l_Index, l_Todo, l_Folder, p_Token);
          }

          SetStatus("CdmStatusFinishing");
        }
        finally
        {
          // The storage index is flushed on success, error and cancel alike, so a stopped run
          // keeps what it wrote. A flush failure is only logged, so it does not replace the
          // exception already leaving the block.
          try
          {
            l_Storage.Flush();
          }
          catch (Exception l_Exc)
          {
            Logger.Instance.Log(new LogMessage(LogTypes.Error, $"CdnDM. Failed to write the storage index: {l_Exc.Message}", false));
          }
        }
      }
    }

    private async Task BootstrapAsync(string p_ZipUrl, string p_Folder, CancellationToken p_Token)
    {
      // Without a configured archive URL, an install into a folder without .build.info cannot
      // start.
      if (string.IsNullOrEmpty(p_ZipUrl))
        throw new InvalidOperationException("No minimal client archive is configured.");

      SetStatus("CdmStatusBootstrap");
      Directory.CreateDirectory(p_Folder);
      // The archive is fetched whole into memory. Its Content-Length, when given, becomes
      // TotalBytes so the bootstrap shows progress.
      ArraySegment<byte> l_Zip = await FetchAsync(new[] { p_ZipUrl }, "client archive", 0, -1, false, true, p_Token, p_Length => TotalBytes = p_Length);

      // The zip is read straight from the fetched buffer, with no temporary file.
      using (ZipArchive l_Archive = new ZipArchive(new MemoryStream(l_Zip.Array, l_Zip.Offset, l_Zip.Count), ZipArchiveMode.Read))
      {
        // .build.info goes in last, so a bootstrap that stops halfway is not taken for a finished one.
        ZipArchiveEntry l_BuildInfo = null;
        foreach (ZipArchiveEntry l_Entry in l_Archive.Entries)
        {
          p_Token.ThrowIfCancellationRequested();
          if (string.Equals(l_Entry.FullName, ".build.info", StringComparison.OrdinalIgnoreCase))
            l_BuildInfo = l_Entry;
          else
            DownloadManager.ExtractEntry(l_Entry, p_Folder);
        }

        // An archive without .build.info fails here, after its other entries are already
        // extracted.
        if (l_BuildInfo == null)
          throw new InvalidDataException("The client archive has no .build.info.");

        DownloadManager.ExtractEntry(l_BuildInfo, p_Folder);
      }

      Logger.Instance.Log(new LogMessage(LogTypes.Log, $"CdnDM. Client archive extracted to {p_Folder}.", true));
    }

    /// <summary>
    /// Reads every known key that the storage index locates and checks it against its key. Keys the
    /// index does not hold are not reported here. The wanted loop picks them up, and only if their
    /// priority is wanted.
    /// </summary>
    private HashSet<Key16> CheckStored(CascStorage p_Storage, Dictionary<Key16, long> p_Known, CancellationToken p_Token)
    {
      SetStatus("CdmStatusVerifying");
      List<StoredEntry> l_Stored = new List<StoredEntry>();
      foreach (Key16 l_Key in p_Known.Keys)
      {
        if (p_Storage.TryGetLocation(l_Key, out int l_Archive, out long l_Offset, out int l_Size))
          l_Stored.Add(new StoredEntry { EKey = l_Key, Archive = l_Archive, Offset = l_Offset, Size = l_Size });
      }

      // Reading in storage order keeps the disk access sequential.
      l_Stored.Sort((p_A, p_B) => p_A.Archive != p_B.Archive ? p_A.Archive.CompareTo(p_B.Archive) : p_A.Offset.CompareTo(p_B.Offset));
      // Progress in this phase counts stored bytes read, so the percentage follows the check.
      TotalBytes = l_Stored.Sum(p_Entry => (long)p_Entry.Size);
      Interlocked.Exchange(ref _received, 0);

      HashSet<Key16> l_Damaged = new HashSet<Key16>();
      using (MD5 l_Md5 = MD5.Create())
      {
        foreach (StoredEntry l_Entry in l_Stored)
        {
          p_Token.ThrowIfCancellationRequested();
          // A null read, a block no longer than its 30 byte header, or data failing the key check
          // marks the key damaged.
          byte[] l_Data = p_Storage.Read(l_Entry.Archive, l_Entry.Offset, l_Entry.Size);
          // A stored entry starts with a 30 byte header ahead of the encoded data.
          if (l_Data == null || l_Data.Length <= 30 || !Tact.VerifyBlob(l_Entry.EKey, l_Data, 30, l_Data.Length - 30, l_Md5))
            l_Damaged.Add(l_Entry.EKey);
          Interlocked.Add(ref _received, l_Entry.Size);
        }
      }

      Logger.Instance.Log(new LogMessage(LogTypes.Log, $"CdnDM. Checked {l_Stored.Count} stored files, {l_Damaged.Count} damaged.", true));
      return l_Damaged;
    }

    private async Task DownloadAsync(CascStorage p_Storage, List<string> p_Hosts, string[] p_Archives, Dictionary<Key16, CdnLocation> p_Index, Dictionary<Key16, long> p_Todo, string p_Folder, CancellationToken p_Token)
    {
      // Jobs are planned once and then only read by the workers.
      List<RangeJob> l_Jobs = PlanJobs(p_Archives, p_Index, p_Todo);
      // Loose jobs have no known length, so their download manifest size is counted for them.
      long l_Total = l_Jobs.Sum(p_Job => p_Job.Length >= 0 ? p_Job.Length : p_Job.Estimate);
      // Free space must cover the planned bytes, a 30 byte header per file and the reserve. For
      // example, 1000 files over 2 GiB need 2 GiB plus 30000 bytes plus 512 MiB.
      EnsureFreeSpace(p_Folder, l_Total + p_Todo.Count * 30L);
      TotalBytes = l_Total;
      ProgressPercent = 0;
      Interlocked.Exchange(ref _received, 0);
      _missingLoose = 0;

      List<Key16> l_Failed = new List<Key16>();
      // Shared job cursor, moved forward by the workers.
      int[] l_Next = { -1 };

      // The linked source lets a failing worker or writer stop the others without cancelling the
      // caller's token, which is how a user cancel and a failure are told apart below.
      using (CancellationTokenSource l_RunCts = CancellationTokenSource.CreateLinkedTokenSource(p_Token))
      using (BlockingCollection<FetchedRange> l_Ready = new BlockingCollection<FetchedRange>(_workers * 2))
      {
        // The bounded queue holds at most 12 fetched ranges and Add blocks while it is full, so
        // the writer's pace bounds the memory the workers hold.
        Task[] l_Workers = new Task[_workers];
        for (int l_Worker = 0; l_Worker < _workers; l_Worker++)
          l_Workers[l_Worker] = Task.Run(() => FetchJobsAsync(l_Jobs, l_Next, p_Hosts, l_Ready, l_RunCts));

        // CompleteAdding runs once every worker has ended, faulted or not, which ends the writer's
        // loop.
        Task l_AllFetched = Task.WhenAll(l_Workers).ContinueWith(p_Task => l_Ready.CompleteAdding(), TaskScheduler.Default);

        // Only this thread writes to the storage.
        Exception l_WriteError = null;
        try
        {
          using (MD5 l_Md5 = MD5.Create())
          {
            // The loop ends when the workers finish, or throws when the linked token is cancelled
            // by a failing worker.
            foreach (FetchedRange l_Range in l_Ready.GetConsumingEnumerable(l_RunCts.Token))
            {
              WriteRange(p_Storage, l_Range, l_Md5, l_Failed);
              if (p_Storage.UnflushedBytes >= _flushEvery)
                p_Storage.Flush();
            }
          }
        }
        catch (Exception l_Exc)
        {
          // A write failure cancels the workers. A worker's failure arrives here only as the
          // cancellation of the consuming loop.
          l_WriteError = l_Exc;
          l_RunCts.Cancel();
        }

        // Waiting for every worker before rethrowing means no fetch is still running when the
        // method leaves.
        await l_AllFetched;
        // A user cancel takes priority and leaves as OperationCanceledException, which RunAsync
        // treats as a pause or a discard.
        p_Token.ThrowIfCancellationRequested();

        // A worker's own error is preferred over the write error, since a worker failure makes the
        // writer see only a cancellation.
        Exception l_FetchError = l_Workers
          .Where(p_Task => p_Task.IsFaulted)
          .Select(p_Task => p_Task.Exception.GetBaseException())
          .FirstOrDefault(p_Error => !(p_Error is OperationCanceledException));
        if (l_FetchError != null)
          ExceptionDispatchInfo.Capture(l_FetchError).Throw();
        if (l_WriteError != null)
          ExceptionDispatchInfo.Capture(l_WriteError).Throw();
      }

      // Damaged pieces and loose files missing on the CDN do not fail the run. They are logged,
      // with at most ten damaged keys listed.
      if (l_Failed.Count > 0 || _missingLoose > 0)
        Logger.Instance.Log(new LogMessage(LogTypes.Warning, $"CdnDM. Skipped {l_Failed.Count} damaged and {_missingLoose} missing files on the CDN: {string.Join(", ", l_Failed.Take(10))}", true));
    }

    /// <summary>
    /// Each worker takes the next job index from the shared cursor until none remain, so every job
    /// is fetched by exactly one worker.
    /// </summary>
    private async Task FetchJobsAsync(List<RangeJob> p_Jobs, int[] p_Next, List<string> p_Hosts, BlockingCollection<FetchedRange> p_Ready, CancellationTokenSource p_RunCts)
    {
      try
      {
        int l_JobIndex;
        while ((l_JobIndex = Interlocked.Increment(ref p_Next[0])) < p_Jobs.Count)
        {
          RangeJob l_Job = p_Jobs[l_JobIndex];
          ArraySegment<byte> l_Data;
          try
          {
            // Ranged jobs rent pooled buffers and count progress. Only a loose job's 404 is
            // skipped, and a missing archive range propagates and fails the run.
            l_Data = await FetchAsync(CdnUrls(p_Hosts, l_Job.Path), l_Job.Path, l_Job.Start, l_Job.Length, true, true, p_RunCts.Token);
          }
          catch (FileNotFoundException) when (l_Job.Length < 0)
          {
            // A loose file that is missing on the CDN is counted and skipped.
            Interlocked.Increment(ref _missingLoose);
            continue;
          }

          // Add blocks while the queue is full and gives up when the run is cancelled.
          p_Ready.Add(new FetchedRange { Job = l_Job, Data = l_Data }, p_RunCts.Token);
        }
      }
      catch (Exception l_Exc) when (!(l_Exc is OperationCanceledException))
      {
        // Cancelling the run stops the other workers and the writer. Rethrowing leaves this task
        // faulted for DownloadAsync to report.
        p_RunCts.Cancel();
        throw;
      }
    }

    /// <summary>
    /// Checks each piece of a fetched range against its key and adds the good ones to storage. A
    /// piece that fails or runs past the data goes to the failed list instead of throwing. For
    /// example, a job starting at 1000 with pieces at offsets 0 (200 bytes) and 300 (500 bytes)
    /// reads 800 bytes, and the second piece is taken from bytes 300 to 799.
    /// </summary>
    private static void WriteRange(CascStorage p_Storage, FetchedRange p_Range, MD5 p_Md5, List<Key16> p_Failed)
    {
      ArraySegment<byte> l_Data = p_Range.Data;
      foreach (Piece l_Piece in p_Range.Job.Pieces)
      {
        // A loose piece has size -1 and takes the whole fetched body.
        int l_Size = l_Piece.Size < 0 ? l_Data.Count : l_Piece.Size;
        if (l_Piece.Offset + l_Size > l_Data.Count || !Tact.VerifyBlob(l_Piece.EKey, l_Data.Array, l_Data.Offset + l_Piece.Offset, l_Size, p_Md5))
          p_Failed.Add(l_Piece.EKey);
        else
          p_Storage.Add(l_Piece.EKey, l_Data.Array, l_Data.Offset + l_Piece.Offset, l_Size);
      }

      // Only ranged fetches rent their buffer from the pool.
      if (p_Range.Job.Length >= 0)
        _bufferPool.Return(l_Data.Array);
    }

    /// <summary>
    /// Turns the to-do keys into fetch jobs. Keys absent from every archive index become loose
    /// jobs, and the rest are sorted by archive and offset and merged into ranges.
    /// </summary>
    private static List<RangeJob> PlanJobs(string[] p_Archives, Dictionary<Key16, CdnLocation> p_Index, Dictionary<Key16, long> p_Todo)
    {
      List<RangeJob> l_Jobs = new List<RangeJob>();
      List<KeyValuePair<Key16, CdnLocation>> l_Archived = new List<KeyValuePair<Key16, CdnLocation>>();
      foreach (KeyValuePair<Key16, long> l_Todo in p_Todo)
      {
        if (p_Index.TryGetValue(l_Todo.Key, out CdnLocation l_Found))
        {
          l_Archived.Add(new KeyValuePair<Key16, CdnLocation>(l_Todo.Key, l_Found));
        }
        else
        {
          // Not in any archive, fetched as a loose file of unknown length.
          RangeJob l_Loose = new RangeJob { Path = Tact.KeyPath("data", l_Todo.Key.ToString(), ""), Length = -1, Estimate = l_Todo.Value };
          l_Loose.Pieces.Add(new Piece { EKey = l_Todo.Key, Size = -1 });
          l_Jobs.Add(l_Loose);
        }
      }

      // Sorting by archive, then offset, makes pieces that lie near each other in one archive
      // consecutive, which the merge below relies on.
      l_Archived.Sort((p_A, p_B) => p_A.Value.Archive == p_B.Value.Archive
        ? p_A.Value.Offset.CompareTo(p_B.Value.Offset)
        : p_A.Value.Archive.CompareTo(p_B.Value.Archive));

      RangeJob l_Current = null;
      int l_CurrentArchive = -1;
      foreach (KeyValuePair<Key16, CdnLocation> l_Entry in l_Archived)
      {
        CdnLocation l_Location = l_Entry.Value;
        long l_End = (long)l_Location.Offset + l_Location.Size;
        // A piece joins the current job when it is in the same archive, starts at most 64 KiB past
        // the job's end, and keeps the span within 4 MiB. Trace: a piece at 0 of 100000 bytes
        // opens a job. One at 150000 of 50000 bytes has a gap of 50000 and joins, giving Length
        // 200000. One at 300000 has a gap of 100000 and opens a new job.
        bool l_Joins = l_Current != null
          && l_CurrentArchive == l_Location.Archive
          && l_Location.Offset - (l_Current.Start + l_Current.Length) <= _rangeGap
          && l_End - l_Current.Start <= _rangeMax;
        if (!l_Joins)
        {
          // A new job starts at the piece's offset with Length 0, so the update below sets Length
          // to the piece's size.
          l_Current = new RangeJob { Path = Tact.KeyPath("data", p_Archives[l_Location.Archive], ""), Start = l_Location.Offset };
          l_CurrentArchive = l_Location.Archive;
          l_Jobs.Add(l_Current);
        }

        l_Current.Pieces.Add(new Piece { EKey = l_Entry.Key, Offset = (int)(l_Location.Offset - l_Current.Start), Size = (int)l_Location.Size });
        // Math.Max keeps the end of an earlier, longer piece when an overlapping one ends before
        // it.
        l_Current.Length = Math.Max(l_Current.Length, l_End - l_Current.Start);
      }

      return l_Jobs;
    }

    /// <summary>
    /// Fetches a whole file (p_Length below 0) or a byte range, trying the URLs in turn. It returns
    /// the body as a segment whose array may be longer than the data when the buffer is rented.
    /// </summary>
    private async Task<ArraySegment<byte>> FetchAsync(IList<string> p_Urls, string p_Name, long p_Start, long p_Length, bool p_Pooled, bool p_CountProgress, CancellationToken p_Token, Action<long> p_OnLength = null)
    {
      Exception l_LastError = null;
      for (int l_Attempt = 0; l_Attempt < _attempts; l_Attempt++)
      {
        // Each attempt moves on to the next host.
        string l_Url = p_Urls[l_Attempt % p_Urls.Count];
        // Bytes this try added to the progress, taken back if the try fails.
        long l_Counted = 0;
        byte[] l_Rented = null;
        try
        {
          using (HttpRequestMessage l_Request = new HttpRequestMessage(HttpMethod.Get, l_Url))
          using (CancellationTokenSource l_Stall = CancellationTokenSource.CreateLinkedTokenSource(p_Token))
          {
            // The Range header's end is inclusive, so start 1000 with length 800 asks for bytes
            // 1000 to 1799.
            if (p_Length >= 0)
              l_Request.Headers.Range = new RangeHeaderValue(p_Start, p_Start + p_Length - 1);

            // The stall timer is armed before the request and rearmed after each read, so only 60
            // s of silence ends a try, not a long transfer.
            l_Stall.CancelAfter(_stallTimeoutMs);
            using (HttpResponseMessage l_Response = await _httpClient.SendAsync(l_Request, HttpCompletionOption.ResponseHeadersRead, l_Stall.Token))
            // A read that hangs does not always see the token, disposing the response breaks it off.
            using (l_Stall.Token.Register(() => l_Response.Dispose()))
            {
              // A 404 becomes FileNotFoundException, which the handler below rethrows at once,
              // without further tries.
              if (l_Response.StatusCode == HttpStatusCode.NotFound)
                throw new FileNotFoundException("Not on the CDN: " + p_Name);

              l_Response.EnsureSuccessStatusCode();
              // A plain 200 to a range request would carry the whole file, so it counts as a
              // failed try.
              if (p_Length >= 0 && l_Response.StatusCode != HttpStatusCode.PartialContent)
                throw new IOException($"The CDN ignored the range request for {p_Name}.");

              // The expected length is the requested range, else Content-Length, else -1 for
              // unknown.
              long l_Expected = p_Length >= 0 ? p_Length : l_Response.Content.Headers.ContentLength ?? -1;
              if (l_Expected >= 0)
                p_OnLength?.Invoke(l_Expected);

              using (Stream l_Stream = await l_Response.Content.ReadAsStreamAsync())
              {
                // Length is unknown for a loose file without Content-Length, so the body is
                // buffered whole. The stall timer restarts after every read here too.
                if (l_Expected < 0)
                {
                  using (MemoryStream l_Unknown = new MemoryStream())
                  {
                    byte[] l_Chunk = new byte[81920];
                    int l_Got;
                    while ((l_Got = await l_Stream.ReadAsync(l_Chunk, 0, l_Chunk.Length, l_Stall.Token)) > 0)
                    {
                      l_Unknown.Write(l_Chunk, 0, l_Got);
                      l_Stall.CancelAfter(_stallTimeoutMs);
                    }
                    return new ArraySegment<byte>(l_Unknown.ToArray());
                  }
                }

                // Only pooled ranged fetches rent. The rented array can be longer than asked,
                // which is why the segment carries l_Filled as its count.
                byte[] l_Buffer = p_Pooled && p_Length >= 0
                  ? (l_Rented = _bufferPool.Rent((int)l_Expected))
                  : new byte[l_Expected];
                int l_Filled = 0;
                while (l_Filled < l_Expected)
                {
                  // Reads at most 81920 bytes at a time and never past the expected length, so a
                  // rented array's extra space is never filled.
                  int l_Read = await l_Stream.ReadAsync(l_Buffer, l_Filled, (int)Math.Min(81920, l_Expected - l_Filled), l_Stall.Token);
                  // A stream that ends before the expected length fails the try rather than
                  // returning short data.
                  if (l_Read <= 0)
                    throw new IOException($"Connection closed early for {p_Name}: {l_Filled} of {l_Expected} bytes.");

                  l_Filled += l_Read;
                  if (p_CountProgress)
                  {
                    Interlocked.Add(ref _received, l_Read);
                    l_Counted += l_Read;
                  }

                  l_Stall.CancelAfter(_stallTimeoutMs);
                  // Each read's bytes are charged to the shared throttle, which may hold this
                  // worker until the next one-second window.
                  await ThrottleAsync(l_Read, p_Token);
                }

                return new ArraySegment<byte>(l_Buffer, 0, l_Filled);
              }
            }
          }
        }
        catch (FileNotFoundException)
        {
          // Returns the rented buffer and takes back counted progress before the 404 leaves
          // without a retry.
          ReleaseFailedAttempt(l_Rented, l_Counted);
          throw;
        }
        catch (Exception l_Exc)
        {
          ReleaseFailedAttempt(l_Rented, l_Counted);
          // A user cancel ends the fetch at once as OperationCanceledException. A stall-only
          // cancel does not pass this check and is retried like any other failure.
          p_Token.ThrowIfCancellationRequested();
          l_LastError = l_Exc;
          Logger.Instance.Log(new LogMessage(LogTypes.Warning, $"CdnDM. Attempt {l_Attempt + 1} for {p_Name} failed: {l_Exc.Message}", true));
          if (l_Attempt + 1 < _attempts)
            await Task.Delay(1000 << l_Attempt, p_Token);
        }
      }

      // After all tries, the last error is kept as the inner exception.
      throw new IOException($"Could not download {p_Name}: {l_LastError?.Message}", l_LastError);
    }

    /// <summary>
    /// Undoes what a failed try holds: the rented buffer goes back to the pool and its counted
    /// bytes come off _received.
    /// </summary>
    private void ReleaseFailedAttempt(byte[] p_Rented, long p_Counted)
    {
      if (p_Rented != null)
        _bufferPool.Return(p_Rented);

      if (p_Counted > 0)
        Interlocked.Add(ref _received, -p_Counted);
    }

    /// <summary>
    /// Limits the combined rate of all workers to MaxDownloadSpeed KiB per second. The setting is
    /// read on every call, so a change applies at once, and 0 or less turns the limit off.
    /// </summary>
    private async Task ThrottleAsync(int p_Bytes, CancellationToken p_Token)
    {
      int l_LimitKb = Properties.Settings.Default.MaxDownloadSpeed;
      if (l_LimitKb <= 0)
        return;

      int l_Delay = 0;
      lock (_limitLock)
      {
        DateTime l_Now = DateTime.UtcNow;
        // A window older than a second starts anew with zero bytes.
        if (l_Now - _limitWindow >= TimeSpan.FromSeconds(1))
        {
          _limitWindow = l_Now;
          _limitBytes = 0;
        }

        _limitBytes += p_Bytes;
        // When the window's bytes reach the limit, the caller waits until the window's end and the
        // next window begins there. With a limit of 512 (524288 bytes) reached 300 ms into a
        // window, the delay is 700 ms.
        if (_limitBytes >= l_LimitKb * 1024L)
        {
          DateTime l_NextWindow = _limitWindow.AddSeconds(1);
          l_Delay = (int)Math.Max(0, (l_NextWindow - l_Now).TotalMilliseconds);
          _limitWindow = l_NextWindow;
          _limitBytes = 0;
        }
      }

      if (l_Delay > 0)
        await Task.Delay(l_Delay, p_Token);
    }

    /// <summary>
    /// Fetches a small text file from one URL without counting progress. The versions and cdns
    /// tables are read this way.
    /// </summary>
    private async Task<string> FetchTextAsync(string p_Url, CancellationToken p_Token)
    {
      ArraySegment<byte> l_Data = await FetchAsync(new[] { p_Url }, p_Url, 0, -1, false, false, p_Token);
      return Encoding.UTF8.GetString(l_Data.Array, l_Data.Offset, l_Data.Count);
    }

    private async Task<byte[]> FetchWholeAsync(List<string> p_Hosts, string p_Path, CancellationToken p_Token)
    {
      ArraySegment<byte> l_Data = await FetchAsync(CdnUrls(p_Hosts, p_Path), p_Path, 0, -1, false, false, p_Token);
      // The array is returned as is when the segment spans it whole, and copied otherwise.
      return l_Data.Offset == 0 && l_Data.Count == l_Data.Array.Length ? l_Data.Array : l_Data.ToArray();
    }

    private static string[] CdnUrls(List<string> p_Hosts, string p_Path)
    {
      // Builds one URL per host, in host order, for FetchAsync to rotate through.
      return p_Hosts.Select(p_Host => p_Host + "/" + p_Path).ToArray();
    }

    private async Task<string> GetConfigAsync(List<string> p_Hosts, string p_ConfigDir, string p_Hex, CancellationToken p_Token)
    {
      // Configs are cached under two folder levels taken from the first two and the next two hex
      // digits, so key abcdef… is stored in ab/cd/abcdef….
      string l_Local = Path.Combine(p_ConfigDir, p_Hex.Substring(0, 2), p_Hex.Substring(2, 2), p_Hex);
      Key16 l_Key = Key16.FromHex(p_Hex);
      using (MD5 l_Md5 = MD5.Create())
      {
        byte[] l_Data = File.Exists(l_Local) ? File.ReadAllBytes(l_Local) : null;
        // A cached file is used only if its MD5 equals the key. A missing or mismatching one is
        // fetched, checked the same way and written over the cache.
        if (l_Data == null || !new Key16(l_Md5.ComputeHash(l_Data), 0).Equals(l_Key))
        {
          l_Data = await FetchWholeAsync(p_Hosts, Tact.KeyPath("config", p_Hex, ""), p_Token);
          if (!new Key16(l_Md5.ComputeHash(l_Data), 0).Equals(l_Key))
            throw new InvalidDataException($"Config {p_Hex} does not match its key.");

          Directory.CreateDirectory(Path.GetDirectoryName(l_Local));
          File.WriteAllBytes(l_Local, l_Data);
        }

        return Encoding.UTF8.GetString(l_Data);
      }
    }

    private async Task<byte[]> GetIndexAsync(List<string> p_Hosts, string p_IndexDir, string p_Archive, CancellationToken p_Token)
    {
      // An index is cached by archive name. A cached file of at least 4148 bytes is reused as it
      // is, and a shorter or missing one is fetched and written again.
      string l_Local = Path.Combine(p_IndexDir, p_Archive + ".index");
      if (File.Exists(l_Local))
      {
        byte[] l_Cached = File.ReadAllBytes(l_Local);
        if (l_Cached.Length >= 4148)
          return l_Cached;
      }

      byte[] l_Data = await FetchWholeAsync(p_Hosts, Tact.KeyPath("data", p_Archive, ".index"), p_Token);
      Directory.CreateDirectory(p_IndexDir);
      File.WriteAllBytes(l_Local, l_Data);
      return l_Data;
    }

    /// <summary>
    /// Fetches one blob into an exact-size array, reading its range from an archive when the index
    /// locates it and as a loose file otherwise. Unlike WriteRange, a blob failing its key check
    /// throws, so the run fails.
    /// </summary>
    private async Task<byte[]> FetchBlobAsync(List<string> p_Hosts, string[] p_Archives, Dictionary<Key16, CdnLocation> p_Index, Key16 p_EKey, MD5 p_Md5, CancellationToken p_Token)
    {
      string l_Hex = p_EKey.ToString();
      ArraySegment<byte> l_Data;
      if (p_Index.TryGetValue(p_EKey, out CdnLocation l_Location))
        l_Data = await FetchAsync(CdnUrls(p_Hosts, Tact.KeyPath("data", p_Archives[l_Location.Archive], "")), l_Hex, l_Location.Offset, l_Location.Size, false, false, p_Token);
      else
        l_Data = await FetchAsync(CdnUrls(p_Hosts, Tact.KeyPath("data", l_Hex, "")), l_Hex, 0, -1, false, false, p_Token);

      byte[] l_Blob = l_Data.Offset == 0 && l_Data.Count == l_Data.Array.Length ? l_Data.Array : l_Data.ToArray();
      if (!Tact.VerifyBlob(p_EKey, l_Blob, 0, l_Blob.Length, p_Md5))
        throw new InvalidDataException($"{l_Hex} is damaged on the CDN.");

      return l_Blob;
    }

    /// <summary>
    /// Maps root, install and download to encoded keys. A second value in the build config is used
    /// directly, and a single value is a content key looked up in the encoding table. A named
    /// manifest that the table lacks fails the run. The download manifest is required, while the
    /// other two may be absent.
    /// </summary>
    private static Dictionary<string, Key16> ResolveMetaKeys(Dictionary<string, string[]> p_BuildConfig, byte[] p_Encoding)
    {
      Dictionary<string, Key16> l_Keys = new Dictionary<string, Key16>();
      Dictionary<string, Key16> l_ByContent = new Dictionary<string, Key16>();
      // An entry with a second value already names the encoded key, otherwise the
      // content key is looked up in the encoding table.
      foreach (string l_Name in new[] { "root", "install", "download" })
      {
        if (!p_BuildConfig.TryGetValue(l_Name, out string[] l_Values))
          continue;

        if (l_Values.Length > 1)
          l_Keys[l_Name] = Key16.FromHex(l_Values[1]);
        else
          l_ByContent[l_Name] = Key16.FromHex(l_Values[0]);
      }

      Dictionary<Key16, Key16> l_Found = Tact.FindEKeys(p_Encoding, l_ByContent.Values.ToList());
      foreach (KeyValuePair<string, Key16> l_Pair in l_ByContent)
      {
        if (!l_Found.TryGetValue(l_Pair.Value, out Key16 l_EKey))
          throw new InvalidDataException($"The {l_Pair.Key} file is missing from the encoding table.");

        l_Keys[l_Pair.Key] = l_EKey;
      }

      if (!l_Keys.ContainsKey("download"))
        throw new InvalidDataException("The build config has no download manifest.");

      return l_Keys;
    }

    private static HashSet<string> ParseTags(string p_Tags)
    {
      HashSet<string> l_Tags = new HashSet<string>(StringComparer.Ordinal);
      if (!string.IsNullOrEmpty(p_Tags))
      {
        // Splits on spaces and colons and drops a trailing '?', so "Windows x86_64? EU:text" gives
        // Windows, x86_64, EU and text.
        foreach (string l_Tag in p_Tags.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries))
          l_Tags.Add(l_Tag.TrimEnd('?'));
      }

      if (l_Tags.Count == 0)
        l_Tags.UnionWith(_defaultTags);

      return l_Tags;
    }

    /// <summary>
    /// Returns the first row whose column equals the value, ignoring case, else the first row. An
    /// empty table throws.
    /// </summary>
    private static Dictionary<string, string> PickRow(List<Dictionary<string, string>> p_Rows, string p_Column, string p_Value)
    {
      if (p_Rows.Count == 0)
        throw new InvalidDataException($"Empty table, expected a {p_Column} column.");

      return p_Rows.Find(p_Row => p_Row.TryGetValue(p_Column, out string l_Value) && string.Equals(l_Value, p_Value, StringComparison.OrdinalIgnoreCase))
        ?? p_Rows[0];
    }

    /// <summary>
    /// Throws when the drive holding the folder has less free space than needed plus the reserve. A
    /// drive that is not ready is not checked.
    /// </summary>
    private static void EnsureFreeSpace(string p_Folder, long p_Needed)
    {
      DriveInfo l_Drive;
      try
      {
        l_Drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(p_Folder)));
      }
      catch (ArgumentException)
      {
        // Network paths have no drive to ask.
        return;
      }

      long l_Required = p_Needed + _spaceReserve;
      if (l_Drive.IsReady && l_Drive.AvailableFreeSpace < l_Required)
        throw new IOException(string.Format(Localization.GetLocalizedStr("CdmNoSpace"), DownloadManager.FormatSize(l_Required), DownloadManager.FormatSize(l_Drive.AvailableFreeSpace)));
    }

    /// <summary>
    /// Sets the localised status text and always raises progress at once.
    /// </summary>
    private void SetStatus(string p_Key)
    {
      StatusText = Localization.GetLocalizedStr(p_Key);
      RaiseProgress(true);
    }

    /// <summary>
    /// Timer callback that computes speed from the bytes received since the last sample. The first
    /// tick only records a sample.
    /// </summary>
    private void UpdateProgress()
    {
      long l_Received = BytesReceived;
      DateTime l_Now = DateTime.UtcNow;
      if (_speedTime != DateTime.MinValue)
      {
        double l_Seconds = (l_Now - _speedTime).TotalSeconds;
        // Smoothing example: a shown 1000 B/s and a new sample of 2000 B/s give 0.7*1000 +
        // 0.3*2000 = 1300 B/s. A shown speed of 0 takes the sample as is.
        double l_Speed = l_Seconds > 0 ? Math.Max(0, (l_Received - _speedBytes) / l_Seconds) : 0;
        // Smoothed so the shown speed does not jump with every tick.
        DownloadSpeed = DownloadSpeed <= 0 ? l_Speed : DownloadSpeed * 0.7 + l_Speed * 0.3;
      }

      _speedBytes = l_Received;
      _speedTime = l_Now;
      // Percent is capped at 100 and rounded to one decimal, so 512 of 2048 bytes gives 25.0. With
      // TotalBytes at 0 it keeps its previous value.
      if (TotalBytes > 0)
        ProgressPercent = Math.Min(100, Math.Round(l_Received * 100d / TotalBytes, 1));

      RaiseProgress(true);
    }

    private void StopProgressTimer()
    {
      // Nulls the timer so a second call, as from RunAsync's finally block, does nothing.
      _progressTimer?.Dispose();
      _progressTimer = null;
    }

    private void RaiseProgress(bool p_Force)
    {
      DateTime l_Now = DateTime.UtcNow;
      // Forced raises skip the interval check. Others within 100 ms of the last raise are dropped.
      if (!p_Force && (l_Now - _lastProgressRaise).TotalMilliseconds < _progressIntervalMs)
        return;

      _lastProgressRaise = l_Now;
      ProgressChanged?.Invoke(this);
    }

    /// <summary>
    /// Raised on a background thread. The handler has to move elements itself.
    /// </summary>
    public event Action<CdnDownloadManager> ProgressChanged;

    /// <summary>
    /// (success, message). Raised on a background thread too.
    /// </summary>
    public event Action<CdnDownloadManager, bool, string> Completed;

    /// <summary>
    /// One encoded key inside a fetched body. Offset is relative to the job's Start, and Size -1
    /// marks a loose file that takes the whole body.
    /// </summary>
    private sealed class Piece
    {
      public Key16 EKey;
      public int Offset;
      public int Size;
    }

    /// <summary>
    /// Path is relative to each host. Length -1 marks a loose file of unknown size, whose manifest
    /// size in Estimate is counted only in totals.
    /// </summary>
    private sealed class RangeJob
    {
      public string Path;
      public long Start;
      public long Length;
      public long Estimate;
      public readonly List<Piece> Pieces = new List<Piece>();
    }

    /// <summary>
    /// A job paired with its fetched body, handed from a worker to the writer through the queue.
    /// </summary>
    private sealed class FetchedRange
    {
      public RangeJob Job;
      public ArraySegment<byte> Data;
    }

    /// <summary>
    /// Location of a key in the local storage, used to sort the verify reads into storage order.
    /// </summary>
    private struct StoredEntry
    {
      public Key16 EKey;
      public int Archive;
      public long Offset;
      public int Size;
    }
  }
}
