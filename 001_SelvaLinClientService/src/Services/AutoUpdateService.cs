/*
 * Runs the silent auto-update cycle on a timer and keeps its schedule in step with the
 * AutoUpdateOptions config. Start subscribes to config changes, loads the intervals and creates
 * the timer, and each tick runs CheckUpdate. CheckUpdate passes a series of gates in order: user
 * flag, options present, rule match, frequency limit, then the shared update lock. Only after all
 * of them does DoUpdate download and install. The lock is held only around DoUpdate and is
 * released in a finally block, and each tick ends by reloading the config and pushing the next run
 * a full period away. Dispose detaches the handler, unlocks the update service and stops the
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SelvaLin.Client.Common.Models.Enums;
using SelvaLin.Client.Common.Models.Responses;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.Service.Configuration;
using SelvaLin.Client.Service.Extensions;
using SelvaLin.Client.Service.Models.Options;

namespace SelvaLin.Client.Service.Services
{
    public class AutoUpdateService : IDisposable
    {
        /// <summary>
        /// Sent as the Source value on every telemetry event from this class, so auto-update events
        /// can be told apart from manual ones.
        /// </summary>
        private const string OP_SERVICE_AUTO_UPDATE = "OP_SERVICE_AUTO_UPDATE";
        private readonly ILogger<AutoUpdateService> logger;
        private readonly ITelemetryLogger telemetryLogger;
        private readonly UpdateRuleService updateRuleService;
        private readonly UpdateService updateService;
        private readonly IConfigManager configManager;
        private readonly UpdateFrequenceCheck updateFrequenceCheck;
        private Timer checkUpdateTimer;
        /// <summary>
        /// The interval fields are only replaced when AutoUpdateOptions is present, so they keep
        /// their last loaded values (zero before any load) while the config is missing.
        /// </summary>
        private double firstCheckUpdateMinute;
        private double checkUpdatePeriodlMinute;
        private double checkInstallPeriodMinute;
        private double moduleWorkTimeoutMinute;

        /// <summary>
        /// Starts as true, so checks run until a caller turns them off; it is read at the start of
        /// each tick and does not stop an update already running.
        /// </summary>
        private bool userSetAutoUpdateFlag = true;

        public AutoUpdateService(
            ILogger<AutoUpdateService> logger,
            UpdateRuleService updateRuleService,
            UpdateService updateService,
            IConfigManager configManager,
            ITelemetryLogger telemetryLogger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.telemetryLogger = telemetryLogger ?? throw new ArgumentNullException(nameof(telemetryLogger));
            this.updateRuleService = updateRuleService ?? throw new ArgumentNullException(nameof(updateRuleService));
            this.updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));
            this.configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
            // Created here rather than injected; its logger comes from the static
            // CommonExtension.ServiceProvider, which must already be built when this constructor
            // runs.
            updateFrequenceCheck = new UpdateFrequenceCheck(CommonExtension.ServiceProvider.GetRequiredService<ILogger<UpdateFrequenceCheck>>());
        }

        public void Start()
        {
            logger.LogInformation("[update][Start]AutoUpdateService is running, new check update timer and check work status timer.");
            telemetryLogger.LogEvent("OP_BackendService_AutoUpdate_Start");
            // The handler is attached before the timer is created, and Dispose removes it again so
            // the config manager no longer holds this instance.
            configManager.ConfigChanged += OnConfigChanged;
            RefreshUpdateConfig();
            // The first check fires after FirstCheckUpdateMinute, then every
            // CheckUpdatePeriodlMinute; if no AutoUpdateOptions existed at startup the option
            // defaults apply.
            checkUpdateTimer = new Timer(CheckUpdate, null, TimeSpan.FromMinutes(firstCheckUpdateMinute), TimeSpan.FromMinutes(checkUpdatePeriodlMinute));
        }

        public void Dispose()
        {
            logger.LogInformation("[update][Dispose] Unlock update, free related resource.");
            configManager.ConfigChanged -= OnConfigChanged;
            // Releases the shared update lock during shutdown, so a later update attempt is not
            // blocked by this service.
            updateService.Unlock();
            checkUpdateTimer?.Dispose();
        }

        public void SetUserAutoUpdateFlag(bool autoUpdate)
        {
            logger.LogInformation("[update][SetUserAutoUpdateFlag] autoUpdate={autoUpdate}.", autoUpdate.ToString());
            userSetAutoUpdateFlag = autoUpdate;
        }

        private void CheckUpdate(object state)
        {
            try
            {
                using (var operation = telemetryLogger.GetTelemetryClient().StartOperation<DependencyTelemetry>("CheckUpdate"))
                {
                    logger.LogInformation("[update][CheckUpdate]AutoUpdateService is checking update.");
                    // Each early return still reaches the outer finally, so the config is
                    // refreshed and the timer rescheduled even when nothing is installed.
                    if (!userSetAutoUpdateFlag)
                    {
                        telemetryLogger.LogEvent("CheckUpdate", new Dictionary<string, string>() { { "Source", OP_SERVICE_AUTO_UPDATE }, { "Result", "Fail" }, { "Reason", "AutoUpdateFlag is false" } });
                        logger.LogInformation("[update][CheckUpdate] User set do not auto update flag, return.");
                        return;
                    }

                    // Read fresh on every tick rather than from the fields, so rule data such as
                    // Version reflects the latest config.
                    var updateOption = configManager.GetConfig<AutoUpdateOptions>();
                    if (updateOption == null)
                    {
                        telemetryLogger.LogEvent("CheckUpdate", new Dictionary<string, string>() { { "Source", OP_SERVICE_AUTO_UPDATE }, { "Result", "Fail" }, { "Reason", "Update config is null" } });
                        return;
                    }

                    // A null response means the silent-update rules did not select a package for
                    // this device; the reported DestVersion is the configured Version, not a
                    // package version.
                    var updateResponse = updateRuleService.ProcessSilence(updateOption);
                    if (updateResponse == null)
                    {
                        telemetryLogger.LogEvent(
                        "CheckUpdate",
                        new Dictionary<string, string>() { { "Source", OP_SERVICE_AUTO_UPDATE }, { "Result", "Fail" }, { "Reason", "Rules are not matched" }, { "DestVersion", updateOption.Version } });
                        logger.LogInformation("[update][CheckUpdate] No need to update");
                        return;
                    }

                    var installPackageVersion = updateResponse.Version;
                    // Checked against the package version from the response, using the per-window
                    // minute span and count limit from the options.
                    if (!updateFrequenceCheck.IsUpdateFrequenceAllow(installPackageVersion, updateOption.UpdateFrequencyMinuteLimit, updateOption.UpdateTimesLimitInOneFrequency))
                    {
                        telemetryLogger.LogEvent(
                        "CheckUpdate",
                        new Dictionary<string, string>() { { "Source", OP_SERVICE_AUTO_UPDATE }, { "Result", "Fail" }, { "Reason", "Update frequence is over limitted" }, { "DestVersion", updateOption.Version } });
                        logger.LogInformation("[update][CheckUpdate] Update too frequently, return.");
                        return;
                    }

                    // Lock fails while another update (such as a manual one) already holds it; in
                    // that case this tick skips rather than waiting.
                    if (!updateService.Lock())
                    {
                        telemetryLogger.LogEvent(
                        "CheckUpdate",
                        new Dictionary<string, string>() { { "Source", OP_SERVICE_AUTO_UPDATE }, { "Result", "Fail" }, { "Reason", "Manual update is doing" }, { "DestVersion", updateOption.Version } });
                        logger.LogInformation("[update][CheckUpdate] Update has already started, return.");
                        return;
                    }

                    logger.LogInformation("[update][CheckUpdate] Locked update, do update");
                    try
                    {
                        DoUpdate(updateResponse);
                    }
                    finally
                    {
                        logger.LogInformation("[update][CheckUpdate] Unlock update, return");
                        // Unlock runs even if DoUpdate throws, and the exception then reaches the
                        // outer catch and is logged.
                        updateService.Unlock();
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[update][CheckUpdate] Check update caught exception");
            }
            finally
            {
                // Runs after every outcome, including exceptions. It reschedules with the period
                // as the due time, so spacing is measured from the end of a check: with a
                // 60-minute period and a check that takes 10 minutes, the next check starts 60
                // minutes after this one finishes.
                telemetryLogger.Flush();
                RefreshUpdateConfig();
                ChangeUpdateTimer(checkUpdatePeriodlMinute);
            }
        }

        private void DoUpdate(UpdateResponse updateResponse)
        {
            var installPackageVersion = updateResponse.Version;
            telemetryLogger.LogEvent(
                "StartDownload",
                new Dictionary<string, string>() { { "Source", OP_SERVICE_AUTO_UPDATE }, { "Version", installPackageVersion } });
            var result = updateService.Download(updateResponse);
            telemetryLogger.LogEvent(
                "FinishDownload",
                new Dictionary<string, string>() { { "Result", result.ToString() }, { "Source", OP_SERVICE_AUTO_UPDATE }, { "Version", installPackageVersion } });
            // Any result other than DownloadSucess ends here, and RecordUpdate is not called, so
            // failed downloads do not count against the frequency limit.
            if (UpdateResult.DownloadSucess != result)
            {
                logger.LogError("[update][DoUpdate] Try download failed, download result={result}.", result.ToString());
                return;
            }

            logger.LogInformation("[update][DoUpdate] Download succeeded.");
            // Recorded after a successful download and before install, so an install that later
            // fails still counts toward the frequency limit for this version.
            updateFrequenceCheck.RecordUpdate(installPackageVersion);
            telemetryLogger.LogEvent(
                "StartInstall",
                new Dictionary<string, string>() { { "Source", OP_SERVICE_AUTO_UPDATE }, { "DestVersion", installPackageVersion } });
            logger.LogInformation("[update][DoUpdate] Do install.");
            // Sends the events queued so far before the install call, so they are not left waiting
            // in the buffer while it runs.
            telemetryLogger.Flush();

            result = updateService.Install("/S /NRC /NPPTC");
            logger.LogInformation("[update][DoUpdate] Unlock update, Install result={result}.", result.ToString());
            telemetryLogger.LogEvent(
                "FinishInstall",
                new Dictionary<string, string>() { { "Result", result.ToString() }, { "Source", OP_SERVICE_AUTO_UPDATE }, { "DestVersion", installPackageVersion } });
        }

        /// <summary>
        /// When the options are missing the previous interval values are kept.
        /// </summary>
        private void RefreshUpdateConfig()
        {
            var updateOption = configManager.GetConfig<AutoUpdateOptions>();
            if (updateOption == null)
            {
                return;
            }

            firstCheckUpdateMinute = updateOption.FirstCheckUpdateMinute;
            checkUpdatePeriodlMinute = updateOption.CheckUpdatePeriodlMinute;
            checkInstallPeriodMinute = updateOption.CheckWorkStatusPeriodMinute;
            moduleWorkTimeoutMinute = updateOption.BusyStatusTimeoutMinute;
            // The two log lines print the same option object used to fill the fields, so the log
            // shows exactly which values the timer will use.
            logger.LogInformation(
                "[update][RefreshUpdateConfig] FirstCheckUpdateMinute={FirstCheckUpdateMinute}, CheckUpdatePeriodlMinute={CheckUpdatePeriodlMinute}, CheckWorkStatusPeriodMinute={CheckWorkStatusPeriodMinute}, BusyStatusTimeoutMinute={BusyStatusTimeoutMinute}.",
                firstCheckUpdateMinute,
                checkUpdatePeriodlMinute,
                checkInstallPeriodMinute,
                moduleWorkTimeoutMinute);
            logger.LogInformation(
                "[update][RefreshUpdateConfig] Mandatory={Mandatory}, DeviceIds={DeviceIds}, FlightRange={FlightRange}, TimeRange={TimeRange}, Version={Version}, DownloadLink={DownloadLink}.",
                updateOption.Mandatory,
                updateOption.DeviceIds,
                updateOption.FlightRange,
                updateOption.TimeRange,
                updateOption.Version,
                updateOption.DownloadLink);
        }

        private void OnConfigChanged(string key)
        {
            logger.LogInformation("[update][OnConfigChanged] refresh update config, key={key}.", key);
            // Only a change to the AutoUpdateOptions key reschedules the timer; other keys are
            // logged and ignored.
            if (key == nameof(AutoUpdateOptions))
            {
                RefreshUpdateConfig();
                // A config change restarts the schedule from the first-check delay rather than the
                // period, so new options are acted on sooner.
                ChangeUpdateTimer(firstCheckUpdateMinute);
            }
        }

        /// <summary>
        /// Change is also used after each tick; the period argument always comes from the current
        /// field, so only the first delay varies between callers.
        /// </summary>
        private void ChangeUpdateTimer(double firstMinutes)
        {
            try
            {
                checkUpdateTimer.Change(TimeSpan.FromMinutes(firstMinutes), TimeSpan.FromMinutes(checkUpdatePeriodlMinute));
            }
            catch (Exception inner)
            {
                // Errors are logged and swallowed so a timer failure does not escape from the
                // timer callback or from the config event.
                logger.LogError("[update][ChangeUpdateTimer] Exception={Exception}.", inner);
                logger.LogError(inner, "[update][ChangeUpdateTimer] Failed");
            }
        }
    }
}
