/*
 * Application Insights processor that samples whole operations instead of single items. It reads
 * an item's name from event, dependency or request telemetry and looks up a percentage for that
 * name. It hashes the operation id into a bucket from 0 to 99. An item is passed to the next
 * processor only when its bucket is below the percentage. Items of other types, or with no
 * configured percentage, always pass.
 */
using System;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using SelvaLin.Client.Common.Models;

namespace SelvaLin.Client.Common.Utils
{
    /// <summary>
    /// Keeps or drops telemetry by operation: an item whose name has a sampling percentage is kept
    /// when its operation id falls in that percentage, so an operation's items stay together.
    /// </summary>
    public class OperationTelemetryProcessor : ITelemetryProcessor
    {
        private readonly ITelemetryProcessor next;
        private readonly OperationTelemetrySampleSettings settings;

        public OperationTelemetryProcessor(ITelemetryProcessor next, OperationTelemetrySampleSettings settings)
        {
            this.next = next ?? throw new ArgumentNullException(nameof(next));
            this.settings = settings ?? new OperationTelemetrySampleSettings();
        }

        public void Process(ITelemetry item)
        {
            var name = GetName(item);
            if (name != null
                && settings.SamplingPercentages != null
                && settings.SamplingPercentages.TryGetValue(name, out var percentage))
            {
                // An item without an operation id gets a fresh random id, so it is sampled on its
                // own.
                var operationId = item.Context?.Operation?.Id ?? Guid.NewGuid().ToString();
                // The remainder lies between -99 and 99, so Abs gives 0 to 99. With percentage 30,
                // buckets 0 to 29 pass; 100 keeps everything and 0 drops everything.
                if (Math.Abs(FlightHelper.GetHashFromString(operationId) % 100) >= percentage)
                {
                    // Returning without calling next drops the item from the chain.
                    return;
                }
            }

            next.Process(item);
        }

        private static string GetName(ITelemetry item)
        {
            switch (item)
            {
                case EventTelemetry eventTelemetry:
                    return eventTelemetry.Name;
                case DependencyTelemetry dependencyTelemetry:
                    return dependencyTelemetry.Name;
                case RequestTelemetry requestTelemetry:
                    return requestTelemetry.Name;
                default:
                    // Other telemetry types give null and skip sampling.
                    return null;
            }
        }
    }
}
