namespace SelvaLin.Client.AddIn.Common.Models.ExportImage
{
    /// <summary>
    /// Succeed is zero; Cropped means only part of the shapes were exported.
    /// </summary>
    public enum ExportImageErrorCode
    {
        Succeed = 0,
        UnknownError = 1,
        Cropped, // Completed with partial result. Some of the shapes were not exported successfully.
        ClipboardOccupied,
    }
}
