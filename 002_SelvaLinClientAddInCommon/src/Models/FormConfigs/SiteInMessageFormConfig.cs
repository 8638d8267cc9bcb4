/*
 * Configures the site message window. The constructor sets its form type, page address and
 * top-most flag, and OnInit places the form by hand, using the owner window handle and the form's
 * own client size.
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
    /// New site message, top-most at the host window's bottom-right, so it needs the owner handle.
    /// </summary>
    public class SiteInMessageFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;

        public SiteInMessageFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            this.FormType = (int)CommonSelvaLinFormType.SiteInMessage;
            this.Url = this.appInfo.PageEndpoint + "/siteInMessage.html";
            // SelvaLinForm copies this into TopMost in its constructor.
            this.IsTopMost = true;
            this.OnInit = form =>
            {
                // Manual start position makes the form keep the Location set below instead of
                // being centred.
                form.StartPosition = FormStartPosition.Manual;
                // ClientSize has to be set before Location, because the corner position is
                // computed from it.
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(360, 240);
                // A form with no owner handle passes 0 here.
                form.Location = this.screenAdapterService.GetBottomRightCornerFormLocation(form.OwnerHwnd.GetValueOrDefault(), form.ClientSize);
            };
        }

        public override int FormType { get; }

        public override string Url { get; }

        public override bool IsTopMost { get; }

        public override Action<ISelvaLinForm> OnInit { get; }
    }
}
