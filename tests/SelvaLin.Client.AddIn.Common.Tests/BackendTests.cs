/*
 * Tests the backend-facing services one at a time. Each is built by hand over a LocalApi and,
 * where it stores anything, a temp folder, with no service provider. The areas covered are request
 * signing and error mapping in the API service, login persistence and token refresh in
 * UserService, the unread-message timer, experiment caching, the FPS decision and the cloud font
 * list. TokenServer keeps one live token pair and answers user/me and refresh from it. The form
 * doubles record which forms are asked for instead of opening windows. Because most services work
 * on background tasks, many assertions poll with WaitUntil.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using SelvaLin.Client.AddIn.Common.Exceptions;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using Xunit;
using static SelvaLin.Client.AddIn.Common.Tests.LocalServicesTests;

namespace SelvaLin.Client.AddIn.Common.Tests
{
    public class BackendTests
    {
        [Fact]
        public async Task ApiServiceSignsRequestsAndMapsErrors()
        {
            using (var api = new LocalApi())
            {
                // Accepts the request only when DeviceId is device-1 and HashToken is the SHA-256
                // of OP_device-1_ followed by the Timestamp header of the same request. The
                // service must therefore send all three headers consistently.
                api.Routes["v3.2/fps/config"] = request =>
                    request.Headers["DeviceId"] == "device-1" && request.Headers["HashToken"] == HashHelper.GetSHA256HashString($"OP_device-1_{request.Headers["Timestamp"]}")
                        ? (200, "{\"isEnabled\":true,\"intervalInHours\":5}")
                        : (400, "{\"error_code\":10001}");
                // A 401 whose body has error_code 401003 must map to AccessTokenValidationFailed
                // and keep the server's message.
                api.Routes["v3.0/user/me"] = request => (401, "{\"error_code\":401003,\"message\":\"token expired\"}");
                // A 200 whose body is not JSON must surface as UnavailableNetwork rather than a
                // parse error.
                api.Routes["v3.0/AddinClientConfig/appManifest/v2.0"] = request => (200, "<html>");
                var service = api.CreateApiService();

                Assert.Equal(5, (await service.GetFPSConfigAsync()).IntervalInHours);
                var refused = await Assert.ThrowsAsync<SelvaLinException>(() => service.GetMeAsync("some-token"));
                Assert.Equal(ErrorCode.AccessTokenValidationFailed, refused.Code);
                Assert.Equal("token expired", refused.Message);
                // An error without a body, or whose body is not an OPResponse, gives the HTTP status.
                await Assert.ThrowsAsync<HttpRequestException>(() => service.GetDeviceExperimentAsync());
                // An error body with a message but no error_code counts as not an OPResponse.
                api.Routes["v3.0/user/me"] = request => (403, "{\"message\":\"no code\"}");
                await Assert.ThrowsAsync<HttpRequestException>(() => service.GetMeAsync("some-token"));
                Assert.Equal(ErrorCode.UnavailableNetwork, (await Assert.ThrowsAsync<SelvaLinException>(() => service.GetAppManifestAsync())).Code);
            }

            // FreePort gives a port nothing listens on, so the connection fails and is mapped to
            // UnavailableNetwork.
            var unreachable = LocalApi.CreateApiService($"http://127.0.0.1:{LocalApi.FreePort()}/");
            Assert.Equal(ErrorCode.UnavailableNetwork, (await Assert.ThrowsAsync<SelvaLinException>(() => unreachable.GetFPSConfigAsync())).Code);
        }

        [Fact]
        public async Task LoginFromThePageIsSavedLoadedAgainAndLoggedOut()
        {
            using (var folder = new TempFolder())
            using (var api = new LocalApi())
            {
                var server = new TokenServer(api);
                var directoryService = new DirectoryService(new TestAppInfo(), folder.Path);
                var context = new OPUserContext();
                var userService = new UserService(context, api.CreateApiService(), directoryService, NullLogger<UserService>.Instance);
                var keys = new ConcurrentQueue<string>();
                // Collects the names of the changed properties raised by the service.
                userService.StatusChanged += keys.Enqueue;

                // A fresh pair that expires in an hour. The profile is then fetched with it.
                await userService.UpdateUserLoginStatus(server.SignIn(3600));

                var reader = new UserContextReader(context, directoryService);
                Assert.True(reader.IsLogined);
                Assert.Equal("Alice", reader.Nickname);
                // The profile route answers isVip true with SKU Trial. The channel Phone comes
                // from SignIn, not from the profile.
                Assert.True(reader.IsVip);
                Assert.Equal(SkuType.Trial, reader.VipSkuType);
                Assert.Equal(LoginChannel.Phone, reader.Channel);
                // The avatar is downloaded to a local file.
                Assert.True(File.Exists(reader.Avatar));
                Assert.Contains(nameof(OPUserContext.IsLogined), keys);
                var userFile = Path.Combine(folder.Path, "User", "userContext");
                // The refresh token does not appear in the saved user file as plain text.
                Assert.DoesNotContain(server.RefreshToken, File.ReadAllText(userFile));

                // The next start loads the user file.
                var nextContext = new OPUserContext();
                // A second service over the same folder loads the saved user in the background,
                // hence the polling.
                new UserService(nextContext, api.CreateApiService(), directoryService, NullLogger<UserService>.Instance);
                await WaitUntil(() => nextContext.IsLogined);
                Assert.Equal("Alice", nextContext.Nickname);
                Assert.Equal(server.AccessToken, nextContext.AccessToken);

                // Logging out clears the shared context at once. The reader built over it reflects
                // the change.
                userService.Logout();
                Assert.False(reader.IsLogined);
                Assert.Null(context.AccessToken);
                var afterLogout = new OPUserContext();
                new UserService(afterLogout, api.CreateApiService(), directoryService, NullLogger<UserService>.Instance);
                // A set file time shows the load finished, so the logged-out result below is not a
                // load still in progress.
                await WaitUntil(() => afterLogout.UserFileLastModifiedDateTime > DateTimeOffset.MinValue);
                Assert.False(afterLogout.IsLogined);
            }
        }

        [Fact]
        public async Task ExpiredAccessTokenIsRefreshedAndARefusedRefreshLogsOut()
        {
            using (var folder = new TempFolder())
            using (var api = new LocalApi())
            {
                var server = new TokenServer(api);
                var directoryService = new DirectoryService(new TestAppInfo(), folder.Path);
                var context = new OPUserContext();
                var userService = new UserService(context, api.CreateApiService(), directoryService, NullLogger<UserService>.Instance);
                await userService.UpdateUserLoginStatus(server.SignIn(3600));
                // Kept to check that the refresh issues a different token.
                var first = server.AccessToken;
                var other = new OPUserContext();
                // A second user service over the same folder, like another add-in sharing the
                // saved login.
                new UserService(other, api.CreateApiService(), directoryService, NullLogger<UserService>.Instance);
                await WaitUntil(() => other.IsLogined);

                // Expired: reading the token refreshes it first.
                context.AccessTokenExpiresOn = other.AccessTokenExpiresOn = DateTimeOffset.UtcNow;
                // Reading AccessToken after expiry refreshes synchronously. The server then holds
                // the second pair.
                var refreshed = context.AccessToken;
                Assert.Equal(server.AccessToken, refreshed);
                Assert.NotEqual(first, refreshed);
                // Exactly one refresh was made.
                Assert.Equal(1, server.Refreshes);

                // The other add-in takes the tokens this one saved instead of refreshing the revoked ones.
                Assert.Equal(refreshed, other.AccessToken);
                // The count stays at one. The other context took the newer tokens from the file,
                // because refreshing with the old pair would be refused with 404.
                Assert.Equal(1, server.Refreshes);

                // A token the server refuses leaves the user info as it was.
                server.Revoke();
                // After Revoke, user/me answers 401, and the refresh leaves the name in place.
                await userService.RefreshUserInfo();
                Assert.Equal("Alice", context.Nickname);

                var keys = new ConcurrentQueue<string>();
                userService.StatusChanged += keys.Enqueue;
                // Expired again while the server has no live pair: the refresh is refused, the
                // token reads null and the user is logged out, which raises the IsLogined change.
                context.AccessTokenExpiresOn = DateTimeOffset.UtcNow;
                Assert.Null(context.AccessToken);
                Assert.False(context.IsLogined);
                Assert.Contains(nameof(OPUserContext.IsLogined), keys);
            }
        }

        [Fact]
        public async Task SiteInMessageTimerShowsNewMessagesWhileLoggedIn()
        {
            using (var folder = new TempFolder())
            using (var api = new LocalApi())
            {
                var server = new TokenServer(api);
                var messages = new ConcurrentDictionary<string, bool>();
                // Reports the number of messages as unread and those not yet shown as undisplayed,
                // but only to the live access token.
                api.Routes["v3.0/messages/myUnreadStatus"] = request => server.Authorized(request)
                    ? (200, $"{{\"ttl\":60,\"unreadInfo\":{{\"unReadCount\":{messages.Count},\"unDisplayedCount\":{messages.Count(m => !m.Value)}}}}}")
                    : (401, "{\"error_code\":401003}");
                // Returns at most maxResultCount unshown ids and marks them shown, so each message
                // is handed out once.
                api.Routes["v3.0/messages/myMessages"] = request =>
                {
                    var shown = messages.Where(m => !m.Value).Take(int.Parse(request.QueryString["maxResultCount"])).Select(m => m.Key).ToList();
                    shown.ForEach(id => messages[id] = true);
                    return (200, new JObject { ["totalCount"] = shown.Count, ["items"] = new JArray(shown.Select(id => new JObject { ["id"] = id })) }.ToString());
                };
                var directoryService = new DirectoryService(new TestAppInfo(), folder.Path);
                var context = new OPUserContext();
                var userService = new UserService(context, api.CreateApiService(), directoryService, NullLogger<UserService>.Instance);
                // Its form would otherwise install WinForms' context on this thread, where no message loop runs.
                System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
                // Every form request lands in this double.
                var forms = new FormFactoryDouble();
                var service = new SiteInMessageService(
                    NullLogger<ISiteInMessageService>.Instance,
                    api.CreateApiService(),
                    new TestApplication { ApplicationHWnd = 0x1234 },
                    new SynchronizationContextService(new SynchronizationContext()),
                    new PluginInfoService(directoryService, new TestAppInfo(), NullLogger<IPluginInfoService>.Instance),
                    forms,
                    userService,
                    new UserContextReader(context, directoryService),
                    new DeviceContextReader(),
                    0.2);
                var shownIds = new ConcurrentQueue<string>();
                service.NewMessage += shownIds.Enqueue;

                // The timer fetches messages only while signed in, so the message is added after
                // the sign-in.
                await userService.UpdateUserLoginStatus(server.SignIn(3600));
                messages["m1"] = false;
                await WaitUntil(() => shownIds.Count == 1);
                Assert.Equal("m1", shownIds.Single());
                await WaitUntil(() => forms.Form.Queries.Count == 1);
                // One form was created, of the SiteInMessage type and owned by 0x1234.
                Assert.Equal(((int)CommonSelvaLinFormType.SiteInMessage, (int?)0x1234), forms.Created.Single());
                // The form was shown with the message id as a query value.
                Assert.Equal("m1", forms.Form.Queries.Single()["messageId"]);

                // After logging out, a new message must not be shown. The delays give the timer
                // time to run.
                userService.Logout();
                await Task.Delay(300);
                messages["m2"] = false;
                await Task.Delay(600);
                // Still only m1.
                Assert.Single(shownIds);
                // Disposing stops the service.
                service.Dispose();
            }
        }

        [Fact]
        public async Task ExperimentsAreFetchedOnFirstReadAndCached()
        {
            using (var folder = new TempFolder())
            using (var api = new LocalApi())
            {
                // Device experiment ribbon with variant b.
                api.Routes["v3.4/abplatform/deviceexperiment"] = request => (200, "[{\"variantName\":\"ribbon\",\"variantAllocationId\":\"b\"}]");
                // User experiments need the user's token. The entry named off has an empty
                // allocation id.
                api.Routes["v3.4/abplatform/userexperiment"] = request => request.Headers["Authorization"] == "Bearer user-token"
                    ? (200, "[{\"variantName\":\"upsell\",\"variantAllocationId\":\"2\"},{\"variantName\":\"off\",\"variantAllocationId\":\"\"}]")
                    : (401, "{\"error_code\":401003}");
                var file = Path.Combine(folder.Path, "experiment");
                // A context that already holds a valid, unexpired token, so the user request is
                // authorized.
                var context = new OPUserContext { AccessToken = "user-token", AccessTokenExpiresOn = DateTimeOffset.UtcNow.AddHours(1), RefreshTokenExpiresOn = DateTimeOffset.UtcNow.AddDays(1) };
                var experiments = new ExperimentManagement(api.CreateApiService(), NullLogger<ExperimentManagement>.Instance, context, file, 0, 0);

                // Until the fetch completes, both ids are the default.
                Assert.Equal(ExperimentItem.DefaultId, context.DeviceExperimentId);
                Assert.Equal(ExperimentItem.DefaultId, context.UserExperimentId);
                await WaitUntil(() =>
                {
                    experiments.Dispose();
                    // The cache file is complete once it holds both ids, each written as
                    // name:variant.
                    return File.Exists(file) && File.ReadAllText(file).Contains("upsell:2") && File.ReadAllText(file).Contains("ribbon:b");
                });

                var next = new OPUserContext();
                // A second instance reads the saved file and sets both ids at once, before any
                // fetch.
                new ExperimentManagement(api.CreateApiService(), NullLogger<ExperimentManagement>.Instance, next, file, 60000, 0);
                Assert.Equal("ribbon:b", next.DeviceExperimentId);
                Assert.Equal("upsell:2", next.UserExperimentId);
                // Calls still shows only the two earlier fetches when this assertion runs.
                Assert.Equal(2, api.Calls.Count);
            }
        }

        [Fact]
        public void FPSFollowsTheConfigAndTheLastShownDate()
        {
            using (var folder = new TempFolder())
            using (var api = new LocalApi())
            {
                // Chart always shows and table never does. A name not in the table, such as map,
                // is answered false.
                var config = new JObject { ["isEnabled"] = true, ["intervalInHours"] = 24, ["displayProbability"] = new JObject { ["chart"] = 1.0, ["table"] = 0.0 } };
                api.Routes["v3.2/fps/config"] = request => (200, config.ToString());
                var pluginInfo = new PluginInfoService(new DirectoryService(new TestAppInfo(), folder.Path), new TestAppInfo(), NullLogger<IPluginInfoService>.Instance);
                var fps = new FPSService(api.CreateApiService(), pluginInfo, NullLogger<FPSService>.Instance);

                Assert.True(fps.IfShowFPS("chart"));
                Assert.False(fps.IfShowFPS("table"));
                Assert.False(fps.IfShowFPS("map"));
                // Records now as the last showing. Within the 24-hour interval chart is then
                // refused.
                fps.UpdateFPSDate();
                Assert.False(fps.IfShowFPS("chart"));
                // 25 hours ago is past the 24-hour interval, so chart shows again.
                pluginInfo.UpdateLastFPSDate(DateTimeOffset.UtcNow.AddHours(-25));
                Assert.True(fps.IfShowFPS("chart"));
                // One config request across all four checks: the service keeps the config it
                // fetched.
                Assert.Single(api.Calls);

                config["isEnabled"] = false;
                // A new service fetches the disabled config and shows nothing.
                Assert.False(new FPSService(api.CreateApiService(), pluginInfo, NullLogger<FPSService>.Instance).IfShowFPS("chart"));
            }
        }

        [Fact]
        public async Task CloudFontListLoadsWithItsPreviews()
        {
            using (var folder = new TempFolder())
            using (var api = new LocalApi())
            using (var image = new MemoryStream())
            {
                using (var bitmap = new Bitmap(8, 4))
                {
                    // An 8x4 PNG serves as the preview for both fonts.
                    bitmap.Save(image, ImageFormat.Png);
                }

                // f1 carries paymentType false and is not premium. f2 has no paymentType field.
                api.Routes["v3.5/cms/theme-font-content/search"] = request => (200, $"{{\"documents\":[{{\"id\":\"f1\",\"ribbonFontPic\":\"{api.Url}img/f1.png\",\"paymentType\":false}},{{\"id\":\"f2\",\"ribbonFontPic\":\"{api.Url}img/f2.png\"}}]}}");
                api.Routes["img/f1.png"] = api.Routes["img/f2.png"] = request => (200, image.ToArray());
                var directoryService = new DirectoryService(new TestAppInfo(), folder.Path);
                var fonts = new FontService(NullLogger<FontService>.Instance, directoryService, api.CreateApiService(), null);

                // The list starts empty and loads in the background.
                Assert.Empty(fonts.GetRecomendedFonts());
                await WaitUntil(() => fonts.GetRecomendedFonts().Count == 2);
                Assert.False(fonts.GetRecomendedFonts()[0].IsPremium);
                // Every preview image is downloaded into the font directory.
                Assert.True(fonts.GetRecomendedFonts().All(f => File.Exists(f.ImagePath) && f.ImagePath.StartsWith(directoryService.CreateFontDirectoryIfNotExist())));
                var list = Path.Combine(directoryService.CreateFontDirectoryIfNotExist(), "CloudFontList.txt");
                // The saved list is complete once its text ends with the closing bracket of its
                // JSON array.
                await WaitUntil(() => File.Exists(list) && File.ReadAllText(list).EndsWith("]"));

                // The next start shows the saved list at once.
                api.Routes.Clear();
                var next = new FontService(NullLogger<FontService>.Instance, directoryService, api.CreateApiService(), null);
                Assert.Equal(new[] { "f1", "f2" }, next.GetRecomendedFonts().Select(f => f.Id));
            }
        }

        /// <summary>
        /// Sign-in and token refresh as the backend does them: one live token pair, a refresh
        /// replaces it, and user/me answers only the live access token.
        /// </summary>
        private sealed class TokenServer
        {
            /// <summary>
            /// Numbers each issued pair, so every pair differs from the last.
            /// </summary>
            private int counter;

            public TokenServer(LocalApi api)
            {
                // Answers the profile only to the live access token, with VIP SKU Trial.
                api.Routes["v3.0/user/me"] = request => Authorized(request)
                    ? (200, $"{{\"nickName\":\"Alice\",\"avatar\":\"{api.Url}avatar.png\",\"isVip\":true,\"vipSubscriptionInfo\":{{\"vipSkuType\":{SkuType.Trial}}}}}")
                    : (401, "{\"error_code\":401003}");
                api.Routes["avatar.png"] = request => (200, new byte[] { 1, 2, 3 });
                // A refresh succeeds only when both tokens in the body match the live pair.
                // Otherwise it answers 404 with 404023.
                api.Routes["v3.4/auth/refresh"] = request =>
                {
                    var body = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                    if ((string)body["refreshToken"] != RefreshToken || (string)body["accessToken"] != AccessToken)
                    {
                        return (404, "{\"error_code\":404023}");
                    }

                    // Counts the successful refreshes and issues a new hour-long pair, so the old
                    // tokens stop working.
                    Refreshes++;
                    return (200, Issue(3600).ToString());
                };
            }

            public string AccessToken { get; private set; }

            public string RefreshToken { get; private set; }

            public int Refreshes { get; private set; }

            /// <summary>
            /// After Revoke nothing is authorized, even a header reading "Bearer " with nothing
            /// after it.
            /// </summary>
            public bool Authorized(HttpListenerRequest request) => AccessToken != null && request.Headers["Authorization"] == "Bearer " + AccessToken;

            /// <summary>
            /// Adds the ids and the Phone channel a sign-in carries, then maps the result to
            /// LoginContext.
            /// </summary>
            public LoginContext SignIn(uint expiresIn)
            {
                var login = Issue(expiresIn);
                login["wicUserId"] = "wic-1";
                login["channel"] = "Phone";
                return login.ToObject<LoginContext>();
            }

            /// <summary>
            /// Drops the live pair, so both user/me and refresh are refused from then on.
            /// </summary>
            public void Revoke() => AccessToken = RefreshToken = null;

            /// <summary>
            /// Each call makes the new pair the live one. For example, the first gives
            /// access-token-1 and refresh-token-1, and a refresh then gives access-token-2.
            /// </summary>
            private JObject Issue(uint expiresIn)
            {
                counter++;
                AccessToken = $"access-token-{counter}";
                RefreshToken = $"refresh-token-{counter}";
                return new JObject
                {
                    ["accessToken"] = AccessToken,
                    ["accessTokenExpiresIn"] = expiresIn,
                    ["refreshToken"] = RefreshToken,
                    ["refreshTokenExpireTimestamp"] = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
                };
            }
        }

        /// <summary>
        /// Records the forms asked for and answers its one form, which opens no window.
        /// </summary>
        private sealed class FormFactoryDouble : IFormFactory
        {
            public ConcurrentQueue<(int, int?)> Created { get; } = new ConcurrentQueue<(int, int?)>();

            public FormDouble Form { get; } = new FormDouble();

            /// <summary>
            /// Records the type and owner, then always hands back the same form.
            /// </summary>
            public ISelvaLinForm CreateForm(int formType, int? ownerHwnd)
            {
                Created.Enqueue((formType, ownerHwnd));
                return Form;
            }

            /// <summary>
            /// Always answers null, so no form ever counts as already open.
            /// </summary>
            public ISelvaLinForm GetForm(int formType, int? ownerHwnd = null) => null;

            public void Clear()
            {
            }

            public void PostMessage(int formType, MessageType messageType, object data = null)
            {
            }

            public void PostMessage(List<int> formTypes, MessageType messageType, object data = null)
            {
            }

            public void PostMessageToAllForms(MessageType messageType, object data = null)
            {
            }
        }

        /// <summary>
        /// Records the queries it is shown with, without a web view or a window.
        /// </summary>
        private sealed class FormDouble : System.Windows.Forms.Form, ISelvaLinForm
        {
            public ConcurrentQueue<Dictionary<string, string>> Queries { get; } = new ConcurrentQueue<Dictionary<string, string>>();

            public bool IsDialogForm => false;

            public int? OwnerHwnd { get; set; }

            public IWebView WebView => null;

            public bool WebView2Error { get; set; }

            /// <summary>
            /// Records the query values and completes at once, so nothing is shown.
            /// </summary>
            public Task Show(Dictionary<string, string> queryKeyValuePairs)
            {
                Queries.Enqueue(queryKeyValuePairs);
                return Task.CompletedTask;
            }

            public void Minimize()
            {
            }

            public void Reload()
            {
            }

            public void PostMessage(MessageType messageType, object data)
            {
            }
        }
    }
}
