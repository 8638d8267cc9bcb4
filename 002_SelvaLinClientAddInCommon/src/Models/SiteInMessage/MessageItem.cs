/*
 * A message entry that carries only its JSON "id".
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models.SiteInMessage
{
    public class MessageItem
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
