/*
 * Thin adapter that forwards custom events and flushes to one Application Insights client supplied
 * at construction.
 */
using System;
using System.Collections.Generic;
using Microsoft.ApplicationInsights;

namespace SelvaLin.Client.Common.Utils
{
    /// <summary>
    /// <see cref="ITelemetryLogger"/> over an Application Insights <see cref="TelemetryClient"/>.
    /// </summary>
    public class ApplicationInsightsLogger : ITelemetryLogger
    {
        private readonly TelemetryClient client;

        public ApplicationInsightsLogger(TelemetryClient client)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public void LogEvent(string eventName, IDictionary<string, string> properties = null)
        {
            // Goes to the client's buffered channel; Flush pushes it out.
            client.TrackEvent(eventName, properties);
        }

        public void Flush()
        {
            client.Flush();
        }

        public TelemetryClient GetTelemetryClient()
        {
            // Hands out the same instance passed in, never null because the constructor rejects
            // null.
            return client;
        }
    }
}
