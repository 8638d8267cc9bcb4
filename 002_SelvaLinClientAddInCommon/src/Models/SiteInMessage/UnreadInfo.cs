/*
 * Unread and undisplayed message counts, read from "unReadCount" and "unDisplayedCount".
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models.SiteInMessage
{
    public class UnreadInfo
    {
        [JsonProperty("unReadCount")]
        public int UnReadCount { get; set; }
        [JsonProperty("unDisplayedCount")]
        public int UnDisplayedCount { get; set; }
    }
}
