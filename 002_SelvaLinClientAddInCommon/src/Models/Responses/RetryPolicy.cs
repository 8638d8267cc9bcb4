/*
 * Retry settings read from a response; keys that are absent keep the defaults of exponential
 * backoff, a retry count of 3 and an interval of 180.
 */
using SelvaLin.Client.AddIn.Common.Models.Enums;
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models.Responses
{
    public class RetryPolicy
    {
        [JsonProperty("retryPolicyType")]
        public RetryPolicyType RetryPolicyType { get; set; } = RetryPolicyType.ExponentialBackoff;

        [JsonProperty("retryCount")]
        public int RetryCount { get; set; } = 3;

        [JsonProperty("retryInterval")]
        public int RetryInterval { get; set; } = 180;
    }
}
