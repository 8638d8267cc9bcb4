/*
 * Three file formats; the members take implicit values 0, 1 and 2.
 */
namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    public enum FileFormatType
    {
        PPT,
        PDF,
        IMAGE,
    }
}
