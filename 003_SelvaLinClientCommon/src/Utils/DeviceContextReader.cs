using System;
using System.Linq;
using Microsoft.Win32;

namespace SelvaLin.Client.Common.Utils
{
    /// <summary>
    /// Reads identifiers of this machine and of its Office install from the Windows registry. Off
    /// Windows, or when a value is missing, a reader answers an empty string.
    /// </summary>
    public class DeviceContextReader
    {
        private const string ClickToRunConfiguration = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";

        /// <summary>
        /// The machine GUID Windows writes at setup; the same for every user and process.
        /// </summary>
        public virtual string GetDeviceUniqueId()
        {
            return ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
        }

        /// <summary>
        /// The id the backend knows this device by; the same machine GUID.
        /// </summary>
        public string GetDeviceId()
        {
            return GetDeviceUniqueId();
        }

        public string GetOSBuildId()
        {
            var build = ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild");
            var revision = ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
            return string.IsNullOrEmpty(revision) ? build : build + "." + revision;
        }

        public string GetSQMMachineId()
        {
            return ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\SQMClient", "MachineId");
        }

        public string GetOfficeMachineId()
        {
            return ReadValue(RegistryHive.CurrentUser, @"Software\Microsoft\Office\Common\ClientTelemetry", "MachineId");
        }

        public virtual string GetOfficeReleaseIds()
        {
            return ReadValue(RegistryHive.LocalMachine, ClickToRunConfiguration, "ProductReleaseIds");
        }

        public string GetOfficeClientVersion()
        {
            return ReadValue(RegistryHive.LocalMachine, ClickToRunConfiguration, "ClientVersionToReport");
        }

        public string OfficeProductReleaseIDsVersion()
        {
            return ReadValue(RegistryHive.LocalMachine, ClickToRunConfiguration, "VersionToReport");
        }

        /// <summary>
        /// SHA-256 of the hardware configuration id, so the raw id never leaves the machine.
        /// </summary>
        public string GetHashOfWICUUID()
        {
            var uuid = ReadValue(RegistryHive.LocalMachine, @"SYSTEM\HardwareConfig", "LastConfig");
            return string.IsNullOrEmpty(uuid) ? string.Empty : HashHelper.GetSHA256HashString(uuid.Trim('{', '}').ToLowerInvariant());
        }

        /// <summary>
        /// The first licence Office's licensing holds for this user: its SKU as the category and
        /// its value as the status; both empty when Office holds none.
        /// </summary>
        public (string, string) GetM365LicensingInfo()
        {
            try
            {
                using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                using (var key = hkcu.OpenSubKey(@"Software\Microsoft\Office\16.0\Common\Licensing\LicensingNext"))
                {
                    var name = key?.GetValueNames().FirstOrDefault(n => !string.IsNullOrEmpty(n));
                    return name == null ? (string.Empty, string.Empty) : (name, Convert.ToString(key.GetValue(name)));
                }
            }
            catch
            {
                return (string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// A Microsoft 365 install of Office that holds no licence.
        /// </summary>
        public bool IsUnlicensedM365()
        {
            var (category, status) = GetM365LicensingInfo();
            return GetOfficeReleaseIds().IndexOf("O365", StringComparison.OrdinalIgnoreCase) >= 0
                && string.IsNullOrWhiteSpace(category)
                && string.IsNullOrWhiteSpace(status);
        }

        private static string ReadValue(RegistryHive hive, string path, string name)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(path))
                {
                    return Convert.ToString(key?.GetValue(name)) ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
