/*
 * Filters an offered update through a fixed chain of rules and returns it only when every rule
 * passes. The checks run in order: version newer than installed, download link present, device
 * targeted, local time in range, then Office idle unless the update is mandatory. Targeting reads
 * the device id and buckets it with the shared flight hash. The time check reads the local clock.
 * Any exception along the way ends in null.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Options;
using SelvaLin.Client.Common.Models.Responses;
using SelvaLin.Client.Common.Utils;

namespace SelvaLin.Client.Common.Services
{
    /// <summary>
    /// Decides whether the update in the app-config options applies to this device now.
    /// </summary>
    public class UpdateRuleService
    {
        private readonly ILogger<UpdateRuleService> logger;
        private readonly IAppInfo appInfo;
        private readonly DeviceContextReader deviceContextReader;
        private readonly IOfficeInactiveRuleService officeInactiveRuleService;

        public UpdateRuleService(
            ILogger<UpdateRuleService> logger,
            IAppInfo appInfo,
            DeviceContextReader deviceContextReader,
            IOfficeInactiveRuleService officeInactiveRuleService)
        {
            this.logger = logger;
            this.appInfo = appInfo;
            this.deviceContextReader = deviceContextReader;
            this.officeInactiveRuleService = officeInactiveRuleService;
        }

        /// <summary>
        /// The update when its version is newer than the installed one, it has a link, this device
        /// is among DeviceIds or in FlightRange, now is in TimeRange, and Office is not busy unless
        /// the update is mandatory; otherwise null. Never throws.
        /// </summary>
        public UpdateResponse ProcessSilence(AutoUpdateOptions options)
        {
            try
            {
                // Version compares numerically, so "1.10.0" is newer than "1.9.0". A missing or
                // unparsable offered or installed version stops here as well.
                if (options == null
                    || !Version.TryParse(options.Version, out var offered)
                    || !Version.TryParse(appInfo.AppVersion, out var installed)
                    || offered <= installed)
                {
                    logger.LogInformation("[UpdateRuleService:ProcessSilence] Version {offered} is not newer than {installed}.", options?.Version, appInfo.AppVersion);
                    return null;
                }

                if (string.IsNullOrWhiteSpace(options.DownloadLink))
                {
                    logger.LogInformation("[UpdateRuleService:ProcessSilence] No download link.");
                    return null;
                }

                // Targeting comes before the time and Office checks, so untargeted devices never
                // read the heartbeat.
                if (!IsDeviceTargeted(options))
                {
                    logger.LogInformation("[UpdateRuleService:ProcessSilence] Device is not in DeviceIds or FlightRange.");
                    return null;
                }

                // Uses local time of day, so the range is read in the device's own clock.
                if (!IsInTimeRange(options.TimeRange, DateTime.Now.TimeOfDay))
                {
                    logger.LogInformation("[UpdateRuleService:ProcessSilence] Now is outside TimeRange {range}.", options.TimeRange);
                    return null;
                }

                // A mandatory update skips the busy check entirely. Otherwise the heartbeat
                // timeout comes from the options.
                if (!options.Mandatory && !officeInactiveRuleService.IsOfficeInactive(options.BusyStatusTimeoutMinute))
                {
                    logger.LogInformation("[UpdateRuleService:ProcessSilence] Office is busy and the update is not mandatory.");
                    return null;
                }

                logger.LogInformation("[UpdateRuleService:ProcessSilence] Rules matched, version {version}.", options.Version);
                return new UpdateResponse { Version = options.Version, DownloadLink = options.DownloadLink };
            }
            catch (Exception ex)
            {
                // Catches everything so callers only ever see null on failure.
                logger.LogError(ex, "[UpdateRuleService:ProcessSilence] Failed.");
                return null;
            }
        }

        /// <summary>
        /// With neither DeviceIds nor FlightRange every device is targeted.
        /// </summary>
        private bool IsDeviceTargeted(AutoUpdateOptions options)
        {
            // An empty DeviceIds list counts the same as none.
            var hasDeviceIds = options.DeviceIds != null && options.DeviceIds.Count > 0;
            var hasFlightRange = !string.IsNullOrWhiteSpace(options.FlightRange);
            if (!hasDeviceIds && !hasFlightRange)
            {
                return true;
            }

            string deviceId;
            try
            {
                // A failed or empty id read means not targeted, while the empty-options case above
                // already returned true.
                deviceId = deviceContextReader.GetDeviceUniqueId();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "[UpdateRuleService:IsDeviceTargeted] Device id can't be read.");
                return false;
            }

            if (string.IsNullOrEmpty(deviceId))
            {
                return false;
            }

            // A listed id is enough even when the flight range would exclude the device. Matching
            // ignores case.
            if (hasDeviceIds && options.DeviceIds.Any(id => string.Equals(id, deviceId, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            if (!hasFlightRange)
            {
                return false;
            }

            // As DeviceIdFlightRuleService reads it: an unreadable bound is 0 on the left, 100 on
            // the right.
            var range = options.FlightRange.Split(',');
            // "10" or "1,2,3" has no two bounds and rejects the device.
            if (range.Length != 2)
            {
                return false;
            }

            // "abc,50" reads as 0 to 50, and "," as 0 to 100, which is every device.
            var from = int.TryParse(range[0].Trim(), out var left) ? left : 0;
            var to = int.TryParse(range[1].Trim(), out var right) ? right : 100;

            var bucket = Math.Abs(FlightHelper.GetHashFromString(deviceId)) % 100;
            // The range is half-open. Example: "0,20" takes buckets 0 through 19, about a fifth of
            // devices.
            return bucket >= from && bucket < to;
        }

        /// <summary>
        /// "22:00,06:00" runs over midnight; an empty range allows any time and an unreadable one
        /// none.
        /// </summary>
        private static bool IsInTimeRange(string timeRange, TimeSpan now)
        {
            if (string.IsNullOrWhiteSpace(timeRange))
            {
                return true;
            }

            // "08:00,08:00" parses as start equal to end and so matches no time at all.
            var parts = timeRange.Split(',');
            if (parts.Length != 2
                || !TimeSpan.TryParse(parts[0].Trim(), CultureInfo.InvariantCulture, out var start)
                || !TimeSpan.TryParse(parts[1].Trim(), CultureInfo.InvariantCulture, out var end))
            {
                return false;
            }

            // When start is after end the range wraps midnight. Example: "22:00,06:00" matches
            // 23:30 and 05:00 but not 12:00.
            return start <= end ? now >= start && now < end : now >= start || now < end;
        }
    }
}
