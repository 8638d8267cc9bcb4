/*
 * Configures the message dialog form, type 1, loaded from alertModal.html under the page endpoint
 * and flagged as a dialog. OnInit centers the form and sizes it through the screen adapter's
 * message-dialog size for the value 156. No OnShow is set, so it stays null from BaseFormConfig.
 */
using System;
using System.Windows.Forms;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    /// <summary>
    /// Or change name to message box config.
    /// </summary>
    public class DialogFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;

        public DialogFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService = screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));

            this.FormType = 1;
            this.Url = this.appInfo.PageEndpoint + "/alertModal.html";
            // The other base defaults, such as WebView2 reuse and closing an older form, stay on.
            this.IsDialogForm = true;

            this.OnInit = form =>
            {
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = this.screenAdapterService.GetMessageDialogClientSize(156);
            };
        }

        #region public functions

        public override int FormType { get; }

        public override string Url { get; }

        public override bool IsDialogForm { get; }

        public override Action<ISelvaLinForm> OnInit { get; }

        #endregion
    }
}
