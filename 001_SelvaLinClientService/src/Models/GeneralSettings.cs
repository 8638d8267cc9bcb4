namespace SelvaLin.Client.Service.Models
{
    /// <summary>
    /// Represents general setting configurations for the settings provider.
    /// </summary>
    public class GeneralSettings
    {
        /// <summary>
        /// Get or set version.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Get or set channel.
        /// </summary>
        public string Channel { get; set; }
    }
}
