using SelvaLin.Client.Common.Models.Enums;

namespace SelvaLin.Client.Common.Models
{
    /// <summary>
    /// Version, channel, platform and endpoint values of the running client; <see cref="AppInfo"/>
    /// implements it and each host subclasses that.
    /// </summary>
    public interface IAppInfo
    {
        string AppName { get; }

        string AppVersion { get; }

        string AppPlatform { get; }

        ClientType ClientType { get; }

        string CommonQuestionsUrl { get; }

        string PageEndpoint { get; }

        string ReleaseChannel { get; }

        string RunningVersion { get; }

        string ServerEndpoint { get; }
    }
}
