/*
 * Lists four client sources, with None as the default zero value.
 */
namespace FenroTor.Data
{
    internal enum ClientSource
    {
        None,
        Archive,
        Torrent,
        Cdn
    }
}
