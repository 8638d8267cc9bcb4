/*
 * Configures the recognition window, which loads ocrRecognition.html with an optional query. Init
 * sets a CenterParent start position and the image-enhance client size from the screen adapter.
 * Show always parks the form at int.MaxValue, then shows it either owned by the wrapped owner
 * handle or as a plain activated window. It then centers the form on screen, whatever its window
 * state.
 */
using System;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    public class RecognitionFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;
        private readonly IPluginInfoService pluginInfoService;

        public RecognitionFormConfig(IPluginInfoService pluginInfoService, IAppInfo appInfo,
            IScreenAdapterService screenAdapterService)
        {
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            this.FormType = (int)CommonSelvaLinFormType.Recognition;
            Url = this.appInfo.PageEndpoint + "/ocrRecognition.html";
            // Copies the setting once; Show checks the live value each time it runs.
            IsTopMost = pluginInfoService.FormTopMostStatus;
            OnInit = form =>
            {
                form.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                form.ClientSize = this.screenAdapterService.GetImageEnhanceFormClientSize();
            };
            OnShow = Show;
        }

        public override int FormType { get; }

        public override string Url { get; }

        public override bool IsTopMost { get; }

        public override bool NeedCloseOldForm { get; }

        public override Action<ISelvaLinForm> OnInit { get; }

        public override Action<ISelvaLinForm, string> OnShow { get; }

        /// <summary>
        /// A query of "img=1" loads the page URL followed by "?img=1", and an empty query adds
        /// nothing. Placement here does not check WindowState, and the state is left unchanged.
        /// </summary>
        private void Show(ISelvaLinForm form, string query)
        {
            var url = Url + (string.IsNullOrWhiteSpace(query) ? string.Empty : "?" + query);
            form.WebView.Url = url;
            form.Location = new System.Drawing.Point(int.MaxValue, int.MaxValue);
            if (form.OwnerHwnd is not null && this.pluginInfoService.FormTopMostStatus)
            {
                form.Visible = false;
                var wrapper = new AddIn.Win32Window(form.OwnerHwnd.GetValueOrDefault());
                form.Show(wrapper);
            }
            else
            {
                form.Visible = true;
                form.Activate();
            }

            // This explicit Location, computed from ClientSize after the form is shown, replaces
            // wherever the CenterParent start position put it.
            form.Location = this.screenAdapterService.GetCenterScreenLocation(form.ClientSize);
        }
    }
}
