using System.Configuration;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.Common.Models.Enums;

namespace SelvaLin.Client.AddInHost
{
    /// <summary>
    /// The add-in's app info: its Office client and its endpoints, from its app.config.
    /// </summary>
    public class HostAppInfo : AddinAppInfo
    {
        public HostAppInfo(ClientType clientType)
            : base(ConfigurationManager.AppSettings["PageEndpoint"], ConfigurationManager.AppSettings["ServerEndpoint"], ConfigurationManager.AppSettings["WebPageEndpoint"])
        {
            this.ClientType = clientType;
            this.CommonQuestionsUrl = ConfigurationManager.AppSettings["CommonQuestionsUrl"];
        }

        public override ClientType ClientType { get; }

        public override string CommonQuestionsUrl { get; }
    }
}
