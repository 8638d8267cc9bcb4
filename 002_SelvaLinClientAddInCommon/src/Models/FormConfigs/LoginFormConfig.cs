/*
 * Configures the login window as a dialog that loads login.html under the app's page endpoint. The
 * type, URL and dialog flag are fixed at construction from the injected services, and both
 * services must be non-null.
 */
using System;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    public class LoginFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;

        public LoginFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            FormType = (int)CommonSelvaLinFormType.Login;
            Url = this.appInfo.PageEndpoint + "/login.html";
            IsDialogForm = true;
            // Centers the form on screen and asks the screen adapter for a client size derived
            // from a fixed 747 by 531 design size.
            OnInit = form =>
            {
                form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(747, 531);
            };
        }

        public override int FormType { get; }

        public override string Url { get; }

        public override bool IsDialogForm { get; }

        public override Action<ISelvaLinForm> OnInit { get; }
    }
}
