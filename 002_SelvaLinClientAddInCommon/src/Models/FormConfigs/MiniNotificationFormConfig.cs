/*
 * Configures small top-most notices placed near the bottom-right of an owner window, several of
 * which can be open at once. Show loads the page with the query and reads an optional numeric
 * "type" to pick an offset and height. It then places the form, shows it owned by OwnerHwnd, and
 * on the form's first Show starts a 100 ms timer that re-applies the position. The timers
 * dictionary is the shared state: OnInit hooks FormClosed, so closing a notice stops and removes
 * its timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Windows.Forms;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using Timer = System.Windows.Forms.Timer;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    public class MiniNotificationFormConfig : BaseFormConfig
    {
        private readonly IAppInfo appInfo;
        private readonly IScreenAdapterService screenAdapterService;
        /// <summary>
        /// One timer per open notice, keyed by its form.
        /// </summary>
        private readonly Dictionary<object, Timer> timers = new Dictionary<object, Timer>();

        /// <summary>
        /// Gives each notice type an offset that is subtracted from the client size, so (-30, -40)
        /// enlarges the size passed to the corner placement by 30 and 40. Types not listed here use
        /// (0, 0).
        /// </summary>
        private readonly Dictionary<NotificationType, (int, int)> notificationOffsetMap =
            new Dictionary<NotificationType, (int, int)>
            {
                { NotificationType.FontInstallInProgress, (-30, -40) },
                { NotificationType.FontInstallNeedLogin, (-30, -40) },
                { NotificationType.FontNeedInstall, (-30, -40) },
                { NotificationType.FontInstallCompleted, (-30, -40) }
            };

        public MiniNotificationFormConfig(IAppInfo appInfo, IScreenAdapterService screenAdapterService)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            FormType = (int)CommonSelvaLinFormType.MiniNotification;
            Url = this.appInfo.PageEndpoint + "/miniNotification.html";
            IsTopMost = true;
            ReuseWebView2 = false;
            IsMultipleForm = true;
            OnInit = form =>
            {
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                form.ClientSize = this.screenAdapterService.GetClientSizeWithFixedSize(280, 299);
                // Subscribed once per form at init, which lets the close handler clean up the
                // timer that Show starts.
                form.FormClosed += HandleSiteInMessageFormClosed;
            };
            OnShow = Show;
        }

        public override int FormType { get; }

        public override string Url { get; }

        public override bool IsTopMost { get; }

        public override bool ReuseWebView2 { get; }

        public override bool IsMultipleForm { get; }

        public override bool NeedCloseOldForm { get; }

        public override Action<ISelvaLinForm> OnInit { get; }

        public override Action<ISelvaLinForm, string> OnShow { get; }

        /// <summary>
        /// Does nothing for a null, disposed or hidden form. Any exception from computing or
        /// setting the location closes the form, which raises FormClosed and so removes its timer.
        /// </summary>
        public void SetFormLocation(ISelvaLinForm form, int hwnd, int formOffsetX, int formOffsetY)
        {
            if (form != null && !form.IsDisposed && form.Visible)
            {
                try
                {
                    // E.g. a 280 by 68 client area with offsets (-30, -40) is passed as 310 by
                    // 108.
                    var newLocation = this.screenAdapterService.GetBottomRightCornerFormLocation(hwnd,
                        new Size(form.ClientSize.Width - formOffsetX, form.ClientSize.Height - formOffsetY));
                    form.Location = newLocation;
                }
                catch
                {
                    form.Close();
                }
            }
        }

        private void Show(ISelvaLinForm form, string query)
        {
            form.WebView.Url = Url + (string.IsNullOrWhiteSpace(query) ? string.Empty : "?" + query);
            // 判断是否是进度通知，坐标偏移修正
            int formOffsetX = 0, formOffsetY = 0;
            // E.g. "type=2&x=1" yields type 2. Any integer casts to NotificationType, even one the
            // enum does not name, while a non-integer value makes int.Parse throw out of Show.
            // Without a type key, both offsets stay 0 and the height is unchanged.
            var queryCollection = HttpUtility.ParseQueryString(query);
            if (queryCollection.AllKeys.Contains("type"))
            {
                var notificationType = (NotificationType)int.Parse(queryCollection["type"]);
                if (this.notificationOffsetMap.ContainsKey(notificationType))
                {
                    formOffsetX = this.notificationOffsetMap[notificationType].Item1;
                    formOffsetY = this.notificationOffsetMap[notificationType].Item2;
                }

                var screenScale = this.screenAdapterService.ScreenScale;
                // Heights are design values times ScreenScale, e.g. 68 at a scale of 1.25 gives
                // 85. They are set before placement so the ClientSize read below reflects them.
                if (notificationType == NotificationType.FontInstallInProgress)
                {
                    form.Height = (int)(68 * screenScale);
                }
                if (notificationType == NotificationType.FontInstallCompleted)
                {
                    form.Height = (int)(46 * screenScale);
                }
            }

            // The form is positioned before it is shown, then hidden so it can be shown with the
            // owner handle as its owner. OwnerHwnd.Value requires an owner handle to be set.
            var newLocation = this.screenAdapterService.GetBottomRightCornerFormLocation(
                form.OwnerHwnd.GetValueOrDefault(),
                new Size(form.ClientSize.Width - formOffsetX, form.ClientSize.Height - formOffsetY));
            form.Location = newLocation;
            form.Visible = false;
            var wrapper = new AddIn.Win32Window(form.OwnerHwnd.Value);
            form.Show(wrapper);

            // 窗口弹出后，会导致外部应用跳动，以下源码修正
            if (!timers.ContainsKey(form))
            {
                // A notice's first Show starts its timer. Its handler keeps the offsets captured
                // then and moves the notice back every 100 ms until the form closes.
                var timer = new Timer
                {
                    Interval = 100
                };
                timer.Tick += (sender, args) =>
                {
                    SetFormLocation(form, form.OwnerHwnd.GetValueOrDefault(), formOffsetX, formOffsetY);
                };
                // Keyed by the form instance, which is the same object FormClosed passes as
                // sender, so the close handler can find it.
                timers[form] = timer;
                timer.Start();
            }
        }

        /// <summary>
        /// Stops and drops the closed notice's timer; the other notices keep theirs.
        /// </summary>
        private void HandleSiteInMessageFormClosed(object sender, FormClosedEventArgs e)
        {
            // A form with no entry, such as one closed before its first Show, is ignored.
            if (this.timers.TryGetValue(sender, out var timer))
            {
                timer.Stop();
                timer.Dispose();
                this.timers.Remove(sender);
            }
        }
    }
}
