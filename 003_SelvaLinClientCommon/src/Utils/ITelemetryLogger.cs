using System.Collections.Generic;
using Microsoft.ApplicationInsights;

namespace SelvaLin.Client.Common.Utils
{
    /// <summary>
    /// Sends custom telemetry events.
    /// </summary>
    public interface ITelemetryLogger
    {
        void LogEvent(string eventName, IDictionary<string, string> properties = null);

        void Flush();

        /// <summary>
        /// The client behind this logger; never null.
        /// </summary>
        TelemetryClient GetTelemetryClient();
    }
}
