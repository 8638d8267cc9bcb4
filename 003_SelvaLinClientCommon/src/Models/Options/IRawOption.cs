namespace SelvaLin.Client.Common.Models.Options
{
    /// <summary>
    /// Marks an option whose content is kept as plain text rather than populated from JSON.
    /// </summary>
    public interface IRawOption : IBaseOption
    {
    }
}
