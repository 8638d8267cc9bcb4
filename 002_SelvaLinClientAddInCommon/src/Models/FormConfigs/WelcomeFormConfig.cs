/*
 * Configures the Welcome form type. Its page is welcome.html under the app's page endpoint, and
 * its OnInit callback sizes the window and places it over the owner window.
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
    /// First-run welcome page, centred on the host window, so it needs the owner handle.
    /// </summary>
    public class WelcomeFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;

        public WelcomeFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            this.FormType = (int)CommonSelvaLinFormType.Welcome;
            this.Url = this.appInfo.PageEndpoint + "/welcome.html";
            this.OnInit = form =>
            {
                // Manual placement makes WinForms keep the Location set below instead of choosing
                // its own.
                form.StartPosition = FormStartPosition.Manual;
                // This is 720×480 logical pixels scaled by ScreenScale, so 1080×720 at 144 dpi. It
                // is set before Location because the location is centred on this size.
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(720, 480);
                // With no owner, GetValueOrDefault passes 0, which names no window, so the
                // location lookup throws.
                form.Location = this.screenAdapterService.GetWelcomeFormLocation(form.OwnerHwnd.GetValueOrDefault(), form.ClientSize);
            };
        }

        public override int FormType { get; }

        public override string Url { get; }

        public override Action<ISelvaLinForm> OnInit { get; }
    }
}
