/*
 * Fills in the members the library needs from an add-in's app info. These are the client type
 * passed in, PowerPoint by default, and fixed local server, page, web and FAQ addresses, so tests
 * can build services for any client.
 */
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Tests
{
    /// <summary>
    /// The add-in's part: an AddinAppInfo subclass naming its client and endpoints.
    /// </summary>
    internal class TestAppInfo : AddinAppInfo
    {
        private readonly ClientType clientType;

        public TestAppInfo(ClientType clientType = ClientType.PowerPoint, string serverEndpoint = "http://127.0.0.1:5080/", string pageEndpoint = "https://addin.selvalin.local/pages")
            : base(pageEndpoint, serverEndpoint, "https://addin.selvalin.local/web")
        {
            this.clientType = clientType;
        }

        public override ClientType ClientType => clientType;

        public override string CommonQuestionsUrl => "https://help.selvalin.local/faq";
    }
}
