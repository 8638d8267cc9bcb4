using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using SelvaLin.Client.Common.Models.Enums;
using SelvaLin.Client.Common.Models.Responses;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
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
            using var server = new LocalHttpServer(request => request.Url.AbsolutePath == "/files/setup-test.exe" ? installer : null);
            var updateService = new UpdateService(NullLogger<UpdateService>.Instance, fixture.Get<ITelemetryLogger>(), fixture.Get<IProcessService>());
            var downloaded = Path.Combine(Path.GetTempPath(), "setup-test.exe");

            Assert.True(updateService.Lock());
            Assert.Equal(UpdateResult.DownloadFail, updateService.Download(new UpdateResponse { Version = "9.0.0.0", DownloadLink = server.Url + "files/setup-test.exe" }));
            Assert.Equal(installer, File.ReadAllBytes(downloaded));
            Assert.Equal(UpdateResult.InstallFail, updateService.Install("/S /NRC /NPPTC"));
            updateService.Unlock();

            Assert.Equal(UpdateResult.DownloadFail, updateService.Download(new UpdateResponse { Version = "9.0.0.0", DownloadLink = server.Url + "files/missing.exe" }));
            Assert.Equal(UpdateResult.NotAvailable, updateService.Download(new UpdateResponse { Version = "9.0.0.0", DownloadLink = string.Empty }));
            File.Delete(downloaded);
            File.Delete(Path.Combine(Path.GetTempPath(), "missing.exe"));
        }

        [Fact]
        public void ProcessSilenceMatchesOnlyANewerTargetedUpdateInTimeWhileOfficeIsIdle()
        {
            using var heartbeat = new ConfigFolderFiles(Path.Combine("Common", "IxraDex-HeartBeat"));
            var rules = new UpdateRuleService(NullLogger<UpdateRuleService>.Instance, new TestAppInfo(), new FixedDeviceReader("device-a"), new OfficeInactiveRuleService(NullLogger<OfficeInactiveRuleService>.Instance));
            var bucket = Math.Abs(FlightHelper.GetHashFromString("device-a")) % 100;
            var now = DateTime.Now;
            UpdateResponse Offer(Action<AutoUpdateOptions> set = null)
            {
                var options = new AutoUpdateOptions { Version = "2.1.0.0", DownloadLink = "http://127.0.0.1/files/setup.exe" };
                set?.Invoke(options);
                return rules.ProcessSilence(options);
            }

            var match = Offer();
            Assert.Equal("2.1.0.0", match.Version);
            Assert.Equal("http://127.0.0.1/files/setup.exe", match.DownloadLink);
            Assert.Null(Offer(o => o.Version = "2.0.0.0"));
            Assert.Null(Offer(o => o.DownloadLink = string.Empty));

            Assert.NotNull(Offer(o => o.DeviceIds = new List<string> { "DEVICE-A" }));
            Assert.Null(Offer(o => o.DeviceIds = new List<string> { "device-b" }));
            Assert.NotNull(Offer(o => { o.DeviceIds = new List<string> { "device-b" }; o.FlightRange = $"{bucket},{bucket + 1}"; }));
            Assert.Null(Offer(o => o.FlightRange = $"{bucket + 1},{bucket + 2}"));

            Assert.NotNull(Offer(o => o.TimeRange = $"{now.AddHours(-1):HH:mm},{now.AddHours(1):HH:mm}"));
            Assert.Null(Offer(o => o.TimeRange = $"{now.AddHours(1):HH:mm},{now.AddHours(2):HH:mm}"));

            // A fresh add-in heartbeat: Office is busy, so only a mandatory update goes ahead.
            File.WriteAllText(ConfigFolderFiles.Path(Path.Combine("Common", "IxraDex-HeartBeat")), DateTime.UtcNow.ToString("o"));
            Assert.Null(Offer());
            Assert.NotNull(Offer(o => o.Mandatory = true));
        }

        [Fact]
        public void UpdateFrequenceCheckLimitsTriesOfOneVersionWithinTheWindow()
        {
            using var files = new ConfigFolderFiles("PrivacySetting.json");
            var check = new UpdateFrequenceCheck(NullLogger<UpdateFrequenceCheck>.Instance);

            Assert.True(check.IsUpdateFrequenceAllow("9.0.0.0", 120, 2));
            check.RecordUpdate("9.0.0.0");
            Assert.True(check.IsUpdateFrequenceAllow("9.0.0.0", 120, 2));
            check.RecordUpdate("9.0.0.0");
            Assert.False(check.IsUpdateFrequenceAllow("9.0.0.0", 120, 2));
            Assert.True(check.IsUpdateFrequenceAllow("9.1.0.0", 120, 2));

            var earlier = new UpdateFrequenceConfig { Version = "9.0.0.0", TryTimes = 5, FirstTime = DateTime.UtcNow.AddHours(-3) };
            File.WriteAllText(ConfigFolderFiles.Path("PrivacySetting.json"), JsonConvert.SerializeObject(new { UpdateFrequenceConfig = earlier }));
            Assert.True(check.IsUpdateFrequenceAllow("9.0.0.0", 120, 2));
        }
    }
}
