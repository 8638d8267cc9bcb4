/*
 * Theme font entry in which the JSON keys "ribbonFontPic" and "localPath" fill ImageUrl and
 * ImagePath, and "paymentType" fills IsPremium, which is true when the key is absent.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class ThemeFontContent
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("ribbonFontPic")]
        public string ImageUrl { get; set; }

        [JsonProperty("localPath")]
        public string ImagePath { get; set; }

        [JsonProperty("paymentType")]
        public bool IsPremium { get; set; } = true;
    }
}
