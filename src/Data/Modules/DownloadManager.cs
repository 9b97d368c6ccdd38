/*
 * Downloads a zip from a URL into a temporary file, extracts it into a target folder, and reports
 * progress through read-only properties and two events. A single lazily created instance runs one
 * download at a time, and IsDownloading guards against a second start. Bytes flow from the HTTP
 * response stream through an 80 KB buffer to the temp file, optionally throttled by the
 * MaxDownloadSpeed setting, and then each archive entry goes through ExtractEntry. Cancel signals
 * the per-download token source, which both phases check. The finally block deletes the temp file
 * and disposes that token source on every exit path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FenroTor.Data.Modules
{
    partial class DownloadManager
    {
        /// <summary>
        /// Lazy creates the one instance on first access, and the private constructor means no
        /// other instance can be made.
        /// </summary>
        private static readonly Lazy<DownloadManager> _instance = new Lazy<DownloadManager>(() => new DownloadManager());
        public static DownloadManager Instance => _instance.Value;

        // One shared HttpClient avoids rebuilding a connection pool per download.
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromHours(12) };
        /// <summary>
        /// A new one is made for each download, then disposed and set to null in finally, so Cancel
        /// does nothing between downloads.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Set before the first await and cleared in each of the success, cancel and error paths,
        /// so a call made while a download runs only logs a warning.
        /// </summary>
        public bool IsDownloading { get; private set; }
        public string StatusText { get; private set; } = string.Empty;
        public string ActiveTag { get; private set; }
        /// <summary>
        /// Rounded to one decimal place. During download it is the percent of bytes received, and
        /// during extraction the percent of entries done; it is reset to 0 between the two phases.
        /// </summary>
        public double ProgressPercent { get; private set; }
        public long BytesReceived { get; private set; }
        /// <summary>
        /// This is -1 when the server sends no Content-Length, and then the guard on TotalBytes
        /// &gt; 0 leaves ProgressPercent at 0 for the whole download.
        /// </summary>
        public long TotalBytes { get; private set; }

        public event Action<DownloadManager> ProgressChanged;
        /// <summary>
        /// The arguments are the manager, a success flag, and null on success, "Cancelled" on
        /// cancellation, or the exception message on error.
        /// </summary>
        public event Action<DownloadManager, bool, string> Completed;

        /// <summary>
        /// MinValue lets the first unforced raise pass the interval check.
        /// </summary>
        private DateTime _lastProgressRaise = DateTime.MinValue;
        private const int _progressIntervalMs = 100;

        private DownloadManager() { }

        public async Task DownloadAndExtractAsync(string p_Url, string p_TargetFolder, string p_Tag = null)
        {
            if (IsDownloading)
            {
                // A rejected call returns without raising Completed.
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "DownloadManager. Already downloading.", false));
                return;
            }

            IsDownloading = true;
            ActiveTag = p_Tag;
            ProgressPercent = 0;
            BytesReceived = 0;
            TotalBytes = 0;
            StatusText = Localization.GetLocalizedStr("DmStatusDownloading");
            // Forced so listeners see the reset state even if a raise happened within the last 100
            // ms.
            RaiseProgress(p_Force: true);

            _cts = new CancellationTokenSource();

            // The GUID gives each download its own temp file name, and the file is removed in
            // finally.
            string l_TempZip = Path.Combine(Path.GetTempPath(), $"cl_download_{Guid.NewGuid():N}.zip");

            Logger.Instance.Log(new LogMessage(LogTypes.Debug, "DownloadManager. Starting download: " + p_Url + " → " + l_TempZip, true));

            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is streamed chunk
                // by chunk instead of being buffered in memory, which is what allows progress per
                // chunk.
                using (HttpResponseMessage l_Response = await _httpClient.GetAsync(p_Url, HttpCompletionOption.ResponseHeadersRead, _cts.Token))
                {
                    l_Response.EnsureSuccessStatusCode();

                    TotalBytes = l_Response.Content.Headers.ContentLength ?? -1;

                    using (Stream l_HttpStream = await l_Response.Content.ReadAsStreamAsync())
                    using (FileStream l_FileStream = new FileStream(l_TempZip, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        byte[] l_Buffer = new byte[81920];
                        int l_Read;
                        // Leaky-bucket throttle: once bytes downloaded in the current 1s window exceed the
                        // cap, delay just enough to fill the remainder of that window. Average throughput
                        // stays at the cap regardless of buffer size. Setting is read live every chunk so the
                        // settings UI can change it mid-download without restarting.
                        DateTime l_LastThrottleCheck = DateTime.UtcNow;
                        long l_BytesInWindow = 0;
                        while ((l_Read = await l_HttpStream.ReadAsync(l_Buffer, 0, l_Buffer.Length, _cts.Token)) > 0)
                        {
                            await l_FileStream.WriteAsync(l_Buffer, 0, l_Read, _cts.Token);
                            BytesReceived += l_Read;

                            if (TotalBytes > 0)
                            {
                                // For example, 40,960,000 of 81,920,000 bytes gives 50.0.
                                ProgressPercent = Math.Round(((double)BytesReceived / TotalBytes) * 100, 1);
                            }

                            RaiseProgress();

                            int l_MaxDownloadSpeedKbps = Properties.Settings.Default.MaxDownloadSpeed;

                            if (l_MaxDownloadSpeedKbps > 0)
                            {
                                l_BytesInWindow += l_Read;
                                // The setting is in KB per second, so a value of 512 allows a
                                // budget of 524,288 bytes per one-second window.
                                long l_WindowMaxBytes = l_MaxDownloadSpeedKbps * 1024L;
                                TimeSpan l_ElapsedInWindow = DateTime.UtcNow - l_LastThrottleCheck;

                                if (l_BytesInWindow >= l_WindowMaxBytes)
                                {
                                    // If the budget is reached 300 ms into the window, the code
                                    // waits 700 ms. If more than 1000 ms has already passed, the
                                    // value is negative and there is no wait.
                                    int l_RemainingMs = (int)(1000 - l_ElapsedInWindow.TotalMilliseconds);
                                    if (l_RemainingMs > 0)
                                    {
                                        await Task.Delay(l_RemainingMs, _cts.Token);
                                    }
                                    l_LastThrottleCheck = DateTime.UtcNow;
                                    l_BytesInWindow = 0;
                                }
                                else if (l_ElapsedInWindow.TotalMilliseconds >= 1000)
                                {
                                    // The window ended without reaching the budget, so a new one
                                    // starts and the unused allowance is not carried over into a
                                    // later burst.
                                    l_LastThrottleCheck = DateTime.UtcNow;
                                    l_BytesInWindow = 0;
                                }
                            }
                        }
                    }
                }

                // This is reached only after both using blocks have closed, so the temp file is
                // complete and closed before ZipFile opens it.
                Logger.Instance.Log(new LogMessage(LogTypes.Log, "DownloadManager. Download complete: " + FormatSize(BytesReceived), true));

                StatusText = Localization.GetLocalizedStr("DmStatusExtracting");
                ProgressPercent = 0;
                RaiseProgress(p_Force: true);

                // Extraction runs on a thread-pool thread, so ProgressChanged handlers called from
                // inside it run on that thread, not the caller's.
                await Task.Run(() =>
                {
                    // Skips opening the archive when cancellation was requested after the last
                    // chunk was read.
                    _cts.Token.ThrowIfCancellationRequested();

                    using (ZipArchive l_Archive = ZipFile.OpenRead(l_TempZip))
                    {
                        int l_Total = l_Archive.Entries.Count;
                        int l_Done = 0;

                        foreach (ZipArchiveEntry l_Entry in l_Archive.Entries)
                        {
                            // Cancelling between entries leaves the files already extracted in
                            // place.
                            _cts.Token.ThrowIfCancellationRequested();

                            ExtractEntry(l_Entry, p_TargetFolder);
                            l_Done++;
                            // Division by zero cannot happen here because the loop body runs only
                            // when entries exist.
                            ProgressPercent = Math.Round(((double)l_Done / l_Total) * 100, 1);
                            RaiseProgress();
                        }
                    }
                }, _cts.Token);

                Logger.Instance.Log(new LogMessage(LogTypes.Log, "DownloadManager. Extraction complete: " + p_TargetFolder, true));

                StatusText = Localization.GetLocalizedStr("DmStatusDone");
                ProgressPercent = 100;
                // Cleared before the forced raise so handlers already see the finished state.
                IsDownloading = false;
                RaiseProgress(p_Force: true);
                Completed?.Invoke(this, true, null);
            }
            catch (OperationCanceledException)
            {
                // Also catches TaskCanceledException from Task.Delay and HttpClient, so an
                // HttpClient timeout is reported as a cancellation.
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "DownloadManager. Download cancelled.", true));
                StatusText = Localization.GetLocalizedStr("DmStatusCancelled");
                IsDownloading = false;
                RaiseProgress(p_Force: true);
                Completed?.Invoke(this, false, "Cancelled");
            }
            catch (Exception l_Ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, "DownloadManager. Error: " + l_Ex.Message, false));
                StatusText = Localization.GetLocalizedStr("DmStatusError");
                IsDownloading = false;
                RaiseProgress(p_Force: true);
                Completed?.Invoke(this, false, l_Ex.Message);
            }
            finally
            {
                // Runs on every path. A failed delete is ignored so it cannot override the result
                // already reported.
                if (File.Exists(l_TempZip))
                {
                    try { File.Delete(l_TempZip); }
                    catch { /* ignore */ }
                }

                _cts?.Dispose();
                _cts = null;
                // Cleared only after Completed has fired, so Completed handlers can still read the
                // tag.
                ActiveTag = null;
            }
        }

        public void Cancel()
        {
            // Does nothing when no download is running or a cancel has already been requested.
            if (IsDownloading && _cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
                Logger.Instance.Log(new LogMessage(LogTypes.Debug, "DownloadManager. Cancel requested.", true));
            }
        }

        // Throttles raises to at most one per _progressIntervalMs so downloads with many tiny entries
        // don't spam the UI thread with per-entry PropertyChanged dispatches.
        private void RaiseProgress(bool p_Force = false)
        {
            DateTime l_Now = DateTime.UtcNow;

            // An unforced call 60 ms after the last raise is dropped, and the newer values appear
            // at the next raise that gets through.
            if (!p_Force && (l_Now - _lastProgressRaise).TotalMilliseconds < _progressIntervalMs)
            {
                return;
            }

            _lastProgressRaise = l_Now;
            ProgressChanged?.Invoke(this);
        }

        /// <summary>Extracts a single zip entry safely - creates parent dirs (including empty dirs)
        /// and refuses path traversal (zip entries like "../../foo").</summary>
        public static void ExtractEntry(ZipArchiveEntry p_Entry, string p_TargetFolder)
        {
            // Normalize trailing slash so StartsWith("base\\") can't false-match a sibling like "baseXYZ".
            string l_FullTargetRoot = Path.GetFullPath(p_TargetFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments. For example, target C:\Game with entry
            // "../x.txt" becomes C:\x.txt, which fails the prefix check below.
            string l_FullTargetPath = Path.GetFullPath(Path.Combine(l_FullTargetRoot, p_Entry.FullName));

            if (!l_FullTargetPath.StartsWith(l_FullTargetRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Zip entry escapes the target folder: " + p_Entry.FullName);
            }

            // Directory entries have an empty Name.
            if (string.IsNullOrEmpty(p_Entry.Name))
            {
                // Directory entry (Zip convention: name ends with '/')
                Directory.CreateDirectory(l_FullTargetPath);
                return;
            }

            // Creates parent folders, which archives may not list as separate directory entries.
            Directory.CreateDirectory(Path.GetDirectoryName(l_FullTargetPath));
            // Any existing file at this path is overwritten.
            p_Entry.ExtractToFile(l_FullTargetPath, overwrite: true);
        }

        public static string FormatSize(long p_Bytes)
        {
            // For example, 1536 bytes gives "1.5 KB" and 3,221,225,472 bytes gives "3.00 GB". The
            // 1024L in the GB bound keeps the multiplication from overflowing int.
            if (p_Bytes < 1024) return $"{p_Bytes} B";
            if (p_Bytes < 1024 * 1024) return $"{p_Bytes / 1024.0:F1} KB";
            if (p_Bytes < 1024L * 1024 * 1024) return $"{p_Bytes / (1024.0 * 1024):F1} MB";
            return $"{p_Bytes / (1024.0 * 1024 * 1024):F2} GB";
        }
    }
}
