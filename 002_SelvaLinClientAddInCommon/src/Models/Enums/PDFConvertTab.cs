namespace SelvaLin.Client.AddIn.Common.Models.Enums;

/// <summary>
/// 实现 PDF转换 card的坑位跳转
/// </summary>
public enum PDFConvertTab
{
    /// <summary>
    /// Values are explicit and select a tab position, so keep them stable.
    /// </summary>
    PowerPoint = 0,
    Word = 1,
    Excel = 2,
    Split = 3,
    Combine = 4
}
