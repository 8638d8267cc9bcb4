/*
 * Task progress with maximum and limit values as unsigned integers, a TaskStatus value, and an
 * optional WebView2Response result that is left out of the JSON when null.
 */
using SelvaLin.Client.AddIn.Common.Models.Responses;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class TaskModel
    {
        [JsonProperty("maxProgress")]
        public uint MaxProgress { get; set; }

        [JsonProperty("limitProgress")]
        public uint LimitProgress { get; set; }

        [JsonProperty("status")]
        public TaskStatus Status { get; set; }

        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
        public WebView2Response Result { get; set; }
    }
}
