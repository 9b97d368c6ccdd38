// Stand-in for MonoTorrent, which the package registry does not serve. The engine only keeps its
// settings and the torrents added to it: it opens no connection and never downloads anything.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MonoTorrent.Client
{
    public class EngineSettings
    {
        internal EngineSettings(string p_CacheDirectory, int p_MaximumDownloadRate)
        {
            CacheDirectory = p_CacheDirectory;
            MaximumDownloadRate = p_MaximumDownloadRate;
        }

        internal string CacheDirectory { get; }

        // Bytes per second; 0 means no limit.
        internal int MaximumDownloadRate { get; }
    }

    public class EngineSettingsBuilder
    {
        public EngineSettingsBuilder()
        {
        }

        public EngineSettingsBuilder(EngineSettings p_Settings)
        {
            CacheDirectory = p_Settings.CacheDirectory;
            MaximumDownloadRate = p_Settings.MaximumDownloadRate;
        }

        public string CacheDirectory { get; set; }

        public int MaximumDownloadRate { get; set; }

        public EngineSettings ToSettings() => new EngineSettings(CacheDirectory, MaximumDownloadRate);
    }

    public class ClientEngine : IDisposable
    {
        private readonly List<TorrentManager> _managers = new List<TorrentManager>();

        public ClientEngine(EngineSettings p_Settings)
        {
            Settings = p_Settings;
        }

        public EngineSettings Settings { get; private set; }

        /// <summary>
        /// Adding the same torrent twice gives a second manager in this stub, unlike MonoTorrent's
        /// engine, which throws for a torrent that is already added.
        /// </summary>
        public Task<TorrentManager> AddAsync(Torrent p_Torrent, string p_SaveDirectory)
        {
            TorrentManager l_Manager = new TorrentManager(p_Torrent, p_SaveDirectory);
            _managers.Add(l_Manager);
            return Task.FromResult(l_Manager);
        }

        public Task UpdateSettingsAsync(EngineSettings p_Settings)
        {
            Settings = p_Settings;
            return Task.CompletedTask;
        }

        public async Task StopAllAsync()
        {
            foreach (TorrentManager l_Manager in _managers)
                await l_Manager.StopAsync();
        }

        public void Dispose()
        {
            _managers.Clear();
        }
    }
}
