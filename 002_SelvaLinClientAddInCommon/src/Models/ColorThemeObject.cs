/*
 * A JSON color that also carries its "name" key.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class ColorThemeObject : ColorJsonObject
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
