/*
 * JSON login result holding access and refresh tokens with their expiries, user ids, the channel
 * and the user profile.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class LoginContext
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("accessTokenExpiresIn")]
        public uint AccessTokenExpiresIn { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("refreshTokenExpireTimestamp")]
        public long RefreshTokenExpireTimestamp { get; set; }

        /// <summary>
        /// Read from the "wicUserId" key even though the property is named UserId.
        /// </summary>
        [JsonProperty("wicUserId")]
        public string UserId { get; set; }

        // 使用手机号或邮箱的账户登录时，有selvalinuserid，没有wicUserId
        [JsonProperty("selvaLinUserId")]
        public string SelvaLinUserId { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }

        /// <summary>
        /// The nested profile uses OPUser, which requires nickName, avatar and isVip, so a user
        /// object that lacks any of them fails deserialization.
        /// </summary>
        [JsonProperty("user")]
        public OPUser User { get; set; }
    }
}
