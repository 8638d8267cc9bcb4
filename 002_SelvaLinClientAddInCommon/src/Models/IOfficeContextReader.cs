/*
 * Gives read-only access to a single campaign source string.
 */
namespace SelvaLin.Client.AddIn.Common.Models
{
    public interface IOfficeContextReader
    {
        string CampaignSource { get; }
    }
}
