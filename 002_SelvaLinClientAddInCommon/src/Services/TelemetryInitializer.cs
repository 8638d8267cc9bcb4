/*
 * Application Insights initializer that stamps telemetry items with device, user, session and
 * application context. Initialize sets the operating system from Environment and the user and
 * session ids from the user reader. It then fills the context's global properties from app info,
 * the experiment ids, the device reader's machine and Office identifiers, the licensing pair and
 * the Office campaign source. Every property goes through TryAdd, so a key that is already present
 * keeps its earlier value.
 */
using System;
using System.Collections.Generic;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Utils;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public class TelemetryInitializer : ITelemetryInitializer
    {
        private readonly IAppInfo appInfo;
        private readonly DeviceContextReader deviceContextReader;
        private readonly IUserContextReader userContextReader;
        private readonly IOfficeContextReader officeContextReader;
        
        /// <summary>
        /// Although three parameters default to null, a null for any of the four throws
        /// ArgumentNullException, so every reader must be supplied.
        /// </summary>
        public TelemetryInitializer(
            DeviceContextReader deviceContextReader,
            IAppInfo appInfo = null,
            IUserContextReader userContextReader = null,
            IOfficeContextReader officeContextReader = null)
        {
            this.deviceContextReader = deviceContextReader ?? throw new ArgumentNullException(nameof(deviceContextReader));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.userContextReader = userContextReader ?? throw new ArgumentNullException(nameof(userContextReader));
            this.officeContextReader = officeContextReader ?? throw new ArgumentNullException(nameof(officeContextReader));
        }

        /// <summary>
        /// Application Insights calls this for each telemetry item, so every device reader call
        /// below repeats per item.
        /// </summary>
        public void Initialize(ITelemetry telemetry)
        {
            // A null telemetry item and a null Context both throw, reported under the telemetry
            // parameter name.
            if (telemetry?.Context == null)
            {
                throw new ArgumentNullException(nameof(telemetry));
            }

            var props = telemetry.Context.GlobalProperties;

            telemetry.Context.Device.OperatingSystem = Environment.OSVersion.ToString();

            // User.Id and AuthenticatedUserId both receive the same WicUserId.
            telemetry.Context.User.Id = userContextReader.WicUserId;
            telemetry.Context.User.AuthenticatedUserId = userContextReader.WicUserId;
            telemetry.Context.Session.Id = userContextReader.SessionId;

            TryAdd(props, "AppName", appInfo.AppName);
            // Version and RunningVersion both carry RunningVersion, and ProductSource below
            // carries ReleaseChannel.
            TryAdd(props, "Version", appInfo.RunningVersion);
            TryAdd(props, "RunningVersion", appInfo.RunningVersion);
            TryAdd(props, "AppPlatform", appInfo.AppPlatform);
            TryAdd(props, "ProductSource", appInfo.ReleaseChannel);

            TryAdd(props, "DeviceExperiment", userContextReader.DeviceExperimentId);
            TryAdd(props, "UserExperiment", userContextReader.UserExperimentId);

            TryAdd(props, "UniqueId", deviceContextReader.GetDeviceUniqueId());
            TryAdd(props, "OSBuildId", deviceContextReader.GetOSBuildId());
            TryAdd(props, "SQMMachineId", deviceContextReader.GetSQMMachineId());
            TryAdd(props, "OfficeMachineId", deviceContextReader.GetOfficeMachineId());
            TryAdd(props, "OfficeReleaseIds", deviceContextReader.GetOfficeReleaseIds());
            TryAdd(props, "OfficeClientVersion", deviceContextReader.GetOfficeClientVersion());
            TryAdd(props, "HostUUID", deviceContextReader.GetHashOfWICUUID());

            // The licensing call returns a pair: Item1 is the category and Item2 the status,
            // stored as two separate properties.
            var result = deviceContextReader.GetM365LicensingInfo();
            string licensingCategory = result.Item1;
            string licensingStatus = result.Item2;
            TryAdd(props, "LicensingCategory", licensingCategory);
            TryAdd(props, "LicensingStatus", licensingStatus);
            
            TryAdd(props, "CampaignSource", officeContextReader.CampaignSource);

            TryAdd(props, "SelvaLinUserId", userContextReader.SelvaLinUserId);
        }

        /// <summary>
        /// Adds only when the key is absent, so a value already set by another initializer or by
        /// the code creating the item wins. Where Add alone would throw on an existing key, this
        /// skips it instead.
        /// </summary>
        private static void TryAdd(IDictionary<string, string> properties, string name, string value)
        {
            if (!properties.ContainsKey(name))
            {
                properties.Add(name, value);
            }
        }
    }
}
