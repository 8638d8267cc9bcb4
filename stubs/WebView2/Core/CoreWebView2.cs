// Stand-in for the WebView2 browser renderer (Microsoft.Web.WebView2.Core.CoreWebView2). It is not a
// browser: navigating raises NavigationStarting, asks the host's WebResourceRequested handlers for
// the page when its URL matches an added filter ('*' matches any text), then raises DOMContentLoaded
// (when a page came) and NavigationCompleted (success when the page's status is 2xx). Like the real
// renderer it raises navigation events later, through the synchronization context of the thread
// that created it (at once where that thread has none). Host objects and posted messages are kept.
// Stand-in only, for callers and tests acting as the page: PostedWebMessages, TryGetHostObject,
// PostWebMessageFromPage, FailProcess. ProcessFailed never fires by itself, PermissionRequested never.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly Dictionary<string, object> hostObjects = new Dictionary<string, object>();
        private readonly List<string> postedWebMessages = new List<string>();
        private readonly List<KeyValuePair<Regex, CoreWebView2WebResourceContext>> filters = new List<KeyValuePair<Regex, CoreWebView2WebResourceContext>>();
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private readonly Action pageChanged;
        private int navigationId;

        internal CoreWebView2(CoreWebView2Environment environment, Action pageChanged)
        {
            this.Environment = environment;
            this.pageChanged = pageChanged;
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested { add { } remove { } }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public CoreWebView2Environment Environment { get; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        /// <summary>
        /// The URL of the current document.
        /// </summary>
        public string Source { get; private set; } = "about:blank";

        /// <summary>
        /// The current page's &lt;title&gt;, empty when no HTML page came.
        /// </summary>
        public string DocumentTitle { get; private set; } = string.Empty;

        /// <summary>
        /// Stand-in only: the messages the host posted to the page, oldest first.
        /// </summary>
        public IReadOnlyList<string> PostedWebMessages => this.postedWebMessages;

        /// <summary>
        /// What came back for the current document, as the control shows it.
        /// </summary>
        internal string PageSummary { get; private set; } = string.Empty;

        public void Navigate(string uri)
        {
            var target = new Uri(uri).AbsoluteUri;
            var id = ++this.navigationId;
            if (this.context == null)
            {
                this.Load(target);
            }
            else
            {
                this.context.Post(_ => { if (id == this.navigationId) this.Load(target); }, null);
            }
        }

        /// <summary>
        /// Drops a navigation that has not been loaded yet.
        /// </summary>
        public void Stop() => this.navigationId++;

        public void Reload() => this.Navigate(this.Source);

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            var pattern = "^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$";
            this.filters.Add(new KeyValuePair<Regex, CoreWebView2WebResourceContext>(new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline), resourceContext));
        }

        public void AddHostObjectToScript(string name, object rawObject) => this.hostObjects[name] = rawObject;

        public void RemoveHostObjectFromScript(string name) => this.hostObjects.Remove(name);

        /// <summary>
        /// Stand-in only: the host object a page script would reach under this name.
        /// </summary>
        public bool TryGetHostObject(string name, out object hostObject) => this.hostObjects.TryGetValue(name, out hostObject);

        public void PostWebMessageAsJson(string webMessageAsJson) => this.postedWebMessages.Add(webMessageAsJson);

        /// <summary>
        /// Stand-in only: raises WebMessageReceived on the caller's thread, as if the page had
        /// posted this JSON value (a JSON string for a text message) with these objects.
        /// </summary>
        public void PostWebMessageFromPage(string webMessageAsJson, params object[] additionalObjects)
        {
            this.WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson, additionalObjects));
        }

        /// <summary>
        /// Stand-in only: raises ProcessFailed as if a browser process had ended this way.
        /// </summary>
        public void FailProcess(CoreWebView2ProcessFailedKind kind, CoreWebView2ProcessFailedReason reason, int exitCode)
        {
            this.ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind, reason, exitCode));
        }

        private void Load(string uri)
        {
            this.NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs());
            this.Source = uri;
            this.DocumentTitle = string.Empty;
            CoreWebView2WebResourceResponse response = null;
            if (this.filters.Any(f => (f.Value == CoreWebView2WebResourceContext.All || f.Value == CoreWebView2WebResourceContext.Document) && f.Key.IsMatch(uri)))
            {
                var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, "GET"));
                this.WebResourceRequested?.Invoke(this, args);
                response = args.Response;
            }

            // about: pages are the browser's own; any other page must come from a handler, as
            // there is no network here.
            var isBuiltIn = uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase);
            var isSuccess = isBuiltIn || (response != null && response.StatusCode >= 200 && response.StatusCode < 300);
            this.PageSummary = isBuiltIn ? string.Empty : "no page came for this address";
            if (response != null)
            {
                var page = new MemoryStream();
                response.Content?.CopyTo(page);
                this.PageSummary = $"{response.StatusCode} {response.ReasonPhrase}, {page.Length} bytes, {response.HeadersText}";
                if (response.HeadersText.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var title = Regex.Match(Encoding.UTF8.GetString(page.ToArray()), "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    this.DocumentTitle = WebUtility.HtmlDecode(title.Groups[1].Value).Trim();
                }
            }

            if (isBuiltIn || response != null)
            {
                this.DOMContentLoaded?.Invoke(this, new CoreWebView2DOMContentLoadedEventArgs());
            }

            this.NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess, response == null && !isBuiltIn ? CoreWebView2WebErrorStatus.CannotConnect : CoreWebView2WebErrorStatus.Unknown));
            this.pageChanged?.Invoke();
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "WebView2StandIn/" + CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);

        public bool IsStatusBarEnabled { get; set; } = true;

        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;

        public bool IsZoomControlEnabled { get; set; } = true;

        public bool IsPinchZoomEnabled { get; set; } = true;

        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    }
}
