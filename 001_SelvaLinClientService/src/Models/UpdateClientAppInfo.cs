using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Enums;
using System.Reflection;

namespace SelvaLin.Client.Service.Models
{
    internal class UpdateClientAppInfo : AppInfo
    {
        /// <summary>
        /// Reports the version of the process's entry assembly, not of this library.
        /// </summary>
        public override string RunningVersion => Assembly.GetEntryAssembly().GetName().Version.ToString();

        public override ClientType ClientType => ClientType.Free;
    }
}
