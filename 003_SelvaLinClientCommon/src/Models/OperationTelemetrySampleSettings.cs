using System.Collections.Generic;
using SelvaLin.Client.Common.Models.Options;

namespace SelvaLin.Client.Common.Models
{
    /// <summary>
    /// Sampling of telemetry by operation: the percentage of operations kept, per telemetry name.
    /// </summary>
    public class OperationTelemetrySampleSettings : IBaseOption
    {
        /// <summary>
        /// Telemetry name (event, dependency or request name) to the percentage, 0 to 100, of
        /// operations kept. A name not listed is always kept.
        /// </summary>
        public Dictionary<string, double> SamplingPercentages { get; set; } = new Dictionary<string, double>();

        /// <inheritdoc/>
        public string FileName => "OperationTelemetrySampleSettings.json";
    }
}
