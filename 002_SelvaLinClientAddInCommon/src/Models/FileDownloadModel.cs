/*
 * Describes one download as JSON: the source url, a file name and the target directory path.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class FileDownloadModel
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("directoryPath")]
        public string DirectoryPath { get; set; }
    }
}
