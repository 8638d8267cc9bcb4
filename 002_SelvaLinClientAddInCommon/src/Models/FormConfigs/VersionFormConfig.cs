/*
 * Configures the what's-new window. The constructor fixes its form type and page address, and
 * OnInit centres the form at the adapter's size for 640 by 480.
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
    /// What's-new page after an update, centred on screen and owned by the host window.
    /// </summary>
    public class VersionFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;

        public VersionFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            this.FormType = (int)CommonSelvaLinFormType.Version;
            this.Url = this.appInfo.PageEndpoint + "/version.html";
            // OnInit only sets position and size. The owner comes from the handle that
            // SelvaLinForm passes when it shows the form.
            this.OnInit = form =>
            {
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(640, 480);
            };
        }

        /// <summary>
        /// These are getter-only overrides: the constructor writes this class's backing fields, so
        /// the values cannot change later.
        /// </summary>
        public override int FormType { get; }

        public override string Url { get; }

        public override Action<ISelvaLinForm> OnInit { get; }
    }
}
