using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelvaLin.Client.AddIn.Common.Models.Component
{
    /// <summary>
    /// A component's content as the backend returns it; its fields are kept as they come.
    /// </summary>
    public class ComponentSchema
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Content { get; set; }
    }
}
