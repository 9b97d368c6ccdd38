/*
 * Downloads one file over HTTP into a target folder, unzips it when it is a .zip and extraction is
 * on, and then clears the saved pending URL for the expansion. StartAsync drives the whole run. It
 * first resolves a url.txt indirection through GetActualDownloadUrlAsync, then runs
 * DownloadFileAsync's retry loop, falling back once to the original URL, then extracts. Progress,
 * speed and status live in shared fields, which are pushed out through RaiseProgress, and the end
 * is reported once through Completed. Only a successful run clears the pending URL, so ResumeAsync
 * can restart an interrupted or failed download at the next launch.
 */
using FenroTor.Helpers;
using FenroTor.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FenroTor.Data.Modules
{
    internal partial class DownloadManager
    {
        // Constants
        private const int _bufferSize = 16 * 1024;

        // State
        public double DownloadSpeed { get; private set; }

        #region Public API
        /// <summary>
        /// The outcome comes only through Completed, never as a fault of the returned task for
        /// errors inside the run. Success gives (true, null), a cancel gives (false, "Cancelled")
        /// and any other failure gives (false, the exception message).
        /// </summary>
        public async Task StartAsync(string p_DownloadUrl, string p_TargetFolder, string p_ExpansionKey)
        {
            // A second call during a run logs a warning and returns without raising Completed, so
            // the caller gets no outcome from that call.
            if (IsDownloading)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Warning, "DownloadManager. Already downloading.", AddHeaderTime: false));
                return;
            }

            // Each run gets a fresh token source. Every read and write in DownloadFileAsync
            // observes _cts.Token, and the fallback filter below checks it.
            _cts = new CancellationTokenSource();
            IsDownloading = true;
            // The reset matters for TotalBytes: DownloadFileAsync keeps the old TotalBytes when a
            // response has no length, so a stale value from an earlier run would skew the percent.
            ProgressPercent = 0;
            BytesReceived = 0;
            TotalBytes = 0;
            DownloadSpeed = 0;

            StatusText = Localization.GetLocalizedStr("DmStatusStarting");
            RaiseProgress(true);

            Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"DownloadManager. Starting: {p_DownloadUrl} → {p_TargetFolder}", AddHeaderTime: true));

            try
            {
                // Resolve download URL if a url.txt was provided
                StatusText = Localization.GetLocalizedStr("DmStatusResolving");
                RaiseProgress(true);

                // A failed url.txt fetch is not retried. It leaves this try and ends the run
                // through the general error branch.
                string actualUrl = await GetActualDownloadUrlAsync(p_DownloadUrl);
                Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"DownloadManager. Resolved URL: {actualUrl}", AddHeaderTime: true));

                Directory.CreateDirectory(p_TargetFolder);
                string l_FileName = SplitFileName(actualUrl);
                string l_DestinationFile = Path.Combine(p_TargetFolder, l_FileName);
                bool l_IsArchive = IsArchive(l_FileName);

                // Download
                StatusText = Localization.GetLocalizedStr("DmStatusDownloading");
                RaiseProgress(true);

                long l_TotalWritten;
                try
                {
                    // When this throws, DownloadFileAsync has already used every one of its
                    // attempts. The fallback call below then gets a full set of attempts of its
                    // own.
                    l_TotalWritten = await DownloadFileAsync(actualUrl, l_DestinationFile);
                }
                catch (Exception downloadError) when (actualUrl != p_DownloadUrl && !_cts.IsCancellationRequested)
                {
                    // If URL was resolved (e.g. via url.txt) and the URL itself is broken (404),
                    // try falling back to the original source URL. A cancel is not a failure and
                    // goes on to the cancelled state.
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, $"DownloadManager. Resolved URL failed ({downloadError.Message}), falling back to original URL: {p_DownloadUrl}", AddHeaderTime: true));

                    StatusText = Localization.GetLocalizedStr("DmStatusDownloading");
                    RaiseProgress(true);

                    // The name and the archive check are taken again because the original URL may
                    // name a different file than the resolved one.
                    l_FileName = SplitFileName(p_DownloadUrl);
                    l_DestinationFile = Path.Combine(p_TargetFolder, l_FileName);
                    l_IsArchive = IsArchive(l_FileName);

                    l_TotalWritten = await DownloadFileAsync(p_DownloadUrl, l_DestinationFile);
                    actualUrl = p_DownloadUrl;
                }

                Logger.Instance.Log(new LogMessage(LogTypes.Log, $"DownloadManager. Downloaded: {FormatSize(l_TotalWritten)}", AddHeaderTime: true));

                // Extract if needed
                if (l_IsArchive && FenroTor.Properties.Settings.Default.AutoExtract)
                {
                    StatusText = Localization.GetLocalizedStr("DmStatusExtracting");
                    RaiseProgress(true);

                    // Extraction runs on the thread pool so the awaiting caller is not blocked
                    // while the archive unpacks.
                    await Task.Run(() => ExtractArchive(l_DestinationFile, p_TargetFolder));
                    Logger.Instance.Log(new LogMessage(LogTypes.Log, $"DownloadManager. Extracted to: {p_TargetFolder}", AddHeaderTime: true));
                }

                // Clean up download url setting after success
                ClearPendingDownload(p_ExpansionKey);

                StatusText = Localization.GetLocalizedStr("DmStatusDone");
                ProgressPercent = 100;
                // IsDownloading is cleared before the last progress event and Completed, so their
                // handlers already see an idle manager and may start another run.
                IsDownloading = false;
                RaiseProgress(true);
                Completed?.Invoke(this, true, null);
            }
            catch (OperationCanceledException)
            {
                IsDownloading = false;
                StatusText = Localization.GetLocalizedStr("DmStatusCancelled");
                RaiseProgress(true);
                Completed?.Invoke(this, false, "Cancelled");
            }
            catch (Exception ex)
            {
                // This catches, for example, the last failed attempt of DownloadFileAsync, an
                // unreachable url.txt, an invalid URL or an unreadable zip. Only the message is
                // logged and passed on.
                Logger.Instance.Log(new LogMessage(LogTypes.Error, $"DownloadManager. Error: {ex.Message}", AddHeaderTime: false));
                StatusText = Localization.GetLocalizedStr("DmStatusError");
                IsDownloading = false;
                RaiseProgress(true);
                Completed?.Invoke(this, false, ex.Message);
            }
        }

        /// <summary>
        /// Called on application startup — checks if a download was interrupted and resumes it.
        /// </summary>
        public async Task ResumeAsync()
        {
            // Only the TAB_WOD expansion is checked. StartAsync's own guard still applies, so a
            // resume while a run is active only logs a warning.
            ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(Constants.Keys.TAB_WOD);

            // Both the URL and the folder must be set. ClearPendingDownload empties only the URL,
            // so a finished download is not resumed.
            if (string.IsNullOrEmpty(l_Settings.DownloadUrl) || string.IsNullOrEmpty(l_Settings.GameFolder))
                return;

            Logger.Instance.Log(new LogMessage(LogTypes.Log, $"DownloadManager. Resuming download: {l_Settings.DownloadUrl}", AddHeaderTime: true));

            // The file is fetched again from its first byte: range requests exist only between
            // attempts inside one DownloadFileAsync call, which starts at zero and opens the file
            // with FileMode.Create.
            await StartAsync(l_Settings.DownloadUrl, l_Settings.GameFolder, Constants.Keys.TAB_WOD);
        }

        #endregion

        #region Download
        private async Task<string> GetActualDownloadUrlAsync(string p_OriginalUrl)
        {
            // The test is on the whole URL, so "…/url.txt?v=2" is not resolved, while a name such
            // as "…/myurl.txt" is.
            if (p_OriginalUrl.EndsWith("url.txt", StringComparison.OrdinalIgnoreCase))
            {
                using (HttpClient l_TxtClient = new HttpClient())
                {
                    // GetStringAsync throws on a non-success status, and that ends the run in
                    // StartAsync.
                    string l_Response = await l_TxtClient.GetStringAsync(p_OriginalUrl);

                    try
                    {
                        Dictionary<string, string> l_UrlData = JsonConvert.DeserializeObject<Dictionary<string, string>>(l_Response);
                        if (l_UrlData != null && l_UrlData.ContainsKey("url"))
                            return l_UrlData["url"];
                    }
                    catch
                    {
                        return l_Response.Trim();
                    }
                }
            }

            return p_OriginalUrl;
        }

        /// <summary>
        /// Retries the whole request up to DM_MAX_RETRIES times. l_TotalWritten carries over
        /// between attempts so a retry can ask only for the bytes it lacks, and the method returns
        /// the file's final length.
        /// </summary>
        private async Task<long> DownloadFileAsync(string p_Url, string p_DestinationFile)
        {
            long l_TotalWritten = 0;
            const int l_MaxRetries = Constants.DMConstants.DM_MAX_RETRIES;

            for (int l_Attempt = 1; l_Attempt <= l_MaxRetries; l_Attempt++)
            {
                try
                {
                    var l_Request = (HttpWebRequest)WebRequest.Create(p_Url);
                    l_Request.UserAgent = Constants.DMConstants.DM_USER_AGENT;
                    l_Request.Timeout = 30000;
                    l_Request.ReadWriteTimeout = 60000;
                    l_Request.AllowAutoRedirect = true;
                    l_Request.MaximumAutomaticRedirections = 10;

                    // For example, after 3,145,728 bytes have been written, the retry sends
                    // "Range: bytes=3145728-".
                    if (l_TotalWritten > 0)
                        l_Request.AddRange(l_TotalWritten);

                    // The mode is chosen before l_TotalWritten is reset below. Append is used only
                    // for a 206 that follows earlier data, and any other case truncates the file.
                    using (WebResponse l_Response = await l_Request.GetResponseAsync())
                    using (Stream l_ResponseStream = l_Response.GetResponseStream())
                    using (FileStream l_FileStream = new FileStream(p_DestinationFile, l_TotalWritten > 0 && ((HttpWebResponse)l_Response).StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, _bufferSize, true))
                    {
                        // Only a 206 goes on from the partial data. A server that ignores the range
                        // sends the whole file again, which replaces it.
                        if (((HttpWebResponse)l_Response).StatusCode != HttpStatusCode.PartialContent)
                            l_TotalWritten = 0;
                        long l_ContentLength = l_Response.ContentLength;
                        // For example, a 206 carrying 7 MB after 3 MB already written gives an
                        // expected total of 10 MB. A length of -1, which means unknown, keeps the
                        // previous TotalBytes.
                        long l_ExpectedTotal = l_ContentLength > 0 ? l_TotalWritten + l_ContentLength : TotalBytes;
                        TotalBytes = l_ExpectedTotal;

                        byte[] l_Buffer = new byte[_bufferSize];
                        int l_BytesRead = 0;

                        long l_SpeedBytesSinceLastCheck = 0;
                        DateTime l_SpeedLastCheck = DateTime.UtcNow;

                        // Cancelling makes ReadAsync or WriteAsync throw
                        // OperationCanceledException, which skips the retry catch below.
                        while ((l_BytesRead = await l_ResponseStream.ReadAsync(l_Buffer, 0, l_Buffer.Length, _cts.Token)) > 0)
                        {
                            await l_FileStream.WriteAsync(l_Buffer, 0, l_BytesRead, _cts.Token);
                            l_TotalWritten += l_BytesRead;
                            l_SpeedBytesSinceLastCheck += l_BytesRead;

                            DateTime l_Now = DateTime.UtcNow;
                            double l_MsSinceLastCheck = (l_Now - l_SpeedLastCheck).TotalMilliseconds;

                            // Update progress
                            BytesReceived = l_TotalWritten;

                            // With no known total the percent is left as it is. For example, 2.5
                            // MB of 10 MB gives 25.0.
                            if (l_ExpectedTotal > 0)
                                ProgressPercent = Math.Round((double)l_TotalWritten / l_ExpectedTotal * 100.0, 1);

                            // Calculate speed every ~500 ms
                            if (l_MsSinceLastCheck >= _progressIntervalMs * 5)
                            {
                                // Gives bytes per second. For example, 1,000,000 bytes over 500 ms
                                // gives 2,000,000.
                                DownloadSpeed = l_SpeedBytesSinceLastCheck / (l_MsSinceLastCheck / 1000.0);
                                l_SpeedBytesSinceLastCheck = 0;
                                l_SpeedLastCheck = l_Now;
                            }
                            // This fires for every chunk with false. The state changes in this
                            // file pass true.
                            RaiseProgress(false);
                        }

                        // Success!
                        DownloadSpeed = 0;
                        RaiseProgress(true);
                        return l_TotalWritten;
                    }
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, $"DownloadManager. Attempt {l_Attempt}/{l_MaxRetries} failed: {ex.Message}", AddHeaderTime: true));
                    // This rethrows at once when cancel was requested but the failure did not come
                    // as OperationCanceledException.
                    if (_cts.IsCancellationRequested)
                        throw;
                    if (l_Attempt == l_MaxRetries)
                        throw;
                    // With the default RetryDelaySeconds of 5 this waits 5000 ms. The wait takes
                    // no token, so a cancel during it is seen only when the next attempt reads.
                    int l_BackoffMs = FenroTor.Properties.Settings.Default.RetryDelaySeconds * 1000;
                    await Task.Delay(l_BackoffMs);
                }
            }

            // This is reached only when the retry count is below 1. Then no request is made and 0
            // is returned.
            return l_TotalWritten;
        }

        /// <summary>The file name in the URL's last path segment, unescaped.</summary>
        private static string SplitFileName(string p_Url)
        {
            // new Uri throws for a relative or malformed URL, and that ends the run as an error.
            return Uri.UnescapeDataString(Path.GetFileName(new Uri(p_Url).AbsolutePath));
        }

        /// <summary>Only a .zip counts, the one archive ZipFile opens.</summary>
        private static bool IsArchive(string p_FileName)
        {
            return p_FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        #region Post Processing
        /// <summary>
        /// The archive is opened read-only, and every entry is handed to ExtractEntry with the
        /// target folder. The .zip itself is left in place afterwards.
        /// </summary>
        private static void ExtractArchive(string p_ArchivePath, string p_TargetFolder)
        {
            using (ZipArchive l_Archive = ZipFile.OpenRead(p_ArchivePath))
            {
                foreach (ZipArchiveEntry l_Entry in l_Archive.Entries)
                    ExtractEntry(l_Entry, p_TargetFolder);
            }
        }

        private void ClearPendingDownload(string p_ExpansionKey)
        {
            ExpansionSettings l_Settings = ExpansionWorker.Instance.GetSettings(p_ExpansionKey);

            // Only the URL is emptied. The game folder stays, and ResumeAsync needs both to be
            // set, so an empty URL is enough to stop a resume.
            l_Settings.DownloadUrl = string.Empty;
            ExpansionWorker.Instance.SaveSettings();
        }
        #endregion
    }
}
