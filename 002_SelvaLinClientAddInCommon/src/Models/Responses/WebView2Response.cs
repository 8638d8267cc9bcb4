/*
 * Result envelope for JSON in which isSuccess is computed from Error being null, and a null error
 * or content is left out. ToString serializes the whole object, for example
 * {"isSuccess":true,"content":...}.
 */
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models.Responses
{
    [ComVisible(true)]
    public class WebView2Response
    {
        [JsonProperty("isSuccess")]
        public bool IsSuccess => Error == null;

        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public Error Error { get; set; }

        [JsonProperty("content", NullValueHandling = NullValueHandling.Ignore)]
        public object Content { get; set; }

        public override string ToString()
        {
            if (this == null)
            {
                return null;
            }

            return JsonConvert.SerializeObject(this);
        }
    }
}
