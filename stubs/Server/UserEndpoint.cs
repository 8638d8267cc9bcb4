// Stand-in for the backend's account answers: GET /v3.0/user/me (the user's entry in the data
// file's "users" section; every user is unpaid: no VIP), the M365 promotion's order
// (GET /v3.3/m365_promotion/order_info: none bought) and whether the promotion runs now
// (GET /v3.3/m365_promotion/active_status, from the "m365Promotion" section's start and end).
using System.Text.Json.Nodes;

namespace SelvaLin.Stubs.Server
{
    public static class UserEndpoint
    {
        public static void Map(RouteGroupBuilder api)
        {
            api.MapGet("/v3.0/user/me", (HttpRequest request, DataFile data, Sessions sessions) =>
            {
                var name = sessions.Authorize(request, out var refusal);
                if (name == null)
                {
                    return refusal;
                }

                if (data.Section("users")[name] is not JsonObject user)
                {
                    return Sessions.Error(404, 404001, "no such user");
                }

                return Results.Json(new JsonObject
                {
                    ["nickName"] = user["nickName"]?.GetValue<string>() ?? name,
                    ["avatar"] = Sessions.Absolute(request, user["avatar"]?.GetValue<string>()),
                    ["isVip"] = false,
                });
            });

            api.MapGet("/v3.3/m365_promotion/order_info", (HttpRequest request, Sessions sessions) =>
            {
                var name = sessions.Authorize(request, out var refusal);
                if (name == null)
                {
                    return refusal;
                }

                return Results.Json(new JsonObject
                {
                    ["orderId"] = null,
                    ["hasPurchasedM365PromotionSku"] = false,
                    ["hasRedeemedPrizeRecord"] = false,
                });
            });

            api.MapGet("/v3.3/m365_promotion/active_status", (DataFile data) =>
            {
                var promotion = data.Section("m365Promotion");
                var now = DateTimeOffset.UtcNow;
                var started = promotion["start"] == null || promotion["start"].GetValue<DateTimeOffset>() <= now;
                return Results.Json(started && promotion["end"] != null && now < promotion["end"].GetValue<DateTimeOffset>());
            });
        }
    }
}
