/*
 * Pairs the nested unread counts with a ttl value that is read as a double.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models.SiteInMessage
{
    public class UnreadStatus
    {
        [JsonProperty("ttl")]
        public double Ttl { get; set; }

        [JsonProperty("unreadInfo")]
        public UnreadInfo UnreadInfo { get; set; }
    }
}
