using System.Xml.Serialization;

namespace SelvaLin.Client.Service.Configuration
{
    /// <summary>
    /// Use Event to broadcast configure change.
    /// </summary>
    /// <param name="key">Configure key name, can be listened by any registered class.</param>
    public delegate void ConfigChangeHandler(string key);

    /// <summary>
    /// Central control configuration stored in memory.
    /// </summary>
    public interface IConfigManager
    {
        /// <summary>
        /// Configure change event.
        /// </summary>
        event ConfigChangeHandler ConfigChanged;

        /// <summary>
        /// Get configrution from memory.
        /// </summary>
        /// <typeparam name="T">Configure type, each Tracker will have a configuration class.</typeparam>
        /// <returns>Configuration object.</returns>
        T GetConfig<T>() where T : new();

        /// <summary>
        /// Get raw data of a XmlElement.
        /// For DefaultConfig, Key will be 'Default', ParticipatingTracker will be 'Tracker'.
        /// </summary>
        /// <param name="key">Configuration name used as raw data saving key.</param>
        /// <returns>Configuration raw data.</returns>
        string GetRawConfig(string key);

        /// <summary>
        /// Get configration version.
        /// </summary>
        /// <param name="key">Configuration key used as version saving key.</param>
        /// <returns>Configuration version. E.g. 20201210.10</returns>
        string GetVersion(string key);

        /// <summary>
        /// Add or update configuration and raw config record.
        /// </summary>
        /// <typeparam name="T">Configuration type.</typeparam>
        /// <param name="config">Configure model.</param>
        /// <param name="rawData">Xml configure raw data.</param>
        /// <param name="path">Child xml element path.</param>
        void AddOrUpdate<T>(T config, string rawData, string path) where T : class;

        /// <summary>
        /// Add or update raw string data.
        /// </summary>
        /// <param name="key">Configuration key, e.g. ParticipatingTracker, DefaultProgram, SelvaLin.</param>
        /// <param name="rawData">Raw data.</param>
        /// <param name="path">Child xml element path of config file.</param>
        void AddOrUpdateRaw(string key, string rawData, string path);

        /// <summary>
        /// Add or update configuration version.
        /// </summary>
        /// <param name="key">Configuration key, e.g. ParticipatingTracker, DefaultProgram, SelvaLin.</param>
        /// <param name="version">Configuration version.</param>
        void AddOrUpdateVersion(string key, string version);
    }
}
