/*
 * Response envelope in which error_code is Required.Always, so Newtonsoft throws when it is
 * missing or null; message, retry and retryPolicy are optional.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models.Responses
{
    public class OPResponse
    {
        [JsonProperty("error_code", Required = Required.Always)]
        public int ErrorCode { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("retry")]
        public bool Retry { get; set; }

        [JsonProperty("retryPolicy")]
        public RetryPolicy RetryPolicy { get; set; }
    }
}
