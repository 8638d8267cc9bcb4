// Stand-in for an Office application's main window and its object model (Application, the active
// document): a WinForms window with the ribbon on top, holding one open document. An add-in reaches
// it through its IApplicationService: the window handle, Office's version, the document's path and
// custom properties, Save, and minimizing the window.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Office.Core
{
    public class OfficeWindow : System.Windows.Forms.Form
    {
        private readonly Label documentView = new Label { Dock = DockStyle.Fill, Padding = new Padding(12), Font = new Font(FontFamily.GenericSansSerif, 11) };

        public OfficeWindow(string applicationName, string version)
        {
            this.ApplicationName = applicationName;
            this.Version = version;
            this.Text = applicationName;
            this.Size = new Size(1200, 520);
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(20, 20);
            this.Controls.Add(this.documentView);
            this.Controls.Add(this.Ribbon.View);
        }

        /// <summary>
        /// Raised after a document is opened, as Office's document-open event.
        /// </summary>
        public event Action<OfficeDocument> DocumentOpen;

        public string ApplicationName { get; }

        public string Version { get; }

        public Ribbon Ribbon { get; } = new Ribbon();

        public OfficeDocument ActiveDocument { get; private set; }

        public OfficeDocument Open(string path)
        {
            this.ActiveDocument = new OfficeDocument(path);
            this.ActiveDocument.Saved += this.ShowDocument;
            this.ShowDocument();
            this.DocumentOpen?.Invoke(this.ActiveDocument);
            return this.ActiveDocument;
        }

        private void ShowDocument()
        {
            var document = this.ActiveDocument;
            this.Text = document.Name + " - " + this.ApplicationName;
            this.documentView.Text = document.FullName + Environment.NewLine
                + string.Join(Environment.NewLine, document.CustomProperties.Select(property => $"  {property.Key} = {property.Value}"));
        }
    }
}
