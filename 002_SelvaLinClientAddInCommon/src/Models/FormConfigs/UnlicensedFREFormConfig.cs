/*
 * Configures the unlicensed first-run banner. The constructor fixes its form type and page
 * address, and OnInit sizes the form with the adapter's shared banner constants and places it from
 * the owner window handle.
 */
using System;
using System.Windows.Forms;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    /// <summary>
    /// M365 first-run banner at the host window's top-right, so it needs the owner handle.
    /// </summary>
    public class UnlicensedFREFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;

        public UnlicensedFREFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            this.FormType = (int)CommonSelvaLinFormType.UnlicensedFRE;
            this.Url = this.appInfo.PageEndpoint + "/unlicensedFRE.html";
            this.OnInit = form =>
            {
                // Manual keeps the computed Location; CenterScreen would ignore it.
                form.StartPosition = FormStartPosition.Manual;
                // The upsell banner uses the same constants, so both banners share one size.
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(ScreenAdapterService.BannerWidth, ScreenAdapterService.BannerHeight);
                // Unlike the site message form, this location depends only on the owner handle,
                // not on ClientSize. With no owner, 0 is passed.
                form.Location = this.screenAdapterService.GetBannerFormLocation(form.OwnerHwnd.GetValueOrDefault());
            };
        }

        public override int FormType { get; }

        public override string Url { get; }

        public override Action<ISelvaLinForm> OnInit { get; }
    }
}
