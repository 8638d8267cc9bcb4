/*
 * Free or paid; Free is 0 and is therefore the default value.
 */
namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    public enum PaymentType
    {
        Free,
        Paid
    }
}
