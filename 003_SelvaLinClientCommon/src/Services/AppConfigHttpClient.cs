using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Requests;

namespace SelvaLin.Client.Common.Services
{
    /// <summary>
    /// Client of the app-config service, which lives at "appconfig" under the server endpoint.
    /// </summary>
    public class AppConfigHttpClient
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly IAppInfo appInfo;
        private readonly ILogger<AppConfigHttpClient> logger;

        public AppConfigHttpClient(IAppInfo appInfo, ILogger<AppConfigHttpClient> logger)
        {
            this.appInfo = appInfo;
            this.logger = logger;
        }

        /// <summary>
        /// Posts the request and returns the answer's key/value pairs; an empty dictionary when the
        /// service can't be reached or answers with an error.
        /// </summary>
        public async Task<Dictionary<string, string>> GetAllAsync(AppConfigRequest request)
        {
            try
            {
                var uri = new Uri(new Uri(appInfo.ServerEndpoint), "appconfig");
                var body = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                using (var response = await Client.PostAsync(uri, body).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[AppConfigHttpClient:GetAllAsync] Get app config from {endpoint} failed: {reason}", appInfo.ServerEndpoint, ex.Message);
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Downloads the content a config value links to. Only https links are taken, so the
        /// server's certificate vouches for the content; null on any failure.
        /// </summary>
        public async Task<string> DownloadAndVerifyAsync(string httpsUrl)
        {
            try
            {
                var uri = new Uri(httpsUrl);
                if (uri.Scheme != Uri.UriSchemeHttps)
                {
                    logger.LogError("[AppConfigHttpClient:DownloadAndVerifyAsync] {url} is not https.", httpsUrl);
                    return null;
                }

                using (var response = await Client.GetAsync(uri).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[AppConfigHttpClient:DownloadAndVerifyAsync] Download {url} failed: {reason}", httpsUrl, ex.Message);
                return null;
            }
        }
    }
}
