/*
 * JSON state for an M365 activity: whether it is alive, and an optional expiry time.
 */
using System;
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class M365ActivityManifest
    {
        [JsonProperty("isAlive")]
        public bool IsAlive { get; set; }

        [JsonProperty("expireTime")]
        public DateTimeOffset? ExpireTime { get; set; }
    }
}
