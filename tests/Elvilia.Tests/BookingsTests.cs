/*
 * Exercises the booking API end to end through the shared ApiFactory: quoting, creating, listing,
 * status changes, cancellation with penalties, refunds, reassignment to other professionals, and
 * the admin booking routes. Each test builds its own Scene with NewScene. NewScene seeds a catalog
 * service, a professional with one offer and one salon location, and a customer with an address,
 * partly through API helpers and partly by writing rows with api.Db. Request builds the booking
 * body that Book, the quote calls and MergeRequest reuse. The tests then call routes as customer,
 * professional or admin and check the JSON, status codes, database rows and captured mail.
 */
using System.Text.Json;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Elvilia.Tests;

/// <summary>
/// Joins the xUnit collection named "api", so these tests share one ApiFactory with the other
/// classes in it and do not run in parallel with them. For the same reason each test uses its own
/// tag, e-mails and country code, which keeps its rows apart in the shared database.
/// </summary>
[Collection("api")]
public class BookingsTests(ApiFactory api)
{
    /// <summary>
    /// Ten days ahead at 10:00 UTC. That is far outside a 24-hour free cancellation window, and the
    /// schedule test's 09:00 to 13:00 window on that weekday brackets it.
    /// </summary>
    private static readonly DateTime Start = DateTime.UtcNow.Date.AddDays(10).AddHours(10);

    /// <summary>
    /// ServiceId here is the professional-service offer id, not the catalog service id; LocationId
    /// is the professional's salon location.
    /// </summary>
    private record Pro(string Token, Guid Id, long ServiceId, long LocationId);

    /// <summary>
    /// ServiceId is the catalog service id, which NewPro needs to give further professionals the
    /// same service; Admin and Customer are tokens for api.As.
    /// </summary>
    private record Scene(string Admin, Place Place, int ServiceId, Pro Pro, string Customer, Guid CustomerId, long AddressId);

    /// <summary>A professional offering a service (50 per unit, 60 min, home and salon) and a customer with an address.</summary>
    private async Task<Scene> NewScene(string tag, string iso2)
    {
        var admin = await api.Admin($"admin-{tag}@reserva.test");
        var place = await api.Place(admin, iso2);
        // SaveChanges runs after each Add because the next row needs the generated key: the
        // service needs category.Id and the Spanish name needs service.Id.
        var serviceId = api.Db(db =>
        {
            var category = new ServiceCategory { Slug = "cat-" + tag, IsActive = true };
            db.ServiceCategories.Add(category);
            db.SaveChanges();
            var service = new Service { CategoryId = category.Id, Slug = "corte-" + tag, DefaultDurationMin = 60, IsActive = true };
            db.Services.Add(service);
            db.SaveChanges();
            // This Spanish name is what a quote returns as serviceName, e.g. "Corte alta" for tag
            // "alta".
            db.ServicesI18n.Add(new ServiceI18n { ServiceId = service.Id, Locale = "es", Name = "Corte " + tag });
            db.SaveChanges();
            return service.Id;
        });
        var pro = await NewPro($"pro-{tag}@reserva.test", place, serviceId);
        var customer = await api.Customer($"cli-{tag}@reserva.test");
        var customerId = api.UserId(customer);
        var addressId = api.Db(db =>
        {
            // The address belongs to the customer and lies in the scene's country and city.
            var address = new UserAddress { UserId = customerId, AddressLine1 = "Calle 1", CountryId = place.CountryId, CityId = place.CityId };
            db.UserAddresses.Add(address);
            db.SaveChanges();
            return address.Id;
        });
        return new Scene(admin, place, serviceId, pro, customer, customerId, addressId);
    }

    /// <summary>
    /// Registers a professional in the place and writes one active offer (60 min, price 50, home
    /// and salon) and one active salon location in a single SaveChanges. Both generated ids are
    /// read back afterwards.
    /// </summary>
    private async Task<Pro> NewPro(string email, Place place, int serviceId)
    {
        var (token, id) = await api.Professional(email, place);
        return api.Db(db =>
        {
            var offer = new ProfessionalService
            {
                ProfessionalId = id, ServiceId = serviceId, CountryId = place.CountryId, DurationMin = 60,
                PriceAmount = 50m, IsHomeService = true, IsInSalon = true, IsActive = true
            };
            var location = new ProfessionalLocation { ProfessionalId = id, CountryId = place.CountryId, CityId = place.CityId, AddressLine1 = "Salón 1", IsActive = true };
            db.ProfessionalServices.Add(offer);
            db.ProfessionalLocations.Add(location);
            db.SaveChanges();
            return new Pro(token, id, offer.Id, location.Id);
        });
    }

    /// <summary>
    /// Anonymous body for a home visit at the customer's address. Quantity defaults to 1, so the
    /// total is 50 unless a caller asks for more units.
    /// </summary>
    private static object Request(Scene s, DateTime start, int quantity = 1) => new
    {
        professionalId = s.Pro.Id, professionalServiceId = s.Pro.ServiceId, serviceLocationType = "customer_address",
        customerAddressId = s.AddressId, scheduledStartUtc = start, timezone = "America/Lima", quantity
    };

    /// <summary>
    /// Creates a single-unit booking as the customer and returns the id from the response.
    /// </summary>
    private async Task<Guid> Book(Scene s, DateTime start)
        => (await api.As(s.Customer).Post("/bookings", Request(s, start)).Json()).GetProperty("id").GetGuid();

    /// <summary>
    /// The null-forgiving operator assumes the status field is present and not null.
    /// </summary>
    private static string Status(JsonElement booking) => booking.GetProperty("status").GetString()!;

    [Fact]
    public async Task Customer_quotes_books_and_lists_the_booking()
    {
        var s = await NewScene("alta", "AL");
        var customer = api.As(s.Customer);

        // Quantity 2 at 50 per unit gives 100, yet the end is still start plus 60 minutes, so per
        // these assertions quantity changes the price but not the duration.
        var quote = await customer.Post("/bookings/quote", Request(s, Start, quantity: 2)).Json();
        Assert.Equal(100m, quote.GetProperty("totalAmount").GetDecimal());
        Assert.Equal(s.Place.CurrencyId, quote.GetProperty("totalCurrencyId").GetInt32());
        Assert.Equal("Corte alta", quote.GetProperty("serviceName").GetString());
        Assert.Equal(Start.AddMinutes(60), quote.GetProperty("scheduledEndUtc").GetDateTime());

        var booking = await customer.Post("/bookings", Request(s, Start, quantity: 2)).Json();
        Assert.Equal("awaiting_confirmation", Status(booking));
        var id = booking.GetProperty("id").GetGuid();
        // The stored booking is expected to carry the scene's city, read straight from the
        // database.
        Assert.Equal(s.Place.CityId, api.Db(db => db.Bookings.Single(b => b.Id == id).CityId));

        var mine = await customer.GetAsync("/bookings/me").Json();
        Assert.Equal(id, mine.GetProperty("items")[0].GetProperty("id").GetGuid());
        // The professional sees the same booking filtered by status; the total is exactly 1
        // because each scene has its own professional.
        var theirs = await api.As(s.Pro.Token).GetAsync("/bookings/me?status=awaiting_confirmation").Json();
        Assert.Equal(1, theirs.GetProperty("total").GetInt32());
        await api.As(s.Pro.Token).GetAsync($"/bookings/{id}").Json();

        // A different customer gets 403 on someone else's booking, and a professional token may
        // not create a booking.
        var stranger = await api.Customer("otro-alta@reserva.test");
        await api.As(stranger).GetAsync($"/bookings/{id}").Json(403);
        await api.As(s.Pro.Token).Post("/bookings", Request(s, Start)).Json(403);
    }

    [Fact]
    public async Task Location_schedule_and_unavailability_rules()
    {
        var s = await NewScene("reglas", "AR");
        var customer = api.As(s.Customer);
        // Returns the base request with some fields replaced, keeping the rest valid so each call
        // checks one rule.
        object With(object changes) => MergeRequest(Request(s, Start), changes);

        // Sending customerAddressId as an explicit JSON null is refused with 400.
        await customer.Post("/bookings/quote", With(new { customerAddressId = (long?)null })).Json(400);
        // An address owned by the professional, not the customer, must look missing to the
        // customer (404).
        var other = api.Db(db =>
        {
            var address = new UserAddress { UserId = s.Pro.Id, AddressLine1 = "Ajena" };
            db.UserAddresses.Add(address);
            db.SaveChanges();
            return address.Id;
        });
        await customer.Post("/bookings/quote", With(new { customerAddressId = other })).Json(404);
        // Switching to the salon location is accepted while the location is active.
        await customer.Post("/bookings/quote", With(new { serviceLocationType = "professional_location", professionalLocationId = s.Pro.LocationId })).Json();

        // Closes both ways of booking at 10:00: the salon location is deactivated and home service
        // is turned off. It also adds a 09:00–13:00 schedule on Start's weekday with a blocked
        // hour from 12:00 to 13:00.
        api.Db(db =>
        {
            db.ProfessionalLocations.Single(l => l.Id == s.Pro.LocationId).IsActive = false;
            db.ProfessionalServices.Single(p => p.Id == s.Pro.ServiceId).IsHomeService = false;
            db.ProfessionalSchedules.Add(new ProfessionalSchedule
            {
                ProfessionalId = s.Pro.Id, DayOfWeek = (short)Start.DayOfWeek, StartTime = TimeSpan.FromHours(9), EndTime = TimeSpan.FromHours(13), IsActive = true
            });
            db.ProfessionalUnavailabilities.Add(new ProfessionalUnavailability { ProfessionalId = s.Pro.Id, StartUtc = Start.AddHours(2), EndUtc = Start.AddHours(3) });
            return db.SaveChanges();
        });
        // With the location inactive the salon request gives 404, and with home service off the
        // address request gives 400.
        await customer.Post("/bookings/quote", With(new { serviceLocationType = "professional_location", professionalLocationId = s.Pro.LocationId })).Json(404);
        await customer.Post("/bookings/quote", Request(s, Start)).Json(400);

        // With home service back on, 10:00–11:00 fits the schedule and misses the blocked hour.
        api.Db(db => { db.ProfessionalServices.Single(p => p.Id == s.Pro.ServiceId).IsHomeService = true; return db.SaveChanges(); });
        await customer.Post("/bookings/quote", Request(s, Start)).Json();
        // 12:30 runs into the 12:00–13:00 unavailability, and 08:00 starts before the 09:00
        // opening; both are expected as 409.
        await customer.Post("/bookings/quote", Request(s, Start.AddHours(2.5))).Json(409);
        await customer.Post("/bookings/quote", Request(s, Start.AddHours(-2))).Json(409);
    }

    /// <summary>
    /// Serializes both objects to JSON nodes and overwrites the request's keys with those in
    /// changes, adding any keys that were absent. DeepClone is needed because a JsonNode can have
    /// only one parent, so reusing a node from the changes object unchanged would throw. A null
    /// value stays an explicit JSON null.
    /// </summary>
    private static object MergeRequest(object request, object changes)
    {
        var merged = JsonSerializer.SerializeToNode(request)!.AsObject();
        foreach (var (key, value) in JsonSerializer.SerializeToNode(changes)!.AsObject())
            merged[key] = value?.DeepClone();
        return merged;
    }

    [Fact]
    public async Task Status_transitions_follow_the_role_and_are_recorded()
    {
        var s = await NewScene("estado", "AS");
        var id = await Book(s, Start);
        var pro = api.As(s.Pro.Token);

        // Only the professional may confirm; the customer's attempt gives 400. Going from
        // confirmed straight to completed is refused, so the booking must pass through in_progress
        // first.
        await api.As(s.Customer).Put($"/bookings/{id}/status", new { newStatus = "confirmed" }).Json(400);
        Assert.Equal("confirmed", Status(await pro.Put($"/bookings/{id}/status", new { newStatus = "confirmed" }).Json()));
        await pro.Put($"/bookings/{id}/status", new { newStatus = "completed" }).Json(400);
        await pro.Put($"/bookings/{id}/status", new { newStatus = "in_progress" }).Json();
        Assert.Equal("completed", Status(await pro.Put($"/bookings/{id}/status", new { newStatus = "completed" }).Json()));

        // The admin history is expected to hold four entries with the newest first, since index 0
        // is the final change to completed.
        var history = await api.As(s.Admin).GetAsync($"/admin/bookings/{id}/status-history").Json();
        Assert.Equal(4, history.GetArrayLength());
        Assert.Equal("completed", history[0].GetProperty("newStatus").GetString());

        // A second completed booking starting at Start+3h is built with end Start and then given
        // no end at all. This checks that the appointments query still returns a booking whose
        // ScheduledEndUtc is null.
        var open = AgendaTests.Booking(s.Pro.Id, s.Place, BookingStatus.completed, Start.AddHours(3), Start);
        open.ScheduledEndUtc = null;
        api.Db(db => db.Bookings.Add(open).Context.SaveChanges());
        // The window is one day either side of Start, in round-trip format; filtering by confirmed
        // must then leave out the completed booking.
        var appointments = await pro.GetAsync(
            $"/professionals/{s.Pro.Id}/appointments?fromUtc={Start.AddDays(-1):O}&toUtc={Start.AddDays(1):O}&status=completed").Json();
        Assert.Contains(id.ToString(), appointments.GetRawText());
        Assert.Contains(open.Id.ToString(), appointments.GetRawText());
        var none = await pro.GetAsync(
            $"/professionals/{s.Pro.Id}/appointments?fromUtc={Start.AddDays(-1):O}&toUtc={Start.AddDays(1):O}&status=confirmed").Json();
        Assert.DoesNotContain(id.ToString(), none.GetRawText());
    }

    [Fact]
    public async Task Cancellation_inside_and_outside_the_free_window()
    {
        var s = await NewScene("cancela", "AC");
        // Free cancellation up to 24 hours before the start; later cancellations cost 20 percent
        // of the booking.
        api.Db(db =>
        {
            var profile = db.ProfessionalProfiles.Single(p => p.UserId == s.Pro.Id);
            profile.FreeCancellationHours = 24;
            profile.LateCancellationPenaltyType = "percent";
            profile.LateCancellationPenaltyValue = 20m;
            return db.SaveChanges();
        });
        var customer = api.As(s.Customer);
        // early starts ten days out, so it is free; late starts five hours from now, inside the
        // 24-hour window.
        var early = await Book(s, Start);
        var late = await Book(s, DateTime.UtcNow.AddHours(5));

        var free = await customer.GetAsync($"/bookings/{early}/cancellation-quote").Json();
        Assert.True(free.GetProperty("isFreeCancellation").GetBoolean());
        var cancelled = await customer.Post($"/bookings/{early}/cancel", new { reason = "viaje" }).Json();
        Assert.Equal("cancelled_customer", Status(cancelled));

        var quote = await customer.GetAsync($"/bookings/{late}/cancellation-quote").Json();
        Assert.False(quote.GetProperty("isFreeCancellation").GetBoolean());
        // 20 percent of the 50 total is a 10 penalty, leaving 40 to refund.
        Assert.Equal(10m, quote.GetProperty("penaltyAmount").GetDecimal());
        Assert.Equal(40m, quote.GetProperty("refundAmount").GetDecimal());
        // Switches to a fixed 15 penalty through the professional's own route. A new booking seven
        // hours out then quotes a 15 penalty and a 35 refund out of 50.
        await api.As(s.Pro.Token).Put("/professionals/me/cancellation-policy", new { freeCancellationHours = 24, lateCancellationPenaltyType = "amount", lateCancellationPenaltyValue = 15 }).Json();
        var amount = await customer.GetAsync($"/bookings/{await Book(s, DateTime.UtcNow.AddHours(7))}/cancellation-quote").Json();
        Assert.Equal((15m, 35m), (amount.GetProperty("penaltyAmount").GetDecimal(), amount.GetProperty("refundAmount").GetDecimal()));

        // Cancelling with a refund request moves the booking to refund_requested, and a second
        // cancel is refused with 400.
        var refundRequested = await customer.Post($"/bookings/{late}/cancel", new { reason = "tarde", requestRefund = true }).Json();
        Assert.Equal("refund_requested", Status(refundRequested));
        await customer.Post($"/bookings/{late}/cancel", new { reason = "otra vez", requestRefund = true }).Json(400);
        // The financial summary records the 10 fee and a 40 refund, matching the earlier quote.
        var summary = await customer.GetAsync($"/bookings/{late}/financial-summary").Json();
        Assert.Equal(10m, summary.GetProperty("cancellationFeeAmount").GetDecimal());
        Assert.Equal(40m, summary.GetProperty("refunds")[0].GetProperty("amount").GetDecimal());
    }

    [Fact]
    public async Task Professional_cancellation_credits_the_compensation()
    {
        var s = await NewScene("compensa", "AP");
        // An active policy version, effective since yesterday, grants 15 to the customer when the
        // professional cancels.
        api.Db(db =>
        {
            db.ProfessionalCancellationPolicyVersions.Add(new ProfessionalCancellationPolicyVersion
            {
                ProfessionalId = s.Pro.Id, IsActive = true, EffectiveFrom = DateTime.UtcNow.AddDays(-1),
                ProfessionalCancelCompensation = 15m, LateCancellationPenaltyType = "percent"
            });
            return db.SaveChanges();
        });
        var id = await Book(s, Start);

        var cancelled = await api.As(s.Pro.Token).Post($"/bookings/{id}/cancel", new { reason = "enfermo" }).Json();
        Assert.Equal("cancelled_professional", Status(cancelled));
        // Single requires exactly one ledger row for the booking: a credit of 15 to the customer
        // with the compensation source type.
        var credit = api.Db(db => db.WalletLedgers.Single(w => w.BookingId == id));
        Assert.Equal((s.CustomerId, 15m, "professional_cancel_compensation"), (credit.UserId, credit.Amount, credit.SourceType));
    }

    [Fact]
    public async Task Refund_is_requested_by_the_customer_and_settled_by_admin()
    {
        var s = await NewScene("reembolso", "AF");
        var customer = api.As(s.Customer);
        var admin = api.As(s.Admin);
        // Three bookings a day apart, one per path. paid is refunded, rejected is cancelled and
        // then refused, and active is refused without being cancelled.
        var paid = await Book(s, Start);
        var rejected = await Book(s, Start.AddDays(1));
        var active = await Book(s, Start.AddDays(2));

        // An amount of 500 on a 50 booking is refused with 400. A valid request then sets
        // refund_requested, a repeat request is 400, and only an admin may approve, so the
        // customer gets 403.
        await customer.Post($"/bookings/{paid}/refund", new { action = "request", amount = 500 }).Json(400);
        var requested = await customer.Post($"/bookings/{paid}/refund", new { action = "request", reason = "no vino" }).Json();
        Assert.Equal("refund_requested", requested.GetProperty("bookingStatus").GetString());
        await customer.Post($"/bookings/{paid}/refund", new { action = "request", reason = "otra" }).Json(400);
        await customer.Post($"/bookings/{paid}/refund", new { action = "approve" }).Json(403);

        // Approve and then process: the whole 50 is refunded and written as a refund ledger row.
        Assert.Equal("approved", (await admin.Post($"/admin/bookings/{paid}/refund", new { action = "approve" }).Json()).GetProperty("lastRefundStatus").GetString());
        var processed = await admin.Post($"/admin/bookings/{paid}/refund", new { action = "process" }).Json();
        Assert.Equal("refunded", processed.GetProperty("bookingStatus").GetString());
        Assert.Equal(50m, processed.GetProperty("refundedAmount").GetDecimal());
        Assert.Equal(50m, api.Db(db => db.WalletLedgers.Single(w => w.BookingId == paid && w.SourceType == "refund").Amount));

        // Rejecting the refund of a cancelled booking leaves it cancelled_customer, and a rejected
        // refund cannot be processed afterwards.
        await customer.Post($"/bookings/{rejected}/cancel", new { requestRefund = true }).Json();
        var refused = await admin.Post($"/admin/bookings/{rejected}/refund", new { action = "reject" }).Json();
        Assert.Equal(("cancelled_customer", "rejected"),
            (refused.GetProperty("bookingStatus").GetString(), refused.GetProperty("lastRefundStatus").GetString()));
        await admin.Post($"/admin/bookings/{rejected}/refund", new { action = "process" }).Json(400);

        // A refund requested without cancelling goes back to awaiting_confirmation when it is
        // rejected.
        await customer.Post($"/bookings/{active}/refund", new { action = "request" }).Json();
        var kept = await admin.Post($"/admin/bookings/{active}/refund", new { action = "reject" }).Json();
        Assert.Equal("awaiting_confirmation", kept.GetProperty("bookingStatus").GetString());
    }

    [Fact]
    public async Task Customer_reassigns_to_a_free_replacement()
    {
        var s = await NewScene("reasigna", "AN");
        // Adds two more professionals offering the same catalog service in the same place. busy is
        // blocked for the booked hour, so only free should be offered.
        var busy = await NewPro("ocupado-reasigna@reserva.test", s.Place, s.ServiceId);
        var free = await NewPro("libre-reasigna@reserva.test", s.Place, s.ServiceId);
        api.Db(db =>
        {
            db.ProfessionalUnavailabilities.Add(new ProfessionalUnavailability { ProfessionalId = busy.Id, StartUtc = Start, EndUtc = Start.AddHours(1) });
            return db.SaveChanges();
        });
        var id = await Book(s, Start);
        var customer = api.As(s.Customer);

        var options = await customer.GetAsync($"/bookings/{id}/replacement-options").Json();
        // The options must be exactly [free]: the current professional and busy are both absent.
        Assert.Equal([free.Id], options.EnumerateArray().Select(o => o.GetProperty("professionalId").GetGuid()));

        var change = new { professionalId = free.Id, professionalServiceId = free.ServiceId };
        // The quote for the new offer is one unit at 50. The current professional may not reassign
        // (403); only the customer may.
        Assert.Equal(50m, (await customer.Post($"/bookings/{id}/reassign-quote", change).Json()).GetProperty("totalAmount").GetDecimal());
        await api.As(s.Pro.Token).Post($"/bookings/{id}/reassign", change).Json(403);
        var moved = await customer.Post($"/bookings/{id}/reassign", change).Json();
        Assert.Equal((free.Id, "reassigned"), (moved.GetProperty("professionalId").GetGuid(), Status(moved)));
    }

    [Fact]
    public async Task Admin_lists_checks_reschedules_reassigns_and_cancels()
    {
        var s = await NewScene("admin", "AM");
        var other = await NewPro("otro-admin@reserva.test", s.Place, s.ServiceId);
        var admin = api.As(s.Admin);
        var id = await Book(s, Start);

        // Filtering by professional and status returns exactly this booking; an unknown status
        // value is 400.
        var list = await admin.GetAsync($"/admin/bookings?professionalId={s.Pro.Id}&status=awaiting_confirmation").Json();
        Assert.Equal(id, list.GetProperty("items").EnumerateArray().Single().GetProperty("id").GetGuid());
        await admin.GetAsync($"/admin/bookings/{id}").Json();
        await admin.GetAsync("/admin/bookings?status=nada").Json(400);

        // Admin precheck body: like Request, but it names the customer and carries no quantity or
        // timezone.
        object Check(DateTime start) => new
        {
            customerId = s.CustomerId, professionalId = s.Pro.Id, professionalServiceId = s.Pro.ServiceId,
            serviceLocationType = "customer_address", customerAddressId = s.AddressId, scheduledStartUtc = start
        };
        Assert.True((await admin.Post("/admin/bookings/precheck", Check(Start)).Json()).GetProperty("isAvailable").GetBoolean());
        // A blocked hour on day +2 makes the precheck report isAvailable false with errorCode 409
        // in the body, instead of failing the request.
        api.Db(db =>
        {
            db.ProfessionalUnavailabilities.Add(new ProfessionalUnavailability { ProfessionalId = s.Pro.Id, StartUtc = Start.AddDays(2), EndUtc = Start.AddDays(2).AddHours(1) });
            return db.SaveChanges();
        });
        var busy = await admin.Post("/admin/bookings/precheck", Check(Start.AddDays(2))).Json();
        Assert.Equal((false, 409), (busy.GetProperty("isAvailable").GetBoolean(), busy.GetProperty("errorCode").GetInt32()));

        // Clearing the captured mail lets the Contains checks see only mail from the next action.
        api.Mails.Sent.Clear();
        // ExecuteDelete removes the booking's item rows in the database directly, bypassing the
        // change tracker; the reschedule is expected to succeed without them.
        api.Db(db => db.BookingItems.Where(i => i.BookingId == id).ExecuteDelete());
        var moved = await admin.Post($"/admin/bookings/{id}/reschedule", new { scheduledStartUtc = Start.AddDays(1), reason = "lluvia" }).Json();
        Assert.Equal(Start.AddDays(1), moved.GetProperty("scheduledStartUtc").GetDateTime());
        Assert.Contains(api.Mails.Sent, m => m.To == "cli-admin@reserva.test" && m.Subject == "Reserva reprogramada");

        var options = await admin.GetAsync($"/admin/bookings/{id}/replacement-options").Json();
        Assert.Equal(other.Id, options[0].GetProperty("professionalId").GetGuid());
        // After the reassign, both the new professional and the replaced one receive mail.
        api.Mails.Sent.Clear();
        var reassigned = await admin.Post($"/admin/bookings/{id}/reassign", new { professionalId = other.Id, professionalServiceId = other.ServiceId }).Json();
        Assert.Equal(other.Id, reassigned.GetProperty("professionalId").GetGuid());
        Assert.Contains(api.Mails.Sent, m => m.To == "otro-admin@reserva.test");
        Assert.Contains(api.Mails.Sent, m => m.To == "pro-admin@reserva.test");

        Assert.Equal("confirmed", Status(await admin.Put($"/admin/bookings/{id}/status", new { newStatus = "confirmed" }).Json()));
        // After the admin cancel, the financial summary shows cancelled_admin, and any further
        // reschedule or reassign is refused with 400.
        Assert.Equal("cancelled_admin", Status(await admin.Post($"/admin/bookings/{id}/cancel", new { reason = "admin" }).Json()));
        Assert.Equal("cancelled_admin", (await admin.GetAsync($"/admin/bookings/{id}/financial-summary").Json()).GetProperty("bookingStatus").GetString());
        await admin.Post($"/admin/bookings/{id}/reschedule", new { scheduledStartUtc = Start.AddDays(3) }).Json(400);
        await admin.Post($"/admin/bookings/{id}/reassign", new { professionalId = s.Pro.Id, professionalServiceId = s.Pro.ServiceId }).Json(400);
    }

    [Fact]
    public async Task A_failing_mail_does_not_undo_the_reschedule()
    {
        var s = await NewScene("correo", "AO");
        var id = await Book(s, Start);
        // Makes the captured mail sender fail for the customer's address, so the reschedule's
        // notification to them fails.
        api.Mails.FailFor = "cli-correo@reserva.test";

        await api.As(s.Admin).Post($"/admin/bookings/{id}/reschedule", new { scheduledStartUtc = Start.AddDays(3) }).Json();
        // FailFor is reset right after the call so later tests on the shared factory send mail
        // normally. The database must still hold the new start, three days later.
        api.Mails.FailFor = null;
        Assert.Equal(Start.AddDays(3), api.Db(db => db.Bookings.Single(b => b.Id == id).ScheduledStartUtc));
    }
}
