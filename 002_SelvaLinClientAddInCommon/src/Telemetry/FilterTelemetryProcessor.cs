using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Collections.Generic;

namespace SelvaLin.Client.AddIn.Common.Telemetry
{
    /// <summary>
    /// For filtering telemetry.
    /// </summary>
    internal class FilterTelemetryProcessor : ITelemetryProcessor
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="FilterTelemetryProcessor" /> class.
        /// </summary>
        /// <param name="next">The next processor in chain.</param>
        internal FilterTelemetryProcessor(ITelemetryProcessor next)
        {
            this.Next = next;
        }

        /// <summary>
        /// Gets the next processor.
        /// </summary>
        private ITelemetryProcessor Next { get; set; }

        /// <inheritdoc />
        public void Process(ITelemetry item)
        {
            // Drops HttpClient trace logs that carry no StatusCode or a status of "200". Traces
            // for other statuses, and all other telemetry, pass on.
            if (item is TraceTelemetry)
            {
                var trace = item as TraceTelemetry;
                IDictionary<string, string> properties = trace.Properties;
                //filter Content
                if (properties.ContainsKey("CategoryName") && properties["CategoryName"].StartsWith("System.Net.Http.HttpClient"))
                {
                    if (!properties.ContainsKey("StatusCode") || properties["StatusCode"] == "200")
                    {
                        // Returning without calling Next discards the item for the rest of the
                        // chain.
                        return;
                    }
                }
            }
            this.Next.Process(item);
        }
    }
}
