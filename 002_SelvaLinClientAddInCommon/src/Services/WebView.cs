/*
 * Hosts a WinForms WebView2 control and serves its page requests from local files.
 * InitializeComponentAsync builds the control through CreateWebView2InstanceAsync and
 * InitializeWebView2Async, retrying only on the HRESULTs in retryInitWebViewCodes. A URL set
 * before initialization is held in the url field and applied once the core is ready. The
 * navigation handlers share the stopwatch and timestamp fields to log load timings. Init failures
 * and process failures mark the instance as not reusable; when HandleWebView2Error returns true,
 * they show a dialog chosen by error kind and then call ClearControl.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.Common.Extensions;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using Polly;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public class WebView : IWebView
    {
        /// <summary>
        /// Sent with ConstantId in most log lines; ConstantId is fixed per instance, while this
        /// trace id can be reassigned by callers.
        /// </summary>
        public Guid WebviewTraceId { get; set; } = Guid.NewGuid();
        public Guid ConstantId { get; } = Guid.NewGuid();
        /// <summary>
        /// Starts true and is cleared on any initialization failure or process failure; nothing in
        /// this class sets it back to true.
        /// </summary>
        public bool IsReusable { get; private set; } = true;
        /// <summary>
        /// Every dependency is required, so a null argument fails here with ArgumentNullException
        /// instead of later in an event handler.
        /// </summary>
        public WebView(IDirectoryService directoryService, ILogger logger, ITelemetryLogger telemetryLogger, IWebView2RuntimeService webView2RuntimeService, IAppInfo appInfo, IProcessService processService, SynchronizationContextService syncContextService)
        {
            this.directoryService = directoryService ?? throw new ArgumentNullException(nameof(directoryService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.telemetryLogger = telemetryLogger ?? throw new ArgumentNullException(nameof(telemetryLogger));
            this.webView2RuntimeService = webView2RuntimeService ?? throw new ArgumentNullException(nameof(webView2RuntimeService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.processService = processService ?? throw new ArgumentNullException(nameof(processService));
            this.syncContextService = syncContextService ?? throw new ArgumentNullException(nameof(syncContextService));
        }

        /// <summary>
        /// Replaced on every initialization attempt and null until CreateWebView2InstanceAsync
        /// first runs.
        /// </summary>
        public WebView2 WebView2Instance { get; private set; }

        /// <summary>
        /// The getter reads the live Source from the core and returns null until the core exists,
        /// even if a value was set earlier. The setter normalizes through FormatUri and either
        /// buffers the value or navigates at once.
        /// </summary>
        public string Url
        {
            get
            {
                string url = null;
                if (WebView2Instance?.CoreWebView2 != null) url = WebView2Instance.CoreWebView2.Source;

                return url;
            }
            set
            {
                var uri = FormatUri(value);
                // isInitialized turns true only after InitAsync succeeds; InitializeWebView2Async
                // later navigates to the buffered url.
                if (!isInitialized)
                {
                    url = uri.ToString();
                    return;
                }

                WebView2Instance.Source = uri;
            }
        }

        /// <summary>
        /// Asked whether this instance should show user-facing error dialogs; consulted after an
        /// initialization failure and on one kind of render process exit.
        /// </summary>
        public Func<bool> HandleWebView2Error { get; set; }
        /// <summary>
        /// Called through TryClearControl after each error dialog, so a failing callback is logged
        /// instead of thrown.
        /// </summary>
        public Action ClearControl { get; set; }
        /// <summary>
        /// Does nothing when the control or its core has not been created yet.
        /// </summary>
        public void PostMessage(string message)
        {
            WebView2Instance?.CoreWebView2?.PostWebMessageAsJson(message);
        }

        public async Task InitializeComponentAsync()
        {
            logger.LogInformation("WebView2_InitializationStart, TraceId: {TraceId}, ConstantId: {ConstantId}, {SpecialName}", WebviewTraceId, ConstantId, "WebView2_InitializationStart");

            // The first attempt runs on the caller's context. Once any retry has happened, later
            // attempts go through syncContextService.RunAsync, the same context that the retry
            // callback uses to dispose the failed control.
            bool isRetried = false;
            // Retries up to 3 times, so at most 4 attempts, and only when the exception's HResult,
            // reinterpreted as uint, is in retryInitWebViewCodes. A negative int HResult keeps its
            // bit pattern in the cast, so it matches the hex constants. Any other exception goes
            // straight to the catch blocks below.
            var policy = Policy
               .Handle<Exception>(ex =>
               {
                   return retryInitWebViewCodes.Contains((uint)ex.HResult);
               })
               .RetryAsync(3, new Action<Exception, int>(async (ex, attemptNumber) =>
               {
                   isRetried = true;
                   logger.LogWarning("Retry webview2 InitializeComponentAsync, attemptNumber: {attemptNumber}, ex:{ex}", attemptNumber, ex);
                   logger.LogWarning(ex, "Retry webview2 InitializeComponentAsync, {attemptNumber}", attemptNumber);
                   await syncContextService.RunAsync(() => WebView2Instance?.Dispose());
               }));

            try
            {
                await policy.ExecuteAsync(async () =>
                {
                    if (!isRetried)
                    {
                        await CreateWebView2InstanceAsync();
                    }
                    else
                    {
                        await syncContextService.RunAsync(async () =>
                        {
                            await CreateWebView2InstanceAsync();
                        });
                    }
                });
            }
            catch (ObjectDisposedException oe)
            {
                IsReusable = false;
                logger.LogInformation("Ignored exception: ObjectDisposedException, oe:{oe}, TraceId: {TraceId}, ConstantId: {ConstantId}", oe, WebviewTraceId, ConstantId);
            }
            catch (Exception ex)
            {
                IsReusable = false;
                logger.LogError("Fail to init webview2, runtime:" + webView2RuntimeService.GetWebView2RuntimeVersion() + ", ex:{ex}, TraceId: {TraceId}, ConstantId: {ConstantId}", ex, WebviewTraceId, ConstantId);
                logger.LogError(ex, "Fail to init webview2, runtime:" + webView2RuntimeService.GetWebView2RuntimeVersion() + ",{TraceId}, {ConstantId}", WebviewTraceId, ConstantId);
                if (HandleWebView2Error.Invoke())
                {
                    // This COM-specific HResult check comes before the type checks, so a
                    // COMException carrying this code never falls through to the generic message.
                    if (ex is COMException && ex.HResult == -2147467259)
                    {
                        ShowWebView2QADialog("https://aka.ms/OPWebview2DelEnvVarQA");
                    }
                    else if (ex.HResult == -2147019873)
                    {
                        ShowCloseOfficeMsg();
                    }
                    else if (ex is WebView2RuntimeNotFoundException || ex is NotImplementedException || ex is FileNotFoundException || ex is InvalidCastException)
                    {
                        ShowInstallWebView2RuntimeMsg();
                    }
                    else if(ex is DirectoryNotFoundException)
                    {
                        var isExist = Directory.Exists(AppConfig.PagePath);
                        var executingAssemblyDirectory = Utils.GetExecutingAssemblyDirectory();
                        logger.LogError("DirectoryNotFoundException info, ex:{ex}, Path: {Path}, IsPagesExist: {IsPagesExist}, TraceId: {TraceId}, AssemblyDirectoryPath: {AssemblyDirectoryPath}, ConstantId: {ConstantId}", ex, AppConfig.PagePath, isExist, WebviewTraceId, executingAssemblyDirectory, ConstantId);
                        logger.LogError(ex, "DirectoryNotFoundException info, {Path}, {IsPagesExist}, {TraceId}, {AssemblyDirectoryPath}, {ConstantId}", AppConfig.PagePath, isExist, WebviewTraceId, executingAssemblyDirectory, ConstantId);
                        ShowUnknownErrorMsg();
                    }
                    else
                    {
                        ShowUnknownErrorMsg();
                    }
                }
            }

        }

        /// <summary>
        /// Each attempt builds a fresh docked control with a white background at zoom 1 and
        /// initializes it; a control from a failed attempt is never reused.
        /// </summary>
        private async Task CreateWebView2InstanceAsync()
        {
            WebView2Instance = new WebView2
            {
                AllowExternalDrop = true,
                CreationProperties = null,
                DefaultBackgroundColor = System.Drawing.Color.White,
                Location = new System.Drawing.Point(0, 0),
                Name = "webView2Instance",
                TabIndex = 0,
                ZoomFactor = 1D,
                Dock = System.Windows.Forms.DockStyle.Fill
            };
            await InitializeWebView2Async();
        }

        /// <summary>
        /// sw first times InitAsync and is restarted on each NavigationStarting. The user data
        /// folder is the directory service path plus the client type, so each client type gets its
        /// own folder. The remote debugging argument is passed only when AppConfig enables it, and
        /// is an empty string otherwise.
        /// </summary>
        private async Task InitializeWebView2Async()
        {
            sw = Stopwatch.StartNew();
            await WebView2Instance.InitAsync(Path.Combine(directoryService.CreateWebView2DirectoryIfNotExist(), appInfo.ClientType.ToString()), AppConfig.EnableWebView2RemoteDebugging ? "--remote-debugging-port=9222" : string.Empty);
            isInitialized = true;
            logger.LogInformation("WebView2_InitializationCompleted, Perf: {Perf}, TraceId: {TraceId}, ConstantId: {ConstantId}, {SpecialName}", sw.ElapsedMilliseconds, WebviewTraceId, ConstantId, "WebView2_InitializationCompleted");
            // Handlers are attached only after InitAsync, because CoreWebView2 does not exist
            // before it.
            WebView2Instance.CoreWebView2.NavigationStarting += WebView2_NavigationStarting;
            WebView2Instance.CoreWebView2.DOMContentLoaded += WebView2_DOMContentLoaded;
            WebView2Instance.CoreWebView2.NavigationCompleted += WebView2_NavigationCompleted;
            WebView2Instance.CoreWebView2.ProcessFailed += WebView2_ProcessFailed;
            WebView2Instance.CoreWebView2.WebMessageReceived += WebView2_WebMessageReceived;
            WebView2Instance.CoreWebView2.PermissionRequested += WebView2_PermissionRequested;
            WebView2Instance.CoreWebView2.WebResourceRequested += WebView2_WebResourceRequested;
            WebView2Instance.CoreWebView2.AddWebResourceRequestedFilter(appInfo.PageEndpoint + "/*", CoreWebView2WebResourceContext.All);
            // Applies a URL set through Url before initialization finished.
            if (!string.IsNullOrWhiteSpace(url))
            {
                WebView2Instance.Source = new Uri(url);
            }

            var setting = WebView2Instance.CoreWebView2.Settings;
            // Appends a version token to the runtime's default user agent string.
            setting.UserAgent = setting.UserAgent + " MSSelvaLin/" + appInfo?.RunningVersion;
            // Turns off the status bar, browser accelerator keys, zoom, pinch zoom and the
            // built-in error page for the hosted page.
            WebView2Instance.CoreWebView2.Settings.IsStatusBarEnabled = false;
            WebView2Instance.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            WebView2Instance.CoreWebView2.Settings.IsZoomControlEnabled = false;
            WebView2Instance.CoreWebView2.Settings.IsPinchZoomEnabled = false;
            WebView2Instance.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
        }

        /// <summary>
        /// Perf is the milliseconds since the last NavigationStarting, or since InitAsync if none
        /// has fired. Telemetry carries the source, success flag, Perf and ids, plus WebErrorStatus
        /// on failure. The logged DOM load time is the DOMContentLoaded time minus the start time:
        /// a start at 1,000 ms and DOM at 1,350 ms gives 350. If DOMContentLoaded did not fire for
        /// this navigation, domLoadedTime still holds an earlier value or its default.
        /// </summary>
        private void WebView2_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            var perf = sw.ElapsedMilliseconds;
            var props = new Dictionary<string, string>
            {
                {"source", ((CoreWebView2) sender).Source},
                {"status", $"{args.IsSuccess}"},
                {"Perf", $"{perf}"},
                { "TraceId", $"{WebviewTraceId}" },
                { "ConstantId", $"{ConstantId}" },
            };
            if (!args.IsSuccess)
            {
                props.Add("ex", $"{args.WebErrorStatus}");
                // The doubled braces survive string interpolation as single braces, so TraceId and
                // ConstantId stay as structured placeholders.
                logger.LogWarning($"Navigation failed, url:{((CoreWebView2)sender).Source}, error:{args.WebErrorStatus}, TraceId: {{TraceId}}, ConstantId: {{ConstantId}}", WebviewTraceId, ConstantId);
            }

            telemetryLogger.LogEvent("OP_Webview2_Navigation_Complete", props);

            var navigationStartUnixTimestampMilliseconds = navigationStartTime.ToUnixTimeMilliseconds();
            var domLoadedUnixTimestampMilliseconds = domLoadedTime.ToUnixTimeMilliseconds();
            var domContentLoadUnixTimestampMilliseconds = domLoadedUnixTimestampMilliseconds - navigationStartUnixTimestampMilliseconds;
            logger.LogInformation("WebView2_NavigationCompleted_" + ((CoreWebView2)sender).Source + ", Perf: {Perf}, TraceId: {TraceId}, ConstantId: {ConstantId}, NavigationStartTime: {NavigationStartTime}, DomLoadedTime: {DomLoadedTime}, DomContentLoadTime: {DomContentLoadTime}, {SpecialName}", perf, WebviewTraceId, ConstantId,
                navigationStartUnixTimestampMilliseconds, domLoadedUnixTimestampMilliseconds, domContentLoadUnixTimestampMilliseconds, nameof(WebView2_NavigationCompleted));
        }

        private void WebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs arg)
        {
            // Read later by WebView2_NavigationCompleted to compute the DOM load time.
            domLoadedTime = DateTimeOffset.UtcNow;
        }

        private void WebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Restarts the shared stopwatch, so the Perf in NavigationCompleted measures this
            // navigation alone.
            sw = Stopwatch.StartNew();
            navigationStartTime = DateTimeOffset.UtcNow;
        }

        /// <summary>
        /// Any browser process failure makes the instance not reusable. Exit codes in
        /// processFailedWarningCode are logged as warnings and all others as errors. In the format
        /// string, the doubled braces leave TraceId, ConstantId and runtime as placeholders for the
        /// logger.
        /// </summary>
        private void WebView2_ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args)
        {
            IsReusable = false;
            if (processFailedWarningCode.Contains(args.ExitCode))
            {
                logger.LogWarning(string.Format("{0}_{1}, args: {2}, {3}, {4}, {5}, TraceId: {{TraceId}}, ConstantId: {{ConstantId}}, runtime:{{runtime}}", nameof(WebView2_ProcessFailed), ((CoreWebView2)sender).Source, args.Reason, args.ProcessFailedKind, args.ProcessDescription, args.ExitCode), WebviewTraceId, ConstantId, webView2RuntimeService.GetWebView2RuntimeVersion());
            }
            else
            {
                logger.LogError(string.Format("{0}_{1}, args: {2}, {3}, {4}, {5}, TraceId: {{TraceId}}, ConstantId: {{ConstantId}}, runtime:{{runtime}}", nameof(WebView2_ProcessFailed), ((CoreWebView2)sender).Source, args.Reason, args.ProcessFailedKind, args.ProcessDescription, args.ExitCode), WebviewTraceId, ConstantId, webView2RuntimeService.GetWebView2RuntimeVersion());
            }

            // The help dialog appears only for a render process exit with this exact exit code,
            // and only if the callback allows dialogs.
            if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                && args.ExitCode == -1073740760 && HandleWebView2Error?.Invoke() == true)
            {
                ShowWebView2QADialog("https://aka.ms/OPWebview2QA");
            }
        }

        /// <summary>
        /// Collects the paths of any CoreWebView2File objects attached to the message and ignores
        /// other objects. It wraps them with the message string in a Payload2 and posts back a
        /// FilesInput message. The payload is serialized twice: it is a JSON string inside the
        /// outer JSON message.
        /// </summary>
        private void WebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            List<string> filePaths = new List<string>();
            foreach (var item in args.AdditionalObjects)
            {
                var file = item as CoreWebView2File;
                if (file != null)
                {
                    filePaths.Add(file.Path);
                }
            }
            string payloads = JsonConvert.SerializeObject(new Payload2<List<string>, string>(filePaths, args.TryGetWebMessageAsString()));
            //返回插件事件
            WebView2Instance.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(new Message<MessageType, string>(MessageType.FilesInput, payloads)));
        }

        /// <summary>
        /// Only ClipboardRead is granted automatically; other permission kinds are left to the
        /// default handling. The deferral is taken and completed synchronously, and any exception
        /// is logged.
        /// </summary>
        private void WebView2_PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs args)
        {
            try
            {
                var deferral = args.GetDeferral();

                if (args.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                {
                    args.State = CoreWebView2PermissionState.Allow;
                    args.Handled = true;
                }
                deferral.Complete();
            }
            catch (Exception ex)
            {
                logger.LogError("Fail to handle PermissionRequested, ex:{ex}", ex);
                logger.LogError(ex, "Fail to handle PermissionRequested");
            }
        }

        /// <summary>
        /// 显示安装WebView2通知
        /// </summary>
        private void ShowInstallWebView2RuntimeMsg()
        {
            // Shows the upgrade prompt. On OK, the install runs on the thread pool, so this call
            // returns without waiting. The control is cleared whether the user picks OK or Cancel.
            try
            {
                if (System.Windows.Forms.MessageBox.Show("您的电脑需要升级WebView2组件才能使用该功能，是否升级？\r\n升级时，您可以继续使用PPT。", "提示", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.OK)
                {
                    logger.LogInformation("Click OK to install/update Webview2 runtime, TraceId: {TraceId}, ConstantId: {ConstantId}", WebviewTraceId, ConstantId);
                    _ = Task.Run(() =>
                    {
                        // The install runs in non-silent mode, and only its status is logged.
                        var status = webView2RuntimeService.InstallWebView2Runtime(silentMode: false);
                        logger.LogInformation(string.Format("Install WebView2 runtime status:{0}, TraceId: {{TraceId}}, ConstantId: {{ConstantId}}", status), WebviewTraceId, ConstantId);
                    });
                }
                else
                {
                    logger.LogInformation("Click Cancel to install/update Webview2 runtime, TraceId: {TraceId}, ConstantId: {ConstantId}", WebviewTraceId, ConstantId);
                }

                TryClearControl();
            }
            catch (Exception ex)
            {
                logger.LogInformation("Fail to ShowInstallWebView2RuntimeMsg, ex:{ex}, TraceId: {TraceId}, ConstantId: {ConstantId}", ex, WebviewTraceId, ConstantId);
            }
        }
        /// <summary>
        /// Clears the control first, then shows the prompt on the thread pool. On OK, it kills
        /// every other process with the listed names and ends its own process last, because killing
        /// itself earlier would stop the loop.
        /// </summary>
        private void ShowCloseOfficeMsg()
        {
            TryClearControl();
            _ = Task.Run(() =>
            {
                try
                {
                    var currentProcessId = Process.GetCurrentProcess().Id;

                    if (System.Windows.Forms.MessageBox.Show("WebView2加载失败，需要重启 Office。是否关闭 Office？\n（关闭前，请确认已保存相关文件！）", "提示", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.OK)
                    {
                        var officeProcessNames = new string[] { "EXCEL", "POWERPNT", "WINWORD" };

                        foreach (var processName in officeProcessNames)
                        {
                            var processes = Process.GetProcessesByName(processName);
                            foreach (var process in processes)
                            {
                                // Skips this process, so the loop finishes before the final
                                // self-kill below.
                                if (currentProcessId != process.Id)
                                {
                                    process.Kill();
                                }
                            }
                        }
                        Process.GetCurrentProcess().Kill();
                    }
                    else
                    {
                        logger.LogInformation("Click Cancel in ShowCloseOfficeMsg, TraceId: {TraceId}, ConstantId: {ConstantId}", WebviewTraceId, ConstantId);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError("Fail to ShowCloseOfficeMsg, ex:{ex}, TraceId: {TraceId}, ConstantId: {ConstantId}", ex, WebviewTraceId, ConstantId);
                    logger.LogError(ex, "Fail to ShowCloseOfficeMsg, {TraceId}, {ConstantId}", WebviewTraceId, ConstantId);
                }
            });
        }


        /// <summary>
        /// Shows a generic load-failure message, then clears the control; failures are logged at
        /// information level.
        /// </summary>
        private void ShowUnknownErrorMsg()
        {
            try
            {
                System.Windows.Forms.MessageBox.Show("WebView2加载失败。", "提示");
                TryClearControl();
            }
            catch (Exception ex)
            {
                logger.LogInformation("Fail to ShowUnknownErrorMsg, ex:{ex}, TraceId: {TraceId}, ConstantId: {ConstantId}", ex, WebviewTraceId, ConstantId);
            }
        }

        /// <summary>
        /// On OK, opens the given URI through processService; either way it then clears the
        /// control.
        /// </summary>
        private void ShowWebView2QADialog(string uri)
        {
            try
            {
                if (System.Windows.Forms.MessageBox.Show("三方软件导致Windows组件加载失败，点击“确定”查看修复方法", "提示", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.OK)
                {
                    processService.OpenUri(uri);
                    logger.LogInformation("Open webView2ProcessFailed fix uri, TraceId: {TraceId}, ConstantId: {ConstantId}", WebviewTraceId, ConstantId);
                }
                else
                {
                    logger.LogInformation("Click Cancel to show WebView2ProcessFailedMsg, TraceId: {TraceId}, ConstantId: {ConstantId}", WebviewTraceId, ConstantId);
                }

                TryClearControl();
            }
            catch (Exception ex)
            {
                logger.LogInformation("Fail to ShowWebView2ProcessFailedMsg, ex:{ex}, TraceId: {TraceId}, ConstantId: {ConstantId}", ex, WebviewTraceId, ConstantId);
            }
        }

        /// <summary>
        /// Serves only GET requests whose mapped local file exists, with a 200 response and a
        /// Content-Type header. For other methods, for missing files, or when reading fails,
        /// args.Response stays unset and the request continues normally.
        /// </summary>
        private void WebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            var uri = new Uri(args.Request.Uri);
            if (args.Request.Method.ToLower() == "get")
            {
                var filePath = GetFilePath(uri);
                if (File.Exists(filePath))
                {
                    var mimeType = GetMimeType(Path.GetExtension(filePath));
                    try
                    {
                        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            byte[] result;
                            // StreamReader decodes the text, detecting any byte order mark, and
                            // the text is re-encoded as UTF-8, so the body has no byte order mark.
                            if (mimeType.StartsWith("text"))
                            {
                                using (StreamReader sr = new StreamReader(fs))
                                {
                                    string content = sr.ReadToEnd();
                                    result = Encoding.UTF8.GetBytes(content);
                                }
                            }
                            else
                            {
                                using (BinaryReader br = new BinaryReader(fs))
                                {
                                    result = br.ReadBytes((int)fs.Length);
                                }
                            }
                            // The bytes are wrapped in a MemoryStream so the response does not
                            // depend on fs, which is disposed when the using block ends.
                            args.Response = WebView2Instance.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(result) as Stream, 200, "OK", "Content-Type:" + mimeType);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogInformation("Fail to get file content, ex:{ex}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a request path to a local file. "/resources/x.png" goes to
        /// directoryService.GetUrlLocalFilePath with the full URI. "/assets/js/app.js" becomes
        /// PagePath/assets/js/app.js. "/settings/general" uses only the first segment and becomes
        /// PagePath/settings.html. "/" returns an empty string, which File.Exists rejects.
        /// </summary>
        private string GetFilePath(Uri uri)
        {

            var host = uri.Host;
            var relativePath = uri.LocalPath.TrimStart('/');
            if (relativePath.StartsWith("resources/"))
            {
                return directoryService.GetUrlLocalFilePath(uri.AbsoluteUri);
            }
            else if (relativePath.StartsWith("assets/"))
            {
                return Path.Combine(AppConfig.PagePath, relativePath);
            }
            else
            {
                var segments = relativePath.Split(new[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length > 0)
                {
                    string fileName = segments[0];
                    // ".html" is added only when the segment has no extension, so "page.htm" stays
                    // as it is.
                    if (!Path.HasExtension(fileName)) fileName += ".html";
                    return Path.Combine(AppConfig.PagePath, fileName);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Matching ignores case. Any extension not listed falls back to octet-stream, which does
        /// not start with "text", so such files are read as raw bytes.
        /// </summary>
        private string GetMimeType(string extension)
        {
            switch (extension.ToLower())
            {
                case ".html":
                    return "text/html";
                case ".css":
                    return "text/css";
                case ".js":
                    return "text/javascript";
                case ".woff":
                    return "application/font-woff";
                case ".jpeg":
                case ".jpg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".gif":
                    return "image/gif";
                case ".svg":
                    return "image/svg+xml";
                case ".ico":
                    return "image/x-icon";
                case ".pdf":
                    return "application/pdf";
                default:
                    return "application/octet-stream";
            }
        }

        /// <summary>
        /// A null ClearControl raises NullReferenceException, which is caught and logged here like
        /// any failure inside the callback.
        /// </summary>
        private void TryClearControl()
        {
            try
            {
                ClearControl();
            }
            catch (Exception ex)
            {
                logger.LogError("Fail to $TryClearControl callback, ex: {ex}", ex);
                logger.LogError(ex, "Fail to $TryClearControl callback");
            }
        }

        private Uri FormatUri(string url)
        {
            var uriBuilder = new UriBuilder(url);
            if (url?.IndexOf("secondPath=") > 0)
            {
                System.Collections.Specialized.NameValueCollection queryStrings = null;
                if (!string.IsNullOrWhiteSpace(uriBuilder.Query))
                {
                    queryStrings = HttpUtility.ParseQueryString(uriBuilder.Query);
                    if (queryStrings?.AllKeys?.Contains("secondPath") == true)
                    {
                        var secondPath = queryStrings["secondPath"];
                        queryStrings.Remove("secondPath");
                        if (secondPath != null) uriBuilder.Path = uriBuilder.Path + "/" + AddIn.Utils.ToCamelCase(secondPath);
                    }
                }

                // Rebuilds the query from what remains after removing secondPath. If the query was
                // empty, it is set to null.
                uriBuilder.Query = queryStrings != null ? queryStrings.ToString() : null;
            }

            return uriBuilder.Uri;
        }

        private readonly IDirectoryService directoryService;
        private readonly ILogger logger;
        private readonly ITelemetryLogger telemetryLogger;
        private readonly IAppInfo appInfo;
        private readonly IWebView2RuntimeService webView2RuntimeService;
        private readonly IProcessService processService;
        private readonly SynchronizationContextService syncContextService;
        /// <summary>
        /// Process failure exit codes that are logged as warnings rather than errors in
        /// WebView2_ProcessFailed.
        /// </summary>
        private readonly int[] processFailedWarningCode = new[] 
        { 
            0, 
            unchecked((int)0x00000022),
            unchecked((int)0x00000103),
            unchecked((int)0xC0000005),
            unchecked((int)0xC0000428)
        };
        /// <summary>
        /// Initialization HRESULTs that trigger the Polly retry in InitializeComponentAsync.
        /// </summary>
        private readonly uint[] retryInitWebViewCodes = new uint[] { 0x80020005, 0x80010108 };
        /// <summary>
        /// Shared by InitializeWebView2Async and the navigation handlers, each of which restarts
        /// it.
        /// </summary>
        private Stopwatch sw;
        private DateTimeOffset navigationStartTime;
        private DateTimeOffset domLoadedTime;
        /// <summary>
        /// Chooses whether the Url setter navigates at once or buffers the value.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// URL set before initialization, applied by InitializeWebView2Async.
        /// </summary>
        private string url;
    }
}
