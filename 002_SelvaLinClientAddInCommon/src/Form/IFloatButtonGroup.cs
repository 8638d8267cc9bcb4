/*
 * A float button group that can be shown and closed and exposes its active object.
 */
namespace SelvaLin.Client.AddIn.Common.Form
{
    public interface IFloatButtonGroup
    {
        object ActiveObject { get; }

        void Show();

        void Close();
    }
}
