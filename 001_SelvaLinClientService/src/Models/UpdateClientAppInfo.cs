using Microsoft.Extensions.Configuration;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Enums;
using System.Reflection;

namespace SelvaLin.Client.Service.Models
{
    internal class UpdateClientAppInfo : AppInfo
    {
        private readonly IConfiguration configuration;

        public UpdateClientAppInfo(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Reports the version of the process's entry assembly, not of this library.
        /// </summary>
        public override string RunningVersion => Assembly.GetEntryAssembly().GetName().Version.ToString();

        public override ClientType ClientType => ClientType.Free;

        /// <summary>
        /// The app-config server, from the host setting "ServerEndpoint" (an environment variable
        /// or a command-line argument of that name).
        /// </summary>
        public override string ServerEndpoint => configuration["ServerEndpoint"];
    }
}
