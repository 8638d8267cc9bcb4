using System;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models.FormConfigs;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;

namespace SelvaLin.Client.AddInHost
{
    /// <summary>
    /// The add-in's favourites and resource library window.
    /// </summary>
    public class HostContentPaneFormConfig : ContentPaneFormConfig
    {
        public HostContentPaneFormConfig(IPluginInfoService pluginInfoService, IAppInfo appInfo, IScreenAdapterService screenAdapterService)
            : base(pluginInfoService, appInfo, screenAdapterService)
        {
        }

        /// <summary>
        /// Keeps the window's size and place when it closes, for its next opening over this Office
        /// window.
        /// </summary>
        public override Action<ISelvaLinForm> OnInit => form => form.FormClosed += this.HandelMemorableFormClosed;
    }

    /// <summary>
    /// The add-in's personal center page.
    /// </summary>
    public class HostPersonalCenterFormConfig : PersonalCenterFormConfig
    {
        private readonly IAppInfo appInfo;

        public HostPersonalCenterFormConfig(IPluginInfoService pluginInfoService, IAppInfo appInfo, IScreenAdapterService screenAdapterService)
            : base(pluginInfoService, appInfo, screenAdapterService)
        {
            this.appInfo = appInfo;
        }

        public override string Url => this.appInfo.PageEndpoint + "/personalCenter.html";
    }

    /// <summary>
    /// The add-in's membership (purchase) page.
    /// </summary>
    public class HostMemberFormConfig : MemberFormConfig
    {
        private readonly IAppInfo appInfo;

        public HostMemberFormConfig(IPluginInfoService pluginInfoService, IAppInfo appInfo, IScreenAdapterService screenAdapterService)
            : base(pluginInfoService, appInfo, screenAdapterService)
        {
            this.appInfo = appInfo;
        }

        public override string Url => this.appInfo.PageEndpoint + "/member.html";
    }

    /// <summary>
    /// The add-in's M365 claim page.
    /// </summary>
    public class HostClaimFormConfig : ClaimFormConfig
    {
        private readonly IAppInfo appInfo;

        public HostClaimFormConfig(IPluginInfoService pluginInfoService, IAppInfo appInfo, IScreenAdapterService screenAdapterService)
            : base(pluginInfoService, appInfo, screenAdapterService)
        {
            this.appInfo = appInfo;
        }

        public override string Url => this.appInfo.PageEndpoint + "/claim.html";
    }

    /// <summary>
    /// The add-in's M365 redeem page, a window like the claim page (the library has no config for
    /// it).
    /// </summary>
    public class HostRedeemFormConfig : ClaimFormConfig
    {
        private readonly IAppInfo appInfo;

        public HostRedeemFormConfig(IPluginInfoService pluginInfoService, IAppInfo appInfo, IScreenAdapterService screenAdapterService)
            : base(pluginInfoService, appInfo, screenAdapterService)
        {
            this.appInfo = appInfo;
        }

        public override int FormType => (int)CommonSelvaLinFormType.Redeem;

        public override string Url => this.appInfo.PageEndpoint + "/redeem.html";
    }
}
