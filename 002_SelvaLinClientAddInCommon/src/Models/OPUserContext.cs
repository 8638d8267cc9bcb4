/*
 * Holds the signed-in user's tokens, profile and experiment ids, and on each AccessToken read
 * decides whether a refresh is needed. The refresh is not done here: the getter raises
 * NeedRefreshAccessToken, and a subscriber is expected to store a new token through the setter.
 * The experiment id getters also raise an event first, so a subscriber can fill in the value
 * before it is returned.
 */
using System;
using System.Threading.Tasks;
using SelvaLin.Client.AddIn.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class OPUserContext : IExperimentContextWriter
    {
        private string accessToken;

        private string deviceExperimentId;
        private string userExperimentId;

        public event EventHandler BeforeDeviceExperimentIdAccess;

        public event EventHandler BeforeUserExperimentIdAccess;

        /// <summary>
        /// The bool argument is true for a background refresh and false for a refresh run inline
        /// before the token is returned.
        /// </summary>
        public event EventHandler<bool> NeedRefreshAccessToken;

        public string WicUserId { get; set; }

        public string SelvaLinUserId { get; set; }

        public RefreshTokenPolicy RefreshAccessTokenMethod
        {
            get
            {
                // Seconds left until AccessTokenExpiresOn, truncated to an int; the value is
                // negative once the token has expired.
                int remainSeconds = (int)(AccessTokenExpiresOn - DateTimeOffset.UtcNow).TotalSeconds;
                // Half of the token lifetime. When AccessTokenExpiresIn is null this is 0, so the
                // async band disappears and only no-refresh or sync refresh remain.
                int halfSeconds = AccessTokenExpiresIn != null ? (int)AccessTokenExpiresIn.Value / 2 : 0;
                // Example: a lifetime of 3600 gives a half of 1800. With 2000 seconds left the
                // result is NoNeedRefresh, with 1000 left it is AsyncRefresh, and at 0 or less it
                // is SyncRefresh.
                if (remainSeconds > halfSeconds)
                {
                    return RefreshTokenPolicy.NoNeedRefresh;
                }
                else if (remainSeconds <= 0)
                {
                    return RefreshTokenPolicy.SyncRefresh;
                }
                else
                {
                    return RefreshTokenPolicy.AsyncRefresh;
                }
            }
        }

        public string AccessToken
        {
            get
            {
                // A blank stored token reads as null and raises no refresh event.
                if (string.IsNullOrWhiteSpace(this.accessToken))
                {
                    return null;
                }

                var refreshTokenPolicy = RefreshAccessTokenMethod;
                if (refreshTokenPolicy == RefreshTokenPolicy.NoNeedRefresh)
                {
                    return this.accessToken;
                }
                else if (refreshTokenPolicy == RefreshTokenPolicy.AsyncRefresh)
                {
                    // Handlers run on the thread pool, so this read still returns the current
                    // token.
                    Task.Run(() => NeedRefreshAccessToken?.Invoke(this, true));
                    return this.accessToken;
                }
                else
                {
                    // Handlers run synchronously and the field is read afterwards, so a token that
                    // a handler set is the one returned.
                    NeedRefreshAccessToken?.Invoke(this, false);
                    return this.accessToken;
                }
            }

            set
            {
                this.accessToken = value;
            }
        }

        public string RefreshToken { get; set; }

        public uint? AccessTokenExpiresIn { get; set; }

        public DateTimeOffset UserFileLastModifiedDateTime { get; set; } = DateTimeOffset.MinValue;

        public DateTimeOffset AccessTokenExpiresOn { get; set; } = DateTimeOffset.MinValue;

        public DateTimeOffset RefreshTokenExpiresOn { get; set; } = DateTimeOffset.MinValue;

        /// <summary>
        /// A new GUID for each instance; InitDefault does not change it.
        /// </summary>
        public string SessionId { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// This depends only on the refresh token and its expiry, so the user counts as logged in
        /// even after the access token has expired.
        /// </summary>
        public bool IsLogined
        {
            get
            {
                return !string.IsNullOrWhiteSpace(RefreshToken) && DateTimeOffset.UtcNow < RefreshTokenExpiresOn;
            }
        }

        public string Avatar { get; set; }

        public string Nickname { get; set; }

        public bool IsVip { get; set; }

        public int VipSkuType { get; set; }

        public LoginChannel? Channel { get; set; }

        public M365UserSKUState M365UserSKUState { get; set; }

        public string DeviceExperimentId
        {
            get
            {
                // Raised with null args before the read, which lets a handler set the value first;
                // UserExperimentId follows the same pattern.
                BeforeDeviceExperimentIdAccess?.Invoke(this, null);
                return deviceExperimentId;
            }

            set
            {
                deviceExperimentId = value;
            }
        }

        public string UserExperimentId
        {
            get
            {
                BeforeUserExperimentIdAccess?.Invoke(this, null);
                return userExperimentId;
            }

            set
            {
                userExperimentId = value;
            }
        }

        /// <summary>
        /// Leaves SessionId, the experiment ids, M365UserSKUState and UserFileLastModifiedDateTime
        /// untouched.
        /// </summary>
        public void InitDefault()
        {
            AccessToken = null;
            AccessTokenExpiresIn = null;
            AccessTokenExpiresOn = DateTimeOffset.MinValue;
            Avatar = null;
            Nickname = null;
            IsVip = false;
            VipSkuType = 0;
            Channel = null;
            RefreshToken = null;
            RefreshTokenExpiresOn = DateTimeOffset.MinValue;
            WicUserId = null;
            SelvaLinUserId = null;
        }

        /// <summary>
        /// Returns the raw field, without the blank-to-null mapping or any refresh event.
        /// </summary>
        public string GetAccessTokenWithoutRefreshing()
        {
            return this.accessToken;
        }
    }
}
