/*
 * Mutable set of per-expansion choices: client source, game folder, executable, locale and
 * download endpoints. Every string starts empty rather than null, except Locale, which starts at
 * "ruRU".
 */
namespace FenroTor.Data
{
    internal class ExpansionSettings
    {
        public ClientSource Source { get; set; }
        public string GameFolder { get; set; } = string.Empty;
        public string LaunchExe { get; set; } = string.Empty;
        public string Locale { get; set; } = "ruRU";

        public string TorrentUrl { get; set; } = string.Empty;
        public string TorrentSavePath { get; set; } = string.Empty;
        public string VerifyTorrentUrl { get; set; } = string.Empty;
        public string CdnUrl { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
    }
}
