/*
 * JSON payload that carries the path of a downloaded file under "filePath".
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models.Responses
{
    public class DownloadResponseContent
    {
        [JsonProperty("filePath")]
        public string FilePath { get; set; }
    }
}
