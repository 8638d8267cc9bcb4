// Stand-in for the backend's account answers: GET /v3.0/user/me (the user's entry in the data
// file's "users" section, with VIP state from what the user bought), the M365 promotion's order
// (GET /v3.3/m365_promotion/order_info) and whether the promotion runs now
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

                var purchase = sessions.Purchases.GetValueOrDefault(name) ?? new Purchase();
                return Results.Json(new JsonObject
                {
                    ["nickName"] = user["nickName"]?.GetValue<string>() ?? name,
                    ["avatar"] = Sessions.Absolute(request, user["avatar"]?.GetValue<string>()),
                    ["isVip"] = purchase.VipSkuType > 0,
                    ["vipSubscriptionInfo"] = purchase.VipSkuType > 0 ? new JsonObject
                    {
                        ["vipSkuId"] = purchase.VipSkuType,
                        ["vipSkuType"] = purchase.VipSkuType,
                        ["createdAt"] = purchase.VipSince,
                        ["updatedAt"] = purchase.VipSince,
                        ["expireAt"] = purchase.VipSince.AddDays(30),
                    } : null,
                });
            });

            api.MapGet("/v3.3/m365_promotion/order_info", (HttpRequest request, Sessions sessions) =>
            {
                var name = sessions.Authorize(request, out var refusal);
                if (name == null)
                {
                    return refusal;
                }

                var purchase = sessions.Purchases.GetValueOrDefault(name) ?? new Purchase();
                return Results.Json(new JsonObject
                {
                    ["orderId"] = purchase.M365Paid ? purchase.OrderId : null,
                    ["hasPurchasedM365PromotionSku"] = purchase.M365Paid,
                    ["hasRedeemedPrizeRecord"] = purchase.M365Paid && purchase.M365Claimed,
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
