// Stand-in for the backend's app-config service (POST /appconfig), which the client's
// AppConfigHttpClient asks for its options. Values come from the data file's "appConfig" section:
//   "<ApplicationName>:<TypeName>": { "version": "3", "value": <option JSON or text> }
using System.Text.Json.Nodes;
using SelvaLin.Client.Common.Models;
using SelvaLin.Client.Common.Models.Requests;
using SelvaLin.Client.Common.Utils;

namespace SelvaLin.Stubs.Server
{
    public static class AppConfigEndpoint
    {
        public static void Map(WebApplication app)
        {
            app.MapPost("/appconfig", (AppConfigRequest request, DataFile data) => Results.Json(Answer(request, data.Section("appConfig"))));
        }

        /// <summary>
        /// Only the keys asked for that the data holds, each with "&lt;key&gt;:version" beside it.
        /// </summary>
        private static Dictionary<string, string> Answer(AppConfigRequest request, JsonObject values)
        {
            var answer = new Dictionary<string, string>();
            foreach (var key in request.RequestKeys ?? new List<string>())
            {
                if (values[key] is not JsonObject entry)
                {
                    continue;
                }

                var value = entry["value"] is JsonValue text && text.TryGetValue<string>(out var plain) ? plain : entry["value"]?.ToJsonString();
                if (value == null)
                {
                    continue;
                }

                answer[key] = AesHelper.EncryptData(value, AesKey.GetKey);
                if (entry["version"] != null)
                {
                    answer[key + ":version"] = entry["version"].ToString();
                }
            }

            return answer;
        }
    }
}
