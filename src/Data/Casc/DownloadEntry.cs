/*
 * Pairs a Key16 value with a 64-bit size and an integer priority.
 */
using System.Runtime.CompilerServices;

namespace FenroTor.Data.Casc
{
    internal struct DownloadEntry
    {
        public Key16 EKey;
        public long Size;
        public int Priority;
    }
}
