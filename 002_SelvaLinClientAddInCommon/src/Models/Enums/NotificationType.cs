namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    /// <summary>
    /// Implicit numbering from zero; the three font members follow an install flow from need-login
    /// through in-progress to completed.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// PPT导出图片完成，通知预览完整文件
        /// </summary>
        PreviewPDFConvertedFile,

        /// <summary>
        /// 有字体未安装，提示安装
        /// </summary>
        FontNeedInstall,

        /// <summary>
        /// 字体安装需要先登录
        /// </summary>
        FontInstallNeedLogin,

        /// <summary>
        /// 字体安装中
        /// </summary>
        FontInstallInProgress,

        /// <summary>
        /// 字体安装完成
        /// </summary>
        FontInstallCompleted,
    }
}
