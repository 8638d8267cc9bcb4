namespace SelvaLin.Client.Common.Services
{
    /// <summary>
    /// The user's folders of the client; each Create method makes the folder when missing and
    /// returns its path.
    /// </summary>
    public interface IDirectoryService
    {
        string CreateUserDirectoryIfNotExist();

        string CreateFontDirectoryIfNotExist();

        /// <summary>
        /// Shared by every client process of the user.
        /// </summary>
        string CreateClientMessageSyncDirectoryIfNotExist();

        string CreateWebView2DirectoryIfNotExist();

        /// <summary>
        /// The local copy of a "&lt;PageEndpoint&gt;/resources/..." url.
        /// </summary>
        string GetUrlLocalFilePath(string url);
    }
}
