using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    /// <summary>
    /// A message posted to a page: what it is and what it carries.
    /// </summary>
    public class Message<T1, T2>
    {
        public Message(T1 type, T2 payload)
        {
            Type = type;
            Payload = payload;
        }

        [JsonProperty("type")]
        public T1 Type { get; }

        [JsonProperty("payload")]
        public T2 Payload { get; }
    }
}
