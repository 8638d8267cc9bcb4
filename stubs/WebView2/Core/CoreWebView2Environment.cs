// Stand-in for the WebView2 renderer's environment (Microsoft.Web.WebView2.Core): creating one
// completes asynchronously on the caller's synchronization context and makes the user data folder;
// the renderer "installed" here is this assembly, so its version is this assembly's version.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            await Task.Yield();
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }

            return new CoreWebView2Environment();
        }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions environmentOptions)
        {
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse(content, statusCode, reasonPhrase, headers);
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// Accepted and kept; the stand-in starts no browser process to pass them to.
        /// </summary>
        public string AdditionalBrowserArguments { get; set; }
    }

    /// <summary>
    /// A response the host makes for a WebResourceRequested event.
    /// </summary>
    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            this.Content = content;
            this.StatusCode = statusCode;
            this.ReasonPhrase = reasonPhrase;
            this.HeadersText = headers ?? string.Empty;
        }

        public Stream Content { get; }

        public int StatusCode { get; }

        public string ReasonPhrase { get; }

        internal string HeadersText { get; }
    }

    /// <summary>
    /// Thrown by the real renderer when no runtime is installed; the stand-in is always there, so
    /// it never throws this.
    /// </summary>
    public class WebView2RuntimeNotFoundException : Exception
    {
    }
}
