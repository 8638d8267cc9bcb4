/*
 * Maps the client's named folders and page-resource urls onto paths under the one base path given
 * at construction. Each Create method goes through one private helper that joins the base path
 * with a fixed folder name and makes that folder. Repeating a call leaves an existing folder as it
 * is. The url mapper only computes a path and never touches the disk.
 */
using System;
using System.IO;
using SelvaLin.Client.Common.Models;

namespace SelvaLin.Client.Common.Services
{
    /// <summary>
    /// Folders under one base path, e.g. %LOCALAPPDATA%\SelvaLin\: User, Fonts, ClientMessageSync
    /// and WebView2; page resources are kept under their url path, e.g. resources\a.png.
    /// </summary>
    public class DirectoryService : IDirectoryService
    {
        private readonly IAppInfo appInfo;
        private readonly string basePath;

        public DirectoryService(IAppInfo appInfo, string basePath)
        {
            this.appInfo = appInfo ?? throw new ArgumentNullException(nameof(appInfo));
            this.basePath = basePath ?? throw new ArgumentNullException(nameof(basePath));
        }

        public string CreateUserDirectoryIfNotExist() => CreateDirectory("User");

        public string CreateFontDirectoryIfNotExist() => CreateDirectory("Fonts");

        public string CreateClientMessageSyncDirectoryIfNotExist() => CreateDirectory("ClientMessageSync");

        public string CreateWebView2DirectoryIfNotExist() => CreateDirectory("WebView2");

        public string GetUrlLocalFilePath(string url)
        {
            var path = new Uri(url).AbsolutePath;
            // An endpoint path of "/" trims to "", which every path starts with, so nothing is
            // stripped.
            var endpointPath = new Uri(appInfo.PageEndpoint).AbsolutePath.TrimEnd('/');
            if (path.StartsWith(endpointPath, StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(endpointPath.Length);
            }

            var relativePath = Uri.UnescapeDataString(path.TrimStart('/'));
            return Path.Combine(basePath, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }

        private string CreateDirectory(string name)
        {
            var path = Path.Combine(basePath, name);
            // Creates any missing parents, the base path included, and does nothing when the
            // folder already exists.
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
