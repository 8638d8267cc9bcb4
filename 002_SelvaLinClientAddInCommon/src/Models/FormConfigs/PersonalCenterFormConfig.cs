/*
 * Serves as the base configuration for the personal center window: it fixes the form type, turns
 * off web view reuse, copies the plug-in's top-most setting and supplies init and show callbacks.
 * Init sets manual positioning and a client size derived from a fixed 950 by 695 design size. Show
 * loads the page with the query, keeps a normal-state window off-screen while showing it, centers
 * it afterwards and restores a minimized window.
 */
using System;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    public abstract class PersonalCenterFormConfig : BaseFormConfig
    {
        private readonly IPluginInfoService pluginInfoService;
        private readonly IScreenAdapterService screenAdapterService;
        private readonly IAppInfo appInfo;

        public PersonalCenterFormConfig(IPluginInfoService pluginInfoService, IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            FormType = (int)CommonSelvaLinFormType.PersonalCenter;
            ReuseWebView2 = false;
            // Captured once here; Show reads FormTopMostStatus again on every call, so the two can
            // differ if the setting changes.
            IsTopMost = this.pluginInfoService.FormTopMostStatus;
            OnInit = form => {
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(950, 695);
            };
            OnShow = Show;
        }

        public override int FormType { get; }

        public override string Url { get; }

        public override bool IsTopMost { get; }

        public override bool ReuseWebView2 { get; }

        public override Action<ISelvaLinForm> OnInit { get; }

        public override Action<ISelvaLinForm, string> OnShow { get; }

        /// <summary>
        /// An empty or whitespace query loads Url as is; e.g. "tab=1" appends "?tab=1". Parking a
        /// normal-state window at int.MaxValue keeps it off-screen until the centering step after
        /// Show.
        /// </summary>
        private void Show(ISelvaLinForm form, string query)
        {
            var url = Url + (string.IsNullOrWhiteSpace(query) ? string.Empty : "?" + query);
            form.WebView.Url = url;
            if (form.WindowState == System.Windows.Forms.FormWindowState.Normal)
            {
                form.Location = new System.Drawing.Point(int.MaxValue, int.MaxValue);
            }

            // With an owner handle and top-most enabled, the form is hidden and re-shown owned by
            // the wrapped handle; otherwise it is made visible and activated without an owner.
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
            if (form.WindowState == System.Windows.Forms.FormWindowState.Normal)
            {
                form.Location = this.screenAdapterService.GetCenterScreenLocation(form.ClientSize);
            }

            if (form.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                form.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }
        }
    }
}
