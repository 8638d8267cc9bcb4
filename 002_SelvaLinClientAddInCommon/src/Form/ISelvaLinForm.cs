/*
 * Describes a form through the Windows Forms members callers need, such as the Deactivate,
 * FormClosed and VisibleChanged events, sizing and placement, Show, ShowDialog, Hide, Close and
 * Invoke. It adds members for a page hosted in a web view: an async Show taking query pairs, an
 * optional owner handle, the IWebView, a WebView2 error flag, Minimize, Reload and PostMessage
 * with a MessageType. It extends IDisposable, and IsDisposed lets callers check a form before
 * using it again.
 */
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelvaLin.Client.AddIn.Common.Form
{
    public interface ISelvaLinForm : IDisposable
    {
        event EventHandler Deactivate;

        event FormClosedEventHandler FormClosed;

        event EventHandler VisibleChanged;

        FormStartPosition StartPosition { get; set; }

        int Width { get; set; }

        int Height { get; set; }

        Size ClientSize { get; set; }

        Size MinimumSize { get; set; }

        FormWindowState WindowState { get; set; }

        Point Location { get; set; }

        Control.ControlCollection Controls { get; }

        AutoScaleMode AutoScaleMode { get; set; }

        FormBorderStyle FormBorderStyle { get; set; }

        bool MaximizeBox { get; set; }

        bool ShowInTaskbar { get; set; }

        void Activate();

        void Show(IWin32Window wn);

        DialogResult ShowDialog();

        DialogResult ShowDialog(IWin32Window wn);

        void SuspendLayout();

        void Close();

        void Hide();

        bool IsDisposed { get; }

        Color BackColor { get; set; }

        bool Visible { get; set; }

        bool IsHandleCreated { get; }

        /// <summary>
        /// As on a Control, these run the delegate on the thread that owns the handle, so
        /// IsHandleCreated should be true first.
        /// </summary>
        object Invoke(Delegate action);

        IAsyncResult BeginInvoke(Delegate action);

        bool IsDialogForm { get; }

        Task Show(Dictionary<string, string> queryKeyValuePairs);

        int? OwnerHwnd { get; set; }

        IWebView WebView { get; }

        bool WebView2Error { get; set; }

        void Minimize();

        void Reload();

        void PostMessage(MessageType messageType, object data);
    }
}
