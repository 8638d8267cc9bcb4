/*
 * Wraps the add-in's backend HTTP endpoints, each exposed as one async method. Every public method
 * except GetStreamAsync builds an HttpRequestMessage with a relative URL and, where needed, a
 * bearer token and a no-cache header, then hands it to SendSelvaLinRequestAsync. That helper
 * creates the named client, adds HashToken and Timestamp headers, and sends through SendAsync,
 * which turns timeouts and socket failures into a SelvaLinException with code UnavailableNetwork.
 * It then deserializes a success body into the requested type, or turns an error body into a
 * SelvaLinException. GetActivityManifestAsync is the only method that retries, and only on that
 * network error code. GetStreamAsync uses an unnamed client and buffers the whole response in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SelvaLin.Client.AddIn.Common.Models.Component;
using SelvaLin.Client.AddIn.Common.Exceptions;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Models.Responses;
using SelvaLin.Client.AddIn.Common.Models.SiteInMessage;
using SelvaLin.Client.Common.Utils;
using Microsoft.Extensions.Logging;
using Polly;

namespace SelvaLin.Client.AddIn.Common.Services
{
    public class ApiService : IApiService
    {
        /// <summary>
        /// Creates a new client for every request: the named client for API calls and an unnamed
        /// client in GetStreamAsync.
        /// </summary>
        private readonly IHttpClientFactory httpClientFactory;
        private readonly ILogger<IApiService> logger;
        public ApiService(IHttpClientFactory httpClientFactory, ILogger<IApiService> logger)
        {
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<AppManifest> GetAppManifestAsync()
        {
            // Relative path, so it only resolves against the base address of the named client used
            // by SendSelvaLinRequestAsync.
            string url = $"v3.0/AddinClientConfig/appManifest/v2.0";
            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                return await SendSelvaLinRequestAsync<AppManifest>(message).ConfigureAwait(false);
            }
        }

        public async Task<ActivityManifest> GetActivityManifestAsync()
        {
            string url = $"v3.0/AddinClientConfig/activityManifest/v1.0";
            // Retries only SelvaLinException with code UnavailableNetwork, which comes from
            // timeouts, socket failures or a success body that is not valid JSON. RetryAsync(3)
            // allows up to four attempts in all, with no delay between them. Any other exception
            // ends the call at once.
            return await Policy
                  .Handle<SelvaLinException>(ex => ex.Code == ErrorCode.UnavailableNetwork)
                  .RetryAsync(3, (ex, attemptNumber) =>
                  {
                      return;
                  }).ExecuteAsync(async () =>
                  {
                      // The request message is created inside the delegate so each attempt sends a
                      // fresh one, because HttpClient refuses to send the same HttpRequestMessage
                      // twice.
                      using (var message = new HttpRequestMessage(HttpMethod.Get, url))
                      {
                          return await SendSelvaLinRequestAsync<ActivityManifest>(message).ConfigureAwait(false);
                      }
                  });
        }

        public async Task<ExperimentItem> GetDeviceExperimentAsync()
        {
            string url = $"v3.4/abplatform/deviceexperiment";
            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                IEnumerable<ExperimentVariant> variants = await SendSelvaLinRequestAsync<IEnumerable<ExperimentVariant>>(message).ConfigureAwait(false);
                return new ExperimentItem(variants);
            }
        }

        public async Task<ExperimentItem> GetUserExperimentAsync(string accessToken)
        {
            // A blank token yields an empty ExperimentItem without any network call, whereas
            // GetMeAsync throws for the same input.
            var experimentItem = new ExperimentItem();
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                var url = $"v3.4/abplatform/userexperiment";
                using (var message = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    message.Headers.Authorization = new AuthenticationHeaderValue($"Bearer", accessToken);
                    IEnumerable<ExperimentVariant> variants = await SendSelvaLinRequestAsync<IEnumerable<ExperimentVariant>>(message).ConfigureAwait(false);
                    experimentItem = new ExperimentItem(variants);
                }
            }

            return experimentItem;
        }

        public async Task<OPUser> GetMeAsync(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentException(nameof(accessToken));
            }

            string url = $"v3.0/user/me";
            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                message.Headers.Authorization =
                    new AuthenticationHeaderValue($"Bearer", accessToken);

                // NoCache asks any intermediate cache to revalidate, so the returned user reflects
                // the server's current state.
                message.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true
                };

                return await SendSelvaLinRequestAsync<OPUser>(message).ConfigureAwait(false);
            }
        }

        public async Task<WICToken> RefreshTokenAsync(string accessToken, string refreshToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentException(nameof(accessToken));
            }
            else if (string.IsNullOrWhiteSpace(refreshToken))
            {
                throw new ArgumentException(nameof(refreshToken));
            }

            string url = $"v3.4/auth/refresh";
            using (var message = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // The tokens travel in a JSON body with fields accessToken and refreshToken,
                // assembled as text; no Authorization header is set for this call.
                message.Content = new StringContent($"{{ \"accessToken\":\"{accessToken}\", \"refreshToken\": \"{refreshToken}\" }}", Encoding.UTF8, "application/json");
                return await SendSelvaLinRequestAsync<WICToken>(message).ConfigureAwait(false);
            }
        }

        public async Task<UnreadStatus> GetSiteInMessageUnreadStatusAsync(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                // A blank token returns null rather than throwing, so callers must handle a null
                // status.
                return null;
            }

            string url = $"v3.0/messages/myUnreadStatus";

            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                message.Headers.Authorization =
                    new AuthenticationHeaderValue($"Bearer", accessToken);

                return await SendSelvaLinRequestAsync<UnreadStatus>(message).ConfigureAwait(false);
            }
        }

        public async Task<MessageList> GetUndisplayedSiteInMessageAsync(string accessToken, int? maxResultCount = 1, int? displayStatus = 0)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return null;
            }

            string url = $"v3.0/messages/myMessages";

            // The defaults give "v3.0/messages/myMessages?maxResultCount=1&displayStatus=0". A
            // null argument keeps the parameter with an empty value, for example
            // "maxResultCount=&displayStatus=0".
            using (var message = new HttpRequestMessage(HttpMethod.Get, $"{url}?maxResultCount={(maxResultCount.HasValue ? maxResultCount.Value.ToString() : string.Empty)}&displayStatus={(displayStatus.HasValue ? displayStatus.Value.ToString() : string.Empty)}"))
            {
                message.Headers.Authorization =
                    new AuthenticationHeaderValue($"Bearer", accessToken);

                return await SendSelvaLinRequestAsync<MessageList>(message).ConfigureAwait(false);
            }
        }

        public async Task<ComponentSchema> GetComponentSchemaAsync(string componentId)
        {
            if (string.IsNullOrWhiteSpace(componentId))
            {
                throw new ArgumentException(nameof(componentId));
            }

            // componentId is placed in the path exactly as given, as the last segment.
            string url = $"v3.2/component/component-content/search/{componentId}";
            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                return await SendSelvaLinRequestAsync<ComponentSchema>(message).ConfigureAwait(false);
            }
        }

        public async Task<FPSConfigModel> GetFPSConfigAsync()
        {
            string url = $"v3.2/fps/config";
            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                return await SendSelvaLinRequestAsync<FPSConfigModel>(message).ConfigureAwait(false);
            }
        }

        public async Task<M365UserSKUState> GetM365SKUStateAsync(string accessToken)
        {
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new ArgumentException(nameof(accessToken));
            }

            string url = $"v3.3/m365_promotion/order_info";
            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                message.Headers.Authorization =
                    new AuthenticationHeaderValue($"Bearer", accessToken);

                message.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true
                };

                return await SendSelvaLinRequestAsync<M365UserSKUState>(message).ConfigureAwait(false);
            }
        }

        public async Task<M365ActivityManifest> GetM365ActivityManifestAsync()
        {
            string url = $"v3.3/m365_promotion/active_status";
            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                message.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true
                };

                // The endpoint's body is a bare JSON boolean. ExpireTime is computed locally, not
                // sent by the server: a call at 10:00 UTC gives an expiry of 10:00 UTC the next
                // day.
                bool isAlive = await SendSelvaLinRequestAsync<bool>(message).ConfigureAwait(false);
                return new M365ActivityManifest
                {
                    IsAlive = isAlive,
                    ExpireTime = DateTimeOffset.UtcNow.AddDays(1)
                };
            }
        }

        public async Task<List<ThemeFontContent>> GetCloudFontsAsync()
        {
            // Fetches only the first page of at most 20 entries (start=0, size=20); no further
            // pages are requested.
            string url = $"v3.5/cms/theme-font-content/search?start=0&size=20";
            using (var message = new HttpRequestMessage(HttpMethod.Get, url))
            {
                message.Headers.CacheControl = new CacheControlHeaderValue()
                {
                    NoCache = true
                };
                var cloudFontDocument = await SendSelvaLinRequestAsync<CloudFontModel>(message).ConfigureAwait(false);
                // Returns null when the body deserializes to null, instead of an empty list.
                return cloudFontDocument?.Documents;
            }
        }

        public async Task<MemoryStream> GetStreamAsync(string url)
        {
            // The unnamed client has no base address or DeviceId default, so url must be absolute
            // and no HashToken header is added. Failures here are not mapped to SelvaLinException.
            using (var client = httpClientFactory.CreateClient())
            {
                using (var response = await client.GetStreamAsync(url).ConfigureAwait(false))
                {
                    // The whole response is copied into memory. Position is reset to 0 so the
                    // caller reads from the start, and the caller owns and disposes the returned
                    // stream.
                    MemoryStream memoryStream = new MemoryStream();
                    await response.CopyToAsync(memoryStream).ConfigureAwait(false);
                    memoryStream.Position = 0;
                    return memoryStream;
                }
            }
        }

        /// <summary>
        /// Every call goes through the named "MSSelvaLin" client, so base address and default
        /// headers such as DeviceId come from its registration; relative URLs here depend on that.
        /// </summary>
        private async Task<T> SendSelvaLinRequestAsync<T>(HttpRequestMessage message)
        {
            using (var client = this.httpClientFactory.CreateClient("MSSelvaLin"))
            {
                // The hash headers go on the message rather than on the client, so each request
                // gets its own timestamp.
                AddHeaders(client, message);
                var resp = await this.SendAsync(client, message).ConfigureAwait(false);
                string respContent = null;
                if (resp.Content != null)
                {
                    respContent = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }

                if (resp.IsSuccessStatusCode)
                {
                    try
                    {
                        return JsonConvert.DeserializeObject<T>(respContent);
                    }
                    catch (Exception ex)
                    {
                        // A 2xx response whose body does not fit T is reported as
                        // UnavailableNetwork, so the retry in GetActivityManifestAsync also covers
                        // malformed success bodies. Other exceptions are rethrown with their stack
                        // intact.
                        if (ex is JsonReaderException || ex is JsonSerializationException)
                        {
                            throw new SelvaLinException(ErrorCode.UnavailableNetwork);
                        }

                        throw;
                    }
                }
                else
                {
                    try
                    {
                        // On a non-success status the body is read as an OPResponse envelope and
                        // carried inside a SelvaLinException, so callers see the server's error
                        // details.
                        var opResponse = JsonConvert.DeserializeObject<OPResponse>(respContent);
                        if (opResponse == null)
                        {
                            this.logger.LogInformation("OPResponse is null, responseCode: {responseCode}, content: {content}", (int)resp.StatusCode, respContent);
                        }

                        // When the error body parses to null, the SelvaLinException is built
                        // from a null OPResponse; an ArgumentNullException from it falls through
                        // to EnsureSuccessStatusCode below.
                        throw new SelvaLinException(opResponse);
                    }
                    catch (Exception ex)
                    {
                        // For a body that is not JSON, EnsureSuccessStatusCode always throws here,
                        // because the status is known to be non-success. It raises an
                        // HttpRequestException carrying the status code. The SelvaLinException
                        // thrown in the try block takes the throw below unchanged.
                        if (ex is JsonReaderException || ex is JsonSerializationException || ex is ArgumentNullException)
                        {
                            resp.EnsureSuccessStatusCode();
                        }

                        throw;
                    }
                }
            }
        }

        private async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage message)
        {
            try
            {
                return await client.SendAsync(message).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Timeouts surface as TaskCanceledException and socket failures as
                // HttpRequestException wrapping WebException (or SocketException, on runtimes
                // whose handler uses sockets directly); both become UnavailableNetwork so retry
                // policies can match one error code.
                if (e is TaskCanceledException ||
                    (e is HttpRequestException &&
                    e.InnerException != null &&
                      (e.InnerException is WebException || e.InnerException is SocketException)))
                {
                    // The original exception is not attached; only the error code reaches callers.
                    throw new SelvaLinException(ErrorCode.UnavailableNetwork);
                }

                throw;
            }
        }

        private void AddHeaders(HttpClient client, HttpRequestMessage message)
        {
            // HashToken and Timestamp are added only when the client's default headers carry
            // DeviceId; otherwise the request goes out without them. Only the first DeviceId value
            // is used.
            if (client.DefaultRequestHeaders.Contains("DeviceId"))
            {
                string deviceId = client.DefaultRequestHeaders.GetValues("DeviceId").FirstOrDefault();
                // UTC ticks as a decimal string, for example "638000000000000000". The same string
                // is both hashed and sent, so the two headers always match.
                string timestamp = DateTime.UtcNow.Ticks.ToString();
                string hmashToken = HashHelper.GetSHA256HashString($"OP_{deviceId}_{timestamp}");
                message.Headers.Add("HashToken", hmashToken);
                message.Headers.Add("Timestamp", timestamp);
            }
        }
    }
}
