/*
 * Customer service settings read from JSON: an enable flag and a ribbon URL that defaults to an
 * empty string.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class CustomerServiceManifest
    {
        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("QiyuUrlForRibbon")]
        public string QiyuUrlForRibbon { get; set; } = string.Empty;
    }
}
