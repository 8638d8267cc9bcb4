/*
 * Configures the protocol window as a dialog that loads protocol.html under the app's page
 * endpoint. The type, URL and dialog flag are fixed at construction, and both injected services
 * must be non-null.
 */
using System;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    public class ProtocolFormConfig : BaseFormConfig
    {
        private readonly IScreenAdapterService screenAdapterService;
        private readonly IAppInfo appInfo;

        public ProtocolFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            FormType = (int)CommonSelvaLinFormType.Protocol;
            Url = this.appInfo.PageEndpoint + "/protocol.html";
            IsDialogForm = true;
            // Centers the form on screen and asks the screen adapter for a client size derived
            // from a fixed 800 by 500 design size.
            OnInit = form =>
            {
                form.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(800, 500);
            };
        }

        public override int FormType { get; }

        public override bool IsDialogForm { get; }

        public override string Url { get; }

        public override Action<ISelvaLinForm> OnInit { get; }
    }
}
