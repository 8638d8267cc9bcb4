namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    /// <summary>
    /// Passively is zero, so an unset behaviour counts as a passive open.
    /// </summary>
    public enum TaskPaneShowBehavior
    {
        //0: 被动打开的行为 如 超级PPT页面初始化、用户初始化
        Passively,

        //1: 主动打开的行为 如 菜单操作、缺失字体时打开
        Actively
    }
}
