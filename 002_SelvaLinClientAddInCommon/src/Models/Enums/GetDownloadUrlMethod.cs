/*
 * Download URL request modes with explicit values 0 to 3; Normal is the default.
 */
namespace SelvaLin.Client.AddIn.Common.Models.Enums;

public enum GetDownloadUrlMethod
{
    Normal = 0,

    Anonymous = 1,

    PreviewTheme = 2,

    /// <summary>
    /// 不需要登录鉴权，直接返回download url
    /// </summary>
    AIGC = 3,
}
