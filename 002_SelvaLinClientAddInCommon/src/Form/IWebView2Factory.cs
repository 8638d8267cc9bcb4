/*
 * Hands out an IWebView hosted in a given control asynchronously, with callbacks for WebView2
 * errors and for clearing the control, and takes it back through Release; usePoolNode defaults to
 * true.
 */
using SelvaLin.Client.AddIn.Common.Services;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelvaLin.Client.AddIn.Common.Form
{
    public interface IWebView2Factory
    {
        Task<IWebView> GetWebViewAsync(Control control, Func<bool> handleWebview2ErrorCallback, Action clearControlCallback, bool usePoolNode = true);

        void Release(IWebView webView);
    }
}
