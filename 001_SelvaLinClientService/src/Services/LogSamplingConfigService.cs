/*
 * Keeps a sampling-settings file on disk in step with the OperationTelemetrySampleSettings config.
 * Start only subscribes to config changes, so no file is written until the first change event for
 * that key. On each such event the settings are serialized to JSON and written only when the text
 * differs from the current file.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Configuration;
using SelvaLin.Client.Service.Extensions;

namespace SelvaLin.Client.Service.Services
{
    public class LogSamplingConfigService
    {
        private readonly IConfigManager configManager;
        private readonly ILogger<LogSamplingConfigService> logger;

        /// <summary>
        /// The file sits in the shared config directory returned by
        /// CommonExtension.GetCommonConfigPath.
        /// </summary>
        private readonly string logSampleConfigPath = Path.Combine(CommonExtension.GetCommonConfigPath(), "IxraDex-SampleConfig");

        public LogSamplingConfigService(IConfigManager configManager, ILogger<LogSamplingConfigService> logger)
        {
            this.configManager = configManager;
            this.logger = logger;
        }

        public void Start()
        {
            logger.LogInformation("[update][Start]LogSampleConfigService is running");
            configManager.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(string key)
        {
            logger.LogInformation("[update][OnConfigChanged] LogSampleConfigUpdate, key={key}.", key);
            if (key == nameof(OperationTelemetrySampleSettings))
            {
                LogSampleConfigManagement();
            }
        }

        private void LogSampleConfigManagement()
        {
            try
            {
                var settings = configManager.GetConfig<OperationTelemetrySampleSettings>();
                // When the settings are absent, the existing file is left as it is rather than
                // cleared.
                if (settings == null)
                {
                    return;
                }

                WirteLogConfigFile(settings);
            }
            catch (System.Exception ex)
            {
                // Failures, such as an I/O error, are logged at Information level and not
                // rethrown, so the config event caller is not interrupted.
                logger.LogInformation(ex, "[update][LogSampleConfigService] Failed");
            }
        }

        private void WirteLogConfigFile(OperationTelemetrySampleSettings settings)
        {
            var newConfig = JsonConvert.SerializeObject(settings);
            // With no file present the comparison is against an empty string, so the first change
            // always writes the file.
            string originalConfig = string.Empty;
            if (File.Exists(logSampleConfigPath))
            {
                originalConfig = File.ReadAllText(logSampleConfigPath);
            }

            // Plain string comparison of the JSON text; identical settings produce no write.
            if (originalConfig != newConfig)
            {
                FileHelper.WriteAllText(logSampleConfigPath, newConfig);
            }
        }
    }
}
