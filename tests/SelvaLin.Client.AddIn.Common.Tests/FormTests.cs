/*
 * Tests FormFactory and ScreenAdapterService against real WinForms windows inside a pumped message
 * loop. The first test builds the factory from four form configs and a WebView2Factory, and writes
 * a page file into AppConfig.PagePath. It then takes the factory through creating, showing,
 * messaging, replacing, closing and clearing forms. The second test checks size and placement
 * arithmetic against the primary screen's working area and a manually placed owner window.
 * RunWithMessageLoop pumps messages until the async body finishes, and MessageLoopContext sends
 * continuations back to the test thread, so awaits resume on the thread that owns the windows.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Web.WebView2.Core;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Host;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Models.FormConfigs;
using SelvaLin.Client.AddIn.Common.Service;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using Xunit;

namespace SelvaLin.Client.AddIn.Common.Tests
{
    /// <summary>
    /// The collection name is shared with FunctionsWindowTests, so xUnit runs every window-opening
    /// test one after another rather than in parallel.
    /// </summary>
    [Collection(nameof(FormTests))]
    public class FormTests
    {
        [Fact]
        public void FormFactoryOpensReusesAndReplacesFormsAsTheirConfigsSay()
        {
            // TempFolder backs the DirectoryService, and the owner form provides a real window
            // handle that is passed as hwnd to CreateForm.
            using (var folder = new TempFolder())
            using (var owner = new System.Windows.Forms.Form())
            {
                // The page is written into the shared AppConfig.PagePath, not the temp folder, so
                // the finally block has to delete it.
                var page = Path.Combine(AppConfig.PagePath, "convertPDF.html");
                Directory.CreateDirectory(AppConfig.PagePath);
                File.WriteAllText(page, "<html><head><title>Convert</title></head></html>");
                try
                {
                    // All window work and every await happen inside the pumped loop; without it
                    // the continuations after Show would never run.
                    RunWithMessageLoop(async () =>
                    {
                        owner.Show();
                        // The handle is cast to int because CreateForm and the placement methods
                        // take the owner window as an int.
                        var hwnd = (int)owner.Handle;
                        var appInfo = new TestAppInfo(pageEndpoint: "https://addin.selvalin.local");
                        var directoryService = new DirectoryService(appInfo, folder.Path);
                        var pluginInfo = new PluginInfoService(directoryService, appInfo, NullLogger<IPluginInfoService>.Instance);
                        var telemetry = new ApplicationInsightsLogger(new TelemetryClient(new TelemetryConfiguration()));
                        var screen = new ScreenAdapterService();
                        var functions = new PageFunctions();
                        // The single PageFunctions instance is handed over lazily as a host
                        // object. SynchronizationContext.Current here is the MessageLoopContext
                        // installed by RunWithMessageLoop.
                        var webView2Factory = new WebView2Factory(NullLogger<IWebView2Factory>.Instance, directoryService, telemetry,
                            new WebView2RuntimeService(AppConfig.AssemblyDirectoryPath, new ProcessService()), appInfo,
                            new[] { new Lazy<IWebView2HostObject>(() => functions) }, new SynchronizationContextService(SynchronizationContext.Current), new ProcessService());
                        // Only these four configs are registered. Claim has none, so CreateForm
                        // returns null for it instead of throwing.
                        var factory = new FormFactory(new IBaseFormConfig[]
                        {
                            new ConvertPDFFormConfig(appInfo, screen),
                            new FeedbackFormConfig(pluginInfo, appInfo, screen, telemetry),
                            new MiniNotificationFormConfig(appInfo, screen),
                            new WelcomeFormConfig(appInfo, screen),
                        }, webView2Factory, NullLogger<FormFactory>.Instance);

                        Assert.Null(factory.CreateForm((int)CommonSelvaLinFormType.Claim, hwnd));
                        // A form whose OnInit fails (the welcome window places itself by its owner) is not kept.
                        Assert.Throws<ArgumentException>(() => factory.CreateForm((int)CommonSelvaLinFormType.Welcome, 0));
                        // After Welcome's OnInit throws for owner 0, GetForm finds nothing, so no
                        // half-built instance is left registered.
                        Assert.Null(factory.GetForm((int)CommonSelvaLinFormType.Welcome));

                        // The page comes through the library's own request handler; the host objects are there.
                        var convert = factory.CreateForm((int)CommonSelvaLinFormType.ConvertPDF, hwnd);
                        // Show turns the dictionary into the query string: {"tab":"1"} becomes
                        // ?tab=1 on the page endpoint, as the Source assertion confirms.
                        await convert.Show(new Dictionary<string, string> { { "tab", "1" } });
                        var core = convert.WebView.WebView2Instance.CoreWebView2;
                        // Waiting for the title proves the file's contents were actually served,
                        // not only that navigation started.
                        await LocalServicesTests.WaitUntil(() => core.DocumentTitle == "Convert");
                        Assert.Equal("https://addin.selvalin.local/convertPDF.html?tab=1", core.Source);
                        Assert.True(convert.Visible);
                        // The client size is the fixed 906×596 scaled by the screen adapter,
                        // computed the same way the assertion computes it.
                        Assert.Equal(screen.GetClientSizeWithFixedSize(906, 596), convert.ClientSize);
                        // Two host objects are expected: the injected PageFunctions under its
                        // Name, and an EventForwarder under "eventForwarder".
                        Assert.True(core.TryGetHostObject(functions.Name, out var hostObject) && hostObject == functions);
                        Assert.True(core.TryGetHostObject("eventForwarder", out var forwarder) && forwarder is EventForwarder);

                        // Feedback keeps its open form; mini notifications open side by side.
                        var feedback = factory.CreateForm((int)CommonSelvaLinFormType.Feedback, hwnd);
                        // The cast selects the dictionary overload, so a null parameter set is
                        // accepted.
                        await feedback.Show((Dictionary<string, string>)null);
                        // A second Feedback request returns the already open instance.
                        Assert.Same(feedback, factory.CreateForm((int)CommonSelvaLinFormType.Feedback, hwnd));
                        // Each MiniNotification request builds a new form, so two live side by
                        // side.
                        var notices = new[] { factory.CreateForm((int)CommonSelvaLinFormType.MiniNotification, hwnd), factory.CreateForm((int)CommonSelvaLinFormType.MiniNotification, hwnd) };
                        Assert.NotSame(notices[0], notices[1]);
                        foreach (var notice in notices)
                        {
                            await notice.Show(new Dictionary<string, string> { { "type", "0" } });
                        }

                        // Messages reach the page of the open form of that type, and come back from it.
                        factory.PostMessage((int)CommonSelvaLinFormType.ConvertPDF, MessageType.PDFInfo, new { tab = 2 });
                        // The message is serialised as {"type":<int>,"payload":{...}}. It goes
                        // only to the open ConvertPDF page; the notice's view receives nothing.
                        Assert.Equal($"{{\"type\":{(int)MessageType.PDFInfo},\"payload\":{{\"tab\":2}}}}", core.PostedWebMessages.Last());
                        Assert.Empty(notices[0].WebView.WebView2Instance.CoreWebView2.PostedWebMessages);
                        // The page's "drop" message makes the form reply with a FilesInput
                        // message. Only the prefix is checked, so the rest of the payload is not
                        // tied down.
                        core.PostWebMessageFromPage("\"drop\"");
                        Assert.StartsWith($"{{\"type\":{(int)MessageType.FilesInput},", core.PostedWebMessages.Last());

                        // A new ConvertPDF replaces the old one and gets its web view back from the pool.
                        var convertView = convert.WebView;
                        var second = factory.CreateForm((int)CommonSelvaLinFormType.ConvertPDF, hwnd);
                        Assert.True(convert.IsDisposed);
                        await second.Show((Dictionary<string, string>)null);
                        // The same web view object reappears on the new form: a ConvertPDF view is
                        // pooled when its form is disposed.
                        Assert.Same(convertView, second.WebView);
                        Assert.Same(second, factory.GetForm((int)CommonSelvaLinFormType.ConvertPDF));

                        // A notice does not reuse web views: closing it disposes its view.
                        var noticeView = notices[0].WebView;
                        // Notices do not pool their views, so closing one disposes its WebView2
                        // instance.
                        notices[0].Close();
                        Assert.True(noticeView.WebView2Instance.IsDisposed);
                        // GetForm returns the notice that is still open.
                        Assert.Same(notices[1], factory.GetForm((int)CommonSelvaLinFormType.MiniNotification));

                        // Clear disposes every open form, while the pooled ConvertPDF view stays
                        // alive and undisposed.
                        factory.Clear();
                        Assert.True(second.IsDisposed && feedback.IsDisposed && notices[1].IsDisposed);
                        Assert.False(convertView.WebView2Instance.IsDisposed);
                        // An idle pooled view has no form to ask about a renderer crash.
                        core.FailProcess(CoreWebView2ProcessFailedKind.RenderProcessExited, CoreWebView2ProcessFailedReason.Crashed, -1073740760);
                        // A process failure on the idle pooled view does not bring a ConvertPDF
                        // form back.
                        Assert.Null(factory.GetForm((int)CommonSelvaLinFormType.ConvertPDF));
                    });
                }
                finally
                {
                    // Runs even when the loop times out or an assertion fails, so no page is left
                    // behind in the shared page directory.
                    File.Delete(page);
                }
            }
        }

        [Fact]
        public void ScreenAdapterScalesSizesAndPlacesFormsOnScreenAndOwner()
        {
            // ScreenScale multiplies fixed sizes, and positions are checked against the primary
            // screen's working area.
            var screen = new ScreenAdapterService();
            var scale = screen.ScreenScale;
            var area = Screen.PrimaryScreen.WorkingArea;
            // Scaled sizes are truncated: at scale 1.25, 906 becomes (int)1132.5 = 1132.
            Assert.Equal(new Size((int)(906 * scale), (int)(596 * scale)), screen.GetClientSizeWithFixedSize(906, 596));
            // Centring on a 1920×1040 area at the origin gives ((1920-400)/2, (1040-300)/2) =
            // (760, 370).
            Assert.Equal(new Point(area.X + (area.Width - 400) / 2, area.Y + (area.Height - 300) / 2), screen.GetCenterScreenLocation(new Size(400, 300)));
            // A size larger than the working area does not go negative; it is pinned to the area's
            // top-left corner.
            Assert.Equal(area.Location, screen.GetCenterScreenLocation(new Size(area.Width + 100, area.Height + 100)));

            // The owner sits at (100,60) with size 800×600, so its right edge is at 900 and its
            // bottom edge at 660.
            using (var owner = new System.Windows.Forms.Form { StartPosition = FormStartPosition.Manual, Location = new Point(100, 60), Size = new Size(800, 600) })
            {
                owner.Show();
                var hwnd = (int)owner.Handle;
                // The form sits flush with the owner's bottom-right corner: 900-200 = 700 and
                // 660-100 = 560.
                Assert.Equal(new Point(700, 560), screen.GetBottomRightCornerFormLocation(hwnd, new Size(200, 100)));
                // The welcome form is centred on the owner: 100+(800-400)/2 = 300 and
                // 60+(600-300)/2 = 210.
                Assert.Equal(new Point(300, 210), screen.GetWelcomeFormLocation(hwnd, new Size(400, 300)));
                // The banner is offset from the owner's top-right corner by scaled amounts: 384 to
                // the left of x = 900, and 160 below y = 60.
                Assert.Equal(new Point(900 - (int)(384 * scale), 60 + (int)(160 * scale)), screen.GetBannerFormLocation(hwnd));
                Assert.Equal(0, screen.GetScreenIndexFromWindow(hwnd));
                // Kept inside the working area when centring on the owner would leave it.
                owner.Location = new Point(area.X - 500, 60);
                // Centring would put x at area.X-500+200 = area.X-300, so the result is clamped to
                // area.X.
                Assert.Equal(area.X, screen.GetWelcomeFormLocation(hwnd, new Size(400, 300)).X);
            }

            // A zero handle is rejected with ArgumentException instead of returning a position.
            Assert.Throws<ArgumentException>(() => screen.GetBottomRightCornerFormLocation(0, new Size(10, 10)));
            var point = new Point(area.X + 10, area.Y + 20);
            // Converting to screen 0's coordinates and back returns the original point.
            Assert.Equal(point, screen.ConvertSpecificScreenPointToPointPixel(screen.ConvertPointPixelToSpecificScreenPoint(point, 0), 0));
            // For a point on the primary screen, choosing the screen automatically gives the same
            // result as naming screen 0.
            Assert.Equal(screen.ConvertPointPixelToSpecificScreenPoint(point, 0), screen.ConvertPointPixelsToScreenPoint(point));
            // A point that lies on no screen yields null.
            Assert.Null(screen.ConvertPointPixelsToScreenPoint(new Point(-100000, -100000)));
        }

        /// <summary>
        /// Runs the body on this thread with a WinForms message loop, as the add-in's UI thread.
        /// Its context posts to this thread: Mono's WindowsFormsSynchronizationContext posts to the
        /// one thread that first made such a context, which in a test run need not be this one.
        /// </summary>
        internal static void RunWithMessageLoop(Func<Task> body)
        {
            // The caller's context is saved so the finally block can restore it for later tests on
            // the same thread.
            var previous = SynchronizationContext.Current;
            // Turning off AutoInstall stops control creation from replacing the custom context
            // with WinForms' own.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new MessageLoopContext());
            try
            {
                // The body runs synchronously up to its first await; its continuations are posted
                // through MessageLoopContext.
                var task = body();
                var watch = Stopwatch.StartNew();
                // DoEvents dispatches the posted callbacks and Sleep(5) keeps the loop from
                // spinning. The 30-second limit bounds a body that never finishes.
                while (!task.IsCompleted && watch.Elapsed < TimeSpan.FromSeconds(30))
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }

                // A timeout fails here rather than blocking forever in GetResult.
                Assert.True(task.IsCompleted, "timed out");
                // GetResult rethrows the body's own exception, not an AggregateException.
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// ComVisible lets WebView2 expose the object to the page as a COM host object.
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(true)]
        public class PageFunctions : IWebView2HostObject
        {
            /// <summary>
            /// TryGetHostObject looks up the registered object under this name.
            /// </summary>
            public string Name => "functions";

            public bool CanReuse => true;
        }

        /// <summary>
        /// Posts to this thread's message queue through a control of its own, so modal loops run
        /// the posted work too.
        /// </summary>
        private sealed class MessageLoopContext : SynchronizationContext
        {
            /// <summary>
            /// The control's handle ties every posted callback to the thread that created it.
            /// </summary>
            private readonly Control control = new Control();

            public MessageLoopContext()
            {
                // CreateControl creates the handle immediately; BeginInvoke and Invoke throw on a
                // control that has no handle.
                control.CreateControl();
            }

            /// <summary>
            /// BeginInvoke queues the callback as a window message, so DoEvents and modal loops
            /// both run it.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => control.BeginInvoke(d, state);

            /// <summary>
            /// Invoke blocks the caller until the callback has run on the control's thread.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => control.Invoke(d, state);

            /// <summary>
            /// Returning this makes every copy share the same control and thread.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
