using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Services;

namespace SelvaLin.Client.AddInHost
{
    /// <summary>
    /// The add-in's task panes. This add-in opens none, so there is none to find or to tell.
    /// </summary>
    public class TaskPaneFactory : IBaseTaskPaneFactory
    {
        public IBaseTaskPane GetBaseTaskPane(int hwnd)
        {
            return null;
        }

        public void BroadcastMessage(MessageType type, object data = null)
        {
        }
    }
}
