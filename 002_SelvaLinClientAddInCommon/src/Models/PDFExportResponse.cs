/*
 * Export result listing a file's path, its name and its page numbers.
 */
using Newtonsoft.Json;
using System.Collections.Generic;


namespace SelvaLin.Client.AddIn.Common.Models
{
    public class PDFExportResponse
    {
        [JsonProperty("fullPath")]
        public string FullPath { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("pageList")]
        public List<int> PageList { get; set; }

        /// <summary>
        /// Has no JsonProperty, so it is written under its own name, NeedBase64.
        /// </summary>
        public bool NeedBase64 { get; set; }
    }
}
