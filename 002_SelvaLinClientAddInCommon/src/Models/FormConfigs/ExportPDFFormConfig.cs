/*
 * Configures the PDF export form, type 2, loaded from exportPDF.html under the page endpoint as a
 * dialog form. It matches ExportImageFormConfig except for type and page: it is centered in OnInit
 * at a size derived from 906×596, has no OnShow hook, and keeps the base defaults for WebView2
 * reuse, closing an older form and top-most state.
 */
using System;
using System.Windows.Forms;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    public class ExportPDFFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;

        public ExportPDFFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService = screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));

            this.FormType = 2;
            this.Url = this.appInfo.PageEndpoint + "/exportPDF.html";
            this.IsDialogForm = true;
            this.OnInit = form =>
            {
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(906, 596);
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
