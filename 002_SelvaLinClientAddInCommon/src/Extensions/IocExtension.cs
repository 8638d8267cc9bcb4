/*
 * Registers the add-in's dependency-injection graph through three extension methods on
 * IServiceCollection, each returning the same collection so calls can be chained. One adds the
 * form configurations; one adds the shared services, a named HTTP client and the data directory;
 * one wires logging and telemetry to Application Insights and to a rolling NLog file. Most
 * registrations are singletons whose factory lambdas run on first resolution against the built
 * provider, not at registration time. Several factories in AddCommonServices resolve
 * ITelemetryLogger, which AddApplicationInsightsLogging registers, so a host uses both before
 * resolving those services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.FormConfigs;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Extensions;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WorkerService;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Service;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Telemetry;
using System;
using System.Net.Http.Headers;
using System.Threading;
using System.Windows.Forms;
using NLog.Extensions.Logging;
using System.IO;
using Microsoft.Extensions.Logging.ApplicationInsights;
using Microsoft.Extensions.Options;
using System.Net.Http;
namespace SelvaLin.Client.AddIn.Common.Extensions
{
    /// <summary>
    /// TryAdd registrations are skipped when the service type is already present, while plain
    /// AddSingleton registrations accumulate, so calling these methods more than once only
    /// duplicates the latter.
    /// </summary>
    public static class IocExtension
    {
        /// <summary>
        /// Each call adds another IBaseFormConfig singleton rather than replacing the previous one,
        /// so injecting IEnumerable&lt;IBaseFormConfig&gt; yields all 17 in this order, while
        /// injecting a single IBaseFormConfig yields only the last, WelcomeFormConfig; calling this
        /// method twice registers every config twice.
        /// </summary>
        public static IServiceCollection AddCommonFormConfigs(this IServiceCollection serviceCollection)
        {
            serviceCollection.AddSingleton<IBaseFormConfig, ConvertPDFFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, DialogFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, ExportImageFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, ExportPDFFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, FeedbackFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, LoginFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, MiniNotificationFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, PDFPreviewFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, ProtocolFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, RecognitionFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, SettingFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, SiteInMessageFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, TaskPaneDetailFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, UnlicensedFREFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, UpsellFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, VersionFormConfig>();
            serviceCollection.AddSingleton<IBaseFormConfig, WelcomeFormConfig>();
            return serviceCollection;
        }

        /// <summary>
        /// TryAdd lets a registration the host made beforehand take precedence over the default
        /// here; because factories run lazily, order inside this method does not matter, e.g.
        /// FontService's factory asks for IApiService, which is registered after it.
        /// </summary>
        public static IServiceCollection AddCommonServices(this IServiceCollection serviceCollection)
        {
            serviceCollection.TryAddSingleton<DeviceContextReader>();
            // Runs each time IHttpClientFactory creates this named client. IAppInfo must be
            // registered or GetRequiredService throws, ServerEndpoint must be an absolute URI or
            // the Uri constructor throws, and TryParseAdd silently drops a user agent that fails
            // to parse.
            serviceCollection.AddHttpClient("MSSelvaLin", (sc, c) =>
            {
                var appInfo = sc.GetRequiredService<IAppInfo>();
                var deviceContystReader = sc.GetRequiredService<DeviceContextReader>();
                c.BaseAddress = new Uri(appInfo.ServerEndpoint);
                c.DefaultRequestHeaders.UserAgent.TryParseAdd("MSSelvaLin/" + appInfo.RunningVersion);
                c.DefaultRequestHeaders.Add("DeviceId", deviceContystReader.GetDeviceId());
                c.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            });
            // Also registers the factory for unnamed clients, which get none of the defaults
            // configured above.
            serviceCollection.AddHttpClient();
            //services
            serviceCollection.TryAddSingleton<IDirectoryService>((sp) =>
            {
                var appInfo = sp.GetRequiredService<IAppInfo>();
                // The base folder is LocalApplicationData plus SelvaLin\; a ReleaseChannel equal
                // to Internal in any casing, e.g. internal, switches it to SelvaLin-Internal\ so
                // the two channels keep separate data, while a null channel compares unequal and
                // keeps the default.
                string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), $"SelvaLin\\");
                if (string.Compare(appInfo.ReleaseChannel, "Internal", true) == 0)
                {
                    basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), $"SelvaLin-Internal\\");
                }
                return new DirectoryService(sp.GetRequiredService<IAppInfo>(), basePath);
            });//全局需要被访问到的
            serviceCollection.TryAddSingleton<OPUserContext>();
            // Forwards the interface to the OPUserContext singleton, so both resolve to one
            // instance and writes through IExperimentContextWriter are visible to code holding
            // OPUserContext.
            serviceCollection.TryAddSingleton<IExperimentContextWriter>(sp =>
            {
                return sp.GetRequiredService<OPUserContext>();
            });
            serviceCollection.TryAddSingleton<IUserContextReader, UserContextReader>();
            serviceCollection.TryAddSingleton<OfficeContext>();
            serviceCollection.TryAddSingleton<IOfficeContextReader, OfficeContextReader>();
            serviceCollection.TryAddSingleton<OfficeService>();//global caching work.   
            // AppConfig.LocalRibbonFonts is read when the service is first resolved and passed as
            // a fixed constructor value.
            serviceCollection.TryAddSingleton<IFontService>(sp => new FontService(
                sp.GetRequiredService<ILogger<FontService>>(),
                sp.GetRequiredService<IDirectoryService>(),
                sp.GetRequiredService<IApiService>(),
                AppConfig.LocalRibbonFonts));
            serviceCollection.TryAddSingleton<IApiService, ApiService>();
            serviceCollection.TryAddSingleton<UserService>();
            serviceCollection.TryAddSingleton<ClientSyncService>();//global caching work.
            serviceCollection.TryAddSingleton<ITaskManagement, TaskManagement>();
            serviceCollection.TryAddSingleton<IPluginInfoService, PluginInfoService>();
            serviceCollection.TryAddSingleton<AppConfigHttpClient>();//global caching work.{ appConfig = templates }
            serviceCollection.TryAddSingleton<UpdateRuleService>();
            serviceCollection.TryAddSingleton<UpdateService>();
            serviceCollection.TryAddSingleton<IProcessService, ProcessService>();
            serviceCollection.TryAddSingleton<IFPSService, FPSService>();
            serviceCollection.TryAddSingleton<IScreenAdapterService, ScreenAdapterService>();
            serviceCollection.TryAddSingleton<IWebView2RuntimeService>(sp => new WebView2RuntimeService(AppConfig.AssemblyDirectoryPath, sp.GetRequiredService<IProcessService>()));
            serviceCollection.AddSingleton<IWebView2Factory, WebView2Factory>();
            serviceCollection.TryAddSingleton<IFormFactory, FormFactory>();
            // graphic services
            serviceCollection.TryAddSingleton<PDFService>();
            serviceCollection.TryAddSingleton<Functions>();
            //port
            serviceCollection.AddSingleton(sp => new Lazy<IWebView2HostObject>(() => sp.GetRequiredService<Functions>()));//特殊对应的key
            // Unlike the other registrations, this instance is built immediately, so it captures
            // the SynchronizationContext of the thread calling AddCommonServices; on a thread
            // without one, a new WindowsFormsSynchronizationContext is created there, and services
            // posting through it target that thread.
            serviceCollection.TryAddSingleton<SynchronizationContextService>(new SynchronizationContextService(SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext()));
            serviceCollection.TryAddSingleton<PreviewConvertedFileService>();
            serviceCollection.TryAddSingleton<IM365ActivityService, M365ActivityService>();
            serviceCollection.TryAddSingleton<ImgService>();
            // Needs ITelemetryLogger from AddApplicationInsightsLogging, and takes
            // AppConfig.EnableVersionNotification as a plain constructor value read on first
            // resolution.
            serviceCollection.TryAddSingleton<NotificationService>(sp => new NotificationService(
                sp.GetRequiredService<IPluginInfoService>(),
                sp.GetRequiredService<IUserContextReader>(),
                sp.GetRequiredService<IFormFactory>(),
                sp.GetRequiredService<OfficeService>(),
                sp.GetRequiredService<IAppInfo>(),
                sp.GetRequiredService<IM365ActivityService>(),
                sp.GetRequiredService<SynchronizationContextService>(),
                sp.GetRequiredService<ITelemetryLogger>(),
                sp.GetRequiredService<ILogger<NotificationService>>(),
                AppConfig.EnableVersionNotification));
            // Resolving this service throws unless the host registers IApplicationService, which
            // this method does not add; its logger category is the interface type rather than the
            // concrete class.
            serviceCollection.TryAddSingleton<ISiteInMessageService>(sp => new SiteInMessageService(
                sp.GetRequiredService<ILogger<ISiteInMessageService>>(),
                sp.GetRequiredService<IApiService>(),
                sp.GetRequiredService<IApplicationService>(),
                sp.GetRequiredService<SynchronizationContextService>(),
                sp.GetRequiredService<IPluginInfoService>(),
                sp.GetRequiredService<IFormFactory>(),
                sp.GetRequiredService<UserService>(),
                sp.GetRequiredService<IUserContextReader>(),
                sp.GetRequiredService<DeviceContextReader>(),
                AppConfig.SiteInMessageTimerInterval));
            serviceCollection.TryAddSingleton<ContextMenuService>(sp => new ContextMenuService(
                sp.GetRequiredService<ILogger<ContextMenuService>>(),
                sp.GetRequiredService<ITelemetryLogger>(),
                sp.GetRequiredService<IApplicationService>(),
                sp.GetRequiredService<ClientSyncService>(),
                sp.GetRequiredService<SynchronizationContextService>(),
                sp.GetRequiredService<IAppInfo>(),
                sp.GetRequiredService<IFormFactory>()));
            serviceCollection.AddSingleton<IOfficeInactiveRuleService, OfficeInactiveRuleService>();
            serviceCollection.TryAddSingleton<ExperimentManagement>(sp =>
            {
                // On first resolution the user directory is created if absent and the experiment
                // cache goes to a file named experiment inside it; the two trailing integers are
                // passed through unchanged.
                var cacheDirectory = sp.GetRequiredService<IDirectoryService>().CreateUserDirectoryIfNotExist();
                var expCacheOnlyFile = Path.Combine(cacheDirectory, "experiment");
                return new ExperimentManagement(
                    sp.GetRequiredService<IApiService>(),
                    sp.GetRequiredService<ILogger<ExperimentManagement>>(), 
                    sp.GetRequiredService<IExperimentContextWriter>(), 
                    expCacheOnlyFile,
                    5000, 1000);
            });

            return serviceCollection;
        }

        /// <summary>
        /// The settings argument reaches only OperationTelemetryProcessor; the connection string
        /// reaches only the worker-service options below.
        /// </summary>
        public static IServiceCollection AddApplicationInsightsLogging(this IServiceCollection serviceCollection , string connectionString, OperationTelemetrySampleSettings settings)
        {
            serviceCollection
                .Configure<TelemetryConfiguration>(config =>
                {
                    // Each processor wraps the next, so an item passes FilterTelemetryProcessor,
                    // then ExceptionTelemetryProcessor, then OperationTelemetryProcessor before
                    // the sink, and any of them drops it by not calling next; Build commits the
                    // chain to this configuration.
                    var builder = config.TelemetryProcessorChainBuilder;
                    builder.Use((next) => new FilterTelemetryProcessor(next)); // 参考 https://docs.microsoft.com/en-us/azure/azure-monitor/app/nlog
                    builder.Use((next) => new ExceptionTelemetryProcessor(next));
                    builder.Use((next) => new OperationTelemetryProcessor(next, settings)); // https://docs.microsoft.com/en-us/azure/azure-monitor/app/api-filtering-sampling#configure-sampling-plugin
                    builder.Build();
                })
                .AddLogging(builder =>
                {
                    // An empty category prefix matches every category, so only Information and
                    // higher reach Application Insights through this provider; Debug entries, for
                    // example, are dropped there but still reach the NLog file.
                    builder.AddFilter<ApplicationInsightsLoggerProvider>(string.Empty, LogLevel.Information);
                })
                .AddLogging(builder =>
                {
                    // {1} filter nlog
                    var nlogConfig = new NLog.Config.LoggingConfiguration();
                    var tempPath = Path.GetTempPath();
                    // Writes opnlog in the temp folder; past 4718592 bytes the file is archived
                    // with rolling numbering, and MaxArchiveFiles = 1 keeps a single archive, so
                    // disk use stays at the live file plus one old one.
                    var fileTarget = new NLog.Targets.FileTarget("fileTarget")
                    {
                        FileName = Path.Combine(tempPath, "opnlog"),
                        Layout = "${longdate} ${level} ${message}",
                        ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.Rolling,
                        MaxArchiveFiles = 1,
                        ArchiveAboveSize = 4718592
                    };
                    nlogConfig.AddTarget(fileTarget);

                    // Matches System.Net.Http loggers, ignores every event through the always-true
                    // condition, and is Final so those events skip the catch-all rule; it has to
                    // be added before that rule, or HTTP client logging would reach the file.
                    var httpRule = new NLog.Config.LoggingRule("System.Net.Http.*", NLog.LogLevel.Trace, fileTarget) { Final = true };
                    httpRule.Filters.Add(new NLog.Filters.ConditionBasedFilter { Condition = "true", Action = NLog.Filters.FilterResult.Ignore });
                    var rule = new NLog.Config.LoggingRule("*", NLog.LogLevel.Trace, fileTarget);
                    nlogConfig.LoggingRules.Add(httpRule);
                    nlogConfig.LoggingRules.Add(rule);
                    builder.AddNLog(nlogConfig);
                })
                .AddApplicationInsightsTelemetryWorkerService(
                (x) =>
                {
                    x.ConnectionString = connectionString;
                    // With adaptive sampling off, the SDK does not drop items on its own; which
                    // items are kept is left to the processor chain configured above.
                    x.EnableAdaptiveSampling = false;
                })
                .RemoveAll(typeof(ITelemetryModule))
                .AddSingleton<ITelemetryChannel, ServerTelemetryChannel>();
            // RemoveAll above discards every ITelemetryModule registered so far, including those
            // from the worker-service call, and ServerTelemetryChannel is registered last, so a
            // single ITelemetryChannel resolves to it; TryAdd here ensures DeviceContextReader
            // exists even without AddCommonServices, without duplicating it.
            serviceCollection.TryAddSingleton<DeviceContextReader>();
            // AddSingleton lets this initializer join any others, and each initializer is applied
            // to every telemetry item.
            serviceCollection.AddSingleton<ITelemetryInitializer, TelemetryInitializer>();
            serviceCollection.AddSingleton<ITelemetryLogger, SelvaLin.Client.Common.Utils.ApplicationInsightsLogger>();
            return serviceCollection;
        }
    }
}
