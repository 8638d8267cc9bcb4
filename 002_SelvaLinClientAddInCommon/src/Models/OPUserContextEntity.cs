/*
 * Flat copy of the login and profile fields that OPUserContext holds, without its events, session
 * id or experiment ids.
 */
using System;
using Newtonsoft.Json;

using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class OPUserContextEntity
    {
        /// <summary>
        /// WicUserId uses the JSON key "UserId"; every other property keeps its own name as its
        /// key.
        /// </summary>
        [JsonProperty("UserId")]
        public string WicUserId { get; set; }

        public string SelvaLinUserId { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public uint? AccessTokenExpiresIn { get; set; }

        public DateTimeOffset AccessTokenExpiresOn { get; set; }

        public DateTimeOffset RefreshTokenExpiresOn { get; set; }

        public string Avatar { get; set; }

        public string Nickname { get; set; }

        public bool IsVip { get; set; }

        public int VipSkuType { get; set; }

        public LoginChannel? Channel { get; set; }

        public M365UserSKUState M365UserSKUState { get; set; }
    }
}
