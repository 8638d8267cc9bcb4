namespace SelvaLin.Client.AddIn.Common.Models.Enums;

/// <summary>
/// Implicit numbering: WeChat is zero and is the default when unset.
/// </summary>
public enum LoginChannel
{
    /// <summary>
    /// 微信
    /// </summary>
    WeChat,

    /// <summary>
    /// 手机号
    /// </summary>
    Phone  
}
