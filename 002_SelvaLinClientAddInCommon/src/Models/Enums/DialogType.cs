/*
 * Distinct from Models.DialogType; its only member, WordEditorTools, has value 0.
 */
namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    public enum DialogType
    {
        WordEditorTools
    }
}
