/*
 * Holds the shared names the service uses as compile-time constants: config file names, a config
 * folder, application identity strings, a refresh interval and the names of two named mutexes.
 */
namespace SelvaLin.Client.Service.Models
{
    /// <summary>
    /// Application constants.
    /// </summary>
    public class Constants
    {
        // Files
        public const string RightClickDisabledFileName = "RightClickDisabled.json";
        public const string AntihackRulesFileName = "MSPCManagerAH.dat";
        public const string PreferencesFileName = "Preferences.json";
        public const string PrivacySettingFileName = "PrivacySetting.json";

        // Folders
        public const string CommonConfigFolderName = "Common";

        // Application
        public const string ApplicationName = "SelvaLin";
        public const string SampleConfigName = "IxraDex-SampleConfig";
        public const string PackageName = "Microsoft SelvaLin";

        // Timers
        public const int AutoRefershTimeInMinutes = 5;

        // Mutex
        public const string AppConfigMutexName = "IxraDex-AppConfigMutex";
        /// <summary>
        /// The Global\ prefix puts this named mutex in the Windows global kernel namespace, so it
        /// is visible across all sessions, unlike AppConfigMutexName, which has no prefix.
        /// </summary>
        public const string HeartBeatMutexName = "Global\\IxraDex-HeartBeatMutex";
    }
}
