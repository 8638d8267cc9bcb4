/*
 * Tests the add-in library's local services in a throwaway folder: per-client plugin settings kept
 * in one shared file, file-based messages passed between add-ins, and image-to-PDF conversion.
 * Each test builds its DirectoryService over a TempFolder, so every file the services write lands
 * under that folder and is removed on dispose. WaitUntil polls for effects of background work,
 * such as a delivered message file being deleted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using PdfSharp.Pdf.IO;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models.Enums;
using SelvaLin.Client.Common.Services;
using Xunit;

namespace SelvaLin.Client.AddIn.Common.Tests
{
    public class LocalServicesTests
    {
        [Fact]
        public void PluginInfoKeepsASectionPerAddIn()
        {
            using (var folder = new TempFolder())
            {
                var directoryService = new DirectoryService(new TestAppInfo(), folder.Path);
                // Builds a new PluginInfoService on every call, so each assertion sees only what
                // an earlier instance left in the file, not state held in memory. The services
                // differ only in the ClientType their app info reports.
                PluginInfoService ForClient(ClientType client) => new PluginInfoService(directoryService, new TestAppInfo(client), NullLogger<IPluginInfoService>.Instance);

                // Only Word's top-most flag is turned off, and PowerPoint and Excel are expected
                // to keep true, which shows the setting is kept per add-in.
                ForClient(ClientType.Word).UpdateFormTopMostStatus(false);
                ForClient(ClientType.Word).AddRecentUsedFont(new OPBaseFontInfo { Id = "font-1" });

                Assert.False(ForClient(ClientType.Word).FormTopMostStatus);
                Assert.True(ForClient(ClientType.PowerPoint).FormTopMostStatus);
                Assert.True(ForClient(ClientType.Excel).FormTopMostStatus);
                // The recent-fonts list holds exactly the one font added for Word.
                Assert.Equal("font-1", Assert.Single(ForClient(ClientType.Word).GetRecentUsedFonts()).Id);
                // All clients share one file, User/pluginInfo, under the directory service's root.
                Assert.True(File.Exists(Path.Combine(folder.Path, "User", "pluginInfo")));

                // A broken file gives the quiet defaults: no welcome form, promotions used up.
                File.WriteAllText(Path.Combine(folder.Path, "User", "pluginInfo"), "{ broken");
                // GetInfo on content that can't be parsed must return defaults rather than throw.
                var info = ForClient(ClientType.PowerPoint).GetInfo();
                Assert.True(info.PowerPNTPluginInfo.IsWelcomeFormClosed);
                Assert.Equal(3, info.M365FormCountAndTime.UpsellCount);
            }
        }

        [Fact]
        public async Task ClientSyncCarriesAMessageToTheOtherAddIn()
        {
            using (var folder = new TempFolder())
            {
                var directoryService = new DirectoryService(new TestAppInfo(), folder.Path);
                // Completes on Word's first message and faults if PowerPoint's handler fires, so a
                // message delivered to the wrong add-in fails the await below.
                var received = new TaskCompletionSource<IClientSyncMessage>();
                using (var powerPoint = new ClientSyncService(directoryService, NullLogger<ClientSyncService>.Instance, new TestAppInfo(ClientType.PowerPoint)))
                using (var word = new ClientSyncService(directoryService, NullLogger<ClientSyncService>.Instance, new TestAppInfo(ClientType.Word)))
                {
                    powerPoint.MessageReceived += message => received.TrySetException(new Exception("PowerPoint got a message for Word"));
                    word.MessageReceived += message => received.TrySetResult(message);

                    // PowerPoint sends the message, and the last argument addresses it to Word.
                    powerPoint.SendMessage(new ClientSyncMessage("{\"Path\":\"a.pdf\"}", ClientSyncMessageType.ContextMenu, ClientType.Word));

                    // The 10-second delay bounds the wait: if delivery never happens, the delay
                    // wins WhenAny and Assert.Same fails instead of the test hanging.
                    Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(10000)));
                    var message = await received.Task;
                    Assert.Equal(ClientSyncMessageType.ContextMenu, message.MessageType);
                    Assert.Equal("{\"Path\":\"a.pdf\"}", message.Message);
                    // After delivery the message file must leave ClientMessageSync, and WaitUntil
                    // allows about 5 seconds for that.
                    await WaitUntil(() => Directory.GetFiles(Path.Combine(folder.Path, "ClientMessageSync")).Length == 0);
                }

                // A message left while no add-in ran is handed to the next subscriber of its type.
                File.WriteAllText(Path.Combine(folder.Path, "ClientMessageSync", $"Word-ContextMenu-{Guid.NewGuid()}"), "waiting");
                // This Word service starts after the waiting file exists, whose name is
                // Client-Type-Guid.
                using (var word = new ClientSyncService(directoryService, NullLogger<ClientSyncService>.Instance, new TestAppInfo(ClientType.Word)))
                {
                    var replayed = new List<string>();
                    word.MessageReceived += message => replayed.Add("first " + message.Message);
                    word.MessageReceived += message => replayed.Add("second " + message.Message);
                    // Both handlers received the stored message during subscription, in
                    // subscription order, so the list is complete without waiting.
                    Assert.Equal(new[] { "first waiting", "second waiting" }, replayed);
                }

                // A service whose folder can't be made (a file stands in its place) still takes subscribers.
                File.WriteAllText(Path.Combine(folder.Path, "blocked"), "");
                // The root "blocked" is a file, so no folder can be made beneath it; construction,
                // subscription and dispose must still not throw.
                using (var blocked = new ClientSyncService(new DirectoryService(new TestAppInfo(), Path.Combine(folder.Path, "blocked")), NullLogger<ClientSyncService>.Instance, new TestAppInfo(ClientType.Word)))
                {
                    blocked.MessageReceived += message => { };
                }
            }
        }

        [Fact]
        public void PDFServiceMakesOnePagePerImage()
        {
            using (var folder = new TempFolder())
            {
                var images = new[] { Path.Combine(folder.Path, "1.png"), Path.Combine(folder.Path, "2.jpg") };
                // One 40×30 bitmap is saved twice, giving a PNG input and a JPEG input.
                using (var bitmap = new Bitmap(40, 30))
                {
                    bitmap.Save(images[0], ImageFormat.Png);
                    bitmap.Save(images[1], ImageFormat.Jpeg);
                }

                var pdf = Path.Combine(folder.Path, "out.pdf");
                // 400 by 300 is the page size requested; the read-back below checks the second
                // page's height is 300 to three decimal places.
                new PDFService(NullLogger<PDFService>.Instance).ConvertImagesToImagePDF(pdf, images, 400, 300);

                using (var document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
                {
                    Assert.Equal(2, document.PageCount);
                    Assert.Equal(300, document.Pages[1].Height.Presentation, 3);
                }

                // A missing input path must make the conversion throw, and any exception type
                // passes.
                Assert.ThrowsAny<Exception>(() => new PDFService(NullLogger<PDFService>.Instance).ConvertImagesToImagePDF(pdf, new[] { Path.Combine(folder.Path, "missing.png") }, 400, 300));
            }
        }

        /// <summary>
        /// Polls the condition every 50 ms up to 100 times (about 5 seconds) and stops early once
        /// it holds. The final assert makes a timeout fail the test instead of passing silently.
        /// </summary>
        internal static async Task WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(50);
            }

            Assert.True(condition());
        }
    }
}
