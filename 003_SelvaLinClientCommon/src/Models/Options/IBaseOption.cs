namespace SelvaLin.Client.Common.Models.Options
{
    /// <summary>
    /// An option delivered by the app-config service.
    /// </summary>
    public interface IBaseOption
    {
        /// <summary>
        /// File name under the common config folder; empty when the option is kept in memory only.
        /// </summary>
        string FileName { get; }
    }
}
