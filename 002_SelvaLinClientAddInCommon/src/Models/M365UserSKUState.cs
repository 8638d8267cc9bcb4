/*
 * JSON purchase and redemption state, with an optional order id.
 */
using System;
using Newtonsoft.Json;

using SelvaLin.Client.AddIn.Common.Models;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class M365UserSKUState
    {
        [JsonProperty("orderId")]
        public Guid? OrderId { get; set; }

        /// <summary>
        /// The property names differ from the JSON keys: IsPaid reads hasPurchasedM365PromotionSku
        /// and IsClaimed reads hasRedeemedPrizeRecord.
        /// </summary>
        [JsonProperty("hasPurchasedM365PromotionSku")]
        public bool IsPaid { get; set; }

        [JsonProperty("hasRedeemedPrizeRecord")]
        public bool IsClaimed { get; set; }
    }
}
