/*
 * Installs the WebView2 runtime, returning an int code, and reports its version.
 */
namespace SelvaLin.Client.AddIn.Common.Services
{
    public interface IWebView2RuntimeService
    {
        int InstallWebView2Runtime(bool silentMode = false);

        string GetWebView2RuntimeVersion();
    }
}
