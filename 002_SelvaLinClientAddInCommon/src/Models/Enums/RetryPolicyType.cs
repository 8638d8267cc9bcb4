/*
 * Values start at 1, so a zero-initialized field holds no named member.
 */
namespace SelvaLin.Client.AddIn.Common.Models.Enums
{
    public enum RetryPolicyType
    {
        FixedTimes=1,
        ExponentialBackoff = 2
    }
}
