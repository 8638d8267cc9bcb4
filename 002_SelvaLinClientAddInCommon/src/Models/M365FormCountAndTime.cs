/*
 * Counters and last start times for several M365 forms, serialized as JSON. The times are nullable
 * and stay null until they are set, while the counts start at zero.
 */
using System;
using Newtonsoft.Json;

using SelvaLin.Client.AddIn.Common.Models;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class M365FormCountAndTime
    {
        [JsonProperty("unlicensedFRELastStartTime")]
        public DateTimeOffset? UnlicensedFRELastStartTime { get; set; }

        [JsonProperty("upsellLastStartTime")]
        public DateTimeOffset? UpsellLastStartTime { get; set; }

        [JsonProperty("unlicensedFRECount")]
        public int UnlicensedFRECount { get; set; }

        [JsonProperty("upsellCount")]
        public int UpsellCount { get; set; }

        [JsonProperty("claimCount")]
        public int ClaimCount { get; set; }

        [JsonProperty("redeemCount")]
        public int RedeemCount { get; set; }
    }
}
