/*
 * Describes one float button: its click handler, tooltip text, icon and button names, and a list
 * of drop-down entries.
 */
using System;
using System.Collections.Generic;

namespace SelvaLin.Client.AddIn.Common.Form.Config
{
    public interface IFloatButtonConfig
    {
        EventHandler ClickEventHandler { get; }

        string ToolTipText { get; }

        string IconName { get; }

        string ButtonName { get; }

        List<DropDownConfig> DropDownConfigs { get; }
    }
}
