using System.Collections.Generic;

namespace SelvaLin.Client.Common.Models.Requests
{
    /// <summary>
    /// Body of one app-config request.
    /// </summary>
    public class AppConfigRequest
    {
        /// <summary>
        /// Keys asked for, "&lt;ApplicationName&gt;:&lt;option type name&gt;".
        /// </summary>
        public List<string> RequestKeys { get; set; }

        public string Pattern { get; set; }

        public Dictionary<string, int> FlightInfo { get; set; }

        public Dictionary<string, object> Metadata { get; set; }

        /// <summary>
        /// Whether the values come back AES encrypted.
        /// </summary>
        public bool Encrypt { get; set; }

        public string EncryptVersion { get; set; }
    }
}
