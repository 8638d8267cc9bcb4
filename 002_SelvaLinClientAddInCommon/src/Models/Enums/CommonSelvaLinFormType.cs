namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    /// <summary>
    /// Values are passed as int formType; entries before Claim are numbered in order, so inserting
    /// one shifts them.
    /// </summary>
    public enum CommonSelvaLinFormType
    {
        // Not Guardian
        Setting,

        // Common Dialog
        Dialog,

        //app/src/views/export_pdf/index.vue
        ExportPDF,
        ContentPane,

        //加载协议窗口
        Protocol,

        //用户登录窗口
        Login,

        //个人中心界面
        PersonalCenter,

        // 会员弹窗（21.11.5新加）
        Member,

        // 欢迎窗口
        Welcome,

        //用户反馈页面
        Feedback,

        //版本更新页面
        Version,

        //FilesConvertPage.
        ConvertPDF,

        // TaskPane详情窗口
        TaskPaneDetail,
        SiteInMessage,

        // 导出图片窗口
        ExportImage,

        // 自动识别窗口
        Recognition,

        MiniNotification,

        UnlicensedFRE,

        Upsell,

        /// <summary>
        /// Fixed at 28; Redeem follows as 29.
        /// </summary>
        Claim = 28,

        Redeem,

        PDFPreview = 30
    }
}
