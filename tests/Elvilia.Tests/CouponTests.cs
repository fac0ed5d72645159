/*
 * Drives the coupon API end to end through the shared ApiFactory. Admins create, page, filter and
 * update coupons, and customers ask the preview endpoint whether a code applies to an amount in a
 * currency. Coupon builds the request body for every create and update call. Each test prefixes
 * its codes (WA-, WB-, WC-) because every test here runs against one database and codes must be
 * unique. Redemptions and bookings that a refusal depends on are written straight to the database
 * through api.Db, so they must be in place before the previews that expect a refusal.
 */
using System.Text.Json;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Xunit;

namespace Elvilia.Tests;

/// <summary>
/// Tests in the "api" collection share one ApiFactory fixture, and xUnit does not run them in
/// parallel with each other.
/// </summary>
[Collection("api")]
public class CouponTests(ApiFactory api)
{
    /// <summary>
    /// Every field is sent on each call, so a PUT carries the whole coupon. Optional limits default
    /// to null, which these tests treat as no restriction. For example, WB-PCT has no currency and
    /// still previews in currency 1.
    /// </summary>
    private static object Coupon(string code, string type = "percent", decimal value = 10m, bool active = true,
        decimal? cap = null, decimal? min = null, int? currencyId = null, DateTime? starts = null, DateTime? ends = null,
        int? max = null, int perUser = 1, bool first = false)
        => new
        {
            code, title = "Cupón " + code, discountType = type, discountValue = value, maxDiscountAmount = cap,
            minOrderAmount = min, currencyId, startsAt = starts, endsAt = ends, maxRedemptions = max,
            perUserLimit = perUser, firstBookingOnly = first, isActive = active
        };

    [Fact]
    public async Task Admin_lists_creates_and_updates_coupons_with_unique_codes()
    {
        var admin = api.As(await api.Admin("admin-wa@cupon.test"));
        // The code is stored upper-cased, so "wa-uno" comes back as "WA-UNO".
        var a = await admin.Post("/admin/coupons", Coupon("wa-uno")).Json();
        Assert.Equal("WA-UNO", a.GetProperty("code").GetString());
        var b = await admin.Post("/admin/coupons", Coupon("WA-DOS", active: false)).Json();
        // The duplicate check runs on the normalized code, so re-posting WA-UNO gives 409.
        await admin.Post("/admin/coupons", Coupon("WA-UNO")).Json(409);

        // The search "wa-" matches both coupons (total 2). With one item per page, page 2 holds
        // WA-UNO, so the listing order puts WA-DOS first.
        var page = await admin.GetAsync("/admin/coupons?search=wa-&pageSize=1&page=2").Json();
        Assert.Equal(2, page.GetProperty("total").GetInt32());
        Assert.Equal("WA-UNO", Assert.Single(page.GetProperty("items").EnumerateArray()).GetProperty("code").GetString());
        // An upper-case search plus isActive=false narrows the list to the inactive coupon only.
        page = await admin.GetAsync("/admin/coupons?search=WA-&isActive=false").Json();
        Assert.Equal("WA-DOS", Assert.Single(page.GetProperty("items").EnumerateArray()).GetProperty("code").GetString());

        var id = b.GetProperty("id").GetInt64();
        // Renaming a coupon to a code that another coupon owns is a conflict too.
        await admin.Put($"/admin/coupons/{id}", Coupon("WA-UNO")).Json(409);
        // The body's default isActive=true replaces the stored false, which shows that an update
        // overwrites every field.
        var updated = await admin.Put($"/admin/coupons/{id}", Coupon("WA-TRES", "fixed", 5m)).Json();
        Assert.Equal("WA-TRES", updated.GetProperty("code").GetString());
        Assert.True(updated.GetProperty("isActive").GetBoolean());
        await admin.Put("/admin/coupons/999999", Coupon("WA-X")).Json(404);
    }

    [Fact]
    public async Task Preview_applies_percent_with_cap_and_fixed_discounts()
    {
        var admin = api.As(await api.Admin("admin-wb@cupon.test"));
        // 20% with a cap of 15: on 100 the raw discount of 20 is capped to 15 (final 85). On 50
        // the discount is 10, which is under the cap.
        await admin.Post("/admin/coupons", Coupon("WB-PCT", "percent", 20m, cap: 15m)).Json();
        await admin.Post("/admin/coupons", Coupon("WB-FIX", "fixed", 30m)).Json();
        var client = api.As(await api.Customer("ana-wb@cupon.test"));

        // The code is sent in lower case, so the preview matches codes without regard to case.
        var pct = await client.Post("/coupons/preview", new { code = "wb-pct", amount = 100m, currencyId = 1 }).Json();
        Assert.True(pct.GetProperty("isValid").GetBoolean());
        Assert.Equal(15m, pct.GetProperty("discountAmount").GetDecimal());
        Assert.Equal(85m, pct.GetProperty("finalAmount").GetDecimal());
        pct = await client.Post("/coupons/preview", new { code = "WB-PCT", amount = 50m, currencyId = 1 }).Json();
        Assert.Equal(10m, pct.GetProperty("discountAmount").GetDecimal());

        // A fixed discount subtracts its value as-is: 100 - 30 = 70.
        var fix = await client.Post("/coupons/preview", new { code = "WB-FIX", amount = 100m, currencyId = 1 }).Json();
        Assert.Equal(30m, fix.GetProperty("discountAmount").GetDecimal());
        Assert.Equal(70m, fix.GetProperty("finalAmount").GetDecimal());
    }

    [Fact]
    public async Task Preview_refuses_coupons_that_break_a_rule()
    {
        var adminToken = await api.Admin("admin-wc@cupon.test");
        var place = await api.Place(adminToken, "WC");
        var admin = api.As(adminToken);
        var now = DateTime.UtcNow;
        long Id(JsonElement c) => c.GetProperty("id").GetInt64();
        // Each coupon breaks exactly one rule, so the message returned for it identifies which
        // check rejected it.
        await admin.Post("/admin/coupons", Coupon("WC-OFF", active: false)).Json();
        await admin.Post("/admin/coupons", Coupon("WC-SOON", starts: now.AddDays(1))).Json();
        await admin.Post("/admin/coupons", Coupon("WC-OLD", ends: now.AddDays(-1))).Json();
        await admin.Post("/admin/coupons", Coupon("WC-CUR", currencyId: place.CurrencyId)).Json();
        await admin.Post("/admin/coupons", Coupon("WC-MIN", min: 200m)).Json();
        // perUser 5 keeps the per-user limit out of reach, so only the global limit of 1 can
        // refuse WC-MAX.
        var global = Id(await admin.Post("/admin/coupons", Coupon("WC-MAX", max: 1, perUser: 5)).Json());
        var perUser = Id(await admin.Post("/admin/coupons", Coupon("WC-USER", perUser: 1)).Json());
        await admin.Post("/admin/coupons", Coupon("WC-FIRST", first: true)).Json();

        var token = await api.Customer("ana-wc@cupon.test");
        var userId = api.UserId(token);
        var other = api.UserId(await api.Customer("luis-wc@cupon.test"));
        var client = api.As(token);
        // Another user's applied redemption uses up WC-MAX's only global slot. This customer's own
        // redemption of WC-USER reaches its per-user limit of 1.
        api.Db(db =>
        {
            db.CouponRedemptions.Add(new CouponRedemption { CouponId = global, UserId = other, Status = "applied" });
            db.CouponRedemptions.Add(new CouponRedemption { CouponId = perUser, UserId = userId, Status = "applied" });
            return db.SaveChanges();
        });

        // The preview is sent in the place's currency id + 1, so WC-CUR, which is bound to that
        // currency, mismatches. A refused preview must leave finalAmount at the full 100.
        async Task<string> Refused(string code)
        {
            var preview = await client.Post("/coupons/preview", new { code, amount = 100m, currencyId = place.CurrencyId + 1 }).Json();
            Assert.False(preview.GetProperty("isValid").GetBoolean());
            Assert.Equal(100m, preview.GetProperty("finalAmount").GetDecimal());
            return preview.GetProperty("message").GetString()!;
        }

        Assert.Equal("Cupon no encontrado.", await Refused("WC-NADA"));
        Assert.Equal("Cupon inactivo.", await Refused("WC-OFF"));
        Assert.Equal("Cupon aun no vigente.", await Refused("WC-SOON"));
        Assert.Equal("Cupon vencido.", await Refused("WC-OLD"));
        Assert.Equal("Moneda no compatible con el cupon.", await Refused("WC-CUR"));
        Assert.Equal("No cumple el monto minimo para aplicar el cupon.", await Refused("WC-MIN"));
        Assert.Equal("Cupon sin disponibilidad.", await Refused("WC-MAX"));
        Assert.Equal("Ya alcanzaste el limite de uso de este cupon.", await Refused("WC-USER"));

        // WC-FIRST is valid while the customer has no booking. After one confirmed booking is
        // seeded, the same code is refused.
        var first = await client.Post("/coupons/preview", new { code = "WC-FIRST", amount = 100m, currencyId = 1 }).Json();
        Assert.True(first.GetProperty("isValid").GetBoolean());
        api.Booking(userId, Guid.NewGuid(), place, BookingStatus.confirmed);
        Assert.Equal("Este cupon aplica solo en la primera reserva.", await Refused("WC-FIRST"));

        // A zero amount is answered with 400 instead of a refused preview.
        await client.Post("/coupons/preview", new { code = "WC-FIRST", amount = 0m, currencyId = 1 }).Json(400);
    }
}
