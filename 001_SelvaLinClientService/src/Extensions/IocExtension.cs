/*
 * Registers the client service's dependencies: application config settings, option objects, NLog
 * file logging, Application Insights telemetry and several application services. AddCommonServices
 * is the only public entry point and chains the private helpers in a fixed order. Telemetry is set
 * up twice. One TelemetryConfiguration comes from the worker-service package, with its own
 * processor chain. A second configuration is built by hand and wrapped in an
 * ApplicationInsightsLogger. Log files are written to the folder returned by
 * CommonExtension.GetCommonConfigPath.
 */
using System;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Configuration;
using SelvaLin.Client.Service.Models;
using SelvaLin.Client.Service.Models.Options;
using SelvaLin.Client.Service.Services;
using SelvaLin.Client.Service.Utils;
using System.IO;
using System.Text;

namespace SelvaLin.Client.Service.Extensions
{
    public static class IocExtension
    {
        /// <summary>
        /// The factory in LoadAppConfigSettings changes and returns this same instance. After the
        /// first resolution, this field and the DI singleton are one object; until then Version and
        /// Channel stay unset.
        /// </summary>
        public static AppConfigSettings DefaultAppConfigSettings;

        public static IServiceCollection AddCommonServices(this IServiceCollection serviceCollection)
        {
            // Loaded once at registration time. Both OperationTelemetryProcessor chains receive
            // this same settings object.
            var setting = LogSampleHelper.LoadSampleConfig(null);
            // The final argument 20 is a sampling percentage, so the package's chain keeps about
            // one in five telemetry items.
            return serviceCollection.LoadAppConfigSettings()
                         .AddSingleton<IConfigManager, ConfigManager>()
                         .AddOptions()
                         .AddApplicationInsightsLogging(Encoding.UTF8.GetString(Convert.FromBase64String("")), setting, 20)
                         .AddLogging(builder =>
                         {
                             // ClearProviders removes the logger providers registered earlier in
                             // this chain, leaving NLog with the configuration built below.
                             builder.ConfigureLoggingBuilder();
                         })
                         .AddSingleton<AppConfigHttpClient>()
                         .AddSingleton<DeviceContextReader>()
                         .AddSingleton<AppConfigAutoRefreshService>()
                         .AddSingleton<IProcessService, ProcessService>()
                         .AddSingleton<IOfficeInactiveRuleService, OfficeInactiveRuleService>();
        }

        /// <summary>
        /// Inside this namespace, the call in AddCommonServices binds to this method rather than
        /// the library's AddOptions. Each option type is a singleton built by its constructor.
        /// </summary>
        private static IServiceCollection AddOptions(this IServiceCollection serviceCollection)
        {
            return serviceCollection.AddSingleton<AutoUpdateOptions>()
                                    .AddSingleton<RightClickConfigSettings>()
                                    .AddSingleton<OperationTelemetrySampleSettings>();
        }

        private static IServiceCollection LoadAppConfigSettings(this IServiceCollection serviceCollection)
        {
            DefaultAppConfigSettings = new AppConfigSettings
            {
                ApplicationName = "MSOP",
                GeneralSettings = new GeneralSettings(),
            };
            return serviceCollection
                .AddSingleton<IAppInfo, UpdateClientAppInfo>()
                .AddSingleton(svc =>
                {
                    // Runs on first resolution of AppConfigSettings and copies the version and
                    // channel reported by IAppInfo into the shared defaults.
                    var appInfo = svc.GetRequiredService<IAppInfo>();
                    DefaultAppConfigSettings.GeneralSettings.Version = appInfo.AppVersion;
                    DefaultAppConfigSettings.GeneralSettings.Channel = appInfo.ReleaseChannel;
                    return DefaultAppConfigSettings;
                });
        }

        private static ILoggingBuilder ConfigureLoggingBuilder(this ILoggingBuilder builder)
        {
            var config = CreateNLogConfig();
            builder.ClearProviders().AddNLog(config);

            return builder;
        }

        private static LoggingConfiguration CreateNLogConfig()
        {
            var config = new LoggingConfiguration();
            // The log file is named after the running process, so a process named "Service" writes
            // "Service.log".
            var exeName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            var fileName = exeName + ".log";
            var configPath = CommonExtension.GetCommonConfigPath();
            var logPath = Path.Combine(configPath, fileName);
            // Rolling archives start at 2 MB and at most two are kept. Together with the live file
            // that is about 3 × 2 MB = 6 MB on disk.
            var file = new FileTarget("fileTarget")
            {
                FileName = logPath,
                Layout = "${longdate} ${level} ${message}",
                ArchiveNumbering = ArchiveNumberingMode.Rolling,
                // Maximum number of archive files that should be kept
                MaxArchiveFiles = 2,
                // Maximum archive file size in bytes
                ArchiveAboveSize = 1024 * 1024 * 2 // 2MB
            };

            // Swallow HttpClient log output so it does not reach the file
            var noFilterRule = new LoggingRule("System.Net.Http.*", NLog.LogLevel.Trace, file) { Final = true };
            // A condition of "true" matches every event, and Ignore drops it. Final stops these
            // events from reaching the catch-all rule, so HttpClient output is dropped rather than
            // written anywhere.
            noFilterRule.Filters.Add(new NLog.Filters.ConditionBasedFilter { Condition = "true", Action = NLog.Filters.FilterResult.Ignore });

            var rule = new LoggingRule("*", NLog.LogLevel.Trace, file);
            config.AddTarget(file);
            // Order matters: Final only stops rules added after it, so this rule must come before
            // the "*" rule.
            config.LoggingRules.Add(noFilterRule);
            config.LoggingRules.Add(rule);

            return config;
        }

        private static IServiceCollection AddApplicationInsightsLogging(
            this IServiceCollection serviceCollection,
            string connectionString,
            OperationTelemetrySampleSettings setting,
            int? samplingRate = null)
        {
            serviceCollection
                .Configure<TelemetryConfiguration>(config =>
                {
                    var builder = config.TelemetryProcessorChainBuilder;
                    if (samplingRate.HasValue)
                    {
                        // UseSampling is added first, so the operation processor and the custom
                        // sampling processor only see items that survive sampling.
                        builder.UseSampling(samplingRate.Value);
                    }
                    builder.Use(next => new OperationTelemetryProcessor(next, setting));
                    builder.Use(next => new SamplingTelemetryProcessor(next));
                    builder.Build();
                })
                .AddLogging(builder =>
                {
                    // Sets Information as the minimum level that the Application Insights logger
                    // provider accepts.
                    builder.AddFilter<Microsoft.Extensions.Logging.ApplicationInsights.ApplicationInsightsLoggerProvider>(string.Empty, Microsoft.Extensions.Logging.LogLevel.Information);
                })
                .AddApplicationInsightsTelemetryWorkerService(x =>
                {
                    x.ConnectionString = connectionString;
                    // Adaptive sampling is off, so only the fixed-rate sampling set above applies.
                    x.EnableAdaptiveSampling = false;
                })
                .RemoveAll(typeof(ITelemetryModule))
                .AddSingleton<ITelemetryChannel, ServerTelemetryChannel>();
            // TryAdd only registers DeviceContextReader if nothing has registered it yet.
            serviceCollection.TryAddSingleton<DeviceContextReader>();
            serviceCollection.AddSingleton<ITelemetryInitializer, TelemetryInitializer>();
            serviceCollection.AddSingleton<ITelemetryLogger, ApplicationInsightsLogger>();
            serviceCollection.AddSingleton(x =>
            {
                var base64InstrumentationValue = "";
                var instrumentationValue = Encoding.UTF8.GetString(Convert.FromBase64String(base64InstrumentationValue));
                // This configuration is separate from the one configured above: its chain holds
                // only OperationTelemetryProcessor, with no sampling. It serves direct requests
                // for ApplicationInsightsLogger.
                var config = TelemetryConfiguration.CreateDefault();
                config.ConnectionString = instrumentationValue;
                var builder = config.TelemetryProcessorChainBuilder;
                builder.Use(next => new OperationTelemetryProcessor(next, setting));
                builder.Build();

                var telemetryClient = new TelemetryClient(config);
                return new ApplicationInsightsLogger(telemetryClient);
            });

            return serviceCollection;
        }
    }
}
