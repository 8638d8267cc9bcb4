using Microsoft.Win32;

namespace SelvaLin.Client.Common.Utils
{
    /// <summary>
    /// Reads identifiers of this machine from the Windows registry. Off Windows the registry is
    /// not there and the readers throw; callers fall back to an empty value.
    /// </summary>
    public class DeviceContextReader
    {
        /// <summary>
        /// The machine GUID Windows writes at setup; the same for every user and process.
        /// </summary>
        public virtual string GetDeviceUniqueId()
        {
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                return (string)key.GetValue("MachineGuid");
            }
        }
    }
}
