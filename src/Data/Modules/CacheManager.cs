/*
 * Fetches the news list and the latest launcher version from the web API, keeping each in memory
 * and in a JSON file under the user's roaming application-data folder. Both fetch methods follow
 * the same path. A disk copy younger than its ten-minute TTL is used with no request at all.
 * Otherwise the API is called, and a valid reply replaces the in-memory value and is re-stamped on
 * disk. A failed request falls back to any disk copy, however old. The Is*Loaded flags tell
 * callers whether the matching property holds real data, and one shared instance is reached
 * through Instance.
 */
using FenroTor.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace FenroTor.Data.Modules
{
    internal class CacheManager
    {
        /// <summary>
        /// Lazy defers construction, and with it creation of the cache folder, until Instance is
        /// first read; its default mode runs the factory only once even under concurrent access.
        /// </summary>
        private static readonly Lazy<CacheManager> _instance = new Lazy<CacheManager>(() => new CacheManager());

        public static CacheManager Instance => _instance.Value;
        public List<NewsItem> News { get; private set; } = new List<NewsItem>();
        public LauncherVersion LauncherVersion { get; private set; }

        public bool IsNewsLoaded { get; private set; } = false;
        public bool IsVersionLoaded { get; private set; } = false;

        /// <summary>
        /// One static client serves every request; a reply slower than 10 seconds cancels the call,
        /// which surfaces as an exception and takes the stale-cache fallback.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private static readonly TimeSpan _newsTtl = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan _versionTtl = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The folder is named after the entry assembly, so each application gets its own path;
        /// static initializers run before the private constructor, so the path is set when
        /// CreateDirectory uses it.
        /// </summary>
        private static readonly string _cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Assembly.GetEntryAssembly().GetName().Name,
            "cache");

        private static readonly string _newsCacheFile = Path.Combine(_cacheDir, "news.json");
        private static readonly string _versionCacheFile = Path.Combine(_cacheDir, "version.json");

        private const string _newsUrl = "https://teltatro.example/api/news?lang={0}";
        private const string _launcherVersUrl = "https://teltatro.example/api/launcher-version";

        /// <summary>
        /// Disk format is the payload plus the UTC time it was stored, under fetched_at; the age
        /// check uses that stamp, not the file's own timestamps.
        /// </summary>
        private class CacheEnvelope<T>
        {
            [JsonProperty("fetched_at")]
            public DateTime FetchedAt { get; set; }
            [JsonProperty("data")]
            public T Data { get; set; }

            /// <summary>
            /// Strictly greater: with a 10-minute TTL, an envelope stored exactly 10 minutes ago is
            /// still fresh, while one stored 10 min 1 s ago is expired.
            /// </summary>
            public bool IsExpired(TimeSpan ttl) => DateTime.UtcNow - FetchedAt > ttl;
        }

        private CacheManager()
        {
            // Does nothing if the folder already exists, so repeated launches reuse it.
            Directory.CreateDirectory(_cacheDir);
        }

        public async Task FetchNewsAsync()
        {
            // Null when the file is missing or unreadable; it stays in scope past the freshness
            // check so the catch block can still fall back to it.
            var l_Cached = ReadFromDisk<List<NewsItem>>(_newsCacheFile);
            if (l_Cached != null && !l_Cached.IsExpired(_newsTtl))
            {
                News = l_Cached.Data;
                IsNewsLoaded = true;
                Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"CacheManager. News loaded from disk cache ({l_Cached.Data.Count} items, age: {(int)(DateTime.UtcNow - l_Cached.FetchedAt).TotalMinutes}m)"));
                return;
            }

            var l_Lang = Localization.GetCurrentLocale();
            // The locale code fills the {0} placeholder of the news query, while the disk cache
            // file is the same for every locale.
            var l_Url = string.Format(_newsUrl, l_Lang);
            Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"CacheManager. Fetching news from {l_Url}"));

            try
            {
                var l_Response = await _httpClient.GetStringAsync(l_Url);
                var l_News = JsonConvert.DeserializeObject<NewsResponse>(l_Response)?.News;

                // A reply that parses to null leaves News untouched and does not fall back to the
                // disk copy; only an exception reaches the fallback below.
                if (l_News != null)
                {
                    News = l_News;
                    IsNewsLoaded = true;
                    WriteToDisk(_newsCacheFile, l_News);
                    Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"CacheManager. News fetched and cached: {l_News.Count} items"));
                }
                else
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, "CacheManager. News response was null or empty."));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, $"CacheManager. Failed to fetch news: {ex.Message}"));
                // Any disk copy, even an expired one, is used; with no file at all, News keeps its
                // previous value and IsNewsLoaded is not set.
                if (l_Cached != null)
                {
                    News = l_Cached.Data;
                    IsNewsLoaded = true;
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, "CacheManager. Using expired news cache as fallback."));
                }
            }
        }

        public async Task FetchLauncherVersionAsync()
        {
            var l_Cached = ReadFromDisk<LauncherVersion>(_versionCacheFile);
            if (l_Cached != null && !l_Cached.IsExpired(_versionTtl))
            {
                LauncherVersion = l_Cached.Data;
                IsVersionLoaded = true;
                Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"CacheManager. Version loaded from disk cache ({l_Cached.Data.Version}, age: {(int)(DateTime.UtcNow - l_Cached.FetchedAt).TotalMinutes}m)"));
                return;
            }

            Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"CacheManager. Fetching launcher version from {_launcherVersUrl}"));

            try
            {
                var l_Response = await _httpClient.GetStringAsync(_launcherVersUrl);
                var l_Version = JsonConvert.DeserializeObject<LauncherVersion>(l_Response);

                // A reply without a version string counts as invalid and is neither stored in
                // memory nor written to disk.
                if (l_Version != null && !string.IsNullOrEmpty(l_Version.Version))
                {
                    LauncherVersion = l_Version;
                    IsVersionLoaded = true;
                    WriteToDisk(_versionCacheFile, l_Version);
                    Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"CacheManager. Version fetched and cached: {l_Version.Version}"));
                }
                else
                {
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, "CacheManager. Version response was null or empty."));
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, $"CacheManager. Failed to fetch launcher version: {ex.Message}"));
                if (l_Cached != null)
                {
                    LauncherVersion = l_Cached.Data;
                    IsVersionLoaded = true;
                    Logger.Instance.Log(new LogMessage(LogTypes.Warning, "CacheManager. Using expired version cache as fallback."));
                }
            }
        }

        /// <summary>
        /// Resets both values and both flags and deletes both files, so the next fetch must go to
        /// the network; in-memory state is cleared even if a delete fails.
        /// </summary>
        public void ClearCache()
        {
            News = new List<NewsItem>();
            LauncherVersion = null;
            IsNewsLoaded = false;
            IsVersionLoaded = false;
            DeleteFile(_newsCacheFile);
            DeleteFile(_versionCacheFile);
            Logger.Instance.Log(new LogMessage(LogTypes.Log, "CacheManager. Cache cleared."));
        }

        private void WriteToDisk<T>(string p_Path, T p_Data)
        {
            try
            {
                // The stamp is the write time, which for fresh data equals the fetch time; write
                // errors are only logged, so the in-memory value set by the caller remains.
                var l_Envelope = new CacheEnvelope<T> { FetchedAt = DateTime.UtcNow, Data = p_Data };
                File.WriteAllText(p_Path, JsonConvert.SerializeObject(l_Envelope, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, $"CacheManager. Failed to write cache to disk ({p_Path}): {ex.Message}"));
            }
        }

        private CacheEnvelope<T> ReadFromDisk<T>(string p_Path)
        {
            // Missing, unreadable and malformed files all return null, which the fetch methods
            // treat as no cache.
            if (!File.Exists(p_Path)) return null;
            try
            {
                return JsonConvert.DeserializeObject<CacheEnvelope<T>>(File.ReadAllText(p_Path));
            }
            catch (Exception ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, $"CacheManager. Failed to read cache from disk ({p_Path}): {ex.Message}"));
                return null;
            }
        }

        private void DeleteFile(string p_Path)
        {
            try { if (File.Exists(p_Path)) File.Delete(p_Path); }
            catch (Exception ex)
            {
                Logger.Instance.Log(new LogMessage(LogTypes.Error, $"CacheManager. Failed to delete cache file ({p_Path}): {ex.Message}"));
            }
        }
    }
}
