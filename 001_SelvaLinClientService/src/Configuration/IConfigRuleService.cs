using System.Xml.Serialization;

namespace SelvaLin.Client.Service.Configuration
{
    /// <summary>
    /// Trackers will use flight service to achieve remote debugger manage.
    /// </summary>
    public interface IConfigRuleService
    {
        /// <summary>
        /// Use configure model in flight service.
        /// </summary>
        /// <param name="config">Configure model.</param>
        /// <returns>Return true is on flight.</returns>
        bool Execute(object config);

        /// <summary>
        /// Use configure raw data to do flight.
        /// </summary>
        /// <param name="encrypted">Encrypted configure raw data.</param>
        /// <param name="output">Result string.</param>
        /// <returns>Return true if on flight.</returns>
        bool TryExecute(string encrypted, out string output);
    }
}
