/*
 * Configures the PDF conversion form, type 11, loaded from convertPDF.html under the page
 * endpoint. OnInit centers it at a size derived from 906×596. OnShow reloads the page with the
 * query appended, shows and activates the form without an owner window, and re-centers it when it
 * is in the Normal state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    /// <summary>
    /// PDF form config.
    /// </summary>
    public class ConvertPDFFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;


        public ConvertPDFFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService = screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));

            this.FormType = 11;
            this.Url = this.appInfo.PageEndpoint + "/convertPDF.html";

            this.OnInit = (form) =>
            {
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(906, 596);
            };

            this.OnShow = Show;
        }

        #region public functions

        public override int FormType { get; }

        public override string Url { get; }

        public override Action<ISelvaLinForm> OnInit { get; }

        public override Action<ISelvaLinForm, string> OnShow { get; }

        #endregion

        #region private functions

        private void Show(ISelvaLinForm form, string query)
        {
            form.WebView.Url = this.Url + (string.IsNullOrWhiteSpace(query) ? string.Empty : "?" + query);
            // Only a Normal window is parked off-screen and later re-centered, so a maximized
            // window keeps its layout.
            if (form.WindowState == FormWindowState.Normal)
            {
                //这两行代码控制在show之前不显示窗口已解决背景色的问题
                form.Location = new Point(int.MaxValue, int.MaxValue);
            }
            form.Visible = true;
            form.Activate();
            if (form.WindowState == FormWindowState.Normal)
            {
                form.Location = screenAdapterService.GetCenterScreenLocation(form.ClientSize);
            }

            // A minimized form is restored to Normal after the centering step, so it is not
            // re-centered.
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }
        }
        #endregion
    }
}
