/*
 * Calls Functions the way the page does, passing strings in and parsing JSON envelopes with
 * isSuccess, content and error back out. Each test resolves Functions from TestHost's services
 * over a temp folder. LocalApi serves downloads and app config, and some routes block on
 * TaskCompletionSource gates so a task can be observed while it is still running. Content and
 * ErrorOf assert the envelope's outcome and return its content or error code, while Finished polls
 * GetTask until the status leaves Processing. FunctionsWindowTests joins FormTests' collection and
 * message loop to open, hide and close a real window through Functions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Models.ExportImage;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Requests;
using SelvaLin.Client.Common.Utils;
using Xunit;
using TaskStatus = SelvaLin.Client.AddIn.Common.Models.Enums.TaskStatus;

namespace SelvaLin.Client.AddIn.Common.Tests
{
    /// <summary>
    /// The host functions as a page calls them, on Functions as the add-in's DI provider builds it.
    /// </summary>
    public class FunctionsTests
    {
        [Fact]
        public async Task DownloadTasksReportProgressSaveUnderNewNamesAndCancel()
        {
            using (var folder = new TempFolder())
            using (var server = new LocalApi())
            using (var provider = TestHost.Services(folder.Path, server.Url).BuildServiceProvider())
            {
                var functions = provider.GetRequiredService<Functions>();
                // Each answer waits for its gate; the server answers one request at a time.
                var reportGate = new TaskCompletionSource<bool>();
                var slowGate = new TaskCompletionSource<bool>();
                // The route blocks the server until the gate is set. If the gate is never set
                // within 10 s it answers 500, so a stuck test still ends.
                server.Routes["files/report.pdf"] = request => (reportGate.Task.Wait(10000) ? 200 : 500, new byte[] { 1, 2, 3 });
                server.Routes["files/slow.bin"] = request => (slowGate.Task.Wait(10000) ? 200 : 500, new byte[] { 4 });
                // The "out" directory does not exist yet; the download has to create it.
                var target = Path.Combine(folder.Path, "out");
                // The same serialised model is reused for a second download to force a file-name
                // collision.
                var file = JsonConvert.SerializeObject(new FileDownloadModel { Url = server.Url + "files/report.pdf", Name = "report.pdf", DirectoryPath = target });

                var first = (string)Content(functions.CreateDownloadFileWithSpecificPathTask(file));
                // With a mock step of 30, the reported maxProgress is 30 while the request is
                // still held at the gate.
                Assert.Equal(30, (int)Content(functions.GetTaskWithMockStep(first, 30))["maxProgress"]);
                // The status stays Processing because reportGate has not been opened yet.
                Assert.Equal((int)TaskStatus.Processing, (int)Content(functions.GetTask(first))["status"]);
                reportGate.SetResult(true);
                var done = await Finished(functions, first, TaskStatus.Completed);
                // On completion maxProgress reaches 100 and the result holds the saved path.
                Assert.Equal(100, (int)done["maxProgress"]);
                Assert.Equal(Path.Combine(target, "report.pdf"), (string)done["result"]["content"]["filePath"]);

                var second = await Finished(functions, (string)Content(functions.CreateDownloadFileWithSpecificPathTask(file)), TaskStatus.Completed);
                // The colliding name gets " (1)" inserted before the extension, and the full
                // content is written.
                Assert.Equal(Path.Combine(target, "report (1).pdf"), (string)second["result"]["content"]["filePath"]);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(target, "report (1).pdf")));

                // The page may name the task; cancelling it while it fetches saves nothing.
                Assert.Equal("slow-1", (string)Content(functions.CreateDownloadFileTask(server.Url + "files/slow.bin", "slow-1")));
                Content(functions.CancelTask("slow-1"));
                // Cancelling ends the task as Canceled while the server is still held at slowGate.
                await Finished(functions, "slow-1", TaskStatus.Canceled);
                slowGate.SetResult(true);
                // Releasing the gate after cancelling lets the response arrive; the delay gives a
                // late save time to show up if it were going to happen.
                await Task.Delay(200);
                // Downloads without a target directory go under the folder's "User" directory.
                Assert.False(File.Exists(Path.Combine(folder.Path, "User", "slow.bin")));

                // A path with no route fails the task, and the failure is reported as
                // UnavailableNetwork.
                var missing = await Finished(functions, (string)Content(functions.CreateDownloadFileTask(server.Url + "files/none.pdf")), TaskStatus.Failed);
                Assert.Equal((int)ErrorCode.UnavailableNetwork, (int)missing["result"]["error"]["code"]);

                // A job that throws ends Failed, on either poll.
                var broken = provider.GetRequiredService<ITaskManagement>().CreateTask(() => throw new IOException("disk full"), new CancellationTokenSource());
                // The mock-step poll shows the failure, then GetTask reports the same Failed
                // status.
                await LocalServicesTests.WaitUntil(() => (int)Content(functions.GetTaskWithMockStep(broken, 30))["status"] != (int)TaskStatus.Processing);
                Assert.Equal((int)TaskStatus.Failed, (int)Content(functions.GetTaskWithMockStep(broken, 30))["status"]);
                await Finished(functions, broken, TaskStatus.Failed);

                // An empty URL, truncated JSON and an unknown task id are each rejected up front
                // as InvalidParameter.
                Assert.Equal(ErrorCode.InvalidParameter, ErrorOf(functions.CreateDownloadFileTask("")));
                Assert.Equal(ErrorCode.InvalidParameter, ErrorOf(functions.CreateDownloadFileWithSpecificPathTask("{ \"url\": ")));
                Assert.Equal(ErrorCode.InvalidParameter, ErrorOf(functions.GetTask("no-such-task")));
            }
        }

        [Fact]
        public void FilesAreSavedWithoutOverwriting()
        {
            using (var folder = new TempFolder())
            using (var provider = TestHost.Services(folder.Path, "http://127.0.0.1:5080/").BuildServiceProvider())
            {
                var functions = provider.GetRequiredService<Functions>();
                var source = Path.Combine(folder.Path, "a.txt");
                File.WriteAllText(source, "text");
                var target = Path.Combine(folder.Path, "saved", "a.txt");

                // The first save keeps the requested name and creates the missing "saved"
                // directory.
                Assert.Equal(target, (string)Content(functions.SaveFileWithDupNameCheck(source, target))["filePath"]);
                Assert.Equal(Path.Combine(folder.Path, "saved", "a (1).txt"), (string)Content(functions.SaveFileWithDupNameCheck(new Uri(source).AbsoluteUri, target))["filePath"]);
                Assert.Equal(ErrorCode.FileNotExist, ErrorOf(functions.SaveFileWithDupNameCheck(Path.Combine(folder.Path, "none.txt"), target)));

                // "a:b.txt" loses its colon and becomes "ab.txt". "ab" has no extension, is given
                // ".txt", and then collides, so it becomes "ab (1).txt".
                var detail = "{ \"Files\": [ { \"LocalUrl\": " + JsonConvert.ToString(source) + ", \"DestinationName\": \"a:b.txt\" }, { \"LocalUrl\": " + JsonConvert.ToString(source) + ", \"DestinationName\": \"ab\" } ], \"DestinationFolderPath\": " + JsonConvert.ToString(Path.Combine(folder.Path, "set")) + " }";
                var saved = Content(functions.SaveFilesWithDupFolderCheck(detail));
                Assert.Equal(new[] { "ab.txt", "ab (1).txt" }, saved["Files"].Select(f => (string)f["DestinationName"]));
                Assert.True(File.Exists(Path.Combine(folder.Path, "set", "ab (1).txt")));
                // Saving the same set again finds "set" already present and uses "set (1)".
                Assert.Equal(Path.Combine(folder.Path, "set (1)"), (string)Content(functions.SaveFilesWithDupFolderCheck(detail))["DestinationFolderPath"]);

                string png;
                using (var bitmap = new Bitmap(4, 3))
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    // The data-URI prefix carries the MIME type, which decides the ".png"
                    // extension checked below.
                    png = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
                }

                // The named subfolder is created under the folder's "User" directory.
                var image = (string)Content(functions.SaveBase64ToHostFolder(png, "shots"))["filePath"];
                Assert.Equal(Path.Combine(folder.Path, "User", "shots"), Path.GetDirectoryName(image));
                Assert.Equal(".png", Path.GetExtension(image));
                // Two bytes with no image header are rejected as InvalidFileFormat.
                Assert.Equal(ErrorCode.InvalidFileFormat, ErrorOf(functions.SaveBase64ToHostFolder(Convert.ToBase64String(new byte[] { 1, 2 }))));
            }
        }

        [Fact]
        public void ImagesConvertComposeAndDescribe()
        {
            using (var folder = new TempFolder())
            using (var provider = TestHost.Services(folder.Path, "http://127.0.0.1:5080/").BuildServiceProvider())
            {
                var functions = provider.GetRequiredService<Functions>();
                var first = Path.Combine(folder.Path, "1.png");
                var second = Path.Combine(folder.Path, "2.png");
                using (var bitmap = new Bitmap(40, 30))
                {
                    bitmap.Save(first, ImageFormat.Png);
                }

                using (var bitmap = new Bitmap(20, 10))
                {
                    bitmap.Save(second, ImageFormat.Png);
                }

                // The input is a JSON array of paths. Each converted file is written next to its
                // source with the new extension.
                var converted = Content(functions.ConvertImagesFormat(JsonConvert.SerializeObject(new[] { first }), ExportImageFormat.JPG));
                Assert.Equal(Path.Combine(folder.Path, "1.jpg"), (string)converted.Single());
                var info = Content(functions.GetImageInfo(Path.Combine(folder.Path, "1.jpg")));
                // GetImageInfo reports the format as its upper-case name, together with the pixel
                // size.
                Assert.Equal("JPG", (string)info["format"]);
                Assert.Equal(40, (int)info["width"]);

                // Images of 40×30 and 20×10 combine into 40×40, which matches stacking them
                // vertically at the widest width: max(40,20) by 30+10.
                var composite = (string)Content(functions.CreateCompositeImage(JsonConvert.SerializeObject(new[] { first, second })))["filePath"];
                using (var image = Image.FromFile(composite))
                {
                    Assert.Equal(new Size(40, 40), image.Size);
                    Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
                }

                File.WriteAllText(Path.Combine(folder.Path, "not.png"), "text");
                Assert.Equal(ErrorCode.InvalidFileFormat, ErrorOf(functions.GetImageInfo(Path.Combine(folder.Path, "not.png"))));
                // A relative path that does not exist is reported as FileNotExist.
                Assert.Equal(ErrorCode.FileNotExist, ErrorOf(functions.ConvertImagesFormat(JsonConvert.SerializeObject(new[] { "none.png" }), ExportImageFormat.PNG)));
                // Malformed JSON is reported as InvalidParameter instead of throwing.
                Assert.Equal(ErrorCode.InvalidParameter, ErrorOf(functions.CreateCompositeImage("[")));
            }
        }

        [Fact]
        public void TheLoginPageSignsTheUserIn()
        {
            using (var folder = new TempFolder())
            using (var provider = TestHost.Services(folder.Path, "http://127.0.0.1:5080/").BuildServiceProvider())
            {
                var functions = provider.GetRequiredService<Functions>();
                // A new temp folder holds no stored login, so the user starts signed out.
                Assert.False((bool)Content(functions.IsUserLogined()));
                Assert.Equal(ErrorCode.UserNotLogined, ErrorOf(functions.GetUserContext()));

                // The refresh-token expiry is 30 days ahead, so the login is still valid when it
                // is stored.
                var login = new JObject
                {
                    ["accessToken"] = "access-1",
                    ["accessTokenExpiresIn"] = 7200,
                    ["refreshToken"] = "refresh-1",
                    ["refreshTokenExpireTimestamp"] = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
                    ["wicUserId"] = "wic-1",
                };
                Assert.True((bool)Content(functions.UpdateUserLoginStatus(login.ToString())));
                Assert.Equal("wic-1", (string)Content(functions.GetUserId()));
                var context = Content(functions.GetUserContext());
                Assert.Equal("access-1", (string)context["accessToken"]);
                // The context carries the same session id that GetSessionId reports.
                Assert.Equal((string)Content(functions.GetSessionId()), (string)context["sessionId"]);
                Assert.True((bool)Content(functions.SyncM365UserSKUState("{ \"hasPurchasedM365PromotionSku\": true }"))["hasPurchasedM365PromotionSku"]);
                // Truncated JSON is rejected and leaves the existing login in place.
                Assert.Equal(ErrorCode.InvalidParameter, ErrorOf(functions.UpdateUserLoginStatus("{ \"refreshToken\": ")));

                // A login without a refresh token signs out.
                Assert.False((bool)Content(functions.UpdateUserLoginStatus("{}")));
                // After signing out, user queries report UserNotLogined again.
                Assert.Equal(ErrorCode.UserNotLogined, ErrorOf(functions.GetUserId()));
            }
        }

        [Fact]
        public async Task InstallerIsDownloadedAndItsSignatureChecked()
        {
            using (var folder = new TempFolder())
            using (var server = new LocalApi())
            using (var provider = TestHost.Services(folder.Path, server.Url).BuildServiceProvider())
            {
                var functions = provider.GetRequiredService<Functions>();
                // 4096 zero bytes stand in as an unsigned installer file.
                server.Routes["files/setup.exe"] = request => (200, new byte[4096]);
                // The route reads the single requested key from the AppConfigRequest body and
                // answers with the options AES-encrypted under AesKey, so the client can decrypt
                // them with the same key.
                server.Routes["appconfig"] = request =>
                {
                    var key = JsonConvert.DeserializeObject<AppConfigRequest>(new StreamReader(request.InputStream).ReadToEnd()).RequestKeys.Single();
                    var options = "{ \"Version\": \"9.0.0.0\", \"DownloadLink\": \"" + server.Url + "files/setup.exe\" }";
                    return (200, JsonConvert.SerializeObject(new Dictionary<string, string> { { key, AesHelper.EncryptData(options, AesKey.GetKey) } }));
                };

                // The version is read from the decrypted options.
                Assert.Equal("9.0.0.0", (string)Content(functions.GetAvailableInstallerVersion()));
                // Before anything is downloaded there is no installer file to run.
                Assert.Equal(ErrorCode.FileNotExist, ErrorOf(functions.ExecInstaller()));
                // DownloadInstaller returns the version straight away, and progress is then polled
                // until Completed.
                Assert.Equal("9.0.0.0", (string)Content(functions.DownloadInstaller()));
                await LocalServicesTests.WaitUntil(() => (int)Content(functions.GetDownloadInstallerProgress())["status"] == (int)TaskStatus.Completed);
                Assert.Equal(100, (int)Content(functions.GetDownloadInstallerProgress())["maxProgress"]);

                // The downloaded file is not signed, so it is refused (off Windows WinTrust refuses every file).
                var refused = JObject.Parse(functions.ExecInstaller());
                Assert.Equal((int)ErrorCode.Unknown, (int)refused["error"]["code"]);
                Assert.Equal("InstallFail", (string)refused["error"]["message"]);
            }
        }

        /// <summary>
        /// The response is passed as the assertion message, so a failure prints the whole envelope.
        /// </summary>
        internal static JToken Content(string response)
        {
            var json = JObject.Parse(response);
            Assert.True((bool)json["isSuccess"], response);
            return json["content"];
        }

        /// <summary>
        /// Asserts failure and converts the numeric code back to ErrorCode for direct comparison.
        /// </summary>
        internal static ErrorCode ErrorOf(string response)
        {
            var json = JObject.Parse(response);
            Assert.False((bool)json["isSuccess"], response);
            return (ErrorCode)(int)json["error"]["code"];
        }

        /// <summary>
        /// Waits until the status leaves Processing, then asserts the expected final status and
        /// returns the task JSON.
        /// </summary>
        private static async Task<JToken> Finished(Functions functions, string taskId, TaskStatus status)
        {
            await LocalServicesTests.WaitUntil(() => (int)Content(functions.GetTask(taskId))["status"] != (int)TaskStatus.Processing);
            var task = Content(functions.GetTask(taskId));
            Assert.Equal((int)status, (int)task["status"]);
            return task;
        }
    }

    /// <summary>
    /// With the other tests that open windows: Mono's WinForms runs them well only one after
    /// another on one thread.
    /// </summary>
    [Collection(nameof(FormTests))]
    public class FunctionsWindowTests
    {
        [Fact]
        public void OpenFormAndCloseFormDriveTheWindows()
        {
            using (var folder = new TempFolder())
            using (var office = new System.Windows.Forms.Form())
            {
                var page = Path.Combine(AppConfig.PagePath, "ocrRecognition.html");
                Directory.CreateDirectory(AppConfig.PagePath);
                File.WriteAllText(page, "<html><head><title>Recognition</title></head></html>");
                try
                {
                    FormTests.RunWithMessageLoop(async () =>
                    {
                        office.Show();
                        // Functions uses ApplicationHWnd as the owner window, and OpenForm returns
                        // it.
                        var application = new TestApplication { ApplicationHWnd = (int)office.Handle };
                        // The provider is disposed inside the pumped loop, so its forms are torn
                        // down on the UI thread.
                        using (var provider = TestHost.Services(folder.Path, "http://127.0.0.1:5080/", application).BuildServiceProvider())
                        {
                            var functions = provider.GetRequiredService<Functions>();
                            var recognition = (int)CommonSelvaLinFormType.Recognition;
                            // The query string is passed through unchanged onto the page URL.
                            Assert.Equal((int)office.Handle, (int)FunctionsTests.Content(functions.OpenForm(recognition, "origin=test&tab=1")));
                            var form = provider.GetRequiredService<IFormFactory>().GetForm(recognition);
                            // The null-conditionals allow for the web view and its core not
                            // existing yet while they are being created.
                            await LocalServicesTests.WaitUntil(() => form.WebView?.WebView2Instance.CoreWebView2?.DocumentTitle == "Recognition");
                            Assert.True(form.Visible);
                            Assert.EndsWith("/ocrRecognition.html?origin=test&tab=1", form.WebView.WebView2Instance.CoreWebView2.Source);
                            // A query part without "=" is a name without a value.
                            FunctionsTests.Content(functions.OpenForm(recognition, "debug&origin=test"));
                            // Opening the same type again navigates the existing form to the new
                            // query.
                            await LocalServicesTests.WaitUntil(() => form.WebView.WebView2Instance.CoreWebView2.Source.EndsWith("/ocrRecognition.html?debug=&origin=test"));
                            // The page reaches this same object as its host object.
                            Assert.True(form.WebView.WebView2Instance.CoreWebView2.TryGetHostObject(functions.Name, out var hostObject) && hostObject == functions);

                            // HideForm leaves the form alive but not visible; CloseForm then
                            // disposes it.
                            FunctionsTests.Content(functions.HideForm(recognition));
                            Assert.False(form.Visible);
                            FunctionsTests.Content(functions.CloseForm(recognition, (int)office.Handle));
                            Assert.True(form.IsDisposed);
                            // Closing a form that is no longer open, or opening Claim, is rejected
                            // as InvalidParameter.
                            Assert.Equal(ErrorCode.InvalidParameter, FunctionsTests.ErrorOf(functions.CloseForm(recognition)));
                            Assert.Equal(ErrorCode.InvalidParameter, FunctionsTests.ErrorOf(functions.OpenForm((int)CommonSelvaLinFormType.Claim)));
                        }
                    });
                }
                finally
                {
                    // The page lives in the shared AppConfig.PagePath, so it is removed even if
                    // the test fails.
                    File.Delete(page);
                }
            }
        }
    }
}
