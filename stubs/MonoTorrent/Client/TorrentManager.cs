// Stand-in for MonoTorrent, which the package registry does not serve. A manager checks the files
// under its save directory against the torrent's piece hashes. It speaks no peer or tracker
// protocol: missing pieces stay missing, the peer counts and transfer figures stay 0, and a
// torrent that lacks pieces stays Downloading until it is stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MonoTorrent.Trackers;

namespace MonoTorrent.Client
{
    public enum TorrentState
    {
        Stopped,
        Paused,
        Starting,
        Downloading,
        Seeding,
        Hashing,
        HashingPaused,
        Stopping,
        Error,
        Metadata,
        FetchingHashes
    }

    public class TorrentManager
    {
        private readonly Torrent _torrent;
        private readonly string _saveDirectory;
        private readonly HashSet<Uri> _peers = new HashSet<Uri>();
        private bool _hashChecked;

        internal TorrentManager(Torrent p_Torrent, string p_SaveDirectory)
        {
            _torrent = p_Torrent;
            _saveDirectory = p_SaveDirectory;
        }

        public TorrentState State { get; private set; } = TorrentState.Stopped;

        public bool Complete { get; private set; }

        // Share of good pieces, in percent.
        public double Progress { get; private set; }

        public TransferMonitor Monitor { get; } = new TransferMonitor();

        public PeerCounts Peers { get; } = new PeerCounts();

        public TrackerManager TrackerManager { get; } = new TrackerManager();

#pragma warning disable CS0067 // never raised: no peer is ever looked for
        public event EventHandler<PeersAddedEventArgs> PeersFound;
#pragma warning restore CS0067

        /// <summary>
        /// Hashes the pieces of the files as they lie under the save directory. A stop during the
        /// check ends it, and nothing starts after it.
        /// </summary>
        public async Task HashCheckAsync(bool autoStart)
        {
            State = TorrentState.Hashing;
            await Task.Run(CheckPieces);
            _hashChecked = true;

            if (State != TorrentState.Hashing)
                return;

            State = TorrentState.Stopped;
            if (autoStart)
                await StartAsync();
        }

        public async Task StartAsync()
        {
            if (!_hashChecked)
                await HashCheckAsync(false);

            if (State == TorrentState.Stopped)
                State = Complete ? TorrentState.Seeding : TorrentState.Downloading;
        }

        /// <summary>
        /// Returns to its caller before the stop completes, as the engine's own loop does, and
        /// only then sets Stopped.
        /// </summary>
        public async Task StopAsync()
        {
            await Task.Yield();
            State = TorrentState.Stopped;
        }

        /// <summary>Records the peer and connects to nothing. False when it was known already.</summary>
        public Task<bool> AddPeerAsync(PeerInfo p_Peer)
        {
            lock (_peers)
                return Task.FromResult(_peers.Add(p_Peer.ConnectionUri));
        }

        // One pass over the files in torrent order, cutting their bytes into pieces. A missing or
        // short file makes every piece it touches bad.
        private void CheckPieces()
        {
            int l_Pieces = _torrent.PieceHashes.Length / 20;
            int l_Piece = 0;
            int l_Good = 0;
            int l_Filled = 0;
            bool l_Readable = true;
            byte[] l_Buffer = new byte[_torrent.PieceLength];
            Complete = false;
            Progress = 0;

            using (SHA1 l_Sha1 = SHA1.Create())
            {
                foreach (TorrentFile l_File in _torrent.Files)
                {
                    string l_Path = Path.Combine(_saveDirectory, l_File.Path);
                    using (FileStream l_Stream = File.Exists(l_Path) ? File.OpenRead(l_Path) : null)
                    {
                        long l_Left = l_File.Length;
                        while (l_Left > 0)
                        {
                            if (State != TorrentState.Hashing)
                                return;

                            int l_PieceSize = (int)Math.Min(_torrent.PieceLength, _torrent.Size - (long)l_Piece * _torrent.PieceLength);
                            int l_Count = (int)Math.Min(l_Left, l_PieceSize - l_Filled);
                            l_Readable &= l_Stream != null && ReadFully(l_Stream, l_Buffer, l_Filled, l_Count);
                            l_Filled += l_Count;
                            l_Left -= l_Count;

                            if (l_Filled < l_PieceSize)
                                continue;

                            if (l_Readable && PieceMatches(l_Sha1, l_Buffer, l_PieceSize, l_Piece))
                                l_Good++;

                            l_Piece++;
                            l_Filled = 0;
                            l_Readable = true;
                            Progress = l_Good * 100.0 / l_Pieces;
                        }
                    }
                }
            }

            Complete = l_Good == l_Pieces;
            Progress = l_Pieces == 0 ? 100 : l_Good * 100.0 / l_Pieces;
        }

        private static bool ReadFully(Stream p_Stream, byte[] p_Buffer, int p_Offset, int p_Count)
        {
            while (p_Count > 0)
            {
                int l_Read = p_Stream.Read(p_Buffer, p_Offset, p_Count);
                if (l_Read <= 0)
                    return false;

                p_Offset += l_Read;
                p_Count -= l_Read;
            }

            return true;
        }

        private bool PieceMatches(SHA1 p_Sha1, byte[] p_Buffer, int p_Size, int p_Piece)
        {
            byte[] l_Hash = p_Sha1.ComputeHash(p_Buffer, 0, p_Size);
            for (int l_Index = 0; l_Index < 20; l_Index++)
            {
                if (l_Hash[l_Index] != _torrent.PieceHashes[p_Piece * 20 + l_Index])
                    return false;
            }

            return true;
        }
    }

    // Nothing is ever transferred, so both figures stay 0.
    public class TransferMonitor
    {
        public long DataBytesReceived { get; }

        public long DownloadRate { get; }
    }

    // No peer is ever connected, so both counts stay 0.
    public class PeerCounts
    {
        public int Seeds { get; }

        public int Leechs { get; }
    }

    public class TrackerManager
    {
        private readonly List<Uri> _trackers = new List<Uri>();

#pragma warning disable CS0067 // never raised: no tracker is ever announced to
        public event EventHandler<AnnounceResponseEventArgs> AnnounceComplete;
#pragma warning restore CS0067

        /// <summary>Records the tracker and announces to nothing.</summary>
        public Task AddTrackerAsync(Uri p_Tracker)
        {
            lock (_trackers)
                _trackers.Add(p_Tracker);

            return Task.CompletedTask;
        }
    }

    public class PeersAddedEventArgs : EventArgs
    {
        public int NewPeers { get; }

        public int ExistingPeers { get; }
    }
}
