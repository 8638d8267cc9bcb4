/*
 * Error payload that pairs an ErrorCode with a message; a null message is left out when the object
 * is serialized.
 */
using Newtonsoft.Json;

using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class Error
    {
        [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
        public ErrorCode Code { get; set; }

        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        public string Message { get; set; }
    }
}
