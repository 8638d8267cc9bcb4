// Stand-in for the WebView2 renderer's event data (Microsoft.Web.WebView2.Core): the event
// arguments, request, deferral, dropped file and enums that the stand-in CoreWebView2 raises, with
// only the members the add-in library reads or sets.
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext
    {
        All,
        Document,
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        CannotConnect,
    }

    public enum CoreWebView2ProcessFailedKind
    {
        RenderProcessExited,
    }

    public enum CoreWebView2ProcessFailedReason
    {
        Crashed,
    }

    public enum CoreWebView2PermissionKind
    {
        ClipboardRead,
    }

    public enum CoreWebView2PermissionState
    {
        Default,
        Allow,
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
    }

    public class CoreWebView2DOMContentLoadedEventArgs : EventArgs
    {
        internal CoreWebView2DOMContentLoadedEventArgs()
        {
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            this.IsSuccess = isSuccess;
            this.WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method)
        {
            this.Uri = uri;
            this.Method = method;
        }

        public string Uri { get; }

        public string Method { get; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) => this.Request = request;

        public CoreWebView2WebResourceRequest Request { get; }

        /// <summary>
        /// Set by a handler to answer the request; left null, nothing answers it here.
        /// </summary>
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind, CoreWebView2ProcessFailedReason reason, int exitCode)
        {
            this.ProcessFailedKind = kind;
            this.Reason = reason;
            this.ExitCode = exitCode;
        }

        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }

        public CoreWebView2ProcessFailedReason Reason { get; }

        public int ExitCode { get; }

        public string ProcessDescription => string.Empty;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson, IReadOnlyList<object> additionalObjects)
        {
            this.WebMessageAsJson = webMessageAsJson;
            this.AdditionalObjects = additionalObjects;
        }

        public string WebMessageAsJson { get; }

        public IReadOnlyList<object> AdditionalObjects { get; }

        /// <summary>
        /// The message when the page posted a string; any other JSON value throws ArgumentException.
        /// </summary>
        public string TryGetWebMessageAsString()
        {
            return new JavaScriptSerializer().DeserializeObject(this.WebMessageAsJson) as string
                ?? throw new ArgumentException("The web message is not a string.");
        }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; }

        public CoreWebView2PermissionState State { get; set; }

        public bool Handled { get; set; }

        /// <summary>
        /// The stand-in decides at once: a deferral holds nothing open.
        /// </summary>
        public CoreWebView2Deferral GetDeferral() => new CoreWebView2Deferral();
    }

    public class CoreWebView2Deferral
    {
        public void Complete()
        {
        }
    }

    /// <summary>
    /// A file the user dropped on the page, handed over with a web message.
    /// </summary>
    public class CoreWebView2File
    {
        /// <summary>
        /// Stand-in only: the real renderer makes these itself when a file is dropped.
        /// </summary>
        public CoreWebView2File(string path) => this.Path = path;

        public string Path { get; }
    }
}
