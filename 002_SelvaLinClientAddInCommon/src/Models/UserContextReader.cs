/*
 * Read-only view over an OPUserContext that passes most values straight through. Two properties
 * add behavior: Nickname falls back to a fixed placeholder when the stored name is blank, and
 * Avatar turns the avatar URL into a local cached file path, downloading the image the first time
 * the file is missing.
 */
using System;
using System.IO;
using System.Net;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.Common.Services;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class UserContextReader : IUserContextReader
    {
        private readonly OPUserContext userContext;
        private readonly IDirectoryService directoryService;

        public UserContextReader(OPUserContext userContext, IDirectoryService directoryService)
        {
            this.userContext = userContext ?? throw new ArgumentNullException(nameof(userContext));
            this.directoryService = directoryService ?? throw new ArgumentNullException(nameof(directoryService));
        }

        public string Avatar
        {
            get
            {
                var result = string.Empty;
                var url = userContext.Avatar;
                if (!string.IsNullOrWhiteSpace(url))
                {
                    // The file name is the URL's hash code in hex plus .jpg; a hash of -1, for
                    // example, gives ffffffff.jpg. The same URL string maps to the same name
                    // within one run.
                    var fileName = url.GetHashCode().ToString("x") + ".jpg";
                    result = Path.Combine(directoryService.CreateUserDirectoryIfNotExist(), fileName);
                    // cache file
                    if (!File.Exists(result))
                    {
                        // The download runs synchronously on the calling thread, and any WebClient
                        // error propagates out of the getter.
                        using (var webClient = new WebClient())
                        {
                            webClient.DownloadFile(url, result);
                        }
                    }
                }
                // A blank URL returns an empty string rather than null.
                return result;
            }
        }
        public bool IsVip => userContext.IsVip;
        public int VipSkuType => userContext.VipSkuType;
        public bool IsLogined => userContext.IsLogined;
        public string Nickname
        {
            get
            {
                if (string.IsNullOrWhiteSpace(userContext.Nickname))
                {
                    return "匿名用户";
                }

                return userContext.Nickname;
            }
        }
        public string WicUserId => userContext.WicUserId;
        public string SelvaLinUserId => userContext.SelvaLinUserId;
        public string AccessToken => userContext.AccessToken;
        public LoginChannel? Channel => userContext.Channel;
        public string SessionId => userContext.SessionId;
        public M365UserSKUState M365UserSKUState => userContext.M365UserSKUState;
        public string UserExperimentId => userContext.UserExperimentId;
        public string DeviceExperimentId => userContext.DeviceExperimentId;
    }
}
