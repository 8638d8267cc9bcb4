using Newtonsoft.Json;
using System;

namespace SelvaLin.Client.Service.Models
{
    /// <summary>
    /// EventViewInfo
    /// </summary>
    public class EventViewInfo
    {
        /// <summary>
        /// DateTime
        /// </summary>
        [JsonProperty("dateTime")]
        public DateTime DateTime { get; set; }
    }
}
