/*
 * Floating button group kinds; None is 0 and is therefore the default value.
 */
namespace SelvaLin.Client.AddIn.Common.Models.Enums;

public enum FloatButtonGroupType
{
    None,
    Chart,
    Table,
    Picture,
}
