/*
 * Base font record read from JSON: an id, a name, a PaymentType value, and whether the font is a
 * system font.
 */
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class OPBaseFontInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("paymentType")]
        public PaymentType PaymentType { get; set; }

        [JsonProperty("isSystemFont")]
        public bool IsSystemFont { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
