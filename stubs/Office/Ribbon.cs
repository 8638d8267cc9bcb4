// Stand-in for Office's ribbon: it reads an add-in's ribbon XML (customUI), shows its tabs, groups,
// menus and buttons, asks the add-in's get* callbacks (getLabel, getImage, getVisible) for each
// control and calls its onAction callback on a click, and hands itself to the onLoad callback as the
// IRibbonUI. Callbacks are found by name on the callback object, as Office finds them; a callback
// that fails is reported on the error output and otherwise ignored, as Office ignores it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Microsoft.Office.Core
{
    public class Ribbon : IRibbonUI
    {
        private readonly Dictionary<string, (XElement Xml, Control View)> controls = new Dictionary<string, (XElement, Control)>();
        private object callbacks;

        /// <summary>
        /// The ribbon's tabs, for the Office window to show.
        /// </summary>
        public TabControl View { get; } = new TabControl { Dock = DockStyle.Top, Height = 190 };

        /// <summary>
        /// Builds the ribbon from the customUI XML, calls its onLoad callback, then asks every
        /// control's get* callbacks.
        /// </summary>
        public void Load(string customUI, object callbacks)
        {
            this.callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));
            var root = XElement.Parse(customUI);
            foreach (var tab in root.Descendants(root.Name.Namespace + "tab"))
            {
                var page = new TabPage { Name = (string)tab.Attribute("id") };
                var groups = new FlowLayoutPanel { Dock = DockStyle.Fill };
                foreach (var group in tab.Elements())
                {
                    groups.Controls.Add(this.Build(group));
                }

                page.Controls.Add(groups);
                this.controls[page.Name] = (tab, page);
                this.View.TabPages.Add(page);
            }

            if ((string)root.Attribute("onLoad") is string onLoad)
            {
                this.Call(onLoad, typeof(IRibbonUI), this);
            }

            this.Refresh();
        }

        /// <summary>
        /// Clicks the control with this id, as the user would: its onAction callback runs and what
        /// it returns is handed back.
        /// </summary>
        public object Press(string controlId)
        {
            var xml = this.controls[controlId].Xml;
            return this.Call((string)xml.Attribute("onAction"), typeof(IRibbonControl), new RibbonControl(xml));
        }

        public void ActivateTab(string controlId)
        {
            this.View.SelectedTab = this.View.TabPages[controlId];
        }

        /// <summary>
        /// Office asks the controls' callbacks again when it next draws them, not during the call.
        /// </summary>
        void IRibbonUI.Invalidate()
        {
            this.View.BeginInvoke(new Action(this.Refresh));
        }

        public void InvalidateControl(string controlId)
        {
            this.View.BeginInvoke(new Action(() => this.Refresh(controlId)));
        }

        private void Refresh()
        {
            foreach (var id in new List<string>(this.controls.Keys))
            {
                this.Refresh(id);
            }
        }

        private void Refresh(string controlId)
        {
            if (!this.controls.TryGetValue(controlId, out var control))
            {
                return;
            }

            var (xml, view) = control;
            var caption = view is Panel && !(view is TabPage) ? view.Controls[0] : view;
            caption.Text = ((string)xml.Attribute("getLabel") is string getLabel ? this.Get(getLabel, xml) as string : (string)xml.Attribute("label"))?.Trim();
            if (caption is ButtonBase button && (string)xml.Attribute("getImage") is string getImage)
            {
                // Shown at the normal-control size, as Office scales a callback's image.
                button.Image = this.Get(getImage, xml) is Image image ? new Bitmap(image, 16, 16) : null;
            }

            if (!(view is TabPage))
            {
                view.Visible = (string)xml.Attribute("getVisible") is string getVisible ? this.Get(getVisible, xml) as bool? == true : (string)xml.Attribute("visible") != "false";
            }
        }

        /// <summary>
        /// A group or menu is a panel, its caption first and its controls after it; any other
        /// control is a button.
        /// </summary>
        private Control Build(XElement xml)
        {
            var id = (string)xml.Attribute("id");
            Control view;
            if (!xml.HasElements)
            {
                view = new Button { Name = id, AutoSize = true, TextImageRelation = TextImageRelation.ImageBeforeText };
                view.Click += (sender, e) => this.Press(id);
            }
            else
            {
                view = new FlowLayoutPanel { Name = id, AutoSize = true, FlowDirection = FlowDirection.TopDown, MaximumSize = new Size(0, 150), BorderStyle = xml.Name.LocalName == "group" ? BorderStyle.FixedSingle : BorderStyle.None };
                view.Controls.Add(xml.Name.LocalName == "group" ? new Label { AutoSize = true, ForeColor = Color.DimGray } : (Control)new Button { AutoSize = true, TextImageRelation = TextImageRelation.ImageBeforeText });
                foreach (var child in xml.Elements())
                {
                    view.Controls.Add(this.Build(child));
                }
            }

            this.controls[id] = (xml, view);
            return view;
        }

        private object Get(string callback, XElement xml)
        {
            return this.Call(callback, typeof(IRibbonControl), new RibbonControl(xml));
        }

        private object Call(string callback, Type argumentType, object argument)
        {
            try
            {
                return this.callbacks.GetType().GetMethod(callback, new[] { argumentType }).Invoke(this.callbacks, new[] { argument });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Ribbon callback {callback} failed: {ex.GetBaseException()}");
                return null;
            }
        }

        private class RibbonControl : IRibbonControl
        {
            public RibbonControl(XElement xml)
            {
                this.Id = (string)xml.Attribute("id");
                this.Tag = (string)xml.Attribute("tag");
            }

            public string Id { get; }

            public string Tag { get; }
        }
    }
}
