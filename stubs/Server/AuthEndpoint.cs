// Stand-in for the backend's sign-in. POST /signin { "user": "<name>" } plays the login page: for
// a user in the data file's "users" section it issues tokens and answers the LoginContext JSON the
// page hands to the add-in. POST /v3.4/auth/refresh { accessToken, refreshToken } is the add-in's
// refresh. POST /stand-in/purchase { "user", "vipSkuType", "m365Paid", "m365Claimed" } exists only
// here: it is how a test makes a user paid, which the data file cannot.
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

            app.MapPost("/stand-in/purchase", (JsonObject body, DataFile data, Sessions sessions) =>
            {
                var name = body["user"]?.GetValue<string>();
                if (name == null || data.Section("users")[name] == null)
                {
                    return Sessions.Error(404, 404001, "no such user");
                }

                var purchase = sessions.Purchases.GetOrAdd(name, _ => new Purchase());
                purchase.VipSkuType = body["vipSkuType"]?.GetValue<int>() ?? purchase.VipSkuType;
                purchase.VipSince = DateTimeOffset.UtcNow;
                purchase.M365Paid = body["m365Paid"]?.GetValue<bool>() ?? purchase.M365Paid;
                purchase.M365Claimed = body["m365Claimed"]?.GetValue<bool>() ?? purchase.M365Claimed;
                return Results.NoContent();
            });
        }
    }
}
