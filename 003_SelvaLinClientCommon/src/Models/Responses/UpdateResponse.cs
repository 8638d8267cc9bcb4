using Newtonsoft.Json;

namespace SelvaLin.Client.Common.Models.Responses
{
    /// <summary>
    /// The update a device should install.
    /// </summary>
    public class UpdateResponse
    {
        public string Version { get; set; }

        public string DownloadLink { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
