// Stand-in for the backend's sign-in state and request checks. In memory: the tokens it issued
// with their expiry (a refresh revokes the refresh token it used; the access token issued beside
// it lives to its expiry, since the add-in goes on using it while an early refresh runs) and the
// messages handed out for display. Every API
// request must carry the headers the add-in signs it with (DeviceId, Timestamp = UTC ticks,
// HashToken = SHA-256 of "OP_{DeviceId}_{Timestamp}"), and calls for a user a bearer token it
// issued; refusals use the backend's error body, { "error_code", "message", "retry" }.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using SelvaLin.Client.Common.Utils;

namespace SelvaLin.Stubs.Server
{
    public class Sessions
    {
        private static readonly TimeSpan TimestampWindow = TimeSpan.FromMinutes(5);
        private readonly object gate = new object();
        private readonly Dictionary<string, Grant> byAccessToken = new Dictionary<string, Grant>();
        private readonly Dictionary<string, Grant> byRefreshToken = new Dictionary<string, Grant>();

        public ConcurrentDictionary<string, bool> DisplayedMessages { get; } = new ConcurrentDictionary<string, bool>();

        public static IResult Error(int status, int code, string message)
        {
            return Results.Json(new JsonObject { ["error_code"] = code, ["message"] = message, ["retry"] = false }, statusCode: status);
        }

        /// <summary>
        /// A path the data file names relative to this server (e.g. "files/a.png") as a full URL.
        /// </summary>
        public static string Absolute(HttpRequest request, string url)
        {
            return string.IsNullOrEmpty(url) || Uri.IsWellFormedUriString(url, UriKind.Absolute) ? url ?? string.Empty : $"{request.Scheme}://{request.Host}/{url.TrimStart('/')}";
        }

        /// <summary>
        /// Null when the signed headers hold, else the refusal (400, InvalidParameter).
        /// </summary>
        public static IResult CheckSignature(HttpRequest request)
        {
            var timestamp = request.Headers["Timestamp"].ToString();
            if (request.Headers["DeviceId"].Count == 0 || !long.TryParse(timestamp, out var ticks) || ticks < 0 || ticks > DateTime.MaxValue.Ticks)
            {
                return Error(400, 10001, "DeviceId or Timestamp missing");
            }

            if ((DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).Duration() > TimestampWindow)
            {
                return Error(400, 10001, "Timestamp out of date");
            }

            return request.Headers["HashToken"] == HashHelper.GetSHA256HashString($"OP_{request.Headers["DeviceId"]}_{timestamp}") ? null : Error(400, 10001, "HashToken does not match");
        }

        /// <summary>
        /// Lifetimes come from the data file's "auth" section (seconds).
        /// </summary>
        public Grant Issue(string user, JsonObject auth)
        {
            var grant = new Grant
            {
                User = user,
                AccessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
                RefreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
                AccessTokenExpiresIn = (uint)(auth["accessTokenExpiresInSeconds"]?.GetValue<int>() ?? 7200),
                RefreshTokenExpiresOn = DateTimeOffset.UtcNow.AddSeconds(auth["refreshTokenExpiresInSeconds"]?.GetValue<int>() ?? 2592000),
            };
            grant.AccessTokenExpiresOn = DateTimeOffset.UtcNow.AddSeconds(grant.AccessTokenExpiresIn);
            lock (this.gate)
            {
                this.byAccessToken[grant.AccessToken] = grant;
                this.byRefreshToken[grant.RefreshToken] = grant;
            }

            return grant;
        }

        /// <summary>
        /// The user a live bearer token was issued to; else null and the refusal.
        /// </summary>
        public string Authorize(HttpRequest request, out IResult refusal)
        {
            var header = request.Headers.Authorization.ToString();
            refusal = null;
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
            {
                refusal = Error(401, 401001, "no bearer token");
                return null;
            }

            lock (this.gate)
            {
                if (this.byAccessToken.TryGetValue(header.Substring(7), out var grant) && grant.AccessTokenExpiresOn > DateTimeOffset.UtcNow)
                {
                    return grant.User;
                }
            }

            refusal = Error(401, 401003, "access token unknown, revoked or expired");
            return null;
        }

        /// <summary>
        /// New tokens for a live refresh token sent with the access token issued beside it; the
        /// refresh token is revoked. Else null and the refusal.
        /// </summary>
        public Grant Refresh(string accessToken, string refreshToken, JsonObject auth, out IResult refusal)
        {
            refusal = null;
            Grant old;
            lock (this.gate)
            {
                if (refreshToken == null || !this.byRefreshToken.TryGetValue(refreshToken, out old))
                {
                    refusal = Error(404, 404023, "refresh token unknown or revoked");
                    return null;
                }

                if (old.AccessToken != accessToken)
                {
                    refusal = Error(401, 401003, "access token does not belong to the refresh token");
                    return null;
                }

                if (old.RefreshTokenExpiresOn <= DateTimeOffset.UtcNow)
                {
                    refusal = Error(401, 401004, "refresh token expired");
                    return null;
                }

                this.byRefreshToken.Remove(old.RefreshToken);
            }

            return this.Issue(old.User, auth);
        }
    }

    public class Grant
    {
        public string User { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public uint AccessTokenExpiresIn { get; set; }

        public DateTimeOffset AccessTokenExpiresOn { get; set; }

        public DateTimeOffset RefreshTokenExpiresOn { get; set; }

        /// <summary>
        /// The token answer (auth/refresh); refreshTokenExpireTimestamp is Unix seconds.
        /// </summary>
        public JsonObject ToJson()
        {
            return new JsonObject
            {
                ["accessToken"] = this.AccessToken,
                ["accessTokenExpiresIn"] = this.AccessTokenExpiresIn,
                ["refreshToken"] = this.RefreshToken,
                ["refreshTokenExpireTimestamp"] = this.RefreshTokenExpiresOn.ToUnixTimeSeconds(),
            };
        }
    }
}
