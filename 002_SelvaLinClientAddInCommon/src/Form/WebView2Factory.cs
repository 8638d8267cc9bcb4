/*
 * Keeps a small pool of WebView wrappers so a hosted browser can be handed out again instead of
 * being rebuilt each time. GetWebViewAsync must run on the control's UI thread. It takes the first
 * idle view in the pool or builds and initializes a new one, then exposes an event forwarder bound
 * to the control's window handle. Release either disposes the view or resets it and marks it idle,
 * starting a one-minute timer that disposes it unless GetWebViewAsync claims it first. Both
 * methods share the pool dictionary, where a node's token source tells idle views (set) from views
 * in use (null).
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using SelvaLin.Client.AddIn.Common.Host;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using Microsoft.Web.WebView2.WinForms;
using System.Linq;

namespace SelvaLin.Client.AddIn.Common.Form
{
    public class WebView2Factory : IWebView2Factory
    {
        /// <summary>
        /// Idle time in milliseconds before a released view is disposed: 1000 * 60 = 60000, one
        /// minute.
        /// </summary>
        private const int MaxIdleTime = 1000 * 60;
        /// <summary>
        /// Caps idle views only, not the pool's total; views in use are not counted against it.
        /// </summary>
        private const int MaxWebViewInstance = 3;
        private readonly ILogger<IWebView2Factory> logger;
        private readonly IDirectoryService directoryService;
        private readonly ITelemetryLogger telemetryLogger;
        private readonly IAppInfo appInfo;
        private readonly IWebView2RuntimeService webView2RuntimeService;
        private readonly SynchronizationContextService synchronizationContextService;
        private readonly IProcessService processService;
        private readonly IEnumerable<Lazy<IWebView2HostObject>> webView2HostObjects;

        /// <summary>
        /// Each view built with usePoolNode true gets one node here; views built with it false are
        /// never added.
        /// </summary>
        private readonly Dictionary<IWebView, WebViewPoolNode> webViewPool = new Dictionary<IWebView, WebViewPoolNode>();

        public WebView2Factory(
             ILogger<IWebView2Factory> logger,
             IDirectoryService directoryService,
             ITelemetryLogger telemetryLogger,
             IWebView2RuntimeService webView2RuntimeService,
             IAppInfo appInfo,
             IEnumerable<Lazy<IWebView2HostObject>> webView2HostObjects,
             SynchronizationContextService synchronizationContextService,
             IProcessService processService)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.directoryService = directoryService ?? throw new ArgumentNullException(nameof(directoryService));
            this.telemetryLogger = telemetryLogger ?? throw new ArgumentNullException(nameof(telemetryLogger));
            this.webView2RuntimeService = webView2RuntimeService ?? throw new ArgumentNullException(nameof(webView2RuntimeService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.webView2HostObjects = webView2HostObjects ?? throw new ArgumentNullException(nameof(webView2HostObjects));
            this.synchronizationContextService = synchronizationContextService ?? throw new ArgumentNullException(nameof(synchronizationContextService));
            this.processService = processService ?? throw new ArgumentNullException(nameof(processService));
        }

        /// <summary>
        /// Returns null without building anything when called off the control's UI thread. Both
        /// callbacks are set on the returned view whether it is new or reused, so an earlier
        /// caller's handlers never carry over.
        /// </summary>
        public async Task<IWebView> GetWebViewAsync(Control control, Func<bool> handleWebview2ErrorCallback, Action clearControlCallback, bool usePoolNode = true)
        {
            if (control.InvokeRequired)
            {
                logger.LogError("GetWebViewAsync not run in ui thread");
                return null;
            }

            IWebView webView = null;
            if (usePoolNode)
            {
                // Picks the first idle view, meaning one whose node holds a dispose token; a view
                // in use has a null token and is skipped.
                webView = webViewPool.Keys.FirstOrDefault(webview => webViewPool[webview]?.CancellationTokenSource != null);
            }


            if (webView == null)
            {
                webView = new WebView(
                     directoryService,
                     logger,
                      telemetryLogger,
                      webView2RuntimeService,
                      appInfo,
                      processService,
                      synchronizationContextService);
                webView.HandleWebView2Error = handleWebview2ErrorCallback;
                webView.ClearControl = clearControlCallback;
                await webView.InitializeComponentAsync();

                // A new node has no token source, so the view starts as in use. A view made
                // without the pool stays unknown to it, so Release disposes it.
                if (usePoolNode) webViewPool[webView] = new WebViewPoolNode();

                // Add host object from DI
                foreach (var item in webView2HostObjects)
                {
                    // Reading Value creates the lazy host object on first use; the
                    // null-conditional skips registration when CoreWebView2 is not available.
                    var hostObject = item.Value;
                    webView.WebView2Instance.CoreWebView2?.AddHostObjectToScript(hostObject.Name, hostObject);
                }
            }
            else
            {
                // Reset handler for web2view2 event
                webView.HandleWebView2Error = handleWebview2ErrorCallback;
                webView.ClearControl = clearControlCallback;

                // Cancel dispose task
                webViewPool[webView].CancellationTokenSource.Cancel();
                // Clearing the token marks the node in use again, so later lookups and the idle
                // count in Release skip it.
                webViewPool[webView].CancellationTokenSource = null;
            }

            try
            {
                logger.LogInformation($"WebView2Factory_GetWebViewAsync, TraceId: {{TraceId}}, ConstantId: {{ConstantId}}, WebView2TotalCount: {{WebView2TotalCount}}, WebView2AvailableNode: {{WebView2AvailableNode}}",
                    webView?.WebviewTraceId,
                    webView?.ConstantId,
                    webViewPool.Count,
                    webViewPool.Values.Count(node => node.CancellationTokenSource != null)
                    );
                // The forwarder gets this caller's window handle; Release removes it again so a
                // reused view does not keep the previous caller's handle.
                webView.WebView2Instance.CoreWebView2?.AddHostObjectToScript("eventForwarder", new EventForwarder(control.Handle));
            }
            catch (Exception ex)
            {
                // A failure here only loses the forwarder, so the view is still returned to the
                // caller.
                logger.LogWarning("Form position cannot be moved by dragging, ex:{ex}, TraceId: {TraceId}", ex, webView.WebviewTraceId);
                logger.LogWarning(ex, "Form position cannot be moved by dragging, {TraceId}", webView.WebviewTraceId);
            }

            return webView;
        }

        /// <summary>
        /// Cap example: with three views already idle, releasing a fourth disposes it instead of
        /// pooling it, so at most three views sit idle at once.
        /// </summary>
        public void Release(IWebView webView)
        {
            // Counted before any change, so the view being released is not included unless it is
            // already idle.
            var availabelNodeCount = webViewPool.Values.Count(node => node.CancellationTokenSource != null);
            logger.LogInformation($"WebView2Factory_Release_" + webView?.Url + ", TraceId: {TraceId}, ConstantId: {ConstantId}, WebView2TotalCount: {WebView2TotalCount}, WebView2AvailableNode: {WebView2AvailableNode}",
                    webView?.WebviewTraceId,
                    webView?.ConstantId,
                    webViewPool.Count,
                    availabelNodeCount
                    );
            // A null view, one marked not reusable, one the pool has no node for, or one arriving
            // when the idle cap is reached is disposed and dropped; Dictionary.Remove on a missing
            // key just returns false.
            if (webView == null || !webView.IsReusable || availabelNodeCount >= MaxWebViewInstance || !webViewPool.ContainsKey(webView))
            {
                webView?.WebView2Instance.Dispose();
                if (webView != null)
                    webViewPool.Remove(webView);
                return;
            }

            // Stops loading and navigates to a blank page so the next caller gets an empty view,
            // then drops this caller's forwarder and error handler.
            webView.WebView2Instance.Stop();
            webView.Url = "about:blank";
            webView.WebView2Instance.CoreWebView2.RemoveHostObjectFromScript("eventForwarder");
            // A fresh trace id lets log lines from the next use be told apart from this one.
            webView.WebviewTraceId = Guid.NewGuid();
            webView.HandleWebView2Error = null;

            // Setting a token source marks the node idle; GetWebViewAsync cancels and clears it
            // when it reuses the view.
            webViewPool[webView].CancellationTokenSource = new CancellationTokenSource(); 
            var cancellationToken = webViewPool[webView].CancellationTokenSource.Token;
            // The continuation is scheduled with the node's token, so cancelling it on reuse stops
            // the delayed dispose before it runs; a continuation already waiting for the UI thread
            // sees the token cancelled and leaves the view alone.
            Task.Delay(MaxIdleTime).ContinueWith(async _ => {
                var action = new Action(() =>
                {
                    try
                    {
                        // If the view was reused or removed from the pool before the minute ran
                        // out, there is nothing to dispose here.
                        if (cancellationToken.IsCancellationRequested || !webViewPool.ContainsKey(webView))
                            return;
                        // Removed before disposal so no later GetWebViewAsync can hand out the
                        // disposed view.
                        webViewPool.Remove(webView);
                        webView.WebView2Instance.Dispose();
                    }
                    catch (Exception ex)
                    {
                        logger.LogError($"Fail to dispose webView2 in timer, ex: {{ex}}, traceId: {{traceId}}, constantId: {{constantId}}", ex, webView.WebviewTraceId, webView.ConstantId);
                        logger.LogError(ex, "Fail to dispose webView2 in timer, {traceId}, {constantId}", webView.WebviewTraceId, webView.ConstantId);
                    }
                });
                await synchronizationContextService.RunAsync(action);
            }, cancellationToken);
            logger.LogInformation($"WebView2Factory set timer to dipose webView2, TraceId: {{TraceId}}, ConstantId: {{ConstantId}}", webView?.WebviewTraceId, webView?.ConstantId);

        }
    }

    /// <summary>
    /// Holds the pool state of one view: a null token source means in use, and a set one means idle
    /// with a dispose timer pending.
    /// </summary>
    public class WebViewPoolNode
    {
        public WebViewPoolNode(CancellationTokenSource cancellationTokenSource = null)
        {
            CancellationTokenSource = cancellationTokenSource;
        }

        public CancellationTokenSource CancellationTokenSource { get; set; }
    }
}
