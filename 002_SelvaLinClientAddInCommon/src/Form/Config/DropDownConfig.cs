using System;

namespace SelvaLin.Client.AddIn.Common.Form.Config
{
    /// <summary>
    /// UI info of a drop down item's content
    /// </summary>
    public class DropDownConfig
    {
        /// <summary>
        /// Text shown for the item.
        /// </summary>
        public string ContentText { get; set; }

        public string IconName { get; set; }

        /// <summary>
        /// Handler run when the item is clicked.
        /// </summary>
        public EventHandler ClickEventHandler { get; set; }
    }
}
