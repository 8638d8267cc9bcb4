using System;
using System.Windows.Forms;
using Microsoft.Office.Core;
using SelvaLin.Client.AddIn.Common.Services;

namespace SelvaLin.Client.AddInHost
{
    /// <summary>
    /// The Office application as the library sees it: the Office window and its open document.
    /// </summary>
    public class ApplicationService : IApplicationService
    {
        private readonly OfficeWindow window;

        /// <summary>
        /// Built on the UI thread: the window's handle is read here, once.
        /// </summary>
        public ApplicationService(OfficeWindow window)
        {
            this.window = window ?? throw new ArgumentNullException(nameof(window));
            this.ApplicationHWnd = (int)window.Handle;
        }

        public bool ApplicationActive => System.Windows.Forms.Form.ActiveForm == this.window;

        public int? ApplicationHWnd { get; }

        public string ApplicationVersion => this.window.Version;

        public string ApplicationPath => AppDomain.CurrentDomain.BaseDirectory;

        public string FolderPath => this.window.ActiveDocument?.FolderPath;

        public string FileName => this.window.ActiveDocument?.Name;

        public void ActivateApplication()
        {
            this.window.Activate();
        }

        public void MinimizeApplicationWindow()
        {
            this.window.WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// Null when the document has no such property.
        /// </summary>
        public string GetCustomProperty(string key)
        {
            string value = null;
            this.window.ActiveDocument?.CustomProperties.TryGetValue(key, out value);
            return value;
        }

        public void RemoveCustomProperty(string key)
        {
            this.window.ActiveDocument?.CustomProperties.Remove(key);
        }

        public void Save(bool isForce = false)
        {
            this.window.ActiveDocument?.Save();
        }
    }
}
