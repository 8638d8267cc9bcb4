/*
 * Tests the service-side config path. AppConfigAutoRefreshService asks a local HTTP server for
 * settings and passes the answers to ConfigManager, which keeps files of a "version:N" line plus
 * cipher text, loads them, and raises ConfigChanged only when a value changes.
 * LogSamplingConfigService copies sampling settings to the file the telemetry helper reads. Each
 * test names the config files it uses through ConfigFolderFiles, and the "Service host" fixture
 * supplies the telemetry logger.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Requests;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Configuration;
using SelvaLin.Client.Service.Models;
using SelvaLin.Client.Service.Models.Options;
using SelvaLin.Client.Service.Services;
using Xunit;

namespace SelvaLin.Client.Service.Tests
{
    /// <summary>
    /// Joins the xUnit collection whose fixture is injected below; tests in one collection don't
    /// run in parallel with each other.
    /// </summary>
    [Collection("Service host")]
    public class AppConfigTests
    {
        /// <summary>
        /// File names in the config folder, one per settings type, turned into full paths with
        /// ConfigFolderFiles.Path.
        /// </summary>
        private const string RightClickFile = "RightClickDisabled.json";
        private const string SampleFile = "OperationTelemetrySampleSettings.json";
        private const string UpdateFile = "AutoUpdateOptions.json";
        private readonly ServiceHostFixture fixture;

        public AppConfigTests(ServiceHostFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void RefreshSavesAnsweredOptionsAppliesIntervalAndLeavesTheRest()
        {
            using var files = new ConfigFolderFiles(RightClickFile, SampleFile, UpdateFile);
            // A version-1 sample file written first lets the end of the test show that an
            // undecryptable answer leaves it untouched.
            File.WriteAllText(ConfigFolderFiles.Path(SampleFile), "version:1\nkept");
            AppConfigRequest asked = null;
            var requested = new ManualResetEventSlim();
            // Captures the request body and signals. The answer holds encrypted values with
            // versions, an interval setting with no version, and one value that isn't valid cipher
            // text, and it leaves AutoUpdateOptions out.
            using var server = new LocalHttpServer(request =>
            {
                asked = JsonConvert.DeserializeObject<AppConfigRequest>(new StreamReader(request.InputStream).ReadToEnd());
                requested.Set();
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    ["MSOP:RightClickConfigSettings"] = AesHelper.EncryptData("{\"RightClickDisabled\":true}", AesKey.GetKey),
                    ["MSOP:RightClickConfigSettings:version"] = "4",
                    ["MSOP:AppConfigSettings"] = AesHelper.EncryptData("{\"RefreshIntervalInMinutes\":7}", AesKey.GetKey),
                    ["MSOP:OperationTelemetrySampleSettings"] = "bm90IGNpcGhlciB0ZXh0IGF0IGFsbA==",
                    ["MSOP:OperationTelemetrySampleSettings:version"] = "2",
                }));
            });
            var settings = new AppConfigSettings { ApplicationName = "MSOP", GeneralSettings = new GeneralSettings { Version = "2.0.0.0", Channel = "OPCN" } };
            using var configManager = new ConfigManager(NullLogger<ConfigManager>.Instance);
            var changed = new List<string>();
            // Records the names ConfigChanged raises; only RightClickConfigSettings is expected.
            configManager.ConfigChanged += changed.Add;

            using (var service = new AppConfigAutoRefreshService(configManager, settings, new AppConfigHttpClient(new TestAppInfo(server.Url), NullLogger<AppConfigHttpClient>.Instance), new DeviceContextReader(), fixture.Get<ITelemetryLogger>(), NullLogger<AppConfigAutoRefreshService>.Instance))
            {
                service.Start();
                // Waits up to 10 seconds for the server to see the request.
                Assert.True(requested.Wait(10000));
                // The refresh holds this lock until it has handled the answer.
                using var refreshLock = new Mutex(false, "IxraDex-AppConfigMutex");
                // Taking and releasing the named mutex waits out that work before the service is
                // disposed and the files are checked.
                refreshLock.WaitOne();
                refreshLock.ReleaseMutex();
            }

            // The keys are sorted so the check doesn't depend on the order of the request.
            Assert.Equal(new[] { "MSOP:AppConfigSettings", "MSOP:AutoUpdateOptions", "MSOP:OperationTelemetrySampleSettings", "MSOP:RightClickConfigSettings" }, asked.RequestKeys.OrderBy(k => k));
            Assert.Equal("{2.0.0.0}_{OPCN}", asked.Pattern);
            Assert.True(asked.Encrypt);

            // A saved file has two lines: the version from the ":version" key, then cipher text
            // that decrypts back to the JSON sent.
            var saved = File.ReadAllText(ConfigFolderFiles.Path(RightClickFile)).Split('\n');
            Assert.Equal("version:4", saved[0]);
            Assert.Equal("{\"RightClickDisabled\":true}", AesHelper.DecryptData(saved[1], AesKey.GetKey));
            Assert.True(configManager.GetConfig<RightClickConfigSettings>().RightClickDisabled);
            Assert.Equal("4", configManager.GetVersion(nameof(RightClickConfigSettings)));
            Assert.Equal(new[] { nameof(RightClickConfigSettings) }, changed);
            // The 7 from the AppConfigSettings answer is set on the settings object given to the
            // service.
            Assert.Equal(7, settings.RefreshIntervalInMinutes);

            // A value that can't be decrypted, and one the server doesn't hold, leave their files as they were.
            Assert.Equal("version:1\nkept", File.ReadAllText(ConfigFolderFiles.Path(SampleFile)));
            Assert.False(File.Exists(ConfigFolderFiles.Path(UpdateFile)));
        }

        [Fact]
        public void ConfigManagerLoadsSavedFilesAndRaisesOnlyOnChange()
        {
            using var files = new ConfigFolderFiles(RightClickFile, SampleFile, UpdateFile);
            // Seeds a valid encrypted file at version 7, and a version-2 sample file whose body
            // isn't cipher text.
            File.WriteAllText(ConfigFolderFiles.Path(RightClickFile), "version:7\n" + AesHelper.EncryptData("{\"RightClickDisabled\":true}", AesKey.GetKey));
            File.WriteAllText(ConfigFolderFiles.Path(SampleFile), "version:2\nnot cipher text");
            using var configManager = new ConfigManager(NullLogger<ConfigManager>.Instance);
            // The private Load method is fetched by reflection so the test can force a reload
            // without waiting for the timer.
            var load = typeof(ConfigManager).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Instance);

            // The timer's callback; the constructor's own first load may run beside it.
            load.Invoke(configManager, new object[] { null, null });
            Assert.True(configManager.GetConfig<RightClickConfigSettings>().RightClickDisabled);
            Assert.Equal("7", configManager.GetVersion(nameof(RightClickConfigSettings)));
            // An undecryptable body still records its version, and the config falls back to empty
            // SamplingPercentages.
            Assert.Equal("2", configManager.GetVersion(nameof(OperationTelemetrySampleSettings)));
            Assert.Empty(configManager.GetConfig<OperationTelemetrySampleSettings>().SamplingPercentages);

            var changed = new List<string>();
            // The list is locked because events from the constructor's own load may arrive on
            // another thread.
            configManager.ConfigChanged += key => { lock (changed) { changed.Add(key); } };
            load.Invoke(configManager, new object[] { null, null });
            // Reloading files that haven't changed raises nothing.
            Assert.Empty(changed);

            File.WriteAllText(ConfigFolderFiles.Path(RightClickFile), "version:8\n" + AesHelper.EncryptData("{\"RightClickDisabled\":false}", AesKey.GetKey));
            load.Invoke(configManager, new object[] { null, null });
            // Changing content and version raises exactly one event, and the new value and version
            // 8 replace the old ones.
            Assert.Equal(new[] { nameof(RightClickConfigSettings) }, changed);
            Assert.False(configManager.GetConfig<RightClickConfigSettings>().RightClickDisabled);
            Assert.Equal("8", configManager.GetVersion(nameof(RightClickConfigSettings)));
        }

        [Fact]
        public void LogSamplingWritesChangedSettingsWhereTheTelemetryReadsThem()
        {
            // Sets up both the sample settings file and the Common/IxraDex-SampleConfig file that
            // the telemetry reads.
            using var files = new ConfigFolderFiles(SampleFile, Path.Combine("Common", "IxraDex-SampleConfig"));
            using var configManager = new ConfigManager(NullLogger<ConfigManager>.Instance);
            new LogSamplingConfigService(configManager, NullLogger<LogSamplingConfigService>.Instance).Start();
            // Before any settings are added, the helper reports no sampling percentages.
            Assert.Empty(LogSampleHelper.LoadSampleConfig(null).SamplingPercentages);

            var settings = new OperationTelemetrySampleSettings { SamplingPercentages = { ["CheckUpdate"] = 25 } };
            // AddOrUpdate takes the settings, the file content in version-plus-cipher form and its
            // path. The next line reads the telemetry file at once, so the started service must
            // write the change through before AddOrUpdate returns.
            configManager.AddOrUpdate(settings, "version:1\n" + AesHelper.EncryptData(JsonConvert.SerializeObject(settings), AesKey.GetKey), ConfigFolderFiles.Path(SampleFile));
            Assert.Equal(25, LogSampleHelper.LoadSampleConfig(null).SamplingPercentages["CheckUpdate"]);

            // After the telemetry's file is corrupted, LoadSampleConfig must fall back to empty
            // percentages rather than throw.
            File.WriteAllText(ConfigFolderFiles.Path(Path.Combine("Common", "IxraDex-SampleConfig")), "{ not json");
            Assert.Empty(LogSampleHelper.LoadSampleConfig(null).SamplingPercentages);
        }
    }
}
