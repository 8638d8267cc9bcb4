namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    /// <summary>
    /// Values from 1000 upward are pinned explicitly, so adding unnumbered members before them
    /// cannot shift those codes.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// 传递用户选中的图片路径
        /// </summary>
        FilesInput,

        /// <summary>
        /// 登录态改变
        /// </summary>
        LoginStatusChange,

        /// <summary>
        /// 转换成PDF完成的通知
        /// </summary>
        PDFInfo,

        /// <summary>
        /// 前端SVG EventBus消息转发
        /// </summary>
        FEEventbus,

        /// <summary>
        /// 更新默认塔面板
        /// </summary>
        UpdateTaskPane,

        /// <summary>
        /// 个人版面当前字体变化
        /// </summary>
        CurrentFontNameChange,

        /// <summary>
        /// 最近使用的字体变化
        /// </summary>
        RecentUsedFontsChange,

        // ShapeInfo
        SelectionStyleChange = 1000,

        // 全文排版已完成（WordRelated）
        LayoutFullDocComplete = 1001,

        // ChartInfo
        SelectionChartChange = 3000,

        // TableInfo
        SelectionTableChange = 3001,
    }
}
