/*
 * Decides which first-run or promotional form, if any, to show the current user, and answers
 * related licensing and Office-version checks. GetM365UserFormTypeAsync returns Welcome when the
 * device check fails. Otherwise it chooses UnlicensedFRE, Upsell, Claim, Redeem or null from the
 * stored plugin-info counters, an activity manifest fetched from the API, and the user's SKU
 * state. The manifest is kept in the activityManifest field and is fetched only through
 * GetM365UserFormTypeAsync. IsM365Member reads that field without fetching, so it reports false
 * until a form-type check has loaded a live manifest. The other public checks read device data and
 * return a fixed fallback on any exception.
 */
using Microsoft.Extensions.Logging;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.Common.Utils;
using System;
using System.Threading.Tasks;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public class M365ActivityService : IM365ActivityService
    {
        #region Fields
        private readonly IApiService apiService;
        private readonly IPluginInfoService pluginInfoService;
        private readonly UserService userService;
        private readonly DeviceContextReader deviceContextReader;
        private readonly IUserContextReader userContextReader;
        private readonly ILogger<M365ActivityService> logger;
        /// <summary>
        /// Cached manifest, null until the first fetch. GetM365ActivityManifestAsync writes it and
        /// IsM365Member only reads it.
        /// </summary>
        private M365ActivityManifest activityManifest;
        #endregion

        #region Constructors

        public M365ActivityService(
            IApiService apiService,
            IPluginInfoService pluginInfoService,
            UserService userService,
            DeviceContextReader deviceContextReader,
            IUserContextReader userContextReader,
            ILogger<M365ActivityService> logger)
        {
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.userService = userService ?? throw new ArgumentNullException(nameof(userService));
            this.deviceContextReader = deviceContextReader ?? throw new ArgumentNullException(nameof(deviceContextReader));
            this.userContextReader = userContextReader ?? throw new ArgumentNullException(nameof(userContextReader));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #endregion Constructors

        #region public method

        /// <summary>
        /// Get the form type to show for the current user.
        /// </summary>
        public async Task<CommonSelvaLinFormType?> GetM365UserFormTypeAsync()
        {
            CommonSelvaLinFormType? nullFormType = null;
            // When this device check is false, no counters, API calls or first-start bookkeeping
            // are touched, and Welcome is returned at the end.
            bool flight = deviceContextReader.IsUnlicensedM365();

            // A first start is detected by the absence of a stored first-start time. It is
            // computed before the branch, so the UpdateFirstStartTime call below does not change
            // it for this call.
            var ifFirstStart = !this.pluginInfoService.GetFirstStartTime().HasValue;
            if (flight)
            {
                var pluginInfo = this.pluginInfoService.GetInfo();
                // Check if meet the conditions for showing the form
                if (!IsMeetPluginInfoCondition(pluginInfo, CommonSelvaLinFormType.UnlicensedFRE)
                    && !IsMeetPluginInfoCondition(pluginInfo, CommonSelvaLinFormType.Upsell)
                    && !IsMeetPluginInfoCondition(pluginInfo, CommonSelvaLinFormType.Claim)
                    && !IsMeetPluginInfoCondition(pluginInfo, CommonSelvaLinFormType.Redeem))
                {
                    // This exits early, without contacting the API, when every M365 form type has
                    // reached its count or interval limit.
                    return nullFormType;
                }

                // The manifest is fetched, or reused from cache, only after the counter pre-check.
                // A failing API call propagates to the caller.
                var isAlive = (await GetM365ActivityManifestAsync()).IsAlive;
                var isLogin = userContextReader.IsLogined;

                if (ifFirstStart)
                {
                    // The first start is recorded even when no form results, so the next call
                    // takes the else branch. On a first start only UnlicensedFRE can be returned.
                    pluginInfoService.UpdateFirstStartTime(DateTimeOffset.UtcNow);
                    if (isAlive && IsMeetPluginInfoCondition(pluginInfo, CommonSelvaLinFormType.UnlicensedFRE))
                    {
                        return CommonSelvaLinFormType.UnlicensedFRE;
                    }
                }
                else
                {
                    // Starts from the stored SKU state. When logged in, the state is refreshed
                    // from the API with the access token, stored through userService, and read
                    // back through the reader.
                    var skuState = userContextReader.M365UserSKUState;
                    if (isLogin)
                    {
                        var newSkuState = await apiService.GetM365SKUStateAsync(userContextReader.AccessToken);
                        userService.UpdateM365SKUState(newSkuState);
                        skuState = userContextReader.M365UserSKUState;
                    }

                    // IsPaid is read only when logged in, because of the short-circuit. Logged-out
                    // users always go to the upsell branch.
                    if (isLogin && skuState.IsPaid)
                    {
                        // Paid users with notifications disabled get no form. Otherwise claimed
                        // users get Redeem and unclaimed users get Claim, each only while under
                        // its count limit.
                        if (!pluginInfo.EnableUserReceiveNotification)
                        {
                            return nullFormType;
                        }

                        if (skuState.IsClaimed)
                        {
                            if (IsMeetPluginInfoCondition(pluginInfo, CommonSelvaLinFormType.Redeem))
                            {
                                return CommonSelvaLinFormType.Redeem;
                            }
                        }
                        else
                        {
                            if (IsMeetPluginInfoCondition(pluginInfo, CommonSelvaLinFormType.Claim))
                            {
                                return CommonSelvaLinFormType.Claim;
                            }
                        }
                    }
                    else
                    {
                        // Unpaid or logged-out users get nothing while the manifest is not alive.
                        // Upsell is preferred when notifications are enabled and its limits allow
                        // it; otherwise UnlicensedFRE is tried regardless of the notification
                        // setting.
                        if (!isAlive)
                        {
                            return nullFormType;
                        }
                        if (pluginInfo.EnableUserReceiveNotification && IsMeetPluginInfoCondition(pluginInfo, CommonSelvaLinFormType.Upsell))
                        {
                            return CommonSelvaLinFormType.Upsell;
                        }
                        else if (IsMeetPluginInfoCondition(pluginInfo, CommonSelvaLinFormType.UnlicensedFRE))
                        {
                            return CommonSelvaLinFormType.UnlicensedFRE;
                        }
                    }

                }
                return nullFormType;
            }
            return CommonSelvaLinFormType.Welcome;
        }

        /// <summary>
        /// Returns true only when the device check passes, the cached manifest is alive, and a SKU
        /// state exists and is unpaid. It never fetches, and any exception is logged and yields
        /// false.
        /// </summary>
        public bool IsM365Member()
        {
            try
            {
                bool flight = deviceContextReader.IsUnlicensedM365();
                bool isAlive = activityManifest != null && activityManifest.IsAlive;
                M365UserSKUState skuState = userContextReader.M365UserSKUState;
                if (flight && isAlive && skuState != null && !skuState.IsPaid)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.LogError("Fail to get IsM365Member, ex: {ex}", e);
                logger.LogError(e, "Fail to get IsM365Member");
            }

            return false;
        }

        /// <summary>
        /// Returns true when both parts of the licensing tuple are null or whitespace, e.g. ("",
        /// null) gives true and ("x", "") gives false. A read failure also returns true, so an
        /// error counts as empty.
        /// </summary>
        public bool IsLicensingEmpty()
        {
            try
            {
                (string, string) licensingInfo = deviceContextReader.GetM365LicensingInfo();
                string vl = licensingInfo.Item1;
                string skuid = licensingInfo.Item2;
                if (string.IsNullOrWhiteSpace(vl) && string.IsNullOrWhiteSpace(skuid))
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                this.logger.LogError("Fail to get IsLicensingEmpty, ex: {ex}", e);
                this.logger.LogError(e, "Fail to get IsLicensingEmpty");
            }
            return true;
        }


        /// <summary>
        /// Returns false for a blank or unparsable version string and for any version below the
        /// hard-coded minimum. For example, "16.0.17600.0" compares as newer and gives true, while
        /// "16.0.17000.0" gives false.
        /// </summary>
        public bool IsOfficeVersionSatisfied()
        {
            try
            {
                string versionStr = this.deviceContextReader.OfficeProductReleaseIDsVersion();
                if (string.IsNullOrWhiteSpace(versionStr))
                {
                    return false;
                }

                var installVersion = new Version(versionStr);
                var supportVersion = new Version("16.0.17531.0");
                if (supportVersion.CompareTo(installVersion) <= 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.LogError("Fail to get IsOfficeVersionSatisfied, ex: {ex}", e);
                logger.LogError(e, "Fail to get IsOfficeVersionSatisfied");
            }
            return false;
        }
        #endregion

        #region private method
        /// <summary>
        /// The activity manifest is cached in memory, and will update when it has no expire time or when it is expired.
        /// </summary>
        /// <returns></returns>
        private async Task<M365ActivityManifest> GetM365ActivityManifestAsync()
        {
            // Refetches when nothing is cached, when the manifest has no expiry, or when the
            // expiry has passed. A manifest without ExpireTime is therefore fetched again on every
            // call.
            if (this.activityManifest == null || !this.activityManifest.ExpireTime.HasValue || this.activityManifest.ExpireTime < DateTimeOffset.UtcNow)
            {
                this.activityManifest = await this.apiService.GetM365ActivityManifestAsync();
            }

            return this.activityManifest;
        }

        /// <summary>
        /// UnlicensedFRE and Upsell need a count below 3 and either no previous showing or a last
        /// showing more than 15 whole days ago. TimeSpan.Days truncates, so 15 days 23 hours does
        /// not qualify but 16 days does. Claim and Redeem check only the count, and any other type
        /// never qualifies.
        /// </summary>
        private bool IsMeetPluginInfoCondition(PluginInfo pluginInfo, CommonSelvaLinFormType formType)
        {
            switch (formType)
            {
                case CommonSelvaLinFormType.UnlicensedFRE:
                    return pluginInfo.M365FormCountAndTime.UnlicensedFRECount < 3 &&
                        (!pluginInfo.M365FormCountAndTime.UnlicensedFRELastStartTime.HasValue || (DateTimeOffset.UtcNow - pluginInfo.M365FormCountAndTime.UnlicensedFRELastStartTime.Value).Days > 15);
                case CommonSelvaLinFormType.Upsell:
                    return pluginInfo.M365FormCountAndTime.UpsellCount < 3 &&
                        (!pluginInfo.M365FormCountAndTime.UpsellLastStartTime.HasValue || (DateTimeOffset.UtcNow - pluginInfo.M365FormCountAndTime.UpsellLastStartTime.Value).Days > 15);
                case CommonSelvaLinFormType.Claim:
                    return pluginInfo.M365FormCountAndTime.ClaimCount < 3;
                case CommonSelvaLinFormType.Redeem:
                    return pluginInfo.M365FormCountAndTime.RedeemCount < 3;
                default:
                    return false;
            }
        }
        #endregion
    }
}
