/*
 * Token pair from JSON: an access token with an unsigned expires-in value and a refresh token with
 * a long expiry timestamp. This class does no expiry checks.
 */
using Newtonsoft.Json;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class WICToken
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }
        [JsonProperty("accessTokenExpiresIn")]
        public uint AccessTokenExpiresIn { get; set; }
        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }
        [JsonProperty("refreshTokenExpireTimestamp")]
        public long RefreshTokenExpireTimestamp { get; set; }
    }
}
