/*
 * JSON model with a single string property, Online, read from the key named in its attribute.
 */
using Newtonsoft.Json;

namespace FenroTor.Models
{
    public class ServerOnline
    {
        [JsonProperty("version")]
        public string Online { get; set; }
    }
}
