/*
 * JSON app manifest; the customerService section is left out when it is written as null.
 */
using Newtonsoft.Json;

using SelvaLin.Client.AddIn.Common.Models;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class AppManifest
    {
        [JsonProperty("customerService", NullValueHandling = NullValueHandling.Ignore)]
        public CustomerServiceManifest CustomerService { get; set; }
    }
}
