/*
 * Tests offline payment reports. Customers report wallet top-ups or booking payments as JSON, or
 * as multipart with an evidence file, and then list their own reports. Admins filter the inbox and
 * approve or reject each report. The effects of approval are checked in the database: a wallet
 * ledger credit for a top-up, and a payment transaction for a booking payment. Bookings come from
 * the fixture's Booking helper, and every report uses the currency of the test's own place.
 */
using Elvilia.Domain.Enums;
using Xunit;

namespace Elvilia.Tests;

[Collection("api")]
public class OfflinePaymentTests(ApiFactory api)
{
    [Fact]
    public async Task Customer_reports_payments_as_json_and_with_a_receipt_then_lists_them()
    {
        var place = await api.Place(await api.Admin("admin-ya@cart.test"), "YA");
        var token = await api.Customer("ana-ya@cart.test");
        var client = api.As(token);

        // The body has no requestType, and the report is expected back as wallet_topup with status
        // pending. The reference " OP-1 " is expected back trimmed to "OP-1".
        var json = await client.Post("/payments/offline/requests", new
        {
            amount = 80m, currencyId = place.CurrencyId, transferReference = " OP-1 ", bankName = "BCP"
        }).Json();
        Assert.Equal(("wallet_topup", "pending", "OP-1"), (json.GetProperty("requestType").GetString(),
            json.GetProperty("status").GetString(), json.GetProperty("transferReference").GetString()));
        // The response carries the code of the place's currency next to its id.
        Assert.Equal("YAD", json.GetProperty("currencyCode").GetString());

        // Creates a confirmed booking for this customer with a new random Guid in the second
        // argument, the slot where the next test passes the professional's id.
        var bookingId = api.Booking(api.UserId(token), Guid.NewGuid(), place, BookingStatus.confirmed);
        using var form = new MultipartFormDataContent
        {
            { new StringContent(bookingId.ToString()), "BookingId" },
            { new StringContent("booking_payment"), "RequestType" },
            { new StringContent("100"), "Amount" },
            { new StringContent(place.CurrencyId.ToString()), "CurrencyId" },
            { Http.FileContent("application/pdf"), "EvidenceFile", "recibo.pdf" }
        };
        var upload = await client.PostAsync("/payments/offline/requests/upload", form).Json();
        var readUrl = upload.GetProperty("evidenceUrl").GetString()!;
        Assert.Contains("payments/offline/", readUrl);
        // The evidence URL is fetched after swapping https for http, and the bytes read back must
        // equal Http.Png.
        var stored = await new HttpClient().GetByteArrayAsync(readUrl.Replace("https://", "http://"));
        Assert.Equal(Http.Png, stored);

        var mine = await client.GetAsync("/payments/offline/my-requests").Json();
        // Two reports exist so far. Neither has been reviewed, so the approved filter finds none.
        Assert.Equal(2, mine.GetProperty("total").GetInt32());
        mine = await client.GetAsync("/payments/offline/my-requests?status=approved").Json();
        Assert.Equal(0, mine.GetProperty("total").GetInt32());

        // An unknown requestType is refused with 400.
        await client.Post("/payments/offline/requests", new { requestType = "otro", amount = 5m, currencyId = place.CurrencyId }).Json(400);
        var stranger = api.As(await api.Customer("luis-ya@cart.test"));
        // A different customer reporting a payment for this booking is refused with 403.
        await stranger.Post("/payments/offline/requests", new
        {
            requestType = "booking_payment", bookingId, amount = 5m, currencyId = place.CurrencyId
        }).Json(403);
    }

    [Fact]
    public async Task Admin_filters_the_inbox_and_approval_credits_wallet_or_pays_booking()
    {
        var adminToken = await api.Admin("admin-yb@cart.test");
        var admin = api.As(adminToken);
        var place = await api.Place(adminToken, "YB");
        var pro = await api.Professional("pro-yb@cart.test", place);
        var token = await api.Customer("ana-yb@cart.test");
        var userId = api.UserId(token);
        var client = api.As(token);
        var bookingId = api.Booking(userId, pro.Id, place, BookingStatus.confirmed, 120m);

        // Posts one report and returns its id. The reference is "REF-" plus the amount; 120m gives
        // "REF-120", the provider reference expected further down.
        async Task<long> Report(string type, decimal amount, Guid? booking = null)
            => (await client.Post("/payments/offline/requests", new
            {
                requestType = type, bookingId = booking, amount, currencyId = place.CurrencyId, transferReference = "REF-" + amount
            }).Json()).GetProperty("id").GetInt64();
        var topup = await Report("wallet_topup", 50m);
        var payment = await Report("booking_payment", 120m, bookingId);
        var rejected = await Report("wallet_topup", 70m);

        // pageSize 100 makes room for reports left by other tests, so this test's top-up appears
        // in the unfiltered list.
        var all = await admin.GetAsync("/admin/payments/offline/requests?pageSize=100").Json();
        Assert.Contains(all.GetProperty("items").EnumerateArray(), x => x.GetProperty("id").GetInt64() == topup);
        // requestType is sent in uppercase and still filters: every item returned is a
        // booking_payment.
        var inbox = await admin.GetAsync("/admin/payments/offline/requests?status=pending&requestType=BOOKING_PAYMENT&pageSize=100").Json();
        Assert.All(inbox.GetProperty("items").EnumerateArray(), x => Assert.Equal("booking_payment", x.GetProperty("requestType").GetString()));
        Assert.Contains(inbox.GetProperty("items").EnumerateArray(), x => x.GetProperty("id").GetInt64() == payment);

        // Posts the review action with notes and returns the response, so each caller chooses the
        // status it expects.
        var review = (long id, string action) => admin.Post($"/admin/payments/offline/requests/{id}/review", new { action, adminNotes = "ok" });
        var approved = await review(topup, "approve").Json();
        Assert.Equal("approved", approved.GetProperty("status").GetString());
        Assert.Equal(api.UserId(adminToken), approved.GetProperty("reviewedBy").GetGuid());
        // Single needs exactly one ledger row for this customer. The approved top-up is expected
        // as a 50 credit with source offline_topup in the place's currency.
        var credit = api.Db(db => db.WalletLedgers.Single(w => w.UserId == userId));
        Assert.Equal(("credit", "offline_topup", 50m, place.CurrencyId), (credit.EntryType, credit.SourceType, credit.Amount, credit.CurrencyId));

        var paid = await review(payment, "approve").Json();
        // Approving the booking payment creates one transaction for the booking, and its id is
        // returned as paymentTransactionId.
        var transaction = api.Db(db => db.PaymentTransactions.Single(t => t.BookingId == bookingId));
        Assert.Equal(transaction.Id, paid.GetProperty("paymentTransactionId").GetInt64());
        // The transaction takes its amount, professional and reference from the booking and the
        // report, with provider offline_transfer.
        Assert.Equal(("approved", "offline_transfer", 120m, pro.Id, "REF-120"),
            (transaction.Status, transaction.Provider, transaction.Amount, transaction.ProfessionalId, transaction.ProviderReference));

        Assert.Equal("rejected", (await review(rejected, "reject").Json()).GetProperty("status").GetString());
        // The rejection added neither a ledger row nor a transaction, so both counts stay at 1.
        Assert.Equal(1, api.Db(db => db.WalletLedgers.Count(w => w.UserId == userId)));
        Assert.Equal(1, api.Db(db => db.PaymentTransactions.Count(t => t.CustomerId == userId)));
        // A rejected report cannot be approved afterwards (400), and an unknown id gets 404.
        await review(rejected, "approve").Json(400);
        await review(999999, "approve").Json(404);

        var mine = await client.GetAsync("/payments/offline/my-requests?status=rejected").Json();
        // The customer's list filtered by rejected holds just the rejected report.
        Assert.Equal(rejected, Assert.Single(mine.GetProperty("items").EnumerateArray()).GetProperty("id").GetInt64());
    }
}
