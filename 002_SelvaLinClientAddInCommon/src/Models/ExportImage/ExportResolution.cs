/*
 * Export resolution levels: Normal is 0, HD is 1 and UHD is 2, so Normal is the default.
 */
namespace SelvaLin.Client.AddIn.Common.Models.ExportImage
{
    public enum ExportResolution
    {
        Normal,
        HD,
        UHD,
    }
}
