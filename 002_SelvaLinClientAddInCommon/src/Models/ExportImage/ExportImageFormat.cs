/*
 * Image export file types; PNG is 0 and is the default value.
 */
namespace SelvaLin.Client.AddIn.Common.Models.ExportImage
{
    public enum ExportImageFormat
    {
        PNG,
        JPG,
        TIF,
    }
}
