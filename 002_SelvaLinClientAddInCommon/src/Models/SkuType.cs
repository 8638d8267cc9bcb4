namespace SelvaLin.Client.AddIn.Common.Models
{
    /// <summary>
    /// Values of a VIP subscription's vipSkuType; 0 is no subscription.
    /// </summary>
    public static class SkuType
    {
        public const int Trial = 1;
    }
}
