/*
 * Keeps an in-memory cache of option objects, their raw file text and their version strings,
 * filled from files in the high-privilege config folder named by each registered IBaseOption
 * singleton. A named system mutex serializes these file reads and writes across processes. Load
 * runs once on a background task at construction and then every five minutes from the timer.
 * Readers use GetConfig, GetRawConfig and GetVersion, while the AddOrUpdate methods change memory
 * and then write the given path under the same lock. ConfigChanged reports each changed entry by
 * its key.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Options;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Extensions;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;

namespace SelvaLin.Client.Service.Configuration
{
    public class ConfigManager : IConfigManager, IDisposable
    {
        /// <summary>
        /// Keyed by the option's simple type name, so GetConfig&lt;T&gt; finds an entry only when
        /// typeof(T).Name matches the runtime type name Load or AddOrUpdate used.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _inMemoryConfigs;
        /// <summary>
        /// For encrypted options this holds the file text after the version line, still encrypted,
        /// not the decrypted JSON.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _rawConfigs;
        /// <summary>
        /// Holds the text after the colon of the first line as found, with no trimming, so
        /// "version: 2" is stored as " 2".
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _versionDict;

        private readonly ILogger<ConfigManager> _logger;
        /// <summary>
        /// Stays null if both opening and creating threw; Load and Save then do nothing at all.
        /// </summary>
        private Mutex _profileLock;
        private System.Timers.Timer _timer;
        private bool _disposed;

        /// <summary>
        /// Invoked on whichever thread ran Load or AddOrUpdate, which for timer reloads is a
        /// thread-pool thread.
        /// </summary>
        public event ConfigChangeHandler ConfigChanged;

        public ConfigManager(ILogger<ConfigManager> logger)
        {
            _inMemoryConfigs = new ConcurrentDictionary<string, object>();
            _rawConfigs = new ConcurrentDictionary<string, string>();
            _versionDict = new ConcurrentDictionary<string, string>();
            _logger = logger;

            try
            {
                // Opening an existing handle lets this process share a lock another process
                // already created; otherwise it is created unowned, so the first WaitOne acquires
                // it.
                if (!Mutex.TryOpenExisting("MSSelvaLin-AppConfigMutex", out _profileLock))
                {
                    _profileLock = new Mutex(false, "MSSelvaLin-AppConfigMutex");
                    _logger.LogInformation("[ConfigManager:Ctor] New config lock");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ConfigManager:Ctor] Exception caught while trying to open mutex");
            }

            // 5 minutes gives an interval of 300000 ms; AutoReset keeps it repeating.
            _timer = new System.Timers.Timer(TimeSpan.FromMinutes(5).TotalMilliseconds);
            _timer.Elapsed += Load;
            _timer.AutoReset = true;

            // The timer is enabled only after the first load finishes, so periodic reloads start
            // five minutes after that; GetConfig calls made earlier get defaults.
            System.Threading.Tasks.Task.Run(() =>
            {
                Load(null, null);
                _timer.Enabled = true;
            });
        }

        /// <summary>
        /// The default instance is not cached, so every call creates a new one until a load or
        /// AddOrUpdate fills the entry.
        /// </summary>
        public T GetConfig<T>() where T : new()
        {
            if (_inMemoryConfigs.TryGetValue(typeof(T).Name, out var config))
            {
                _logger.LogInformation("[ConfigManager:GetConfig<T>] Get config {name} from memory", typeof(T).Name);
                return (T)config;
            }

            _logger.LogInformation("[ConfigManager:GetConfig<T>] Config {name} does not exist in memory, get default", typeof(T).Name);
            return new T();
        }

        /// <summary>
        /// Returns null, never an empty string, for an empty key or a missing entry.
        /// </summary>
        public string GetRawConfig(string key)
        {
            if (string.IsNullOrEmpty(key)) { return null; }

            if (_rawConfigs.TryGetValue(key, out var rawData))
            {
                _logger.LogInformation("[ConfigManager:GetRawConfig] Get raw config by key {key}", key);
                return rawData;
            }

            _logger.LogInformation("[ConfigManager:GetRawConfig] Raw config key {key} does not exist, get default", key);

            return null;
        }

        public string GetVersion(string key)
        {
            if (string.IsNullOrEmpty(key)) { return null; }

            if (_versionDict.TryGetValue(key, out var version))
            {
                return version;
            }

            return null;
        }

        /// <summary>
        /// Memory changes whenever config is non-null, but the file write and ConfigChanged happen
        /// only for non-empty rawData, so a config with empty rawData updates memory without
        /// persisting or notifying.
        /// </summary>
        public void AddOrUpdate<T>(T config, string rawData, string path) where T : class
        {
            if (config != null)
            {
                _inMemoryConfigs.AddOrUpdate(typeof(T).Name, config, (key, oldValue) => config);
            }

            if (!string.IsNullOrEmpty(rawData))
            {
                // rawData is cached and written verbatim; the next Load rereads that file and
                // compares it with this cached text.
                _rawConfigs.AddOrUpdate(typeof(T).Name, rawData, (key, oldValue) => rawData);
                Save(path, rawData);
                ConfigChanged?.Invoke(typeof(T).Name);
            }
        }

        /// <summary>
        /// Raises no ConfigChanged and leaves the version map alone. For "version:3\n{...}" the
        /// cache gets "{...}" while the file gets both lines, which Load would strip again.
        /// </summary>
        public void AddOrUpdateRaw(string key, string rawData, string path)
        {
            if (string.IsNullOrEmpty(key)) { return; }

            if (!string.IsNullOrEmpty(rawData) && rawData.StartsWith("version", StringComparison.OrdinalIgnoreCase))
            {
                var rawDataSkipVersion = string.Join("\n", rawData.Split('\n').Skip(1));
                _rawConfigs.AddOrUpdate(key, rawDataSkipVersion, (currentKey, oldValue) => rawDataSkipVersion);
            }
            else
            {
                _rawConfigs.AddOrUpdate(key, rawData, (currentKey, oldValue) => rawData);
            }

            Save(path, rawData);
        }

        public void AddOrUpdateVersion(string key, string version)
        {
            if (string.IsNullOrEmpty(key)) { return; }

            _versionDict.AddOrUpdate(key, version, (currentKey, oldValue) => version);
        }

        /// <summary>
        /// Matches the ElapsedEventHandler shape so the timer can call it directly; the
        /// constructor's first run passes nulls.
        /// </summary>
        private void Load(object sender, ElapsedEventArgs e)
        {
            if (_profileLock != null)
            {
                try
                {
                    // An AbandonedMutexException from a holder that exited without releasing still
                    // grants ownership; it is logged and loading carries on.
                    _profileLock.WaitOne();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[ConfigManager:Load] Exception caught on profile lock");
                }

                try
                {
                    // Returning here still runs the finally block, so the mutex is released.
                    var configs = CommonExtension.ServiceProvider.GetSingletons<IBaseOption>().ToList();
                    if (configs == null || configs.Count == 0) { return; }

                    foreach (var config in configs)
                    {
                        var fileName = config.FileName;

                        if (string.IsNullOrEmpty(fileName))
                        {
                            continue;
                        }

                        // A missing file is skipped, leaving any cached value as it was.
                        var filePath = Path.Combine(CommonExtension.GetCommonHighPrivilegeConfigPath(), fileName);
                        if (File.Exists(filePath))
                        {
                            try
                            {
                                using (var sr = new StreamReader(filePath, Encoding.UTF8))
                                {
                                    var content = sr.ReadToEnd();
                                    var configName = config.GetType().Name;

                                    // Case-insensitive prefix check. "version:1.2" records "1.2";
                                    // "version:1:2" splits into three parts and records nothing,
                                    // yet the first line is dropped from content either way.
                                    if (content.StartsWith("version", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var lines = content.Split('\n');
                                        var versionParts = lines.First().Split(':');
                                        if (versionParts.Length == 2)
                                        {
                                            var versionStr = versionParts[1];
                                            _versionDict.AddOrUpdate(configName, versionStr, (key, oldValue) => versionStr);
                                        }
                                        content = string.Join("\n", lines.Skip(1));
                                    }

                                    // Raw options are cached as plain text and never decrypted.
                                    // The event fires only when the text differs.
                                    if (config is IRawOption)
                                    {
                                        // An unchanged text skips both the cache write and the
                                        // event, so a timer reload of an untouched file notifies
                                        // no one.
                                        if (_rawConfigs.TryGetValue(configName, out var existingValue)
                                            && existingValue.Equals(content, StringComparison.Ordinal))
                                        {
                                            continue;
                                        }

                                        _rawConfigs.AddOrUpdate(configName, content, (key, oldValue) => content);
                                        ConfigChanged?.Invoke(configName);
                                        continue;
                                    }

                                    // An empty decryption result skips the entry and keeps the
                                    // previous cached object.
                                    var data = AesHelper.DecryptData(content, AesKey.GetKey);
                                    if (string.IsNullOrEmpty(data))
                                    {
                                        continue;
                                    }

                                    // A fresh instance is filled rather than the registered
                                    // singleton, so the singleton keeps its own values; Replace
                                    // makes collections from the JSON replace default ones instead
                                    // of being appended to.
                                    var option = Activator.CreateInstance(config.GetType());
                                    JsonConvert.PopulateObject(data, option, new JsonSerializerSettings()
                                    {
                                        ObjectCreationHandling = ObjectCreationHandling.Replace
                                    });

                                    // Comparing serialized JSON, not file text, means a file that
                                    // decrypts to the same values raises no event.
                                    if (_inMemoryConfigs.TryGetValue(configName, out var currentValue))
                                    {
                                        var currentContent = JsonConvert.SerializeObject(currentValue, Formatting.Indented);
                                        var newContent = JsonConvert.SerializeObject(option, Formatting.Indented);

                                        if (currentContent.Equals(newContent, StringComparison.Ordinal))
                                        {
                                            continue;
                                        }
                                    }

                                    _inMemoryConfigs.AddOrUpdate(configName, option, (key, oldValue) => option);
                                    // The raw cache stores the encrypted text so GetRawConfig
                                    // returns the file content without its version line.
                                    _rawConfigs.AddOrUpdate(configName, content, (key, oldValue) => content);
                                    ConfigChanged?.Invoke(configName);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError(ex, "[ConfigManager:Load] Load {config} caught exception", config.GetType().Name);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[ConfigManager:Load] Exception caught");
                }
                finally
                {
                    // Releasing in finally covers the early return and any exception inside the
                    // loop.
                    _profileLock.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Uses the same mutex as Load, so a write does not interleave with a reload in this or
        /// another process; errors while waiting are swallowed.
        /// </summary>
        private void Save(string path, string value)
        {
            if (_profileLock != null)
            {
                try
                {
                    _profileLock.WaitOne();
                }
                catch { }

                try
                {
                    FileHelper.WriteAllText(path, value, Encoding.UTF8);
                    _logger.LogInformation("[ConfigManager:Save] Save config to {path}", path);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[ConfigManger:Save] Savine config caught exception, {path}", path);
                }
                finally
                {
                    _profileLock.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Disposes the timer to stop reloads and closes this process's handle on the named mutex;
        /// with the field null, later Save calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _timer?.Dispose();
                _timer = null;

                _profileLock?.Dispose();
                _profileLock = null;
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
