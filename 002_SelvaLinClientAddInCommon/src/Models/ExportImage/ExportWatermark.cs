/*
 * Watermark choices for export; NoWater is 0 and is the default value.
 */
namespace SelvaLin.Client.AddIn.Common.Models.ExportImage
{
    public enum ExportWatermark
    {
        NoWater,
        DefaultWater,
        CustomWater,
    }
}
