/*
 * One file entry for a PDF export: names, a path, a selection flag, a page number and an optional
 * error code.
 */
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class PDFExportRequest
    {
        /// <summary>
        /// ErrorCode is not set here and stays null. Because there is no parameterless constructor,
        /// Json.NET builds instances through this one, matching its parameters to JSON keys by
        /// name.
        /// </summary>
        public PDFExportRequest(string fullName, string fullPath, string name, bool selected, int pageNum)
        {
            this.FullName = fullName;
            this.FullPath = fullPath;
            this.Name = name;
            this.Selected = selected;
            this.PageNum = pageNum;
        }

        [JsonProperty("fullName")]
        public string FullName { get; set; }

        [JsonProperty("fullPath")]
        public string FullPath { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("selected")]
        public bool Selected { get; set; }

        [JsonProperty("pageNum")]
        public int PageNum { get; set; }

        [JsonProperty("errorCode")]
        public ErrorCode? ErrorCode { get; set; }
    }
}
