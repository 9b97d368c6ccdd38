/*
 * Groups an archive number with an unsigned offset and size.
 */
using System.Runtime.CompilerServices;

namespace FenroTor.Data.Casc
{
    internal struct CdnLocation
    {
        public int Archive;
        public uint Offset;
        public uint Size;
    }
}
