/*
 * Looks up task panes by window handle and broadcasts a MessageType with optional data.
 */
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Services;

public interface IBaseTaskPaneFactory
{
    IBaseTaskPane GetBaseTaskPane(int hwnd);

    void BroadcastMessage(MessageType type, object data = null);
}
