namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    /// <summary>
    /// Implicit numbering from zero; the last three members drive filtering in the
    /// relation-component pane.
    /// </summary>
    public enum TaskPaneMessageType
    {
        /// <summary>
        /// 重新载入网页
        /// </summary>
        Reload,

        /// <summary>
        /// 弹Toast
        /// </summary>
        ShowToast,

        /// <summary>
        /// 重置筛选
        /// </summary>
        ResetRelationComponentTaskPaneFilter,

        /// <summary>
        /// 关系组件筛选到列表
        /// </summary>
        TableFocus,

        /// <summary>
        /// 关系组件筛选到图表
        /// </summary>
        ChartFocus
    }
}
