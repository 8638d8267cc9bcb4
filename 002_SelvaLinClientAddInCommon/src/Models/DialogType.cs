namespace SelvaLin.Client.AddIn.Common.Models
{
    /// <summary>
    /// 窗口类型Key，以文件名为准
    /// </summary>
    public enum DialogType
    {
        /// <summary>
        /// 默认
        /// </summary>
        Default,

        /// <summary>
        /// 插家端错误提醒
        /// </summary>
        ClientError,
    }
}
