/*
 * User profile read from JSON, with a nickname, an avatar, a VIP flag and optional subscription
 * details.
 */
using Newtonsoft.Json;

using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.Common.Models;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class OPUser
    {
        /// <summary>
        /// Required.Always makes Json.NET throw when nickName, avatar or isVip is missing or null.
        /// </summary>
        [JsonProperty("nickName", Required = Required.Always)]
        public string NickName { get; set; }

        [JsonProperty("avatar", Required = Required.Always)]
        public string Avatar { get; set; }

        [JsonProperty("isVip", Required = Required.Always)]
        public bool IsVip { get; set; }

        [JsonProperty("vipSubscriptionInfo", NullValueHandling = NullValueHandling.Ignore)]
        public VipSubscription VipSubscriptionInfo { get; set; }
    }
}
