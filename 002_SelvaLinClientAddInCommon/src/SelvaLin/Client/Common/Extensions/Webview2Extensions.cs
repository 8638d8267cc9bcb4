using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Threading.Tasks;

namespace SelvaLin.Client.Common.Extensions
{
    /// <summary>
    /// Provides a collection of extension methods for the <see cref="WebView2"/> type.
    /// </summary>
    public static class Webview2Extensions
    {
        /// <summary>
        /// Initializes the <see cref="WebView2"/> subject to this extension method.
        /// </summary>
        /// <param name="webView">The webview subject to this extension method.</param>
        /// <param name="userDataFolder">The folder to store user data.</param>
        /// <param name="additionalBrowserArguments">The additional browser arguments.</param>
        /// <returns>An awaitable task.</returns>
        public static async Task InitAsync(this WebView2 webView, string userDataFolder, string additionalBrowserArguments = "")
        {
            // The user data folder is required. A blank value is rejected with
            // ArgumentNullException even when it is not null.
            if (webView == null)
            {
                throw new ArgumentNullException(nameof(webView));
            }

            if (string.IsNullOrWhiteSpace(userDataFolder))
            {
                throw new ArgumentNullException(nameof(userDataFolder));
            }

            CoreWebView2Environment env;
            // The options object is created only when extra arguments are given. Empty or
            // whitespace arguments use the default environment.
            if (!string.IsNullOrWhiteSpace(additionalBrowserArguments))
            {
                // A null browser folder makes WebView2 use the installed evergreen runtime.
                env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, new CoreWebView2EnvironmentOptions { AdditionalBrowserArguments = additionalBrowserArguments });
            }
            else
            {
                env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            }

            // Binds the control to this environment. It has to run before CoreWebView2 is used.
            await webView.EnsureCoreWebView2Async(env);
        }
    }
}
