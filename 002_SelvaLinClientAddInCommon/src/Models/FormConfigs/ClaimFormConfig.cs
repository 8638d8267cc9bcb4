/*
 * Configures a centered, fixed-size reward form whose page address is the Url property, which is
 * left to BaseFormConfig or a subclass. The constructor fixes form type 28, copies the top-most
 * flag from the plugin info service, and turns off WebView2 reuse and the closing of an older
 * form. OnInit centers the form at a size derived from 950×695. OnShow loads the page with the
 * query appended, shows the window off-screen, then moves it to the screen center.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    /// <summary>
    /// 领积分/奖励内容配置项.
    /// </summary>
    public abstract class ClaimFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;
        private readonly IPluginInfoService pluginInfoService;

        public ClaimFormConfig(IPluginInfoService pluginInfoService, IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService = screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));

            this.FormType = 28;
            this.IsTopMost = pluginInfoService.FormTopMostStatus;
            this.ReuseWebView2 = false;
            this.NeedCloseOldForm = false;
            OnInit = form =>
            {
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(950, 695);
            };

            this.OnShow = Show;
        }

        #region public functions

        public override int FormType { get; }

        public override bool IsTopMost { get; }

        public override bool ReuseWebView2 { get; }

        public override bool NeedCloseOldForm { get; }

        public override Action<ISelvaLinForm> OnInit { get; }

        public override Action<ISelvaLinForm, string> OnShow { get; }

        #endregion

        #region private functions

        private void Show(ISelvaLinForm form, string query)
        {
            // A blank or whitespace query adds nothing, while "x.html" with the query "a=1"
            // becomes "x.html?a=1".
            var url = this.Url + (string.IsNullOrWhiteSpace(query) ? string.Empty : "?" + query);
            form.WebView.Url = url;
            // Parking the form at int.MaxValue keeps it out of sight while it is made visible, and
            // the last step moves it to the center.
            form.Location = new Point(int.MaxValue, int.MaxValue);
            var hWnd = form.OwnerHwnd;
            // This reads FormTopMostStatus again instead of using the IsTopMost snapshot from the
            // constructor. With an owner handle the form is shown as owned by that window;
            // otherwise it is simply shown and activated.
            if (hWnd.HasValue && this.pluginInfoService.FormTopMostStatus)
            {
                //这两行代码控制在show之前不显示窗口已解决背景色的问题
                form.Visible = false;
                var window = new Win32Window(hWnd.Value);
                form.Show(window);
            }
            else
            {
                form.Visible = true;
                form.Activate();
            }

            form.Location = screenAdapterService.GetCenterScreenLocation(form.ClientSize);
        }
        #endregion
    }
}
