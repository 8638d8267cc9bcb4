/*
 * Periodically pulls encrypted configuration for every registered IBaseOption singleton from the
 * app-config client and hands each result to the config manager. Start runs one refresh at once on
 * the thread pool and then enables a repeating timer, and every refresh goes through OnAutoRefresh
 * under a named mutex. OnAutoRefresh builds the request with GenerateAppConfigRequest, then
 * decrypts, optionally downloads, versions and stores each returned value. An update to
 * AppConfigSettings itself changes the timer interval for later ticks. Dispose releases the timer
 * and the mutex.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Options;
using SelvaLin.Client.Common.Models.Requests;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Configuration;
using SelvaLin.Client.Service.Extensions;
using SelvaLin.Client.Service.Models.Options;
using SelvaLin.Client.Service.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace SelvaLin.Client.Service.Services
{
    /// <summary>  
    /// Auto update the App config form appConfig API.
    /// </summary>  
    public class AppConfigAutoRefreshService : IDisposable
    {
        private readonly AppConfigSettings _appConfigSettings;
        private readonly AppConfigHttpClient _client;
        private readonly IConfigManager _configManager;
        private readonly DeviceContextReader _deviceContextReader;
        private readonly ITelemetryLogger _telemetryLogger;
        private readonly ILogger<AppConfigAutoRefreshService> _logger;
        private readonly string _deviceId;
        /// <summary>
        /// Named system mutex; it stays null if it could be neither opened nor created, and then
        /// every refresh returns at once.
        /// </summary>
        private Mutex? _configLock;
        /// <summary>
        /// Created in Start and also read by OnAutoRefresh to change its interval, so refreshes
        /// expect Start to have run.
        /// </summary>
        private System.Timers.Timer? _timer;
        private bool _disposed;

        public AppConfigAutoRefreshService(
            IConfigManager configManager,
            AppConfigSettings appConfigSettings,
            AppConfigHttpClient client,
            DeviceContextReader deviceContextReader,
            ITelemetryLogger telemetryLogger,
            ILogger<AppConfigAutoRefreshService> logger)
        {
            _configManager = configManager;
            _appConfigSettings = appConfigSettings;
            _client = client;
            _deviceContextReader = deviceContextReader;
            _telemetryLogger = telemetryLogger;
            _logger = logger;

            try
            {
                // A failing device lookup leaves an empty id instead of failing construction.
                _deviceId = _deviceContextReader.GetDeviceUniqueId();
            }
            catch
            {
                _deviceId = string.Empty;
            }

            try
            {
                // Try to open existing mutex.
                if (!Mutex.TryOpenExisting("IxraDex-AppConfigMutex", out _configLock))
                {
                    _configLock = new Mutex(false, "IxraDex-AppConfigMutex");
                    _logger.LogInformation("[AppConfigAutoRefreshService:Ctor] New config lock.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[AppConfigAutoRefreshService:Ctor] Exception caught while trying to open mutex.");
            }

            _disposed = false;
        }

        public void Start()
        {
            _logger.LogInformation("[AppConfigAutoRefreshService:Start] AppConfigAutoRefreshService is running, new app config refresh timer starts.");
            _telemetryLogger.LogEvent("OP_BackendService_AutoRefreshConfig_Start", null);

            // RefreshIntervalInMinutes converts to timer milliseconds, e.g. 30 minutes gives
            // 1,800,000.
            _timer = new System.Timers.Timer(TimeSpan.FromMinutes(_appConfigSettings.RefreshIntervalInMinutes).TotalMilliseconds);
            _timer.Elapsed += OnAutoRefresh;
            _timer.AutoReset = true;

            // The first refresh runs immediately instead of after a full interval; the timer is
            // enabled only after it returns, so the first timed tick comes one interval later.
            Task.Run(() =>
            {
                OnAutoRefresh(null, null);
                // using time interval in appsettings to do refresh
                _timer.Enabled = true;
            });
        }

        /// <summary>
        /// The parameters exist to match the Timer.Elapsed signature; Start calls this method
        /// directly with nulls.
        /// </summary>
        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Needed for EntTimers")]
        private void OnAutoRefresh(object? sender, ElapsedEventArgs e)
        {
            if (_configLock is null)
            {
                return;
            }

            try
            {
                // Waits until the named mutex is free, so overlapping timer ticks and other
                // holders of the same name take turns.
                _configLock.WaitOne();
                _logger.LogInformation("[AppConfigAutoRefreshService:OnAutoRefresh] Executing OnAutoRefresh");
                var timer = System.Diagnostics.Stopwatch.StartNew();
                // Each IBaseOption singleton in the shared provider becomes one config to request,
                // keyed by its type name.
                var options = CommonExtension.GetSingletons<IBaseOption>(CommonExtension.ServiceProvider).ToList();
                var request = GenerateAppConfigRequest(options);
                // Blocks on the async call; a failure here reaches the outer catch, which logs the
                // Fail event instead of Complete.
                var res = _client.GetAllAsync(request).Result;

                if (options == null || options.Count == 0)
                {
                    return;
                }

                foreach (var item in options)
                {
                    try
                    {
                        var type = item.GetType();
                        // A fresh instance of the option's type receives the downloaded values, so
                        // the registered singleton is not populated here.
                        dynamic instance = Activator.CreateInstance(type);
                        // Response values are keyed as ApplicationName:TypeName, the same form
                        // GenerateAppConfigRequest uses for the request keys.
                        var fullKey = GetFullKey(type.Name);
                        if (res.TryGetValue(fullKey, out var v) && !string.IsNullOrEmpty(v))
                        {
                            // Values arrive encrypted; an empty decryption result skips this
                            // option, while v keeps the encrypted form for storage.
                            var data = AesHelper.DecryptData(v, AesKey.GetKey);
                            if (string.IsNullOrEmpty(data))
                            {
                                continue;
                            }

                            // update App config settings and timer interval.
                            if (item is AppConfigSettings)
                            {
                                // AppConfigSettings is updated in place on the injected instance,
                                // and the new interval applies from the timer's next period; this
                                // option is not passed to the config manager.
                                JsonConvert.PopulateObject(data, _appConfigSettings);
                                _timer.Interval = TimeSpan.FromMinutes(_appConfigSettings.RefreshIntervalInMinutes).TotalMilliseconds;
                                continue;
                            }

                            if (item is not null)
                            {
                                if (IsFileConfig(data))
                                {
                                    data = _client.DownloadAndVerifyAsync(data).Result;
                                    v = AesHelper.EncryptData(data, AesKey.GetKey);
                                }

                                // add version to v
                                var versionKey = GetVersionKey(fullKey);

                                // When the response carries ApplicationName:TypeName:version, the
                                // stored value becomes "version:<version>" and the encrypted value
                                // on two lines, e.g. "version:3\n<v>", and the version is recorded
                                // so the next request can report it.
                                if (res.TryGetValue(versionKey, out var version))
                                {
                                    var info = new List<string>()
                                    {
                                        "version:" + version,
                                        v,
                                    };
                                    v = string.Join("\n", info);

                                    _configManager.AddOrUpdateVersion(type.Name, version);
                                }

                                // Raw options store the decrypted text as is, without JSON parsing
                                // and without the encrypted, versioned form.
                                if (item is IRawOption)
                                {
                                    _configManager.AddOrUpdateRaw(type.Name, data, Path.Combine(CommonExtension.GetCommonHighPrivilegeConfigPath(), item.FileName));
                                    continue;
                                }

                                // Replace makes collection and object properties take the
                                // downloaded values instead of merging into the defaults created
                                // by the constructor.
                                JsonConvert.PopulateObject(data, instance, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
                                _configManager.AddOrUpdate(instance, v, Path.Combine(CommonExtension.GetCommonHighPrivilegeConfigPath(), item.FileName));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing option is logged and skipped so the loop still handles the
                        // rest.
                        _logger.LogWarning(ex, "[AppConfigAutoRefreshService:OnAutoRefresh] Inner exception caught.");
                    }
                }

                // Duration covers the request, any downloads and storage for all options.
                _telemetryLogger.LogEvent("OP_BackendService_AutoRefreshConfig_Complete", new Dictionary<string, string> { { "Duration", timer.ElapsedMilliseconds.ToString() } });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[AppConfigAutoRefreshService:OnAutoRefresh] Exception caught.");
                _telemetryLogger.LogEvent("OP_BackendService_AutoRefreshConfig_Fail", new Dictionary<string, string> { { "Exception", ex.Message } });
            }
            finally
            {
                _configLock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Builds one request for all options: keys mirror GetFullKey, FlightInfo carries the
        /// device bucket, and Metadata maps "%Prop%" to each GeneralSettings property value plus
        /// every known version under ApplicationName:TypeName:version.
        /// </summary>
        private AppConfigRequest GenerateAppConfigRequest(List<IBaseOption> options)
        {
            var keys = options
                .Select(x => GetFullKey(x.GetType().Name))
                .ToList();

            // The device id hash becomes a bucket through its absolute value modulo 100, e.g. a
            // hash of -1234 gives 1234 % 100 = 34.
            var flightInfo = new Dictionary<string, int>()
            {
                { "DeviceIdModValue", Math.Abs(FlightHelper.GetHashFromString(_deviceId)) % 100 },
            };

            // Property names are wrapped in percent signs as placeholders, e.g. a Region property
            // becomes the key "%Region%".
            var metadata = _appConfigSettings
                .GeneralSettings
                .GetType()
                .GetProperties()
                .ToDictionary(
            x => "%" + x.Name + "%",
            x => x.GetValue(_appConfigSettings.GeneralSettings, null));

            options.ForEach(x =>
            {
                var className = x.GetType().Name;

                var version = _configManager.GetVersion(className);
                if (!string.IsNullOrEmpty(version))
                {
                    // TryAdd keeps the first entry when a key repeats, such as two options with
                    // the same type name.
                    metadata.TryAdd(GetFullKey(GetVersionKey(className)), version);
                }
            });

            var request = new AppConfigRequest
            {
                RequestKeys = keys,
                Pattern = GetPattern(),
                FlightInfo = flightInfo,
                Metadata = metadata,
                Encrypt = true,
                EncryptVersion = "v3",
            };

            return request;
        }

        /// <summary>
        /// Joins each GeneralSettings property as {Name} with underscores, then replaces each name
        /// with its value; e.g. Region=eu and Channel=beta yield "{eu}_{beta}", braces kept.
        /// </summary>
        private string GetPattern()
        {
            var pattern = string
                .Join(
                "_",
                _appConfigSettings
                    .GeneralSettings
                    .GetType()
                    .GetProperties()
                    .Select(x => "{" + x.Name + "}"));

            if (!string.IsNullOrEmpty(pattern))
            {
                foreach (var item in _appConfigSettings.GeneralSettings.GetType().GetProperties())
                {
                    var value = item.GetValue(_appConfigSettings.GeneralSettings, null)!.ToString();
                    pattern = pattern!.Replace(item.Name, value);
                }
            }

            return pattern;
        }

        /// <summary>
        /// E.g. ApplicationName "App" and key "Foo" give "App:Foo".
        /// </summary>
        private string GetFullKey(string key)
        {
            return $"{_appConfigSettings.ApplicationName}:{key}";
        }

        /// <summary>
        /// Appends ":version", so GetFullKey(GetVersionKey("Foo")) and
        /// GetVersionKey(GetFullKey("Foo")) both give "App:Foo:version", matching the request
        /// metadata and the response lookup.
        /// </summary>
        private static string GetVersionKey(string key)
        {
            return key + ":version";
        }

        private static bool IsFileConfig(string data)
        {
            return data.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls no-ops, and the fields are nulled after
        /// disposal.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _timer?.Dispose();
                _timer = null;

                _configLock?.Dispose();
                _configLock = null;
                _disposed = true;
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
