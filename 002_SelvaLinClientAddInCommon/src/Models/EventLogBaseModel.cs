/*
 * Base JSON shape for event log entries, carrying origin, position and source strings.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class EventLogBaseModel
    {
        [JsonProperty("origin")]
        public string Origin { get; set; }

        [JsonProperty("position")]
        public string Position { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }
    }
}
