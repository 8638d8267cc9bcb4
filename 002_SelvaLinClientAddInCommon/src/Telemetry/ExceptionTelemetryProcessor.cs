using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using SelvaLin.Client.AddIn.Common.Exceptions;
using System;

namespace SelvaLin.Client.AddIn.Common.Telemetry
{
    /// <summary>
    /// Touches the exception in telemetry.
    /// </summary>
    internal class ExceptionTelemetryProcessor : ITelemetryProcessor
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="ExceptionTelemetryProcessor" /> class.
        /// </summary>
        /// <param name="next">The next processor in chain.</param>
        internal ExceptionTelemetryProcessor(ITelemetryProcessor next)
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
            // Only exceptions that are not SelvaLinException get an HResult property, formatted
            // as eight uppercase hex digits. For example, -2147024894 becomes "80070002".
            if (item is ExceptionTelemetry exception)
            {
                var ex = (item as ExceptionTelemetry).Exception;
                if (ex != null && !(ex is SelvaLinException))
                {
                    // The value is written to GlobalProperties on the item's context, not to the
                    // item's own Properties.
                    item.Context.GlobalProperties["HResult"] = ex.HResult.ToString("X8");
                }
            }
            // Every item is always forwarded. This processor adds data but never drops anything.
            this.Next.Process(item);
        }
    }
}
