/*
 * VIP subscription record with SKU id and type and with created, expiry and update times, which
 * Newtonsoft reads as DateTimeOffset values.
 */
using System;
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class VipSubscription
    {
        [JsonProperty("vipSkuId")]
        public int VipSkuId { get; set; }
        [JsonProperty("vipSkuType")]
        public int VipSkuType { get; set; }
        [JsonProperty("createdAt")]
        public DateTimeOffset CreatedAt { get; set; }
        [JsonProperty("expireAt")]
        public DateTimeOffset ExpireAt { get; set; }
        [JsonProperty("updatedAt")]
        public DateTimeOffset UpdatedAt { get; set; }
    }
}
