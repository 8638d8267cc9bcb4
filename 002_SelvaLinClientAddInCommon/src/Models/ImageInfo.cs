using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    /// <summary>
    /// What ImgService.GetImageInfo reads from an image file; Format is "PNG", "JPG", "TIF",
    /// "BMP" or "GIF" ("Unknown" for others GDI+ reads).
    /// </summary>
    public class ImageInfo
    {
        [JsonProperty("width")]
        public int Width { get; set; }

        [JsonProperty("height")]
        public int Height { get; set; }

        [JsonProperty("format")]
        public string Format { get; set; }
    }
}
