using SelvaLin.Client.Common.Models.Enums;

namespace SelvaLin.Client.Service.Models.Options
{
    /// <inheritdoc/>
    public class AutoUpdateOptions : SelvaLin.Client.Common.Models.Options.AutoUpdateOptions
    {
    }
}
