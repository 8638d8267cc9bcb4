/*
 * Supplies the client's name, version, release channel and platform strings through IAppInfo, and
 * leaves the endpoints, client type and running version to subclasses. Version and channel are
 * read on first use from the MSSelvaLin uninstall entry in the 64-bit registry view and cached in
 * private fields. When the registry gives nothing, AppVersion falls back to RunningVersion and
 * then to a fixed version string, and ReleaseChannel falls back to a fixed channel.
 */
using System;
using Microsoft.Win32;
using SelvaLin.Client.Common.Models.Enums;

namespace SelvaLin.Client.Common.Models
{
    /// <summary>
    /// Exposes version, channel and platform values. The registry values are read from the 64-bit
    /// view under the MSSelvaLin uninstall entry.
    /// </summary>
    public abstract class AppInfo : IAppInfo
    {
        protected AppInfo()
        {
        }

        /// <summary>
        /// Format "G" gives the enum member's name, or its number when the value has no named
        /// member.
        /// </summary>
        public string AppName => this.ClientType.ToString("G");

        public string AppVersion
        {
            get
            {
                try
                {
                    // The registry is read only while the cache is blank, so one good read is
                    // kept; a blank read is retried on every get unless RunningVersion fills the
                    // cache below.
                    if (string.IsNullOrWhiteSpace(appVersion))
                    {
                        GetLastInstalledVersionFromRegistry();
                    }

                    if (string.IsNullOrWhiteSpace(appVersion))
                    {
                        // Copying RunningVersion into the cache means later gets skip the registry
                        // entirely.
                        appVersion = RunningVersion;
                    }

                    if (string.IsNullOrWhiteSpace(appVersion))
                    {
                        return "2.0.0.0";
                    }

                    return appVersion;
                }
                catch
                {
                    // Any exception from the registry read or from a subclass's RunningVersion
                    // getter yields the same fixed default as the all-blank case.
                    return "2.0.0.0";
                }
            }
        }

        /// <summary>
        /// Process bitness, unlike OSPlatform below: a 32-bit process on 64-bit Windows reports X86
        /// here and X64 there.
        /// </summary>
        public string AppPlatform { get; } = Environment.Is64BitProcess ? "X64" : "X86";

        public virtual ClientType ClientType { get; }

        public virtual string CommonQuestionsUrl { get; }

        public string DistributionVersion { get; } = "China";

        public virtual string PageEndpoint { get; }

        public string OSPlatform { get; } = Environment.Is64BitOperatingSystem ? "X64" : "X86";

        public string ReleaseChannel
        {
            get
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(releaseChannel))
                    {
                        GetReleaseChannelFromRegistry();
                    }

                    if (string.IsNullOrWhiteSpace(releaseChannel))
                    {
                        return "OPCN";
                    }

                    return releaseChannel;
                }
                catch
                {
                    return "OPCN";
                }
            }
        }

        public virtual string RunningVersion { get; }

        public virtual string ServerEndpoint { get; }

        public virtual string WebPageEndpoint { get; }

        private string appVersion;

        private string releaseChannel;

        /// <summary>
        /// The cache is cleared first, so a failed read leaves it empty rather than stale. If the
        /// uninstall key is missing, OpenSubKey returns null and the GetValue call throws; a value
        /// that is not a string fails the cast. Both are swallowed, and a missing value gives null.
        /// </summary>
        public string GetLastInstalledVersionFromRegistry()
        {
            this.appVersion = string.Empty;

            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MSSelvaLin"))
                    {
                        this.appVersion = (string)key.GetValue("DisplayVersion");
                    }
                }
            }
            catch
            {
            }

            return this.appVersion;
        }

        /// <summary>
        /// Same read as the version lookup, but for the ProductSource value, which ReleaseChannel
        /// returns as the channel.
        /// </summary>
        private string GetReleaseChannelFromRegistry()
        {
            this.releaseChannel = string.Empty;

            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MSSelvaLin"))
                    {
                        this.releaseChannel = (string)key.GetValue("ProductSource");
                    }
                }
            }
            catch
            {
            }

            return this.releaseChannel;
        }
    }
}
