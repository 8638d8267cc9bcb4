/*
 * JSON config holding an isEnabled flag, an interval in hours, and a map from string keys to
 * display probabilities.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class FPSConfigModel
    {
        [JsonProperty("isEnabled")]
        public bool IsEnabled { get; set; }

        [JsonProperty("intervalInHours")]
        public int IntervalInHours { get; set; }

        [JsonProperty("displayProbability")]
        public Dictionary<string, double> DisplayProbability { get; set; }
    }
}
