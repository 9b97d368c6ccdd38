/*
 * JSON shape of the launcher version reply and its disk cache: a single version string.
 */
using Newtonsoft.Json;

namespace FenroTor.Models
{
    public class LauncherVersion
    {
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
