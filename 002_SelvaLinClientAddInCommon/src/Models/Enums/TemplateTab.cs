/*
 * Template panel tabs to jump to, numbered implicitly from Topic at 0.
 */
namespace SelvaLin.Client.AddIn.Common.Models.Enums;

/// <summary>
/// 实现 card 飞机票模板界面的坑位跳转
/// </summary>
public enum TemplateTab
{
    Topic,
    RelationChart,
    Chart,
    OnePage,
    Icon,
    Picture,
    Vector,
    WordTemplate,
    Library,
    Favourite,
    MyDownloads,
    ChartComponent,
    RelationComponent,
    ExcelTemplate,
    ExcelChart,
    Shape,
    Font,
    /// <summary>
    /// Implicit numbering puts this at 17, and inserting an earlier member shifts it.
    /// </summary>
    ThemeLibrary,
}
