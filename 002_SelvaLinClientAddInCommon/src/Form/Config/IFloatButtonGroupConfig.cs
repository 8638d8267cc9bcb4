/*
 * Describes a float button group: its group type, whether the buttons are laid out vertically, and
 * the config for each button.
 */
using SelvaLin.Client.AddIn.Common.Models.Enums;
using System.Collections.Generic;

namespace SelvaLin.Client.AddIn.Common.Form.Config
{
    public interface IFloatButtonGroupConfig
    {
        FloatButtonGroupType FloatButtonGroupType { get; }

        bool IsVerticalLayout { get; }

        List<IFloatButtonConfig> FloatButtonConfigs { get; }
    }
}
