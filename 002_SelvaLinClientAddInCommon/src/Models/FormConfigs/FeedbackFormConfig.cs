/*
 * Configures the feedback window, which normally shows the feedback.html page in a WebView and
 * switches to a native WinForms form when WebView2 reports an error. The constructor fixes the
 * type, URL and top-most flag, and wires the init, show and error callbacks. The error callback
 * clears the form and builds labels, a text box and a label that serves as the submit button. The
 * text box shows a grey hint while empty, and the button's back color doubles as its enabled
 * state, so the focus and text-change handlers must keep color and content in step. Submitting
 * logs the text as a telemetry event and swaps the input controls for a success picture and two
 * labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SelvaLin.Client.AddIn.Common.Form;
using SelvaLin.Client.AddIn.Common.Properties;
using SelvaLin.Client.AddIn.Common.Services;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Utils;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models.FormConfigs
{
    public class FeedbackFormConfig : BaseFormConfig
    {
        private readonly IPluginInfoService pluginInfoService;
        private readonly IScreenAdapterService screenAdapterService;
        private readonly IAppInfo appInfo;
        private readonly ITelemetryLogger telemetryLogger;
        private Label titleLabel;
        private Label successLabel;
        private Label thankLabel;
        private Label buttonLabel;
        private TextBox textBox;
        private PictureBox pictureBox;
        /// <summary>
        /// Hint shown in the empty text box. A box counts as showing the hint only when its text
        /// equals this and its color equals hintTextColor, so typed text that happens to match
        /// stays editable.
        /// </summary>
        private readonly string hintText = "请在此描述你遇到的问题";
        private readonly Color defaultTextColor = Color.FromArgb(36, 36, 36);
        private readonly Color hintTextColor = Color.FromArgb(161, 159, 157);
        /// <summary>
        /// The submit label is clickable exactly when its BackColor equals this value; SubmitClick
        /// compares against it instead of keeping a separate flag.
        /// </summary>
        private readonly Color clickableButtonColor = Color.FromArgb(212, 69, 25);
        private readonly Color clickableButtonFontColor = Color.White;
        private readonly Color unclickableButtonColor = Color.FromArgb(240, 240, 240);
        private readonly Color unclickableButtonFontColor = Color.FromArgb(189, 189, 189);

        public FeedbackFormConfig(IPluginInfoService pluginInfoService, IAppInfo appInfo,
            IScreenAdapterService screenAdapterService, ITelemetryLogger telemetryLogger)
        {
            this.pluginInfoService = pluginInfoService ?? throw new ArgumentNullException(nameof(pluginInfoService));
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.screenAdapterService =
                screenAdapterService ?? throw new ArgumentNullException(nameof(screenAdapterService));
            this.telemetryLogger = telemetryLogger ?? throw new ArgumentNullException(nameof(telemetryLogger));
            FormType = (int)CommonSelvaLinFormType.Feedback;
            Url = this.appInfo.PageEndpoint + "/feedback.html";
            // Read once at construction, so later changes to the plug-in's top-most setting do not
            // alter this config's IsTopMost; Show reads the live value instead.
            IsTopMost = this.pluginInfoService.FormTopMostStatus;
            NeedCloseOldForm = false;
            OnInit = form => { form.ClientSize = this.screenAdapterService.GetFeedbackFormClientSize(); };
            OnShow = Show;
            // Runs when WebView2 fails. It marks the form so Show centers it without the
            // off-screen step, removes every existing control including the web view, and builds
            // the native form in its place; it returns false.
            CustomHandleWebView2Error = form =>
            {
                form.WebView2Error = true;
                form.Controls.Clear();
                InitializeComponentWinForm(form);
                return false;
            };
        }

        public override Func<ISelvaLinForm, bool> CustomHandleWebView2Error { get; }

        public override int FormType { get; }

        public override string Url { get; }

        public override bool IsTopMost { get; }

        public override bool NeedCloseOldForm { get; }

        public override Action<ISelvaLinForm> OnInit { get; }

        public override Action<ISelvaLinForm, string> OnShow { get; }

        /// <summary>
        /// Creates new controls on each call and overwrites the fields, so the handlers below act
        /// on the latest set. Sizes and positions are design values multiplied by ScreenScale; e.g.
        /// with a scale of 1.5 the title sits at (36, 33) and is 240 by 33.
        /// </summary>
        private void InitializeComponentWinForm(ISelvaLinForm form)
        {
            this.titleLabel = new Label();
            this.successLabel = new Label();
            this.thankLabel = new Label();
            this.buttonLabel = new Label();
            this.textBox = new TextBox();
            this.pictureBox = new PictureBox();
            var screenScale = this.screenAdapterService.ScreenScale;
            form.SuspendLayout();

            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.ClientSize = this.screenAdapterService.GetFeedbackFormClientSize();
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.BackColor = Color.White;
            form.StartPosition = FormStartPosition.CenterScreen;

            // titleLabel
            this.titleLabel.Text = "告诉我们你遇到的问题";
            this.titleLabel.TextAlign = ContentAlignment.MiddleLeft;
            this.titleLabel.Font = new Font("Microsoft YaHei", 10F);
            this.titleLabel.ForeColor = this.defaultTextColor;
            this.titleLabel.BackColor = Color.Transparent;
            this.titleLabel.ClientSize = new Size((int)(160 * screenScale), (int)(22 * screenScale));
            this.titleLabel.Location = new Point((int)(24 * screenScale), (int)(22 * screenScale));
            form.Controls.Add(this.titleLabel);

            // textBox
            this.textBox.AcceptsReturn = true;
            this.textBox.AcceptsTab = true;
            this.textBox.Multiline = true;
            this.textBox.ScrollBars = ScrollBars.Vertical;
            this.textBox.Font = new Font("Microsoft YaHei", 8F);
            // Takes 24 units off each side and 160 units off the height for the areas above and
            // below it; e.g. a 740 by 500 client area at scale 1 gives a 692 by 340 box.
            this.textBox.ClientSize = new Size((int)(form.ClientSize.Width - 48 * screenScale),
                (int)(form.ClientSize.Height - 160 * screenScale));
            this.textBox.Location = new Point((int)(24 * screenScale), (int)(68 * screenScale));
            // Called before TextChanged is subscribed, so writing the hint here does not turn the
            // button clickable.
            this.SetDefaultText(this.textBox);
            this.textBox.GotFocus += EnterWhenEmpty;
            this.textBox.LostFocus += LeaveWhenEmpty;
            this.textBox.TextChanged += TextChangedEvent;
            form.Controls.Add(this.textBox);

            // buttonLabel
            this.buttonLabel.Text = "提交";
            this.buttonLabel.TextAlign = ContentAlignment.MiddleCenter;
            this.buttonLabel.Font = new Font(new FontFamily("Segoe UI"), 10F);
            this.buttonLabel.ClientSize = new Size((int)(166 * screenScale), (int)(44 * screenScale));
            // Anchored from the bottom-right. 190 units from the right edge leaves a 24-unit
            // margin after the 166-unit width, and 68 from the bottom leaves 24 below the 44-unit
            // height.
            this.buttonLabel.Location = new Point(
                (int)(form.ClientSize.Width - 190 * screenScale),
                (int)(form.ClientSize.Height - 68 * screenScale));
            // Starts disabled because the box holds only the hint.
            this.SetUnClickableButton();
            this.buttonLabel.Click += SubmitClick;
            form.Controls.Add(this.buttonLabel);

            // pictureBox
            this.pictureBox.Visible = false;
            this.pictureBox.Image = Resources.feedback_succeed;
            this.pictureBox.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBox.BackColor = Color.Transparent;
            this.pictureBox.ClientSize = new Size((int)(138 * screenScale), (int)(138 * screenScale));
            this.pictureBox.Location = new Point((int)(301 * screenScale), (int)(98 * screenScale));
            form.Controls.Add(this.pictureBox);

            // successLabel
            this.successLabel.Visible = false;
            this.successLabel.Text = "反馈提交成功";
            this.successLabel.TextAlign = ContentAlignment.MiddleCenter;
            this.successLabel.Font = new Font("Microsoft YaHei", 12.5F);
            this.successLabel.ForeColor = this.defaultTextColor;
            this.successLabel.BackColor = Color.Transparent;
            // Spans the full client width from x = 0, so MiddleCenter alignment centers the text
            // on the form.
            this.successLabel.ClientSize = new Size(form.ClientSize.Width, (int)(28 * screenScale));
            this.successLabel.Location = new Point(0, (int)(256 * screenScale));
            form.Controls.Add(this.successLabel);

            // thankLabel
            this.thankLabel.Visible = false;
            this.thankLabel.Text = "感谢反馈，我们会及时处理";
            this.thankLabel.TextAlign = ContentAlignment.MiddleCenter;
            this.thankLabel.Font = new Font("Microsoft YaHei", 8F);
            this.thankLabel.ForeColor = Color.FromArgb(97, 97, 97);
            this.thankLabel.BackColor = Color.Transparent;
            this.thankLabel.ClientSize = new Size(form.ClientSize.Width, (int)(16 * screenScale));
            this.thankLabel.Location = new Point(0, (int)(292 * screenScale));
            form.Controls.Add(this.thankLabel);
        }

        /// <summary>
        /// Clears the hint on focus only when both text and color match the hint state. Clearing
        /// the text raises TextChanged, which greys out the button.
        /// </summary>
        private void EnterWhenEmpty(object sender, EventArgs e)
        {
            if (sender is TextBox textBox && textBox.Text == this.hintText && textBox.ForeColor == this.hintTextColor)
            {
                textBox.Text = string.Empty;
                textBox.ForeColor = this.defaultTextColor;
            }
        }

        /// <summary>
        /// On focus loss, restores the hint if the box is empty or holds only whitespace.
        /// </summary>
        private void LeaveWhenEmpty(object sender, EventArgs e)
        {
            if (sender is TextBox textBox)
            {
                this.SetDefaultText(textBox);
            }
        }

        /// <summary>
        /// Once TextChanged is attached, assigning the hint raises it, and that handler would mark
        /// the non-empty hint clickable. The button is therefore reset after the text is written,
        /// so these lines must stay in this order.
        /// </summary>
        private void SetDefaultText(TextBox textBox)
        {
            if (string.IsNullOrWhiteSpace(textBox.Text))
            {
                textBox.Text = this.hintText;
                textBox.ForeColor = this.hintTextColor;
                SetUnClickableButton();
            }
        }

        /// <summary>
        /// Ignores clicks unless the sender is a Label whose BackColor is the clickable color.
        /// TextChangedEvent sets that color only for text containing a non-whitespace character,
        /// and SetDefaultText resets it after writing the hint, so the hint itself can't be
        /// submitted.
        /// </summary>
        private void SubmitClick(object sender, EventArgs e)
        {
            if (!(sender is Label button) || button.BackColor != this.clickableButtonColor)
            {
                return;
            }

            // The raw text goes into the event properties together with a fixed origin value. This
            // includes any line breaks or tabs, which the box accepts.
            var properties = new Dictionary<string, string>
            {
                { "feedbackContent", this.textBox.Text },
                { "origin", "SelvaLinTab" }
            };
            this.telemetryLogger?.LogEvent("OP_UserFeedback_SubmitButton_Click", properties);
            // Switches the form to its success view; the input controls become visible again only
            // when InitializeComponentWinForm builds a new set.
            button.Visible = false;
            this.titleLabel.Visible = false;
            this.textBox.Visible = false;
            this.pictureBox.Visible = true;
            this.successLabel.Visible = true;
            this.thankLabel.Visible = true;
        }

        /// <summary>
        /// Enables the button for any text with a non-whitespace character and disables it
        /// otherwise; this also fires when code assigns Text.
        /// </summary>
        private void TextChangedEvent(object sender, EventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (string.IsNullOrWhiteSpace(textBox.Text))
                {
                    SetUnClickableButton();
                }
                else
                {
                    this.buttonLabel.ForeColor = this.clickableButtonFontColor;
                    this.buttonLabel.BackColor = this.clickableButtonColor;
                }
            }
        }

        private void SetUnClickableButton()
        {
            this.buttonLabel.ForeColor = this.unclickableButtonFontColor;
            this.buttonLabel.BackColor = this.unclickableButtonColor;
        }

        /// <summary>
        /// Builds the page URL: e.g. a query of "id=5" gives PageEndpoint + "/feedback.html?id=5",
        /// while an empty or whitespace query adds nothing.
        /// </summary>
        private void Show(ISelvaLinForm form, string query)
        {
            var url = Url + (string.IsNullOrWhiteSpace(query) ? string.Empty : "?" + query);
            form.WebView.Url = url;
            // With a working web view, a normal-state window is first parked at int.MaxValue so it
            // is off-screen while being shown, and it is centered afterwards. In the fallback case
            // it is centered before showing.
            if (form.WindowState == FormWindowState.Normal)
            {
                if (!form.WebView2Error)
                {
                    form.Location = new Point(int.MaxValue, int.MaxValue);
                }
                else
                {
                    form.Location = this.screenAdapterService.GetCenterScreenLocation(form.ClientSize);
                }
            }

            // With an owner handle and top-most enabled, the form is hidden and shown again with
            // the wrapped handle as its owner; otherwise it is made visible and activated without
            // an owner.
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

            // Completes the web view case, moving the form back from the off-screen spot it was
            // given before showing.
            if (form.WindowState == FormWindowState.Normal && !form.WebView2Error)
            {
                form.Location = this.screenAdapterService.GetCenterScreenLocation(form.ClientSize);
            }

            // A minimized window is restored after the steps above, which skip placement because
            // they only handle the Normal state.
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }
        }
    }
}
