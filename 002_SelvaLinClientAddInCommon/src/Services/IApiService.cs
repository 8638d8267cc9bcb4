/*
 * Contract for the remote calls the client makes: manifests, experiments, the user profile, token
 * refresh, site messages, component schemas, cloud fonts and raw streams. Every member is
 * asynchronous. Calls tied to the signed-in user take an access token string, and the rest take
 * none.
 */
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Component;
using SelvaLin.Client.AddIn.Common.Models.SiteInMessage;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace SelvaLin.Client.AddIn.Common.Services;

public interface IApiService
{
    Task<AppManifest> GetAppManifestAsync();
    Task<ActivityManifest> GetActivityManifestAsync();
    Task<ExperimentItem> GetDeviceExperimentAsync();
    Task<ExperimentItem> GetUserExperimentAsync(string accessToken);
    Task<OPUser> GetMeAsync(string accessToken);
    Task<WICToken> RefreshTokenAsync(string accessToken, string refreshToken);
    Task<UnreadStatus> GetSiteInMessageUnreadStatusAsync(string accessToken);
    /// <summary>
    /// Both filters are nullable with defaults, so omitting them passes 1 and 0.
    /// </summary>
    Task<MessageList> GetUndisplayedSiteInMessageAsync(string accessToken, int? maxResultCount = 1, int? displayStatus = 0);
    Task<ComponentSchema> GetComponentSchemaAsync(string componentId);
    Task<FPSConfigModel> GetFPSConfigAsync();
    Task<M365UserSKUState> GetM365SKUStateAsync(string accessToken);
    Task<M365ActivityManifest> GetM365ActivityManifestAsync();
    Task<List<ThemeFontContent>> GetCloudFontsAsync();
    Task<MemoryStream> GetStreamAsync(string url);
}
