using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.AddIn;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Models.FormConfigs;
using SelvaLin.Client.AddIn.Common.Services;

namespace SelvaLin.Client.AddIn.Common.Form
{
    /// <summary>
    /// The borderless window every form type opens in. Its config sizes, places and shows it; its
    /// page runs in a web view from the factory, which gets the view back when the window closes.
    /// </summary>
    public class SelvaLinForm : System.Windows.Forms.Form, ISelvaLinForm
    {
        private readonly IBaseFormConfig config;
        private readonly IWebView2Factory webView2Factory;

        public SelvaLinForm(IBaseFormConfig config, IWebView2Factory webView2Factory, int? ownerHwnd)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.webView2Factory = webView2Factory ?? throw new ArgumentNullException(nameof(webView2Factory));
            this.OwnerHwnd = ownerHwnd;
            this.FormBorderStyle = FormBorderStyle.None;
            // Sizes come from the screen adapter already scaled.
            this.AutoScaleMode = AutoScaleMode.None;
            this.BackColor = Color.White;
            this.TopMost = config.IsTopMost;
            this.FormClosed += (sender, e) => this.ReleaseWebView();
        }

        public int FormType => this.config.FormType;

        public bool IsDialogForm => this.config.IsDialogForm;

        public int? OwnerHwnd { get; set; }

        public IWebView WebView { get; private set; }

        public bool WebView2Error { get; set; }

        /// <summary>
        /// Gets the web view on first show, then lets the config's OnShow load the page and show
        /// the window; without one the page is loaded here and the window shown owned by
        /// OwnerHwnd, modal for a dialog. A null query means none.
        /// </summary>
        public async Task Show(Dictionary<string, string> queryKeyValuePairs)
        {
            if (this.WebView == null)
            {
                var webView = await this.webView2Factory.GetWebViewAsync(this, () => this.config.CustomHandleWebView2Error(this), this.Close, this.config.ReuseWebView2);
                if (this.IsDisposed)
                {
                    // Closed while the view was made, e.g. after a WebView2 error.
                    this.webView2Factory.Release(webView);
                    return;
                }

                this.WebView = webView;
                if (!this.WebView2Error && webView?.WebView2Instance != null)
                {
                    this.Controls.Add(webView.WebView2Instance);
                }
            }

            var query = string.Join("&", (queryKeyValuePairs ?? new Dictionary<string, string>())
                .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? string.Empty)));
            this.config.BeforeShow?.Invoke(this);
            if (this.config.OnShow != null)
            {
                this.config.OnShow(this, query);
                return;
            }

            this.WebView.Url = this.config.Url + (string.IsNullOrEmpty(query) ? string.Empty : "?" + query);
            var owner = this.OwnerHwnd.HasValue ? new Win32Window(this.OwnerHwnd.Value) : null;
            if (this.Visible)
            {
                this.Activate();
            }
            else if (this.IsDialogForm)
            {
                // Shown from the message loop, so the caller can hook FormClosed first.
                await Task.Yield();
                this.ShowDialog(owner);
                // A closed dialog is only hidden; it is disposed as a closed window is.
                this.Dispose();
            }
            else
            {
                this.Show(owner);
            }
        }

        public void Minimize()
        {
            this.WindowState = FormWindowState.Minimized;
        }

        public void Reload()
        {
            this.WebView?.WebView2Instance?.CoreWebView2?.Reload();
        }

        public void PostMessage(MessageType messageType, object data)
        {
            this.WebView?.PostMessage(JsonConvert.SerializeObject(new Message<MessageType, object>(messageType, data)));
        }

        private void ReleaseWebView()
        {
            if (this.WebView == null)
            {
                return;
            }

            // Taken off the window first, so disposing the window leaves a pooled view alive.
            this.Controls.Remove(this.WebView.WebView2Instance);
            this.webView2Factory.Release(this.WebView);
            this.WebView = null;
        }
    }
}
