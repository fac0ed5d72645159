/*
 * Drives the referral feature end to end through the HTTP API of the shared ApiFactory fixture,
 * with some checks made straight against the database. The tests cover three things: issuing and
 * claiming a referral code, how the admin commission config is checked and stored, and a
 * commission that is earned and then reversed. Each test creates its own users and filters results
 * by their emails.
 */
using System.Text.Json;
using Elvilia.Domain.Enums;
using Xunit;

namespace Elvilia.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another on one ApiFactory. Rows left by earlier
/// tests stay, which is why each test uses its own email suffix.
/// </summary>
[Collection("api")]
public class ReferralTests(ApiFactory api)
{
    [Fact]
    public async Task Code_is_created_once_and_claimed_once_by_another_user()
    {
        var admin = api.As(await api.Admin("admin-xa@cart.test"));
        var referrer = api.As(await api.Customer("ana-xa@cart.test"));
        // The raw token is kept because UserId reads the user id from it later.
        var referredToken = await api.Customer("luis-xa@cart.test");
        var referred = api.As(referredToken);

        var code = (await referrer.GetAsync("/referrals/me/code").Json()).GetProperty("code").GetString()!;
        // The code has eight characters, and a second request returns the same code, so it is
        // issued only once per user.
        Assert.Equal(8, code.Length);
        Assert.Equal(code, (await referrer.GetAsync("/referrals/me/code").Json()).GetProperty("code").GetString());

        // Claiming your own code gives 400, and an unknown code gives 404. The lowercase claim
        // succeeds, so codes match without regard to case. Claiming again gives 409.
        await referrer.Post("/referrals/claim", new { code }).Json(400);
        await referred.Post("/referrals/claim", new { code = "NOEXISTE" }).Json(404);
        var conversion = await referred.Post("/referrals/claim", new { code = code.ToLowerInvariant() }).Json();
        Assert.Equal("pending", conversion.GetProperty("status").GetString());
        Assert.Equal(api.UserId(referredToken), conversion.GetProperty("referredUserId").GetGuid());
        await referred.Post("/referrals/claim", new { code }).Json(409);

        // pageSize=200 makes this user's row likely to appear on the first page, which the later
        // Single needs.
        var list = await admin.GetAsync("/admin/referrals/conversions?status=pending&pageSize=200").Json();
        var row = list.GetProperty("items").EnumerateArray().Single(x => x.GetProperty("referralCode").GetString() == code);
        Assert.Equal("ana-xa@cart.test", row.GetProperty("referrerEmail").GetString());
        Assert.Equal("luis-xa@cart.test", row.GetProperty("referredEmail").GetString());
    }

    [Fact]
    public async Task Admin_reads_and_updates_the_commission_config()
    {
        var admin = api.As(await api.Admin("admin-xb@cart.test"));
        var config = await admin.GetAsync("/admin/referrals/commission-config").Json();
        Assert.True(config.GetProperty("id").GetInt64() > 0);

        // A 400 is expected for a fixed commission sent without fixedCurrencyId, and for a percent
        // value of 150.
        await admin.Put("/admin/referrals/commission-config", new { isActive = true, commissionType = "fixed", commissionValue = 5m }).Json(400);
        await admin.Put("/admin/referrals/commission-config", new { isActive = true, commissionType = "percent", commissionValue = 150m }).Json(400);
        var updated = await admin.Put("/admin/referrals/commission-config", new
        {
            isActive = true, commissionType = "fixed", commissionValue = 7m, fixedCurrencyId = 1,
            firstCompletedBookingOnly = true, holdHours = 24
        }).Json();
        // The id is unchanged, so the PUT updates the existing config row rather than adding a new
        // one.
        Assert.Equal(config.GetProperty("id").GetInt64(), updated.GetProperty("id").GetInt64());
        Assert.Equal(7m, (await admin.GetAsync("/admin/referrals/commission-config").Json()).GetProperty("commissionValue").GetDecimal());
    }

    [Fact]
    public async Task First_completed_booking_of_a_referred_customer_earns_a_capped_commission_that_a_refund_reverses()
    {
        var adminToken = await api.Admin("admin-xc@cart.test");
        var admin = api.As(adminToken);
        var place = await api.Place(adminToken, "XC");
        var pro = await api.Professional("pro-xc@cart.test", place);
        // At 10 percent, the 300 booking yields 30, which the 25 cap cuts to 25. holdHours 0 lets
        // the commission show up as approved at once.
        await admin.Put("/admin/referrals/commission-config", new
        {
            isActive = true, commissionType = "percent", commissionValue = 10m, maxCommissionAmount = 25m,
            firstCompletedBookingOnly = true, holdHours = 0
        }).Json();
        var referrer = api.As(await api.Customer("ana-xc@cart.test"));
        var code = (await referrer.GetAsync("/referrals/me/code").Json()).GetProperty("code").GetString();
        var referredToken = await api.Customer("luis-xc@cart.test");
        var referredId = api.UserId(referredToken);
        await api.As(referredToken).Post("/referrals/claim", new { code }).Json();

        // Both bookings are seeded already confirmed, so one admin status change to completed is
        // enough to trigger a commission.
        var first = api.Booking(referredId, pro.Id, place, BookingStatus.confirmed, 300m);
        var second = api.Booking(referredId, pro.Id, place, BookingStatus.confirmed, 400m);
        Task<JsonElement> SetStatus(Guid id, string status, int expected = 200)
            => admin.Put($"/admin/bookings/{id}/status", new { newStatus = status, reason = "prueba" }).Json(expected);
        JsonElement[] Ledger(JsonElement list)
            => list.GetProperty("items").EnumerateArray().Where(x => x.GetProperty("referredEmail").GetString() == "luis-xc@cart.test").ToArray();

        await SetStatus(first, "completed");
        var row = Assert.Single(Ledger(await admin.GetAsync("/admin/referrals/commissions?status=approved&pageSize=200").Json()));
        Assert.Equal(25m, row.GetProperty("amount").GetDecimal());
        Assert.Equal(first, row.GetProperty("bookingId").GetGuid());
        Assert.Equal(place.CurrencyId, row.GetProperty("currencyId").GetInt32());
        Assert.Equal("ana-xc@cart.test", row.GetProperty("referrerEmail").GetString());
        var conversion = api.Db(db => db.ReferralConversions.Single(x => x.ReferredUserId == referredId));
        Assert.Equal(("qualified", (Guid?)first), (conversion.Status, conversion.FirstBookingId));

        // firstCompletedBookingOnly means completing the second booking adds no ledger row. That
        // is why the unfiltered list still holds a single entry.
        await SetStatus(second, "completed");
        Assert.Single(Ledger(await admin.GetAsync("/admin/referrals/commissions?pageSize=200").Json()));

        // Moving completed to cancelled is rejected, but refunded is accepted. The reversal reason
        // joins a fixed prefix with the admin's reason text, and the conversion moves to
        // cancelled.
        await SetStatus(first, "cancelled", 400);
        await SetStatus(first, "refunded");
        row = Assert.Single(Ledger(await admin.GetAsync("/admin/referrals/commissions?status=reversed&pageSize=200").Json()));
        Assert.Equal("booking_refunded_or_cancelled:prueba", row.GetProperty("reason").GetString());
        Assert.Equal("cancelled", api.Db(db => db.ReferralConversions.Single(x => x.ReferredUserId == referredId).Status));
    }
}
