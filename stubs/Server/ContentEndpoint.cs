// Stand-in for the backend's content and config answers, each from its section of the data file:
// the app and activity manifests ("appManifest", "activityManifest", sent as they are), A/B
// experiments ("experiments": { "<name>": { "scope": "device" | "user", "variants": { "<variant>":
// "<allocation id>" } } }, a variant picked from a hash of the device id or user name), the FPS
// config ("fps") and the ribbon's cloud fonts ("fonts": { "<id>": { "ribbonFontPic",
// "paymentType" } }, paged by start and size).
using System.Text.Json.Nodes;
using SelvaLin.Client.Common.Utils;

namespace SelvaLin.Stubs.Server
{
    public static class ContentEndpoint
    {
        public static void Map(RouteGroupBuilder api)
        {
            api.MapGet("/v3.0/AddinClientConfig/appManifest/v2.0", (DataFile data) => Results.Json(data.Section("appManifest")));
            api.MapGet("/v3.0/AddinClientConfig/activityManifest/v1.0", (DataFile data) => Results.Json(data.Section("activityManifest")));
            api.MapGet("/v3.2/fps/config", (DataFile data) => Results.Json(data.Section("fps")));

            api.MapGet("/v3.4/abplatform/deviceexperiment", (HttpRequest request, DataFile data) => Results.Json(Assign("device", request.Headers["DeviceId"].ToString(), data)));
            api.MapGet("/v3.4/abplatform/userexperiment", (HttpRequest request, DataFile data, Sessions sessions) =>
            {
                var name = sessions.Authorize(request, out var refusal);
                return name == null ? refusal : Results.Json(Assign("user", name, data));
            });

            api.MapGet("/v3.5/cms/theme-font-content/search", (HttpRequest request, DataFile data) =>
            {
                var start = int.TryParse(request.Query["start"], out var from) ? from : 0;
                var size = int.TryParse(request.Query["size"], out var count) ? count : 20;
                var documents = data.Section("fonts").Skip(start).Take(size).Select(font => (JsonNode)new JsonObject
                {
                    ["id"] = font.Key,
                    ["ribbonFontPic"] = Sessions.Absolute(request, font.Value?["ribbonFontPic"]?.GetValue<string>()),
                    ["paymentType"] = font.Value?["paymentType"]?.GetValue<bool>() ?? true,
                });
                return Results.Json(new JsonObject { ["documents"] = new JsonArray(documents.ToArray()) });
            });
        }

        /// <summary>
        /// One variant per experiment of the scope, the same each time for the same subject.
        /// </summary>
        private static JsonArray Assign(string scope, string subject, DataFile data)
        {
            var assigned = new JsonArray();
            foreach (var (name, node) in data.Section("experiments"))
            {
                if (node?["scope"]?.GetValue<string>() == scope && node["variants"] is JsonObject variants && variants.Count > 0)
                {
                    var pick = variants.ElementAt((int)(Convert.ToUInt32(HashHelper.GetSHA256HashString($"{subject}:{name}").Substring(0, 7), 16) % variants.Count));
                    assigned.Add(new JsonObject { ["variantName"] = pick.Key, ["variantAllocationId"] = pick.Value?.GetValue<string>() });
                }
            }

            return assigned;
        }
    }
}
