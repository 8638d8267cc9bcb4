/*
 * Holds a campaign source string; InitDefault sets it to an empty string.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class OfficeContext
    {
        [JsonProperty("campaignSource")]
        public string CampaignSource { get; set; }

        public void InitDefault()
        {
            CampaignSource = string.Empty;
        }
    }
}
