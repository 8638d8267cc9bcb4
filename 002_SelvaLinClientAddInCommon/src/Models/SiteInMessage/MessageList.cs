/*
 * A page of messages with a total count; Items starts empty, so it is not null when "items" is
 * absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models.SiteInMessage
{
    public class MessageList
    {
        [JsonProperty("totalCount")]
        public int TotalCount { get; set; }

        [JsonProperty("items")]
        public List<MessageItem> Items { get; set; } = new();
    }
}
