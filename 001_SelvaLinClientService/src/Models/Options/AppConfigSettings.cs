using SelvaLin.Client.Common.Models.Options;
using SelvaLin.Client.Service.Models;

namespace SelvaLin.Client.Service.Models.Options
{
    /// <summary>
    /// Represents an application configurations settings for the settings provider.
    /// </summary>
    public class AppConfigSettings : IBaseOption
    {
        /// <summary>
        /// Application name.
        /// </summary>
        public string ApplicationName { get; set; }

        /// <summary>
        /// Refresh internval in minutes to get configurations from remote site.
        /// </summary>
        public int RefreshIntervalInMinutes { get; set; } = 60;

        /// <summary>
        /// General settings.
        /// </summary>
        public GeneralSettings GeneralSettings { get; set; }

        /// <inheritdoc/>
        public string FileName => string.Empty;
    }
}
