/*
 * Extends the base font record with cnName and enName strings.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class OPFontInfoInFile : OPBaseFontInfo
    {
        [JsonProperty("cnName")]
        public string CnName { get; set; }

        [JsonProperty("enName")]
        public string EnName { get; set; }
    }
}
