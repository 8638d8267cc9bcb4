/*
 * Sets up the settings window. Its form type, page address and dialog flag are fixed in the
 * constructor, and OnInit centres the form at the adapter's size for 800 by 560.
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
    /// Settings page, shown as a dialog centred on screen.
    /// </summary>
    public class SettingFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;

        public SettingFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            this.FormType = (int)CommonSelvaLinFormType.Setting;
            // appInfo must be assigned before this line, or the read would hit null.
            this.Url = this.appInfo.PageEndpoint + "/setting.html";
            // When no OnShow is set, SelvaLinForm.Show opens a dialog form with ShowDialog and the
            // owner handle, so it is modal, and it disposes the form once the dialog closes.
            this.IsDialogForm = true;
            this.OnInit = form =>
            {
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(800, 560);
            };
        }

        public override int FormType { get; }

        public override string Url { get; }

        public override bool IsDialogForm { get; }

        public override Action<ISelvaLinForm> OnInit { get; }
    }
}
