/*
 * Context for a right-click action: a path, a tab number and the client app type.
 */
using SelvaLin.Client.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class OPRightClickContext
    {
        public string Path { get; set; }

        public int Tab { get; set; }

        public ClientType AppType { get; set; }
    }
}
