/*
 * Configures the PDF preview window. The constructor fixes its form type and page address, and
 * supplies an OnInit callback that centres the form and asks the screen adapter for the client
 * size matching 906 by 596.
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
    /// Preview of the PDF a converted file came from, at the PDF toolbox's size.
    /// </summary>
    public class PDFPreviewFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;

        public PDFPreviewFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            this.FormType = (int)CommonSelvaLinFormType.PDFPreview;
            // The address is built once here, so it stays fixed after construction;
            // SelvaLinForm.Show adds ?key=value pairs only when it is given any.
            this.Url = this.appInfo.PageEndpoint + "/pdfPreview.html";
            this.OnInit = form =>
            {
                form.StartPosition = FormStartPosition.CenterScreen;
                // The adapter is read when OnInit runs, not when the config is built.
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(906, 596);
            };
        }

        public override int FormType { get; }

        public override string Url { get; }

        public override Action<ISelvaLinForm> OnInit { get; }
    }
}
