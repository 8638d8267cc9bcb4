using System.Collections.Generic;

namespace SelvaLin.Client.Common.Models.Options
{
    /// <summary>
    /// Silent update settings from app config, read by the update timer and the update rules.
    /// </summary>
    public class AutoUpdateOptions : IBaseOption
    {
        /// <summary>
        /// Version offered, e.g. "2.1.0.0".
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Absolute link to the installer.
        /// </summary>
        public string DownloadLink { get; set; }

        /// <summary>
        /// A mandatory update is installed even while an Office add-in reports that it is busy.
        /// </summary>
        public bool Mandatory { get; set; }

        /// <summary>
        /// Device unique ids that always get the update.
        /// </summary>
        public List<string> DeviceIds { get; set; } = new List<string>();

        /// <summary>
        /// Device buckets that get the update, "from,to" with from inclusive and to exclusive, e.g.
        /// "0,50"; empty means every device.
        /// </summary>
        public string FlightRange { get; set; }

        /// <summary>
        /// Local time of day in which the update may run, "HH:mm,HH:mm", e.g. "22:00,06:00"; empty
        /// means any time.
        /// </summary>
        public string TimeRange { get; set; }

        public double UpdateFrequencyMinuteLimit { get; set; }

        public int UpdateTimesLimitInOneFrequency { get; set; }

        public double FirstCheckUpdateMinute { get; set; } = 10;

        public double CheckUpdatePeriodlMinute { get; set; } = 240;

        public double CheckWorkStatusPeriodMinute { get; set; }

        /// <summary>
        /// An add-in heartbeat younger than this counts as Office being busy.
        /// </summary>
        public double BusyStatusTimeoutMinute { get; set; }

        /// <inheritdoc/>
        public string FileName => "AutoUpdateOptions.json";
    }
}
