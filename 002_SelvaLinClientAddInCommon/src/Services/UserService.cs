using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.Exceptions;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Services;
using SelvaLin.Client.Common.Utils;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SelvaLin.Client.AddIn.Common.Services
{
    /// <summary>
    /// Keeps the signed-in user: the login handed over by the page, the user file shared by the
    /// add-ins (AES-encrypted, in the user directory), token refresh, user info, logout, the
    /// activity manifest and the M365 SKU state.
    /// </summary>
    public class UserService
    {
        private const string UserFileName = "userContext";
        private const int IvLength = 16;
        private readonly OPUserContext userContext;
        private readonly IApiService apiService;
        private readonly IDirectoryService directoryService;
        private readonly ILogger<UserService> logger;
        private readonly object fileLock = new object();
        private readonly object refreshLock = new object();
        private ActivityManifest activityManifest = new ActivityManifest();
        private DateTimeOffset activityManifestRefreshOn = DateTimeOffset.MinValue;
        private int fetchingActivityManifest;

        public UserService(OPUserContext userContext, IApiService apiService, IDirectoryService directoryService, ILogger<UserService> logger)
        {
            this.userContext = userContext ?? throw new ArgumentNullException(nameof(userContext));
            this.apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            this.directoryService = directoryService ?? throw new ArgumentNullException(nameof(directoryService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.userContext.NeedRefreshAccessToken += this.UserContext_NeedRefreshAccessToken;
            // The file is loaded off the caller's thread; AfterLoadUserContextFile tells when.
            Task.Run(() =>
            {
                this.ReloadUserContextFile();
                this.AfterLoadUserContextFile?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Raised with the name of the OPUserContext property that changed; a login or logout
        /// raises "IsLogined".
        /// </summary>
        public event StatusChangeHandler StatusChanged;

        public event EventHandler AfterLoadUserContextFile;

        /// <summary>
        /// Never null: a disabled manifest until the first fetch ends. A read after
        /// RefreshIntervalMinutes starts a fetch in the background and raises
        /// StatusChanged("ActivityManifest") when it ends.
        /// </summary>
        public ActivityManifest ActivityManifest
        {
            get
            {
                if (DateTimeOffset.UtcNow >= this.activityManifestRefreshOn && Interlocked.Exchange(ref this.fetchingActivityManifest, 1) == 0)
                {
                    Task.Run(this.RefreshActivityManifestAsync);
                }

                return this.activityManifest;
            }
        }

        /// <summary>
        /// Takes the login the page hands over (LoginContext JSON from login.html), saves it and
        /// raises StatusChanged("IsLogined"), then reads the user's info from the server. A context
        /// without a refresh token logs out.
        /// </summary>
        public async Task UpdateUserLoginStatus(LoginContext loginContext)
        {
            if (string.IsNullOrWhiteSpace(loginContext?.RefreshToken))
            {
                this.Logout();
                return;
            }

            lock (this.fileLock)
            {
                this.SetTokens(loginContext.AccessToken, loginContext.AccessTokenExpiresIn, loginContext.RefreshToken, loginContext.RefreshTokenExpireTimestamp);
                this.userContext.WicUserId = loginContext.UserId;
                this.userContext.SelvaLinUserId = loginContext.SelvaLinUserId;
                this.userContext.Channel = Enum.TryParse(loginContext.Channel, true, out LoginChannel channel) ? channel : (LoginChannel?)null;
                if (loginContext.User != null)
                {
                    this.SetUser(loginContext.User);
                }

                this.SaveUserContextFile();
            }

            this.StatusChanged?.Invoke(nameof(OPUserContext.IsLogined));
            await this.RefreshUserInfo().ConfigureAwait(false);
        }

        /// <summary>
        /// Copies the name, avatar and VIP state from user/me and raises StatusChanged("IsVip").
        /// Failures are logged, never thrown.
        /// </summary>
        public async Task RefreshUserInfo()
        {
            try
            {
                var accessToken = this.userContext.AccessToken;
                if (string.IsNullOrWhiteSpace(accessToken))
                {
                    return;
                }

                var user = await this.apiService.GetMeAsync(accessToken).ConfigureAwait(false);
                lock (this.fileLock)
                {
                    this.SetUser(user);
                    this.SaveUserContextFile();
                }

                this.StatusChanged?.Invoke(nameof(OPUserContext.IsVip));
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Fail to refresh user info");
            }
        }

        public void Logout()
        {
            lock (this.fileLock)
            {
                this.userContext.InitDefault();
                this.SaveUserContextFile();
            }

            this.StatusChanged?.Invoke(nameof(OPUserContext.IsLogined));
        }

        public void UpdateM365SKUState(M365UserSKUState state)
        {
            lock (this.fileLock)
            {
                this.userContext.M365UserSKUState = state;
                this.SaveUserContextFile();
            }
        }

        /// <summary>
        /// Raised by the AccessToken getter: on a pool thread past half the token's life, on the
        /// reader's thread once it has expired (the getter returns what is set here). Another
        /// add-in may have refreshed already (a refresh revokes the old tokens), so the shared
        /// file is read first.
        /// </summary>
        private void UserContext_NeedRefreshAccessToken(object sender, bool isAsync)
        {
            lock (this.refreshLock)
            {
                try
                {
                    this.ReloadUserContextFile();
                    if (!this.userContext.IsLogined || this.userContext.RefreshAccessTokenMethod == RefreshTokenPolicy.NoNeedRefresh)
                    {
                        return;
                    }

                    // ApiService never resumes on the caller's context, so waiting here is safe.
                    var token = this.apiService.RefreshTokenAsync(this.userContext.GetAccessTokenWithoutRefreshing(), this.userContext.RefreshToken).GetAwaiter().GetResult();
                    lock (this.fileLock)
                    {
                        this.SetTokens(token.AccessToken, token.AccessTokenExpiresIn, token.RefreshToken, token.RefreshTokenExpireTimestamp);
                        this.SaveUserContextFile();
                    }
                }
                catch (SelvaLinException ex) when (ex.Code == ErrorCode.RefreshTokenExpired || ex.Code == ErrorCode.RefreshTokenNotFound || ex.Code == ErrorCode.UserNotValidInAuth)
                {
                    this.logger.LogWarning(ex, "The server refused the refresh token, logging out");
                    this.Logout();
                }
                catch (Exception ex)
                {
                    this.logger.LogWarning(ex, "Fail to refresh access token");
                }
            }
        }

        private async Task RefreshActivityManifestAsync()
        {
            try
            {
                this.activityManifest = await this.apiService.GetActivityManifestAsync().ConfigureAwait(false) ?? this.activityManifest;
                this.StatusChanged?.Invoke(nameof(this.ActivityManifest));
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "Fail to get activity manifest");
            }
            finally
            {
                this.activityManifestRefreshOn = DateTimeOffset.UtcNow.AddMinutes(this.activityManifest.RefreshIntervalMinutes);
                this.fetchingActivityManifest = 0;
            }
        }

        /// <summary>
        /// The refresh token's expiry is a Unix time in seconds.
        /// </summary>
        private void SetTokens(string accessToken, uint expiresIn, string refreshToken, long refreshTokenExpireTimestamp)
        {
            this.userContext.AccessToken = accessToken;
            this.userContext.AccessTokenExpiresIn = expiresIn;
            this.userContext.AccessTokenExpiresOn = DateTimeOffset.UtcNow.AddSeconds(expiresIn);
            this.userContext.RefreshToken = refreshToken;
            this.userContext.RefreshTokenExpiresOn = DateTimeOffset.FromUnixTimeSeconds(refreshTokenExpireTimestamp);
        }

        private void SetUser(OPUser user)
        {
            this.userContext.Nickname = user.NickName;
            this.userContext.Avatar = user.Avatar;
            this.userContext.IsVip = user.IsVip;
            this.userContext.VipSkuType = user.VipSubscriptionInfo?.VipSkuType ?? 0;
        }

        private string UserFilePath => Path.Combine(this.directoryService.CreateUserDirectoryIfNotExist(), UserFileName);

        /// <summary>
        /// Reads the user file when it is newer than what this process last read or wrote, and
        /// raises StatusChanged("IsLogined") when that changes the login.
        /// </summary>
        private void ReloadUserContextFile()
        {
            bool wasLogined;
            lock (this.fileLock)
            {
                wasLogined = this.userContext.IsLogined;
                try
                {
                    var path = this.UserFilePath;
                    if (!File.Exists(path) || File.GetLastWriteTimeUtc(path) <= this.userContext.UserFileLastModifiedDateTime)
                    {
                        return;
                    }

                    this.userContext.UserFileLastModifiedDateTime = File.GetLastWriteTimeUtc(path);
                    var text = File.ReadAllText(path);
                    var json = AddIn.Utils.AESDecrypt(Convert.FromBase64String(text.Substring(IvLength)), AesKey.GetKey, text.Substring(0, IvLength));
                    var entity = JsonConvert.DeserializeObject<OPUserContextEntity>(json);
                    this.userContext.WicUserId = entity.WicUserId;
                    this.userContext.SelvaLinUserId = entity.SelvaLinUserId;
                    this.userContext.AccessToken = entity.AccessToken;
                    this.userContext.RefreshToken = entity.RefreshToken;
                    this.userContext.AccessTokenExpiresIn = entity.AccessTokenExpiresIn;
                    this.userContext.AccessTokenExpiresOn = entity.AccessTokenExpiresOn;
                    this.userContext.RefreshTokenExpiresOn = entity.RefreshTokenExpiresOn;
                    this.userContext.Avatar = entity.Avatar;
                    this.userContext.Nickname = entity.Nickname;
                    this.userContext.IsVip = entity.IsVip;
                    this.userContext.VipSkuType = entity.VipSkuType;
                    this.userContext.Channel = entity.Channel;
                    this.userContext.M365UserSKUState = entity.M365UserSKUState;
                }
                catch (Exception ex)
                {
                    this.logger.LogWarning(ex, "Fail to load the user file");
                    return;
                }
            }

            if (wasLogined != this.userContext.IsLogined)
            {
                this.StatusChanged?.Invoke(nameof(OPUserContext.IsLogined));
            }
        }

        /// <summary>
        /// The file is a random 16-character IV followed by the Base64 of the encrypted JSON.
        /// Callers hold fileLock.
        /// </summary>
        private void SaveUserContextFile()
        {
            try
            {
                var entity = new OPUserContextEntity
                {
                    WicUserId = this.userContext.WicUserId,
                    SelvaLinUserId = this.userContext.SelvaLinUserId,
                    AccessToken = this.userContext.GetAccessTokenWithoutRefreshing(),
                    RefreshToken = this.userContext.RefreshToken,
                    AccessTokenExpiresIn = this.userContext.AccessTokenExpiresIn,
                    AccessTokenExpiresOn = this.userContext.AccessTokenExpiresOn,
                    RefreshTokenExpiresOn = this.userContext.RefreshTokenExpiresOn,
                    Avatar = this.userContext.Avatar,
                    Nickname = this.userContext.Nickname,
                    IsVip = this.userContext.IsVip,
                    VipSkuType = this.userContext.VipSkuType,
                    Channel = this.userContext.Channel,
                    M365UserSKUState = this.userContext.M365UserSKUState,
                };
                var iv = Guid.NewGuid().ToString("N").Substring(0, IvLength);
                var path = this.UserFilePath;
                FileHelper.WriteAllText(path, iv + Convert.ToBase64String(AddIn.Utils.AESEncrypt(JsonConvert.SerializeObject(entity), AesKey.GetKey, iv)));
                this.userContext.UserFileLastModifiedDateTime = File.GetLastWriteTimeUtc(path);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Fail to save the user file");
            }
        }
    }
}
