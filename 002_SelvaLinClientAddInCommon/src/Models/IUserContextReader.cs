/*
 * A read-only view of the signed-in user: profile, VIP state and SKU type, user ids, access token,
 * login channel, session id, M365 SKU state and experiment ids. It has no setters, and Channel is
 * nullable.
 */
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public interface IUserContextReader
    {
        string Avatar { get; }

        bool IsVip { get; }

        int VipSkuType { get; }

        bool IsLogined { get; }

        string Nickname { get; }

        string WicUserId { get; }

        string SelvaLinUserId { get; }

        string AccessToken { get; }

        LoginChannel? Channel { get; }

        string SessionId { get; }

        M365UserSKUState M365UserSKUState { get; }

        string UserExperimentId { get; }

        string DeviceExperimentId { get; }
    }
}
