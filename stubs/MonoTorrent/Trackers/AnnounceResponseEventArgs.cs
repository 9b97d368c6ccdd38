// Stand-in for MonoTorrent, which the package registry does not serve. It speaks no tracker
// protocol, so no announce is ever made and this is never raised.
using System;

namespace MonoTorrent.Trackers
{
    public class AnnounceResponseEventArgs : EventArgs
    {
        public Uri Tracker { get; }

        public bool Successful { get; }
    }
}
