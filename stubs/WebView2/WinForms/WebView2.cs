// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms): a plain Control
// hosting the stand-in renderer (CoreWebView2). It paints, as text on its background colour, the
// URL it was sent to and what came back (the page's title, status and size), so a screenshot shows
// which page a window hosts.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri source;
        private double zoomFactor = 1D;

        public WebView2()
        {
            this.SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = Color.White;
        }

        /// <summary>
        /// The renderer, null until EnsureCoreWebView2Async completes.
        /// </summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public bool AllowExternalDrop { get; set; } = true;

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public Color DefaultBackgroundColor
        {
            get => this.BackColor;
            set => this.BackColor = value;
        }

        public double ZoomFactor
        {
            get => this.zoomFactor;
            set
            {
                this.zoomFactor = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// Navigates to the URL; set before the renderer exists, it is loaded once it does.
        /// </summary>
        public Uri Source
        {
            get => this.CoreWebView2 != null ? new Uri(this.CoreWebView2.Source) : this.source;
            set
            {
                this.source = value ?? throw new ArgumentNullException(nameof(value));
                this.CoreWebView2?.Navigate(value.AbsoluteUri);
            }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (this.CoreWebView2 != null)
            {
                return;
            }

            environment = environment ?? await CoreWebView2Environment.CreateAsync();
            // The renderer is made later, on this thread's synchronization context, as the real one is.
            await Task.Yield();
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(nameof(WebView2));
            }

            this.CoreWebView2 = new CoreWebView2(environment, this.Invalidate);
            if (this.source != null)
            {
                this.CoreWebView2.Navigate(this.source.AbsoluteUri);
            }

            this.Invalidate();
        }

        public void Stop() => this.CoreWebView2?.Stop();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Stop();
            }

            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(this.BackColor);
            var text = this.CoreWebView2 == null
                ? "WebView2 stand-in: no renderer yet"
                : $"WebView2 stand-in\n{this.CoreWebView2.Source}\n{this.CoreWebView2.DocumentTitle}\n{this.CoreWebView2.PageSummary}";
            using (var font = new Font(this.Font.FontFamily, (float)(this.Font.Size * Math.Max(this.zoomFactor, 0.25))))
            {
                e.Graphics.DrawString(text, font, Brushes.Black, new RectangleF(8, 8, Math.Max(this.Width - 16, 1), Math.Max(this.Height - 16, 1)));
            }

            base.OnPaint(e);
        }
    }

    /// <summary>
    /// Options for making the renderer; the add-in library leaves them null.
    /// </summary>
    public class CoreWebView2CreationProperties
    {
    }
}
