// Stand-in for the backend's sign-in. POST /signin { "user": "<name>" } plays the login page: for
// a user in the data file's "users" section it issues tokens and answers the LoginContext JSON the
// page hands to the add-in. POST /v3.4/auth/refresh { accessToken, refreshToken } is the add-in's
// refresh.
using System.Text.Json.Nodes;

namespace SelvaLin.Stubs.Server
{
    public static class AuthEndpoint
    {
        public static void Map(WebApplication app, RouteGroupBuilder api)
        {
            app.MapPost("/signin", (JsonObject body, DataFile data, Sessions sessions) =>
            {
                var name = body["user"]?.GetValue<string>();
                if (name == null || data.Section("users")[name] is not JsonObject user)
                {
                    return Sessions.Error(404, 404001, "no such user");
                }

                var login = sessions.Issue(name, data.Section("auth")).ToJson();
                login["wicUserId"] = user["wicUserId"]?.GetValue<string>();
                login["selvaLinUserId"] = user["selvaLinUserId"]?.GetValue<string>();
                login["channel"] = user["channel"]?.GetValue<string>();
                return Results.Json(login);
            });

            api.MapPost("/v3.4/auth/refresh", (JsonObject body, DataFile data, Sessions sessions) =>
            {
                var grant = sessions.Refresh(body["accessToken"]?.GetValue<string>(), body["refreshToken"]?.GetValue<string>(), data.Section("auth"), out var refusal);
                return grant == null ? refusal : Results.Json(grant.ToJson());
            });
        }
    }
}
