/*
 * Adds the OS version and app and device properties to every telemetry item passed to Initialize,
 * using the two readers given at construction. OperatingSystem is overwritten on each call. A
 * global property is added only when the item does not already carry that name, so a value set
 * earlier wins.
 */
using System;
using System.Collections.Generic;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Utils;

namespace SelvaLin.Client.Service.Utils
{
    /// <summary>
    /// Stamps the service's telemetry with the app and device values.
    /// </summary>
    public class TelemetryInitializer : ITelemetryInitializer
    {
        private readonly DeviceContextReader deviceContextReader;
        private readonly IAppInfo appInfo;

        public TelemetryInitializer(DeviceContextReader deviceContextReader, IAppInfo appInfo)
        {
            this.deviceContextReader = deviceContextReader ?? throw new ArgumentNullException(nameof(deviceContextReader));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
        }

        public void Initialize(ITelemetry telemetry)
        {
            var props = telemetry.Context.GlobalProperties;
            telemetry.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
            TryAdd(props, "AppName", appInfo.AppName);
            TryAdd(props, "Version", appInfo.RunningVersion);
            TryAdd(props, "RunningVersion", appInfo.RunningVersion);
            TryAdd(props, "AppPlatform", appInfo.AppPlatform);
            TryAdd(props, "ProductSource", appInfo.ReleaseChannel);
            // The device id is read from the reader for every item; nothing is cached here.
            TryAdd(props, "UniqueId", deviceContextReader.GetDeviceUniqueId());
        }

        private static void TryAdd(IDictionary<string, string> properties, string name, string value)
        {
            // Checked first because Dictionary.Add throws on a duplicate key.
            if (!properties.ContainsKey(name))
            {
                properties.Add(name, value);
            }
        }
    }
}
