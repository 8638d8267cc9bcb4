/*
 * Selection kinds None, Chart, Table and Picture; None is 0 and is the default.
 */
namespace SelvaLin.Client.AddIn.Common.Models.Enums;

public enum SelectionType
{
    None,
    Chart,
    Table,
    Picture
}
