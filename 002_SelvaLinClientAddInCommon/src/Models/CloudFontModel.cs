/*
 * JSON wrapper whose "documents" array becomes a list of theme font entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class CloudFontModel
    {
        [JsonProperty("documents")]
        public List<ThemeFontContent> Documents { get; set; }
    }
}
