/*
 * Drives the composed add-in end to end through its Office window and its service provider. Run
 * gives each test a temp folder, a local HTTP backend whose user/me route answers only the bearer
 * token that Host.SignIn hands over, and a WinForms message loop. Host shows an OfficeWindow and
 * builds the services the way the host composes them, with optional overrides registered last.
 * Tests press ribbon buttons or call host Functions, then poll until a form of a given type shows
 * a web view whose Source ends with the expected page. Start simulates one Office start up to the
 * start-up prompt. Each test's later steps depend on what the earlier steps left in the services
 * and the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.AddInHost;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using Xunit;

namespace SelvaLin.Client.AddIn.Common.Tests
{
    /// <summary>
    /// The ribbon and start-up jobs as the example add-in joins them: its Office window, its
    /// services and its start-up, over a temp folder and a local backend.
    /// </summary>
    [Collection(nameof(FormTests))]
    public class AddInHostTests
    {
        /// <summary>
        /// One order id for the whole class. The M365 promotion route returns it, and the claim and
        /// redeem URLs are expected to carry it.
        /// </summary>
        private static readonly Guid OrderId = Guid.NewGuid();

        [Fact]
        public void RibbonShowsSignInThenTheUsersNameAndAvatarAndSignOutClearsThem()
        {
            Run(async (folder, api) =>
            {
                using (var host = new Host(folder, api))
                {
                    // Every test starts the add-in against the window before it touches the
                    // ribbon. Signed out, only the sign-in button is visible.
                    await host.Provider.StartAsync(host.Office);
                    Assert.True(host.Control("buttonLogin").Visible);
                    Assert.False(host.Control("userManagement").Visible);

                    // The login page hands its sign-in over; the ribbon then shows the name and the avatar.
                    host.SignIn();
                    // The user menu's first child is the button whose Text and Image carry the
                    // signed-in user's name and avatar.
                    var user = (ButtonBase)host.Control("userManagement").Controls[0];
                    // Fetching the profile and downloading the avatar happen asynchronously. All
                    // three conditions are awaited together so that the pixel check below cannot
                    // run before the image arrives.
                    await LocalServicesTests.WaitUntil(() => user.Text == "Alice" && user.Image != null && host.Control("userManagement").Visible);
                    // The avatar route serves a 16x16 PNG filled with FromArgb(200, 0, 0), which
                    // has alpha 255. Pixel (8, 8) lies inside it, so it matches only if the
                    // downloaded image reached the ribbon button.
                    Assert.Equal(Color.FromArgb(255, 200, 0, 0), ((Bitmap)user.Image).GetPixel(8, 8));
                    Assert.False(host.Control("buttonLogin").Visible);

                    // Signing out is pressed like any button, and the ribbon's return to the
                    // signed-out state is polled rather than asserted at once.
                    host.Office.Ribbon.Press("buttonLogout");
                    await LocalServicesTests.WaitUntil(() => host.Control("buttonLogin").Visible && !host.Control("userManagement").Visible);
                }
            });
        }

        [Fact]
        public void RibbonIconsFollowTheOfficeTheme()
        {
            // Writes theme value 4 under the Office version key 99.0 in the current user's hive,
            // so the host built with that version reads it. Nothing is written for 16.0.
            using (var theme = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\99.0\Common"))
            {
                theme.SetValue("UI Theme", 4, RegistryValueKind.DWord);
            }

            // The finally block removes the whole 99.0 tree even when the test fails. Passing
            // false means a key that is already gone does not throw.
            try
            {
                Run(async (folder, api) =>
                {
                    // Both passes share the folder and the backend. Each host is disposed before
                    // the next one is built, because the using block ends first.
                    foreach (var (version, expected) in new[] { ("99.0", "gray"), ("16.0", "white") })
                    {
                        using (var host = new Host(folder, api, officeVersion: version))
                        {
                            await host.Provider.StartAsync(host.Office);
                            var ribbon = host.Get<BaseRibbonXML>();
                            // Reads the private field named icon by reflection. If that field is
                            // renamed, this line fails with a null reference rather than an
                            // assertion message.
                            Assert.Equal(expected, ((Models.Icon)typeof(BaseRibbonXML).GetField("icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ribbon)).Theme);
                            // Every ribbon control whose getImage callback is GetIcon, taken from
                            // the embedded Ribbon.xml, must end up with an image. The control id
                            // is passed as the failure message.
                            foreach (var control in RibbonXml().Descendants().Where(e => (string)e.Attribute("getImage") == "GetIcon"))
                            {
                                Assert.True(((ButtonBase)host.Control((string)control.Attribute("id"))).Image != null, (string)control.Attribute("id"));
                            }

                            // Checks the tab captions and their order as the ribbon view lays them
                            // out.
                            Assert.Equal(new[] { "SelvaLin", "PDF工具箱" }, host.Office.Ribbon.View.TabPages.Cast<TabPage>().Select(tab => tab.Text));
                        }
                    }
                });
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\99.0", false);
            }
        }

        [Fact]
        public void RibbonButtonsOpenTheirWindows()
        {
            Run(async (folder, api) =>
            {
                using (var host = new Host(folder, api))
                {
                    await host.Provider.StartAsync(host.Office);
                    // Each entry is a ribbon control id, the form type it opens, and the tail its
                    // web view's Source must end with. EndsWith compares exactly, so the query
                    // keys must stay in the order the add-in writes them.
                    foreach (var (control, form, page) in new[]
                    {
                        ("buttonPDF2Word", CommonSelvaLinFormType.ConvertPDF, "/convertPDF.html?tab=1&origin=SelvaLinTab"),
                        ("buttonPDFCombineFromPDFTab", CommonSelvaLinFormType.ConvertPDF, "/convertPDF.html?tab=4&origin=PDFTab"),
                        ("buttonExportPDF", CommonSelvaLinFormType.ExportPDF, "/exportPDF.html?origin=SelvaLinTab"),
                        ("buttonExportImage", CommonSelvaLinFormType.ExportImage, "/exportImage.html?origin=SelvaLinTab"),
                        ("buttonRecognition", CommonSelvaLinFormType.Recognition, "/ocrRecognition.html?origin=SelvaLinTab"),
                        ("buttonCoupon", CommonSelvaLinFormType.PersonalCenter, "/personalCenter.html?ct=coupon&origin=SelvaLinTab"),
                        ("buttonFavourite", CommonSelvaLinFormType.ContentPane, "/contentPane.html?origin=SelvaLinTab&tab=9"),
                        ("buttonPicture", CommonSelvaLinFormType.ContentPane, "/contentPane.html?tab=5&origin=SelvaLinTab"),
                        ("buttonSettings", CommonSelvaLinFormType.Setting, "/setting.html?origin=SelvaLinTab"),
                        ("buttonUserFeedback", CommonSelvaLinFormType.Feedback, "/feedback.html?origin=SelvaLinTab"),
                    })
                    {
                        // The press is not awaited. WaitForPage polls until the form exists and is
                        // navigated.
                        host.Office.Ribbon.Press(control);
                        await host.WaitForPage(form, page);
                        // Closed before the next, as some are modal.
                        host.Form(form).Close();
                    }

                    // The content pane opens again where it was closed.
                    host.Office.Ribbon.Press("buttonFavourite");
                    // First opening of the content pane, done only so that it can be moved before
                    // closing.
                    await host.WaitForPage(CommonSelvaLinFormType.ContentPane, "/contentPane.html?origin=SelvaLinTab&tab=9");
                    // Moves the pane to a known spot before closing, so the reopened pane can be
                    // compared against it.
                    host.Form(CommonSelvaLinFormType.ContentPane).Location = new Point(60, 180);
                    host.Form(CommonSelvaLinFormType.ContentPane).Close();
                    // Reopening the pane after it was closed must restore the location it had at
                    // closing.
                    host.Office.Ribbon.Press("buttonFavourite");
                    await host.WaitForPage(CommonSelvaLinFormType.ContentPane, "/contentPane.html?origin=SelvaLinTab&tab=9");
                    Assert.Equal(new Point(60, 180), host.Form(CommonSelvaLinFormType.ContentPane).Location);
                }
            });
        }

        [Fact]
        public void MembershipAsksSignInFirstThenOpensThePurchasePage()
        {
            Run(async (folder, api) =>
            {
                using (var host = new Host(folder, api))
                {
                    await host.Provider.StartAsync(host.Office);
                    host.Office.Ribbon.Press("buttonMembership");
                    // While signed out, membership opens the login page carrying
                    // paywall=RibbonPremium, and no member form exists yet.
                    await host.WaitForPage(CommonSelvaLinFormType.Login, "/login.html?origin=SelvaLinTab&paywall=RibbonPremium");
                    Assert.Null(host.Form(CommonSelvaLinFormType.Member));

                    // Signs in through the host functions as the login page would, then closes the
                    // login form.
                    host.SignIn();
                    host.Form(CommonSelvaLinFormType.Login).Close();
                    // Only after that is the member page awaited. Its URL keeps the paywall value
                    // from the press and adds loginMethod=0.
                    await host.WaitForPage(CommonSelvaLinFormType.Member, "/member.html?paywall=RibbonPremium&origin=SelvaLinTab&loginMethod=0");
                }
            });
        }

        [Fact]
        public void HelpOpensTheCustomerServiceLinkOrFeedbackAndTheFaq()
        {
            Run(async (folder, api) =>
            {
                // Records the URIs the add-in would open instead of launching them.
                var processes = new OpenedUris();
                var manifest = new { customerService = new { enable = true, QiyuUrlForRibbon = "https://chat.selvalin.local/ribbon" } };
                // The route serializes the variable manifest each time it is asked. Reassigning
                // manifest below therefore changes what the backend answers next.
                api.Routes["v3.0/AddinClientConfig/appManifest/v2.0"] = request => (200, JsonConvert.SerializeObject(manifest));
                // This IProcessService is registered after the host services, so
                // GetRequiredService resolves it rather than the earlier registration.
                using (var host = new Host(folder, api, services => services.AddSingleton<IProcessService>(processes)))
                {
                    await host.Provider.StartAsync(host.Office);
                    // For this button the press returns a Task, which is awaited so the manifest
                    // fetch and the opened URI are done before the assertion.
                    await (Task)host.Office.Ribbon.Press("buttonCustomerService");
                    // The FAQ press is not awaited. Its URI is asserted straight after, so it must
                    // be recorded during the press itself.
                    host.Office.Ribbon.Press("buttonCommonQuestions");
                    Assert.Equal(new[] { "https://chat.selvalin.local/ribbon", "https://help.selvalin.local/faq" }, processes.Uris);
                    Assert.Null(host.Form(CommonSelvaLinFormType.Feedback));

                    // Turned off (or out of reach), customer service is the feedback window.
                    manifest = new { customerService = new { enable = false, QiyuUrlForRibbon = string.Empty } };
                    // With customer service turned off, the second press opens the feedback window
                    // and no URI.
                    await (Task)host.Office.Ribbon.Press("buttonCustomerService");
                    await host.WaitForPage(CommonSelvaLinFormType.Feedback, "/feedback.html?origin=SelvaLinTab");
                    // Still two URIs: the disabled path opened the feedback form instead of a
                    // link.
                    Assert.Equal(2, processes.Uris.Count);
                }
            });
        }

        [Fact]
        public void StartUpShowsWelcomeForAWeekUnlessClosedAndWhatsNewOnANewerVersion()
        {
            Run(async (folder, api) =>
            {
                using (var host = new Host(folder, api))
                {
                    // Lets a step change the stored plugin info, such as the first start time, the
                    // stored version or whether the welcome was closed, before one start with
                    // version notification on.
                    async Task<CommonSelvaLinFormType?> Start(Action<IPluginInfoService> before = null)
                    {
                        before?.Invoke(host.Get<IPluginInfoService>());
                        return await host.Start(enableVersionNotification: true);
                    }

                    // The version the add-in reports as running. Its stored copy decides whether
                    // release notes are due.
                    var running = new TestAppInfo().RunningVersion;
                    // First start: welcome.
                    Assert.Equal(CommonSelvaLinFormType.Welcome, await Start());
                    await host.WaitForPage(CommonSelvaLinFormType.Welcome, "/welcome.html?origin=FRE");
                    // A second start within the week, with the welcome not closed, shows it again.
                    Assert.Equal(CommonSelvaLinFormType.Welcome, await Start());
                    // A week after the first start: the release notes, once per version.
                    Assert.Equal(CommonSelvaLinFormType.Version, await Start(info => info.UpdateFirstStartTime(DateTimeOffset.UtcNow.AddDays(-8))));
                    // The release-notes page opened with origin ReleaseNotification.
                    await host.WaitForPage(CommonSelvaLinFormType.Version, "/version.html?origin=ReleaseNotification");
                    // The same version again offers nothing, since notes are shown once per
                    // version.
                    Assert.Null(await Start());
                    // A stored version older than the running one brings the notes back.
                    Assert.Equal(CommonSelvaLinFormType.Version, await Start(info => info.UpdateVersion("0.9.0.0")));
                    // Only a newer major or minor version has notes.
                    Assert.Null(await Start(info =>
                    {
                        // The previous start stored the running version.
                        Assert.Equal(running, info.GetVersion());
                        info.UpdateVersion(new Version(running).ToString(2));
                    }));
                    // Within the week, a closed welcome stays closed.
                    Assert.Null(await Start(info =>
                    {
                        // Moves the first start back to now and marks the welcome closed, so
                        // neither welcome nor notes apply.
                        info.UpdateFirstStartTime(DateTimeOffset.UtcNow);
                        info.UpdateWelcomeFormClosed();
                    }));
                }
            });
        }

        [Fact]
        public void StartUpOffersM365PromptsByTheirRules()
        {
            // Captured by the active_status route, so flipping alive turns the campaign on or off
            // between starts.
            var alive = true;
            // Serialized by the order_info route on each request. The later reassignments change
            // the purchase and redeem state the next start sees.
            var state = new { orderId = OrderId, hasPurchasedM365PromotionSku = false, hasRedeemedPrizeRecord = false };
            Run(async (folder, api) =>
            {
                api.Routes["v3.3/m365_promotion/active_status"] = request => (200, alive ? "true" : "false");
                api.Routes["v3.3/m365_promotion/order_info"] = request => (200, JsonConvert.SerializeObject(state));
                // The fresh host runs over its own empty folder as a new install. The second host
                // uses the test's folder for the sequence of starts.
                using (var first = new TempFolder())
                using (var fresh = new Host(first.Path, api, services => services.AddSingleton<DeviceContextReader>(new UnlicensedOffice())))
                using (var host = new Host(folder, api, services => services.AddSingleton<DeviceContextReader>(new UnlicensedOffice())))
                {
                    // On a new install with unlicensed Office, the first start offers
                    // UnlicensedFRE.
                    Assert.Equal(CommonSelvaLinFormType.UnlicensedFRE, await fresh.Start());
                    await fresh.WaitForPage(CommonSelvaLinFormType.UnlicensedFRE, "/unlicensedFRE.html");
                    // That start also records campaignSource Unlicensed in the User/office file of
                    // the fresh folder.
                    Assert.Equal("Unlicensed", (string)JObject.Parse(File.ReadAllText(Path.Combine(first.Path, "User", "office")))["campaignSource"]);

                    // A first start with the campaign over offers nothing, and is still the first.
                    alive = false;
                    // The campaign is off, so nothing is offered.
                    Assert.Null(await host.Start());
                    alive = true;
                    // With the campaign back on, the starts over this folder offer Upsell, then
                    // UnlicensedFRE, then nothing.
                    Assert.Equal(CommonSelvaLinFormType.Upsell, await host.Start());
                    Assert.Equal(CommonSelvaLinFormType.UnlicensedFRE, await host.Start());
                    Assert.Null(await host.Start());
                    // Bought: claim the prize, then redeem it; each at most three times.
                    host.SignIn();
                    // Bought but not redeemed: the next start offers the claim page with the order
                    // id.
                    state = new { orderId = OrderId, hasPurchasedM365PromotionSku = true, hasRedeemedPrizeRecord = false };
                    Assert.Equal(CommonSelvaLinFormType.Claim, await host.Start());
                    await host.WaitForPage(CommonSelvaLinFormType.Claim, "/claim.html?orderId=" + OrderId);
                    // Now redeemed: the redeem page is offered on three starts in a row.
                    state = new { orderId = OrderId, hasPurchasedM365PromotionSku = true, hasRedeemedPrizeRecord = true };
                    for (var i = 0; i < 3; i++)
                    {
                        Assert.Equal(CommonSelvaLinFormType.Redeem, await host.Start());
                        await host.WaitForPage(CommonSelvaLinFormType.Redeem, "/redeem.html?orderId=" + OrderId);
                    }

                    // The fourth start offers nothing.
                    Assert.Null(await host.Start());
                }
            });
        }

        [Fact]
        public void ExplorersRightClickOpensThePdfToolboxWithTheFile()
        {
            Run(async (folder, api) =>
            {
                using (var host = new Host(folder, api))
                {
                    await host.Provider.StartAsync(host.Office);
                    // Any file body works; only its path is handed around.
                    var pdf = Path.Combine(folder, "report.pdf");
                    File.WriteAllText(pdf, "%PDF-1.4");
                    // Imitates the context menu by dropping a JSON message into the
                    // ClientMessageSync folder. Each file gets a new GUID in its name, so two
                    // clicks never overwrite each other.
                    void RightClick(int tab) => File.WriteAllText(Path.Combine(folder, "ClientMessageSync", $"PowerPoint-ContextMenu-{Guid.NewGuid()}"), JsonConvert.SerializeObject(new { Path = pdf, Tab = tab }));

                    RightClick(2);
                    // The file path is URL-escaped inside the query, so the expected string
                    // escapes it the same way.
                    await host.WaitForPage(CommonSelvaLinFormType.ConvertPDF, "/convertPDF.html?tab=2&origin=WindowsContextMenu&filePath=" + Uri.EscapeDataString(pdf));

                    // An open toolbox is handed the next file.
                    var toolbox = host.Form(CommonSelvaLinFormType.ConvertPDF);
                    RightClick(3);
                    // The second click opens no new window. The open toolbox's web view receives a
                    // posted message with tab 3, and Assert.Same confirms it is the same form.
                    await LocalServicesTests.WaitUntil(() => toolbox.WebView.WebView2Instance.CoreWebView2.PostedWebMessages.Any(message => message.Contains("\"tab\":3")));
                    Assert.Same(toolbox, host.Form(CommonSelvaLinFormType.ConvertPDF));
                }
            });
        }

        [Fact]
        public void AConvertedFileOpensWithThePreviewOfItsPdf()
        {
            Run(async (folder, api) =>
            {
                using (var host = new Host(folder, api))
                {
                    await host.Provider.StartAsync(host.Office);
                    var pdf = Path.Combine(folder, "report.pdf");
                    // An empty dictionary gives a converted file with no custom properties, so
                    // only the saved preview info can trigger the preview.
                    var converted = Document(Path.Combine(folder, "report.pptx"), new Dictionary<string, string>());

                    // Told by the converting page, through the sync folder.
                    host.Get<Functions>().SavePreviewedFileInfo(pdf, converted, JsonConvert.SerializeObject(new { origin = "PDFTab", source = "PDFToolBox" }));
                    // The folder emptying shows the message was consumed before the document is
                    // opened.
                    await LocalServicesTests.WaitUntil(() => Directory.GetFiles(Path.Combine(folder, "ClientMessageSync")).Length == 0);
                    // Opening the converted file in the window brings up the preview of its PDF.
                    host.Office.Open(converted);
                    // The expected URL carries the escaped PDF path, the Office window handle as
                    // an int, type=0, an empty position, and the origin and source from the saved
                    // info.
                    await host.WaitForPage(CommonSelvaLinFormType.PDFPreview, $"/pdfPreview.html?originPDFFilePath={Uri.EscapeDataString(pdf)}&hwnd={(int)host.Office.Handle}&type=0&origin=PDFTab&position=&source=PDFToolBox");
                    host.Form(CommonSelvaLinFormType.PDFPreview).Close();

                    // Told by the file itself, once, to the user who converted it.
                    host.SignIn();
                    // This file carries the PDF path under OP-OPP and the converting user's id
                    // under OP-WUI, which matches the sl-1001 that SignIn uses.
                    var marked = Document(Path.Combine(folder, "marked.pptx"), new Dictionary<string, string> { { "OP-OPP", pdf }, { "OP-WUI", "sl-1001" } });
                    host.Office.Open(marked);
                    // Only the tail is checked: this path reports source EdgePDFToolBox.
                    await host.WaitForPage(CommonSelvaLinFormType.PDFPreview, "&source=EdgePDFToolBox");
                    // The properties are removed once used, so the preview is offered from the
                    // file only once.
                    Assert.Empty(new OfficeDocument(marked).CustomProperties);
                }
            });
        }

        /// <summary>
        /// Runs the body with a WinForms message loop, over a temp folder and a backend that knows
        /// one user: Alice (sl-1001, not VIP), whose avatar is a red square.
        /// </summary>
        private static void Run(Func<string, LocalApi, Task> body)
        {
            // Everything is disposed after the message loop returns, so no test leaves its folder
            // or listener behind.
            using (var folder = new TempFolder())
            using (var api = new LocalApi())
            using (var avatar = new Bitmap(16, 16))
            using (var png = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(avatar))
                {
                    // FromArgb with three values is fully opaque, which the ribbon avatar test
                    // relies on.
                    graphics.Clear(Color.FromArgb(200, 0, 0));
                }

                avatar.Save(png, ImageFormat.Png);
                // Serves the PNG bytes taken at request time from the saved stream.
                api.Routes["avatar.png"] = request => (200, png.ToArray());
                // Only Bearer token-1, the token Host.SignIn hands over, gets the profile. Any
                // other request is refused with 401.
                api.Routes["v3.0/user/me"] = request => request.Headers["Authorization"] == "Bearer token-1"
                    ? (200, JsonConvert.SerializeObject(new { nickName = "Alice", avatar = api.Url + "avatar.png", isVip = false }))
                    : (401, "{\"error_code\":401,\"message\":\"unauthorized\"}");
                // The body runs inside a WinForms message loop, so the forms, the ribbon and the
                // awaited continuations all have a UI thread.
                FormTests.RunWithMessageLoop(() => body(folder.Path, api));
            }
        }

        private static XElement RibbonXml()
        {
            // The ribbon layout is read from the manifest resource Ribbon.xml in the host services
            // assembly.
            using (var stream = typeof(HostServices).Assembly.GetManifestResourceStream("Ribbon.xml"))
            {
                return XElement.Load(stream);
            }
        }

        /// <summary>
        /// An Office file (an empty package) holding these custom properties.
        /// </summary>
        private static string Document(string path, Dictionary<string, string> properties)
        {
            File.WriteAllBytes(path, new byte[] { 0x50, 0x4B, 5, 6 }.Concat(new byte[18]).ToArray());
            // OfficeDocument opens the file just written, takes the given properties and writes
            // them back on Save. With an empty dictionary the file is still saved.
            var document = new OfficeDocument(path);
            foreach (var property in properties)
            {
                document.CustomProperties[property.Key] = property.Value;
            }

            document.Save();
            return path;
        }

        /// <summary>
        /// The example's Office window and its services, as AddInHost composes them.
        /// </summary>
        private sealed class Host : IDisposable
        {
            public Host(string folder, LocalApi api, Action<IServiceCollection> configure = null, string officeVersion = "16.0")
            {
                // The window is shown before the services are built. Its version string is the one
                // the theme test varies.
                this.Office = new OfficeWindow("PowerPoint", officeVersion);
                this.Office.Show();
                // The common test services are pointed at the temp folder and the backend URL.
                var services = TestHost.Services(folder, api.Url);
                // Registers an application service over this window, then the host's own services.
                services.AddSingleton<IApplicationService>(new ApplicationService(this.Office)).AddHostServices();
                // Overrides are applied last, so for a single required service they replace what
                // came before.
                configure?.Invoke(services);
                this.Provider = services.BuildServiceProvider();
            }

            public OfficeWindow Office { get; }

            public ServiceProvider Provider { get; }

            public T Get<T>() => this.Provider.GetRequiredService<T>();

            /// <summary>
            /// Searches the ribbon view recursively. Single throws when an id is missing or found
            /// more than once.
            /// </summary>
            public Control Control(string id) => this.Office.Ribbon.View.Controls.Find(id, true).Single();

            /// <summary>
            /// GetForm answers null while no form of that type is open, which the Assert.Null
            /// checks rely on.
            /// </summary>
            public Form.ISelvaLinForm Form(CommonSelvaLinFormType type) => this.Get<IFormFactory>().GetForm((int)type);

            /// <summary>
            /// As the login page does: the sign-in handed to the host functions.
            /// </summary>
            public void SignIn()
            {
                // token-1 is the token the user/me route accepts. The refresh expiry is given in
                // Unix seconds, 30 days ahead.
                var login = new { accessToken = "token-1", accessTokenExpiresIn = 7200, refreshToken = "refresh-1", refreshTokenExpireTimestamp = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(), selvaLinUserId = "sl-1001", channel = "WeChat" };
                // The functions answer with a JSON string, and success is checked by its isSuccess
                // field.
                Assert.Contains("\"isSuccess\":true", this.Get<Functions>().UpdateUserLoginStatus(JsonConvert.SerializeObject(login)));
            }

            public async Task WaitForPage(CommonSelvaLinFormType type, string page)
            {
                // The null-conditional chain waits until the form, its web view and its renderer
                // all exist. The comparison with true treats a null anywhere as not yet.
                await LocalServicesTests.WaitUntil(() => this.Form(type)?.WebView?.WebView2Instance.CoreWebView2?.Source.EndsWith(page) == true);
                Assert.True(this.Form(type).Visible);
            }

            /// <summary>
            /// An Office start as far as the start-up prompt goes: the prompt service and its M365
            /// checks made anew (as AddCommonServices builds them); answers the one start-up
            /// window shown, if any.
            /// </summary>
            public async Task<CommonSelvaLinFormType?> Start(bool enableVersionNotification = false)
            {
                // Clears the forms so one left from an earlier start cannot be taken for this
                // start's prompt.
                this.Get<IFormFactory>().Clear();
                // A new M365 activity service is made on each call. ActivatorUtilities fills the
                // constructor's other arguments from the provider.
                var m365 = ActivatorUtilities.CreateInstance<M365ActivityService>(this.Provider);
                // The notification service gets the M365 service and the flag as explicit
                // arguments, and is shown over the Office window's handle.
                await ActivatorUtilities.CreateInstance<NotificationService>(this.Provider, m365, enableVersionNotification).ShowNotificationFormAsync((int)this.Office.Handle);
                var types = new[] { CommonSelvaLinFormType.Welcome, CommonSelvaLinFormType.Version, CommonSelvaLinFormType.UnlicensedFRE, CommonSelvaLinFormType.Upsell, CommonSelvaLinFormType.Claim, CommonSelvaLinFormType.Redeem };
                // SingleOrDefault gives null when no start-up form opened and throws if two did.
                return types.Where(type => this.Form(type) != null).Cast<CommonSelvaLinFormType?>().SingleOrDefault();
            }

            public void Dispose()
            {
                // Forms are closed first, then the services, then the window they were shown over.
                this.Get<IFormFactory>().Clear();
                this.Provider.Dispose();
                this.Office.Dispose();
            }
        }

        /// <summary>
        /// Records every URI instead of starting a process. Elevated starts throw, so an unexpected
        /// one fails the test.
        /// </summary>
        private class OpenedUris : IProcessService
        {
            public List<string> Uris { get; } = new List<string>();

            public void OpenUri(string uri) => this.Uris.Add(uri);

            public int OpenUriWaitExit(string uri)
            {
                this.Uris.Add(uri);
                return 0;
            }

            public int StartProcessWithElevation(string fileName, string arguments) => throw new PlatformNotSupportedException();
        }
    }
}
