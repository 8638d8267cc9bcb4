/*
 * Contract wrapping one WinForms WebView2 control with ids, a URL, message posting, async
 * initialization, and optional error and cleanup callbacks. Nullable annotations mark the
 * callbacks and the URL as optional.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;

#nullable enable
namespace SelvaLin.Client.AddIn.Common.Services
{
    public interface IWebView
    {
        Guid WebviewTraceId { get; set; }

        /// <summary>
        /// 旗下代管的一系列类库实例的ConstantId，不是用于Webview2的CoreId
        /// </summary>
        Guid ConstantId { get; }

        bool IsReusable { get; }

        WebView2 WebView2Instance { get; }

        Func<bool>? HandleWebView2Error { get; set; }

        Action? ClearControl { get; set; }

        string? Url { get; set; }

        void PostMessage(string message);

        Task InitializeComponentAsync();
    }
}
