using Microsoft.Web.WebView2.Core;
using SelvaLin.Client.AddIn.Common.Services;
using System;
using System.IO;
using System.Linq.Expressions;

namespace SelvaLin.Client.AddIn.Common.Service
{
    /// <summary>
    /// Class WebView2RuntimeService.
    /// </summary>
    /// <seealso cref="SelvaLin.Client.AddIn.Common.Services.IWebView2RuntimeService" />
    public class WebView2RuntimeService : IWebView2RuntimeService
    {
        /// <summary>
        /// The process service.
        /// </summary>
        private readonly SelvaLin.Client.Common.Services.IProcessService processService;

        /// <summary>
        /// The assembly directory path.
        /// </summary>
        private readonly string assemblyDirectoryPath;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebView2RuntimeService" /> class.
        /// </summary>
        /// <param name="assemblyDirectoryPath">The assembly directory path.</param>
        /// <param name="processService">The process service.</param>
        /// <exception cref="System.ArgumentException">assemblyDirectoryPath</exception>
        /// <exception cref="System.ArgumentNullException">processService</exception>
        public WebView2RuntimeService(string assemblyDirectoryPath, SelvaLin.Client.Common.Services.IProcessService processService)
        {
            if (string.IsNullOrWhiteSpace(assemblyDirectoryPath))
            {
                throw new ArgumentException("The assembly directory path is blank.", nameof(assemblyDirectoryPath));
            }
            this.assemblyDirectoryPath = assemblyDirectoryPath;
            this.processService = processService ?? throw new System.ArgumentNullException(nameof(processService));
        }

        /// <summary>
        /// Installs the webview2 runtime.
        /// </summary>
        /// <param name="silentMode">if set to <c>true</c> [silent mode].</param>
        /// <returns>System.Int32.</returns>
        /// <exception cref="System.IO.FileNotFoundException"></exception>
        public int InstallWebView2Runtime(bool silentMode = false)
        {
            // The installer is expected under Resources\Installers next to the assembly. A missing
            // installer throws before any process starts.
            var installer = Path.Combine(this.assemblyDirectoryPath, @"Resources\Installers\MicrosoftEdgeWebview2Setup.exe");
            if (!File.Exists(installer))
            {
                throw new FileNotFoundException(installer);
            }
            // Returns whatever StartProcessWithElevation returns. "/silent" is added only when
            // silentMode is set.
            return this.processService.StartProcessWithElevation(installer, silentMode ? "/silent /install" : "/install");
        }

        /// <summary>
        /// Gets the web view2 runtime version.
        /// </summary>
        /// <returns>The runtime version.</returns>
        public string GetWebView2RuntimeVersion()
        {
            try
            {
                // With null arguments, this looks up the installed runtime version. Any failure,
                // including a missing runtime, is reported as an empty string instead of an
                // exception.
                return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
