/*
 * Configures the content pane form (type 3, contentPane.html under the page endpoint) and
 * remembers its size and position for each owner window. Show loads the URL, shows the form
 * off-screen, then reuses a stored size and position only if the owner handle matches and the
 * screen layout is unchanged; otherwise it applies the adapter's default size, centered.
 * HandelMemorableFormClosed writes the closing size and position back into
 * FormSizeAndPositionInfo, the state shared with the next Show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models.FormSizePosInfo;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    public abstract class ContentPaneFormConfig : BaseFormConfig
    {
        private readonly IPluginInfoService pluginInfoService;
        private readonly IScreenAdapterService screenAdapterService;
        private readonly IAppInfo appInfo;

        public ContentPaneFormConfig(IPluginInfoService pluginInfoService, IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService = screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));

            this.FormType = 3;
            this.Url = this.appInfo.PageEndpoint + "/contentPane.html";
            this.IsMemorable = true;
            this.IsTopMost = this.pluginInfoService.FormTopMostStatus;
            // Starting with no record means the first Show in the Normal state builds one and uses
            // the default placement.
            this.FormSizeAndPositionInfo = null;

            this.OnShow = Show;
        }

        #region public functions

        public override int FormType { get; }

        public override string Url { get; }

        public override bool IsMemorable { get; }

        public override bool IsTopMost { get; }

        public override FormSizeAndPositionInfo FormSizeAndPositionInfo { get; set; }

        public override Action<ISelvaLinForm, string> OnShow { get; }

        #endregion

        #region protected functions

        /// <summary>
        /// Matches the FormClosedEventHandler signature. It does nothing without a record or
        /// without an ISelvaLinForm sender, and it skips a minimized form so that a minimized
        /// placement is never stored.
        /// </summary>
        protected void HandelMemorableFormClosed(object sender, FormClosedEventArgs e)
        {
            if (this.FormSizeAndPositionInfo != null)
            {
                if (sender is ISelvaLinForm form && form.WindowState != FormWindowState.Minimized)
                {
                    this.FormSizeAndPositionInfo.FormSize = form.ClientSize;
                    this.FormSizeAndPositionInfo.FormPosition = form.Location;
                }
            }
        }
        /// <summary>
        /// This is virtual so subclasses can change the URL; by default the query "id=5" gives Url
        /// + "?id=5", and a blank query gives Url alone.
        /// </summary>
        protected virtual string GetUrl(string query)
        {
            return this.Url + (string.IsNullOrWhiteSpace(query) ? string.Empty : "?" + query);
        }
        #endregion

        #region private functions

        private void Show(ISelvaLinForm form, string query)
        {
            var url = this.GetUrl(query);
            form.WebView.Url = url;
            // Only a Normal window is parked off-screen; maximized or minimized windows keep their
            // location.
            if (form.WindowState == FormWindowState.Normal)
            {
                //这两行代码控制在show之前不显示窗口已解决背景色的问题
                form.Location = new Point(int.MaxValue, int.MaxValue);
            }

            var hWnd = form.OwnerHwnd;
            if (hWnd.HasValue && this.IsTopMost)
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

            if (form.WindowState == FormWindowState.Normal)
            {
                // A fresh record with no size or position replaces the old one when none exists,
                // when there is no owner handle, or when the recorded handle differs, which ties
                // the memory to one owner window.
                if (this.FormSizeAndPositionInfo == null || !hWnd.HasValue || this.FormSizeAndPositionInfo.HWND != hWnd)
                {
                    this.FormSizeAndPositionInfo = new FormSizeAndPositionInfo
                    {
                        HWND = hWnd,
                        ScreensInfo = this.screenAdapterService.GetCurrentScreensInfo(),
                    };
                }
                else
                {
                    var currentScreensInfo = screenAdapterService.GetCurrentScreensInfo();
                    var historyScreensInfo = FormSizeAndPositionInfo.ScreensInfo;
                    // A changed monitor layout clears the stored size and position and records the
                    // new layout.
                    if (this.IsScreensInfoChanged(currentScreensInfo, historyScreensInfo))
                    {
                        this.FormSizeAndPositionInfo.ScreensInfo = currentScreensInfo;
                        this.FormSizeAndPositionInfo.FormPosition = null;
                        this.FormSizeAndPositionInfo.FormSize = null;
                    }
                }

                // A missing size or position after these resets means the default size, centered.
                // The early return skips the minimized check, which cannot hold inside this Normal
                // branch.
                if (!this.FormSizeAndPositionInfo.FormSize.HasValue || !this.FormSizeAndPositionInfo.FormPosition.HasValue)
                {
                    form.ClientSize = this.screenAdapterService.GetContentPaneFormClientSize();
                    form.Location = this.screenAdapterService.GetCenterScreenLocation(form.ClientSize);
                    return;
                }

                form.ClientSize = this.FormSizeAndPositionInfo.FormSize.Value;
                form.Location = this.FormSizeAndPositionInfo.FormPosition.Value;
            }

            // A minimized form is restored to Normal without touching the stored record.
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }
        }


        /// <summary>
        /// Determine current screens info and memory screens info
        /// </summary>
        private bool IsScreensInfoChanged(List<ScreenInfo> currentScreensInfo, List<ScreenInfo> historyScreensInfo)
        {
            // The lists are compared in order, so the same monitors listed in another order count
            // as changed. For example, history [(0,0,1920,1080)] and current [(0,0,2560,1440)]
            // differ on Width, so this returns true.
            if (historyScreensInfo.Count != currentScreensInfo.Count)
            {
                return true;
            }

            for (int i = 0; i < historyScreensInfo.Count; i++)
            {
                if (historyScreensInfo[i].CompareTo(currentScreensInfo[i]) != 0)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
