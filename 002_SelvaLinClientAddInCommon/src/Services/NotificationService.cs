/*
 * Decides and shows a startup notification form for a window handle. ShowNotificationFormAsync
 * lets one caller in at a time through a one-slot semaphore and asks the M365 activity service for
 * a form type. It then either runs the Welcome/version path or hands an M365 form to
 * TryShowM365Form on the synchronization context. TryShowForm always creates a new form through
 * the factory; TryShowM365Form reuses an undisposed form of that type and records the showing in
 * plugin info only when it creates one. Every call increments notificationShowTimes on exit, and
 * work happens only while it is zero, so after the first call completes, later calls show nothing.
 */
using Microsoft.Extensions.Logging;
using SelvaLin.Client.AddIn.Common.Exceptions;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public class NotificationService
    {
        #region Fields

        private readonly IPluginInfoService pluginInfoService;
        private readonly IUserContextReader userContextReader;
        private readonly OfficeService officeService;
        private readonly IAppInfo appInfo;
        private readonly IM365ActivityService m365ActivityService;
        private readonly SynchronizationContextService synchronizationContextService;
        private readonly ITelemetryLogger telemetryLogger;
        private readonly ILogger<NotificationService> logger;
        private readonly IFormFactory formFactory;
        /// <summary>
        /// Constructor flag. When false, the Welcome path never shows the Version form.
        /// </summary>
        private readonly bool enableVersionNotification;
        private uint notificationShowTimes = 0;
        /// <summary>
        /// Initial count 1, so only one ShowNotificationFormAsync body runs at a time.
        /// </summary>
        private SemaphoreSlim semaphore = new SemaphoreSlim(1);
        #endregion

        #region Constructors

        public NotificationService(
            IPluginInfoService pluginInfoService,
            IUserContextReader userContextReader,
            IFormFactory formFactory,
            OfficeService officeService,
            IAppInfo appInfo,
            IM365ActivityService m365ActivityService,
            SynchronizationContextService synchronizationContextService,
            ITelemetryLogger telemetryLogger,
            ILogger<NotificationService> logger,
            bool enableVersionNotification)
        {
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.userContextReader = userContextReader ?? throw new ArgumentNullException(nameof(userContextReader));
            this.officeService = officeService ?? throw new ArgumentNullException(nameof(officeService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.m365ActivityService = m365ActivityService ?? throw new ArgumentNullException(nameof(m365ActivityService));
            this.synchronizationContextService = synchronizationContextService ?? throw new ArgumentNullException(nameof(synchronizationContextService));
            this.telemetryLogger = telemetryLogger ?? throw new ArgumentNullException(nameof(telemetryLogger));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.formFactory = formFactory ?? throw new ArgumentNullException(nameof(formFactory));
            this.enableVersionNotification = enableVersionNotification;
        }

        #endregion Constructors

        #region Public Methods
        /// <summary>
        /// Show notification form
        /// </summary>
        /// <returns></returns>
        public async Task ShowNotificationFormAsync(int hwnd)
        {
            // Tracks whether the semaphore was acquired, so finally releases only a slot this call
            // actually holds.
            bool entered = false;
            try
            {
                // After 30 s the call gives up: it shows nothing and releases no lock it never took.
                entered = await semaphore.WaitAsync(30000);
                if (entered && notificationShowTimes == 0)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    CommonSelvaLinFormType? m365FormType = null;
                    try
                    {
                        // Any failure here is logged and leaves the type null, which ends the call
                        // with no form. Unavailable-network errors are logged as warnings and all
                        // others as errors.
                        m365FormType = await m365ActivityService.GetM365UserFormTypeAsync();
                    }
                    catch (Exception e)
                    {
                        if (e is SelvaLinException innerException && innerException.Code == ErrorCode.UnavailableNetwork)
                        {
                            logger.LogWarning("Fail to GetM365UserFormTypeAsync, ex: {ex}.", innerException);
                            logger.LogWarning(innerException, "Fail to GetM365UserFormTypeAsync");
                        }
                        else
                        {
                            this.logger.LogError("Fail to GetM365UserFormTypeAsync, ex: {ex}.", e);
                            this.logger.LogError(e, "Fail to GetM365UserFormTypeAsync");
                        }
                    }
                    logger.LogInformation("M365 Activity check time, FRE form type: {m365FormType}, Perf: {Perf}", m365FormType.ToString(), sw.ElapsedMilliseconds);

                    // Read after GetM365UserFormTypeAsync, which records the first start itself
                    // only on the unlicensed path. On the Welcome path the time is not yet
                    // recorded, so this still reflects a true first start.
                    var ifFirstStart = !this.pluginInfoService.GetFirstStartTime().HasValue;
                    if (m365FormType == null)
                    {
                        return;
                    }
                    if (m365FormType == CommonSelvaLinFormType.Welcome)
                    {
                        try
                        {
                            // The Welcome path is skipped entirely when licensing is empty and the
                            // Office version meets the minimum, before the first-start time is
                            // recorded. A licensing read error counts as empty.
                            if (m365ActivityService.IsLicensingEmpty() && m365ActivityService.IsOfficeVersionSatisfied())
                            {
                                return;
                            }

                            // Recorded here because GetM365UserFormTypeAsync does not record it on
                            // the Welcome path.
                            if (ifFirstStart)
                            {
                                this.pluginInfoService.UpdateFirstStartTime(DateTimeOffset.UtcNow);
                            }

                            // Welcome is shown to users who are logged out or not VIP, who have
                            // not closed it, and who are on their first start or within 7 whole
                            // days of it. For example, 6 days 20 hours gives Days = 6 and the form
                            // shows; 7 days does not. On a first start, .Value is never reached
                            // because of the short-circuit.
                            if ((!userContextReader.IsLogined || !userContextReader.IsVip) &&
                                !this.pluginInfoService.GetWelcomeFormClosedStatus() &&
                                (ifFirstStart || (DateTimeOffset.UtcNow - this.pluginInfoService.GetFirstStartTime().Value).Days < 7))
                            {
                                var eventProperties = new Dictionary<string, string>()
                                {
                                    { "Type", "Normal" },
                                };
                                telemetryLogger.LogEvent("OP_FTR_Windows_View", eventProperties);
                                await this.TryShowForm(hwnd, CommonSelvaLinFormType.Welcome);
                            }
                            else if (enableVersionNotification)
                            {
                                // With no stored version the form is shown without comparing.
                                // Otherwise it is shown only when the running version is newer and
                                // differs in major or minor. For example, stored 2.3.1 with
                                // running 2.3.5 shows nothing, while running 2.4.0 shows the form.
                                var versionStr = this.pluginInfoService.GetVersion();
                                if (!string.IsNullOrWhiteSpace(versionStr))
                                {
                                    try
                                    {
                                        var cachedVersion = new Version(versionStr);
                                        var runningVersion = new Version(this.appInfo.RunningVersion);
                                        if (runningVersion.CompareTo(cachedVersion) <= 0 || (cachedVersion.Major == runningVersion.Major && cachedVersion.Minor == runningVersion.Minor))
                                        {
                                            return;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // An unparsable version shows no form and leaves the
                                        // stored version unchanged.
                                        logger.LogError("Fail to compare version, versionStr:{versionStr}, ex:{e}", versionStr, e);
                                        logger.LogError(e, "Fail to compare version, {versionStr}", versionStr);
                                        return;
                                    }
                                }

                                telemetryLogger.LogEvent("OP_Version_Windows_View");
                                await this.TryShowForm(hwnd, CommonSelvaLinFormType.Version);
                                // The stored version advances only after TryShowForm returns. If
                                // showing throws, the outer catch logs it and the old version
                                // remains.
                                this.pluginInfoService.UpdateVersion(this.appInfo.RunningVersion);

                            }
                        }
                        catch (Exception e)
                        {
                            logger.LogError("Fail to show notification form, ex: {ex}", e);
                            logger.LogError(e, "Fail to show notification form");
                        }
                    }
                    else
                    {
                        // M365 forms are started on the synchronization context and not awaited.
                        // This call therefore releases the semaphore without waiting for the form,
                        // and TryShowM365Form handles its own errors.
                        await synchronizationContextService.RunAsync(() =>
                        {
                            _ = this.TryShowM365Form(hwnd, m365FormType.Value);
                        });
                    }
                }
            }
            catch (Exception e)
            {
                this.logger.LogError("ShowNotificationFormAsync Failed, ex:{ex}", e);
                this.logger.LogError(e, "ShowNotificationFormAsync Failed");
            }
            finally
            {
                // Incremented whether or not the semaphore was acquired or a form was shown.
                notificationShowTimes++;
                if (entered)
                {
                    semaphore.Release();
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Creates the form and shows it with an origin query. On failure it closes the form of that
        /// type the factory holds for hwnd and rethrows.
        /// </summary>
        private async Task TryShowForm(int hwnd, CommonSelvaLinFormType formType)
        {
            ISelvaLinForm form;
            try
            {
                // The form is created outside the synchronization context; only building the query
                // and Show run inside it.
                form = formFactory.CreateForm((int)formType, hwnd);
                await synchronizationContextService.RunAsync(async () =>
                {
                    var query = new Dictionary<string, string>();
                    // Only Welcome and Version get an origin entry; any other type is shown with
                    // an empty query.
                    if (formType == CommonSelvaLinFormType.Welcome)
                    {
                        query["origin"] = ActionOrigin.FRE.ToString();
                    }
                    else if (formType == CommonSelvaLinFormType.Version)
                    {
                        query["origin"] = ActionOrigin.ReleaseNotification.ToString();
                    }
                    await form.Show(query);
                });
            }
            catch
            {
                // Closes whatever form the factory holds for this type and hwnd, if any, then
                // rethrows to the caller's catch.
                formFactory.GetForm((int)formType, hwnd)?.Close();
                throw;
            }
        }

        /// <summary>
        /// Errors are logged and not rethrown, which suits the fire-and-forget call above. The
        /// query argument is kept only for types other than Claim and Redeem.
        /// </summary>
        internal async Task TryShowM365Form(int hwnd, CommonSelvaLinFormType formType, Dictionary<string, string> query = null)
        {
            try
            {
                if (formType == CommonSelvaLinFormType.UnlicensedFRE)
                {
                    // For UnlicensedFRE, the office context file is rewritten with this campaign
                    // source and telemetry is sent before the form is looked up.
                    this.officeService.CreateOfficeContextFile("Unlicensed");
                    var eventProperties = new Dictionary<string, string>()
                    {
                        { "Type", "Unlicensed" },
                    };
                    telemetryLogger.LogEvent("OP_FTR_Windows_View", eventProperties);
                }

                if (formType == CommonSelvaLinFormType.Claim || formType == CommonSelvaLinFormType.Redeem)
                {
                    // Claim and Redeem always replace any passed query with the order id from the
                    // current SKU state.
                    query = new Dictionary<string, string> { { "orderId", this.userContextReader.M365UserSKUState.OrderId.ToString() } };
                }

                // The lookup ignores hwnd. Only when no form exists or it is disposed is the
                // showing recorded in plugin info and a new form created, so reshowing a live form
                // records nothing.
                ISelvaLinForm form = this.formFactory.GetForm((int)formType);
                if (form == null || form.IsDisposed)
                {
                    this.pluginInfoService.UpdateUnlicensedM365Info(formType);
                    form = this.formFactory.CreateForm((int)formType, hwnd);
                }
                await form.Show(query);
            } 
            catch (Exception e)
            {
                logger.LogError("Fail to TryShowM365Form, formType: {formType}, ex: {ex}", formType, e);
                logger.LogError(e, "Fail to TryShowM365Form, {formType}", formType);
            }

        }


        #endregion Private Methods
    }
}
