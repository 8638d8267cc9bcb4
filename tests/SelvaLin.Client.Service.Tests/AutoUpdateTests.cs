/*
 * Drives the update path against a local HTTP server and the service's config folder.
 * UpdateService fetches an installer but reports it as a failed download and a failed install.
 * AutoUpdateService reacts to options written through ConfigManager and logs each step.
 * UpdateRuleService.ProcessSilence filters offers by version, link, device, flight bucket, time
 * window and Office activity, and UpdateFrequenceCheck caps the tries of a version within a time
 * window. The class joins the "Service host" collection, so it shares one built host with those
 * tests, runs one test at a time with them, and takes its services from that host through the
 * fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Enums;
using SelvaLin.Client.Common.Models.Responses;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Configuration;
using SelvaLin.Client.Service.Models;
using SelvaLin.Client.Service.Models.Options;
using SelvaLin.Client.Service.Services;
using Xunit;

namespace SelvaLin.Client.Service.Tests
{
    [Collection("Service host")]
    public class AutoUpdateTests
    {
        private readonly ServiceHostFixture fixture;

        public AutoUpdateTests(ServiceHostFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void DownloadFetchesTheInstallerAndItsSignatureIsRefusedHere()
        {
            var installer = Encoding.ASCII.GetBytes("MZ unsigned installer");
            // Serves the installer bytes only for this one path; any other path gets null from the
            // handler and so a 404.
            using var server = new LocalHttpServer(request => request.Url.AbsolutePath == "/files/setup-test.exe" ? installer : null);
            // A fresh UpdateService, so its lock and download state start clean, wired to the
            // host's telemetry and process services.
            var updateService = new UpdateService(NullLogger<UpdateService>.Instance, fixture.Get<ITelemetryLogger>(), fixture.Get<IProcessService>());
            // Where the download is expected to land: the temp folder plus the file name taken
            // from the link.
            var downloaded = Path.Combine(Path.GetTempPath(), "setup-test.exe");

            // Lock must return true before Download and Install are tried; Unlock gives it back at
            // the end of this block.
            Assert.True(updateService.Lock());
            // The served bytes reach the disk, as the next assert shows, yet Download still
            // reports DownloadFail for them.
            Assert.Equal(UpdateResult.DownloadFail, updateService.Download(new UpdateResponse { Version = "9.0.0.0", DownloadLink = server.Url + "files/setup-test.exe" }));
            Assert.Equal(installer, File.ReadAllBytes(downloaded));
            // After that refused download, Install on the same instance reports InstallFail.
            Assert.Equal(UpdateResult.InstallFail, updateService.Install("/S /NRC /NPPTC"));
            updateService.Unlock();

            // A 404 from the server also yields DownloadFail, and this call runs outside the lock.
            Assert.Equal(UpdateResult.DownloadFail, updateService.Download(new UpdateResponse { Version = "9.0.0.0", DownloadLink = server.Url + "files/missing.exe" }));
            // An empty link is reported as NotAvailable rather than as a failed fetch.
            Assert.Equal(UpdateResult.NotAvailable, updateService.Download(new UpdateResponse { Version = "9.0.0.0", DownloadLink = string.Empty }));
            // Both temp files are removed so later runs start without them.
            File.Delete(downloaded);
            File.Delete(Path.Combine(Path.GetTempPath(), "missing.exe"));
        }

        [Fact]
        public void AutoUpdateChecksAChangedOfferAndRefusesItsUnsignedInstaller()
        {
            // Saves and removes both files for the test's length, so the service starts with no
            // options and no stored try record; Dispose puts them back.
            using var files = new ConfigFolderFiles("AutoUpdateOptions.json", "PrivacySetting.json");
            // Paths the server is asked for across both offers; they are checked after the service
            // is disposed.
            var asked = new List<string>();
            using var server = new LocalHttpServer(request =>
            {
                asked.Add(request.Url.AbsolutePath);
                return Encoding.ASCII.GetBytes("MZ unsigned installer");
            });
            // A separate ConfigManager that the test writes options through, so the service sees
            // each change.
            using var configManager = new ConfigManager(NullLogger<ConfigManager>.Instance);
            // Every message the service logs lands here in order, for Offer to wait on.
            var logger = new RecordingLogger<AutoUpdateService>();
            using (var service = new AutoUpdateService(logger, fixture.Get<UpdateRuleService>(), fixture.Get<UpdateService>(), configManager, fixture.Get<ITelemetryLogger>()))
            {
                service.Start();
                // With no options yet, the first check waits for the defaults' delay.
                Assert.Contains(logger.Messages, message => message.Contains("FirstCheckUpdateMinute=10, CheckUpdatePeriodlMinute=240"));
                // Offer writes new options, then takes logged messages one by one, waiting up to
                // 20 seconds for each, until every expected fragment has been seen in the given
                // order. Messages that match nothing are dropped, and because TryTake removes
                // them, the next Offer sees only messages logged after this one ended. If a wait
                // runs out first, the fragments still left fail Assert.Empty.
                void Offer(string version, params string[] logged)
                {
                    // FirstCheckUpdateMinute of 0.01 is 0.6 seconds, so the check runs soon after
                    // the change; the limits allow 2 tries of a version in 120 minutes.
                    var options = new AutoUpdateOptions { Version = version, DownloadLink = server.Url + "files/setup-auto.exe", FirstCheckUpdateMinute = 0.01, UpdateFrequencyMinuteLimit = 120, UpdateTimesLimitInOneFrequency = 2 };
                    // Stored as the "version:1" line followed by the options JSON encrypted with
                    // AesHelper and AesKey.GetKey, in the options file of the config folder.
                    configManager.AddOrUpdate(options, "version:1\n" + AesHelper.EncryptData(JsonConvert.SerializeObject(options), AesKey.GetKey), ConfigFolderFiles.Path("AutoUpdateOptions.json"));
                    var expected = new Queue<string>(logged);
                    while (expected.Count > 0 && logger.Messages.TryTake(out var message, 20000))
                    {
                        if (message.Contains(expected.Peek()))
                        {
                            expected.Dequeue();
                        }
                    }

                    Assert.Empty(expected);
                }

                // The check locks, tries the download, fails on the refused installer and unlocks,
                // then logs options carrying the offered version.
                Offer("99.0.0.0", "is checking update", "Locked update, do update", "Try download failed, download result=DownloadFail", "[update][CheckUpdate] Unlock update, return", "Version=99.0.0.0");
                // The run then re-arms its timer for a full period; the next offer comes after that.
                Thread.Sleep(500);

                // An update that throws gives the lock back, and the timer's thread does not end the service.
                logger.ThrowOn = "Try download failed";
                // The logger records "Try download failed" before it throws, so that fragment
                // still matches. The later fragments show that the unlock still happens, that the
                // exception is caught, and that the timer is set up again from the current
                // options.
                Offer("99.1.0.0", "is checking update", "Try download failed", "[update][CheckUpdate] Unlock update, return", "Check update caught exception", "FirstCheckUpdateMinute=0.01");
            }

            // Exactly one fetch per offer, and both are for the installer path.
            Assert.Equal(new[] { "/files/setup-auto.exe", "/files/setup-auto.exe" }, asked);
            // A refused installer is not counted against the frequency limit.
            Assert.False(File.Exists(ConfigFolderFiles.Path("PrivacySetting.json")));
            // Removes the installer that the two downloads saved to the temp folder.
            File.Delete(Path.Combine(Path.GetTempPath(), "setup-auto.exe"));
        }

        [Fact]
        public void ProcessSilenceMatchesOnlyANewerTargetedUpdateInTimeWhileOfficeIsIdle()
        {
            // Saves and removes the add-in heartbeat file, so Office counts as idle until the test
            // writes a fresh heartbeat below.
            using var heartbeat = new ConfigFolderFiles(Path.Combine("Common", "IxraDex-HeartBeat"));
            var rules = new UpdateRuleService(NullLogger<UpdateRuleService>.Instance, new TestAppInfo(), new FixedDeviceReader("device-a"), new OfficeInactiveRuleService(NullLogger<OfficeInactiveRuleService>.Instance));
            // The device's flight bucket, in 0..99. If it were 42, then "42,43" would cover it and
            // "43,44" would not, as the asserts below expect.
            var bucket = Math.Abs(FlightHelper.GetHashFromString("device-a")) % 100;
            var now = DateTime.Now;
            UpdateResponse Offer(Action<AutoUpdateOptions> set = null)
            {
                var options = new AutoUpdateOptions { Version = "2.1.0.0", DownloadLink = "http://127.0.0.1/files/setup.exe" };
                set?.Invoke(options);
                return rules.ProcessSilence(options);
            }

            // A plain newer offer comes back with its version and link as given.
            var match = Offer();
            Assert.Equal("2.1.0.0", match.Version);
            Assert.Equal("http://127.0.0.1/files/setup.exe", match.DownloadLink);
            // An offer equal to the installed version, or one with no link, is not matched.
            Assert.Null(Offer(o => o.Version = "2.0.0.0"));
            Assert.Null(Offer(o => o.DownloadLink = string.Empty));

            // The device id list matches regardless of case. A list without this device refuses
            // the offer unless a flight range covering the bucket is also given.
            Assert.NotNull(Offer(o => o.DeviceIds = new List<string> { "DEVICE-A" }));
            Assert.Null(Offer(o => o.DeviceIds = new List<string> { "device-b" }));
            Assert.NotNull(Offer(o => { o.DeviceIds = new List<string> { "device-b" }; o.FlightRange = $"{bucket},{bucket + 1}"; }));
            Assert.Null(Offer(o => o.FlightRange = $"{bucket + 1},{bucket + 2}"));

            // A window spanning the present hour matches; one that starts later does not.
            Assert.NotNull(Offer(o => o.TimeRange = $"{now.AddHours(-1):HH:mm},{now.AddHours(1):HH:mm}"));
            Assert.Null(Offer(o => o.TimeRange = $"{now.AddHours(1):HH:mm},{now.AddHours(2):HH:mm}"));

            // An add-in heartbeat younger than BusyStatusTimeoutMinute: Office is busy, so only a
            // mandatory update goes ahead.
            File.WriteAllText(ConfigFolderFiles.Path(Path.Combine("Common", "IxraDex-HeartBeat")), DateTime.UtcNow.ToString("o"));
            Assert.Null(Offer(o => o.BusyStatusTimeoutMinute = 30));
            Assert.NotNull(Offer(o => { o.BusyStatusTimeoutMinute = 30; o.Mandatory = true; }));
        }

        [Fact]
        public void UpdateFrequenceCheckLimitsTriesOfOneVersionWithinTheWindow()
        {
            // Saves and removes the file holding the try record, so the version starts with no
            // tries.
            using var files = new ConfigFolderFiles("PrivacySetting.json");
            var check = new UpdateFrequenceCheck(NullLogger<UpdateFrequenceCheck>.Instance);

            // With a limit of 2 tries in 120 minutes, the first two tries are allowed and the
            // third is refused after two records; another version keeps its own count.
            Assert.True(check.IsUpdateFrequenceAllow("9.0.0.0", 120, 2));
            check.RecordUpdate("9.0.0.0");
            Assert.True(check.IsUpdateFrequenceAllow("9.0.0.0", 120, 2));
            check.RecordUpdate("9.0.0.0");
            Assert.False(check.IsUpdateFrequenceAllow("9.0.0.0", 120, 2));
            Assert.True(check.IsUpdateFrequenceAllow("9.1.0.0", 120, 2));

            // A record of 5 tries whose first try was 3 hours ago lies outside the 120-minute
            // window, so the check allows the version again once it reads this file.
            var earlier = new UpdateFrequenceConfig { Version = "9.0.0.0", TryTimes = 5, FirstTime = DateTime.UtcNow.AddHours(-3) };
            File.WriteAllText(ConfigFolderFiles.Path("PrivacySetting.json"), JsonConvert.SerializeObject(new { UpdateFrequenceConfig = earlier }));
            Assert.True(check.IsUpdateFrequenceAllow("9.0.0.0", 120, 2));
        }
    }
}
