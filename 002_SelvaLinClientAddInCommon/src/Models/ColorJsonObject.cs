/*
 * RGB color read from JSON, with the red, green and blue fields held as unsigned integers.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class ColorJsonObject
    {
        [JsonProperty("red")]
        public uint Red { get; set; }

        [JsonProperty("green")]
        public uint Green { get; set; }

        [JsonProperty("blue")]
        public uint Blue { get; set; }
    }
}
