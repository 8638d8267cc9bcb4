/*
 * Supplies the endpoint and version values that AppInfo asks for. The three endpoints come in
 * through the constructor, and the version is read from the assembly that contains this class. A
 * subclass only has to pass the endpoints, and each one must be non-blank.
 */
using SelvaLin.Client.Common.Models;
using System;
using System.Reflection;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public abstract class AddinAppInfo : AppInfo
    {
        private readonly string pageEndpoint;
        private readonly string serverEndpoint;
        private readonly string webPageEndpoint;
        /// <summary>
        /// The version is read once, on the first access to RunningVersion, and then cached.
        /// </summary>
        private Lazy<string> runningVersion = new Lazy<string>(
            () => Assembly.GetExecutingAssembly().GetName().Version.ToString());

        public AddinAppInfo(string pageEndpoint, string serverEndpoint, string webPageEndpoint)
        {
            this.pageEndpoint = pageEndpoint;
            // Null, empty or whitespace-only endpoints throw, and the exception message is the
            // parameter's name.
            if (string.IsNullOrWhiteSpace(this.pageEndpoint))
            {
                throw new ArgumentException("pageEndpoint");
            }

            this.serverEndpoint = serverEndpoint;
            if (string.IsNullOrWhiteSpace(this.serverEndpoint))
            {
                throw new ArgumentException("serverEndpoint");
            }

            this.webPageEndpoint = webPageEndpoint;
            if (string.IsNullOrWhiteSpace(this.webPageEndpoint))
            {
                throw new ArgumentException("webPageEndpoint");
            }
        }

        public override string PageEndpoint => this.pageEndpoint;

        public override string RunningVersion => this.runningVersion.Value;

        public override string ServerEndpoint => this.serverEndpoint;

        public override string WebPageEndpoint => this.webPageEndpoint;
    }
}
