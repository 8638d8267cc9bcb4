using SelvaLin.Client.Common.Models.Options;

namespace SelvaLin.Client.Service.Models.Options
{
    /// <summary>
    /// Represents right click configurations settings for the settings provider.
    /// </summary>
    public class RightClickConfigSettings : IBaseOption
    {
        /// <summary>
        /// Indicates whether the right click is disabled.
        /// </summary>
        public bool RightClickDisabled { get; set; }

        /// <inheritdoc/>
        public string FileName => Constants.RightClickDisabledFileName;
    }
}
