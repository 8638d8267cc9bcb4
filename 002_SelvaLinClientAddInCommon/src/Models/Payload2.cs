using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    /// <summary>
    /// A payload of two parts, e.g. the files dropped on a page and the page's message.
    /// </summary>
    public class Payload2<T1, T2>
    {
        public Payload2(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        [JsonProperty("item1")]
        public T1 Item1 { get; }

        [JsonProperty("item2")]
        public T2 Item2 { get; }
    }
}
