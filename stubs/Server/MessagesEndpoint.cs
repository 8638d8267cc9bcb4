// Stand-in for the backend's site messages: GET /v3.0/messages/myUnreadStatus (the signed-in
// user's unread and undisplayed counts) and GET /v3.0/messages/myMessages?maxResultCount=&displayStatus=
// (0 undisplayed, 1 displayed, empty all). Messages are the data file's "messages" section,
// { "<id>": { "user", "title", "read", "displayed" } }; a message handed out as undisplayed counts
// as displayed from then on (kept in memory).
using System.Text.Json.Nodes;

namespace SelvaLin.Stubs.Server
{
    public static class MessagesEndpoint
    {
        public static void Map(RouteGroupBuilder api)
        {
            api.MapGet("/v3.0/messages/myUnreadStatus", (HttpRequest request, DataFile data, Sessions sessions) =>
            {
                var name = sessions.Authorize(request, out var refusal);
                if (name == null)
                {
                    return refusal;
                }

                var messages = Of(name, data, sessions).ToList();
                return Results.Json(new JsonObject
                {
                    ["unreadInfo"] = new JsonObject
                    {
                        ["unReadCount"] = messages.Count(m => m["read"]?.GetValue<bool>() != true),
                        ["unDisplayedCount"] = messages.Count(m => !m["displayed"].GetValue<bool>()),
                    },
                });
            });

            api.MapGet("/v3.0/messages/myMessages", (HttpRequest request, DataFile data, Sessions sessions) =>
            {
                var name = sessions.Authorize(request, out var refusal);
                if (name == null)
                {
                    return refusal;
                }

                var messages = Of(name, data, sessions).ToList();
                var filtered = int.TryParse(request.Query["displayStatus"], out var status);
                if (filtered)
                {
                    messages = messages.Where(m => m["displayed"].GetValue<bool>() == (status == 1)).ToList();
                }

                var items = messages.Take(int.TryParse(request.Query["maxResultCount"], out var count) ? count : messages.Count).ToList();
                if (filtered && status == 0)
                {
                    items.ForEach(m => sessions.DisplayedMessages[m["id"].GetValue<string>()] = true);
                }

                return Results.Json(new JsonObject { ["totalCount"] = messages.Count, ["items"] = new JsonArray(items.ToArray()) });
            });
        }

        /// <summary>
        /// The user's messages, each with its id and its displayed flag as it stands now.
        /// </summary>
        private static IEnumerable<JsonObject> Of(string user, DataFile data, Sessions sessions)
        {
            foreach (var (id, node) in data.Section("messages"))
            {
                if (node is JsonObject message && message["user"]?.GetValue<string>() == user)
                {
                    var copy = (JsonObject)message.DeepClone();
                    copy["id"] = id;
                    copy["displayed"] = message["displayed"]?.GetValue<bool>() == true || sessions.DisplayedMessages.ContainsKey(id);
                    yield return copy;
                }
            }
        }
    }
}
