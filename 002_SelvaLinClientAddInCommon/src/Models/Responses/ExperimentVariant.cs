/*
 * Maps the JSON keys "variantName" and "variantAllocationId" to Name and AllocationId.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models.Responses
{
    public class ExperimentVariant
    {
        [JsonProperty("variantName")]
        public string Name { get; set; }
        [JsonProperty("variantAllocationId")]
        public string AllocationId { get; set; }
    }
}
