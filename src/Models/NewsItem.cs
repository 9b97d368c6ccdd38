/*
 * JSON shapes for the news API: NewsResponse wraps the list under "news", and each NewsItem maps
 * title, short description, date and link from snake_case keys.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace FenroTor.Models
{
    public class NewsItem
    {
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("short_description")]
        public string ShortDescription { get; set; }
        [JsonProperty("date")]
        public DateTime Date { get; set; }
        [JsonProperty("url")]
        public string Url { get; set; }
    }

    public class NewsResponse
    {
        [JsonProperty("news")]
        public List<NewsItem> News { get; set; }
    }
}
