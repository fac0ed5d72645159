/*
 * Integration tests for a professional's agenda: offered services, service areas, weekly
 * schedules, unavailabilities and computed availability, all exercised over HTTP against the
 * shared ApiFactory. Each test calls Setup with its own two-letter code and name, so the admin,
 * currency, country, city and professional it creates differ from those of the other tests on the
 * same database. Requests go through the Http extensions, whose Json call asserts the status code
 * and parses the body. Some checks and seed rows go straight to the database through api.Db. The
 * availability test pins the expected rule: active schedule windows minus unavailabilities,
 * confirmed bookings and, when a location is given, time outside its opening hours.
 */
using System.Text.Json;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Xunit;

namespace Elvilia.Tests;

/// <summary>
/// Joining the "api" collection makes xUnit give every class in it the same ApiFactory, so these
/// tests share one server and database and do not run in parallel with each other.
/// </summary>
[Collection("api")]
public class AgendaTests(ApiFactory api)
{
    [Fact]
    public async Task Professional_services_create_list_update_patch_status_and_location()
    {
        var (admin, pro, id, place) = await Setup("SA", "ofertas");
        // CatalogService passes its i18n entries straight into the request; the cut gets Spanish
        // and English names so the later locale=en listing can return "Haircut", while the dye
        // gets none.
        var cut = await CatalogService(admin, "corte-sa", new { locale = "es", name = "Corte" }, new { locale = "en", name = "Haircut" });
        var dye = await CatalogService(admin, "tinte-sa");

        var created = await pro.Post($"/professionals/{id}/services", new
        {
            services = new object[]
            {
                new { serviceId = cut, durationMin = 45, priceAmount = 50, isHomeService = true },
                new { serviceId = dye, durationMin = 90, priceAmount = 120, isInSalon = true }
            }
        }).Json(201);
        // The price currency is expected to be the professional's default currency, which Setup
        // built as the country code plus D, so SA gives SAD.
        Assert.Equal("SAD", created[0].GetProperty("currencyCode").GetString());
        var cutId = created[0].GetProperty("professionalServiceId").GetInt64();
        var dyeId = created[1].GetProperty("professionalServiceId").GetInt64();
        // Offering a catalog service the professional already offers must fail with 409, even with
        // a different duration and price.
        await pro.Post($"/professionals/{id}/services", new { services = new[] { new { serviceId = cut, durationMin = 30, priceAmount = 10, isInSalon = true } } }).Json(409);

        // PUT sends every field; the description has surrounding spaces so the assertion below
        // checks that it is stored trimmed.
        var put = await pro.Put($"/professionals/{id}/services/{cutId}", new
        {
            durationMin = 60, priceAmount = 55, description = " Con lavado ", isHomeService = true, isInSalon = true, isActive = true
        }).Json();
        Assert.Equal("Con lavado", put.GetProperty("description").GetString());
        // PATCH with only priceAmount must leave the other fields as the PUT set them, so the
        // duration stays 60.
        var patched = await pro.Patch($"/professionals/{id}/services/{cutId}", new { priceAmount = 70 }).Json();
        Assert.Equal(70m, patched.GetProperty("priceAmount").GetDecimal());
        Assert.Equal(60, patched.GetProperty("durationMin").GetInt32());
        await pro.Patch($"/professionals/{id}/services/{dyeId}/status", new { isActive = false }).Json();

        // With the dye deactivated, active=true returns only the cut, named in English because
        // locale=en picks its en translation.
        var active = await pro.GetAsync($"/professionals/{id}/services?active=true&locale=en").Json();
        Assert.Equal("Haircut", Assert.Single(active.EnumerateArray()).GetProperty("serviceName").GetString());
        var inactive = await pro.GetAsync($"/professionals/{id}/services?active=false").Json();
        Assert.Equal(dyeId, Assert.Single(inactive.EnumerateArray()).GetProperty("professionalServiceId").GetInt64());

        var location = await pro.Post("/professionals/me/locations", new { countryId = place.CountryId, addressLine1 = "Av. Larco 123", isPrimary = true, isActive = true }).Json();
        var locationId = location.GetProperty("id").GetInt64();
        // Putting the location's service list twice checks replacement: the second call names only
        // the dye.
        await pro.Put($"/professionals/{id}/locations/{locationId}/services", new { professionalServiceIds = new[] { cutId } }).Json();
        await pro.Put($"/professionals/{id}/locations/{locationId}/services", new { professionalServiceIds = new[] { dyeId } }).Json();
        var links = api.Db(db => db.ProfessionalLocationServices.Where(l => l.ProfessionalLocationId == locationId)
            .OrderBy(l => l.ProfessionalServiceId).Select(l => l.IsActive).ToList());
        // Ordered by professional service id, the cut, created first, is expected first; its link
        // is kept but inactive, while the dye's link is active.
        Assert.Equal([false, true], links);
    }

    [Fact]
    public async Task Service_areas_by_id_and_me()
    {
        var (admin, pro, id, place) = await Setup("SB", "zonas");
        var zone1 = await Zone(admin, place.CityId, "Miraflores");
        var zone2 = await Zone(admin, place.CityId, "Barranco");

        var area = await pro.Post($"/professionals/{id}/service-areas", new { zoneId = zone1, isActive = true }).Json(201);
        var areaId = area.GetProperty("id").GetInt64();
        await pro.Post($"/professionals/{id}/service-areas", new { zoneId = zone1, isActive = true }).Json(409);
        // A zone id that does not exist is refused as a bad request rather than a 404.
        await pro.Post($"/professionals/{id}/service-areas", new { zoneId = 999999, isActive = true }).Json(400);
        // Moving this area to zone2 frees zone1, which lets the /me area below take it.
        var updated = await pro.Put($"/professionals/{id}/service-areas/{areaId}", new { zoneId = zone2, isActive = true }).Json();
        Assert.Equal(zone2, updated.GetProperty("zoneId").GetInt32());

        var mine = await pro.Post("/professionals/me/service-areas", new { zoneId = zone1, geoJson = "{}", isActive = true }).Json(201);
        var mineId = mine.GetProperty("id").GetInt64();
        // The /me area cannot move to zone2 because the by-id area already holds it, hence 409.
        await pro.Put($"/professionals/me/service-areas/{mineId}", new { zoneId = zone2, isActive = true }).Json(409);
        // Once the /me area is deactivated, the by-id area is the only active one.
        await pro.Patch($"/professionals/me/service-areas/{mineId}/status", new { isActive = false }).Json();
        var activeOnes = await pro.GetAsync("/professionals/me/service-areas?active=true").Json();
        Assert.Equal(areaId, Assert.Single(activeOnes.EnumerateArray()).GetProperty("id").GetInt64());

        // The test expects deletions to keep the rows: after both 204s nothing is active, yet the
        // admin's unfiltered listing still returns both areas.
        await pro.DeleteAsync($"/professionals/{id}/service-areas/{areaId}").Json(204);
        await pro.DeleteAsync($"/professionals/me/service-areas/{mineId}").Json(204);
        Assert.Empty((await pro.GetAsync($"/professionals/{id}/service-areas?active=true").Json()).EnumerateArray());
        Assert.Equal(2, (await api.As(admin).GetAsync($"/professionals/{id}/service-areas").Json()).GetArrayLength());
    }

    [Fact]
    public async Task Schedules_create_bulk_update_status_and_duplicates()
    {
        var (_, pro, id, _) = await Setup("SC", "horarios");
        var url = $"/professionals/{id}/schedules";

        var first = await pro.Post(url, new { dayOfWeek = 1, startTime = "09:00:00", endTime = "13:00:00", isActive = true }).Json(201);
        // An identical block on the same day is a duplicate, so 409.
        await pro.Post(url, new { dayOfWeek = 1, startTime = "09:00:00", endTime = "13:00:00", isActive = true }).Json(409);
        // Day 7 is refused with 400, so the accepted day values stop below 7.
        await pro.Post(url, new { dayOfWeek = 7, startTime = "09:00:00", endTime = "13:00:00", isActive = true }).Json(400);
        // Bulk accepts a second Monday block that does not clash with the first one.
        var bulk = await pro.Post(url + "/bulk", new
        {
            items = new[]
            {
                new { dayOfWeek = 1, startTime = "15:00:00", endTime = "18:00:00", isActive = true },
                new { dayOfWeek = 2, startTime = "10:00:00", endTime = "12:00:00", isActive = true }
            }
        }).Json();
        // A bulk item equal to an existing block is refused with 409.
        await pro.Post(url + "/bulk", new { items = new[] { new { dayOfWeek = 1, startTime = "09:00:00", endTime = "13:00:00", isActive = true } } }).Json(409);
        var tuesday = bulk[1].GetProperty("id").GetInt64();

        // Moving Tuesday's block onto the existing Monday 09:00 block would duplicate it; the next
        // PUT keeps Tuesday and only extends the end to 14:00.
        await pro.Put($"{url}/{tuesday}", new { dayOfWeek = 1, startTime = "09:00:00", endTime = "13:00:00", isActive = true }).Json(409);
        var updated = await pro.Put($"{url}/{tuesday}", new { dayOfWeek = 2, startTime = "10:00:00", endTime = "14:00:00", isActive = true }).Json();
        Assert.Equal("14:00:00", updated.GetProperty("endTime").GetString());
        await pro.Patch($"{url}/{first.GetProperty("id").GetInt64()}/status", new { isActive = false }).Json();

        var list = await pro.GetAsync(url).Json();
        // The list is expected sorted by day and start time, and the deactivated first block is
        // still included.
        Assert.Equal(["1 09:00:00 False", "1 15:00:00 True", "2 10:00:00 True"], list.EnumerateArray()
            .Select(s => $"{s.GetProperty("dayOfWeek")} {s.GetProperty("startTime").GetString()} {s.GetProperty("isActive")}"));
    }

    [Fact]
    public async Task Unavailabilities_create_update_list_delete()
    {
        var (_, pro, id, _) = await Setup("SD", "ausencias");
        var url = $"/professionals/{id}/unavailabilities";

        var created = await pro.Post(url, new { startUtc = "2026-12-14T10:00:00Z", endUtc = "2026-12-14T11:00:00Z", reason = "Medico" }).Json(201);
        var other = await pro.Post(url, new { startUtc = "2026-12-15T10:00:00Z", endUtc = "2026-12-15T11:00:00Z" }).Json(201);
        // An end before its start is a bad request.
        await pro.Post(url, new { startUtc = "2026-12-14T11:00:00Z", endUtc = "2026-12-14T10:00:00Z" }).Json(400);
        var updated = await pro.Put($"{url}/{created.GetProperty("id").GetInt64()}",
            new { startUtc = "2026-12-14T12:00:00Z", endUtc = "2026-12-14T13:00:00Z", reason = "Tramite" }).Json();
        Assert.Equal("Tramite", updated.GetProperty("reason").GetString());

        await pro.DeleteAsync($"{url}/{other.GetProperty("id").GetInt64()}").Json(204);
        var list = await pro.GetAsync(url).Json();
        // Only the moved entry remains, with its new 12:00 UTC start.
        Assert.Equal(new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc), Assert.Single(list.EnumerateArray()).GetProperty("startUtc").GetDateTime());
    }

    [Fact]
    public async Task Availability_is_schedules_less_unavailabilities_and_bookings()
    {
        var (_, pro, id, place) = await Setup("SE", "slots");
        // 2026-12-14 is a Monday (dayOfWeek 1).
        await pro.Post($"/professionals/{id}/schedules/bulk", new
        {
            items = new[]
            {
                new { dayOfWeek = 1, startTime = "09:00:00", endTime = "13:00:00", isActive = true },
                new { dayOfWeek = 1, startTime = "15:00:00", endTime = "18:00:00", isActive = true },
                new { dayOfWeek = 2, startTime = "09:00:00", endTime = "18:00:00", isActive = false }
            }
        }).Json();
        // This one-hour unavailability splits the Monday morning window 09:00-13:00 into
        // 09:00-10:00 and 11:00-13:00.
        await pro.Post($"/professionals/{id}/unavailabilities", new { startUtc = "2026-12-14T10:00:00Z", endUtc = "2026-12-14T11:00:00Z" }).Json(201);
        // Bookings are inserted directly. Only the confirmed one, 15:30-16:30, should block time,
        // cutting 15:00-18:00 into 15:00-15:30 and 16:30-18:00; the two cancelled ones leave their
        // times free.
        api.Db(db =>
        {
            db.Bookings.Add(Booking(id, place, BookingStatus.confirmed, Utc(14, 15, 30), Utc(14, 16, 30)));
            db.Bookings.Add(Booking(id, place, BookingStatus.cancelled, Utc(14, 17, 0), Utc(14, 17, 30)));
            db.Bookings.Add(Booking(id, place, BookingStatus.cancelled_customer, Utc(14, 12, 0), Utc(14, 12, 30)));
            return db.SaveChanges();
        });

        // An anonymous client is used here, and the Tuesday schedule is inactive, so the two-day
        // range yields only the Monday slots.
        var slots = await api.CreateClient().GetAsync($"/availability?professionalId={id}&fromUtc=2026-12-14T00:00:00Z&toUtc=2026-12-16T00:00:00Z").Json();
        Assert.Equal(["09:00-10:00", "11:00-13:00", "15:00-15:30", "16:30-18:00"], Slots(slots));
        // The /me range 12:00-16:00 clips the slots to its bounds: 11:00-13:00 becomes
        // 12:00-13:00, and 16:30-18:00 falls outside.
        var mine = await pro.GetAsync("/professionals/me/availability?fromUtc=2026-12-14T12:00:00Z&toUtc=2026-12-14T16:00:00Z").Json();
        Assert.Equal(["12:00-13:00", "15:00-15:30"], Slots(mine));

        var location = await pro.Post("/professionals/me/locations", new { countryId = place.CountryId, addressLine1 = "Av. Larco 1", isPrimary = true, isActive = true }).Json();
        var locationId = location.GetProperty("id").GetInt64();
        api.Db(db =>
        {
            // Opening hours of 10:30-16:00 at the location limit the slots further: 09:00-10:00
            // ends before opening and 16:30-18:00 starts after closing, leaving 11:00-13:00 and
            // 15:00-15:30.
            db.ProfessionalLocationOpeningHours.Add(new ProfessionalLocationOpeningHours
            {
                ProfessionalLocationId = locationId, DayOfWeek = 1, OpenTime = new TimeSpan(10, 30, 0), CloseTime = new TimeSpan(16, 0, 0)
            });
            return db.SaveChanges();
        });
        var atLocation = await api.CreateClient().GetAsync($"/availability?professionalId={id}&fromUtc=2026-12-14T00:00:00Z&toUtc=2026-12-15T00:00:00Z&locationId={locationId}").Json();
        Assert.Equal(["11:00-13:00", "15:00-15:30"], Slots(atLocation));

        // An unknown location gives 404, and a range whose end precedes its start gives 400.
        await api.CreateClient().GetAsync($"/availability?professionalId={id}&fromUtc=2026-12-14T00:00:00Z&toUtc=2026-12-15T00:00:00Z&locationId=999999").Json(404);
        await api.CreateClient().GetAsync($"/availability?professionalId={id}&fromUtc=2026-12-15T00:00:00Z&toUtc=2026-12-14T00:00:00Z").Json(400);
    }

    [Fact]
    public async Task A_professional_cannot_act_on_another_professionals_id()
    {
        var (admin, pro, id, place) = await Setup("SF", "propio");
        var (otherToken, _) = await api.Professional("ajeno@agenda.test", place);
        var other = api.As(otherToken);

        // Another professional gets 403 on each resource family, even with an incomplete
        // service-area body, where the test expects 403 rather than a validation error.
        await other.GetAsync($"/professionals/{id}/services").Json(403);
        await other.Post($"/professionals/{id}/service-areas", new { isActive = true }).Json(403);
        await other.Post($"/professionals/{id}/schedules", new { dayOfWeek = 1, startTime = "09:00:00", endTime = "10:00:00" }).Json(403);
        await other.GetAsync($"/professionals/{id}/unavailabilities").Json(403);
        // An admin may act on any professional's id, and the owner can still read its own
        // schedules.
        await api.As(admin).Post($"/professionals/{id}/schedules", new { dayOfWeek = 1, startTime = "09:00:00", endTime = "10:00:00" }).Json(201);
        await pro.GetAsync($"/professionals/{id}/schedules").Json();
    }

    /// <summary>
    /// Creates an admin, a place under the given country code and a professional in it, and returns
    /// a client that already sends the professional's token.
    /// </summary>
    private async Task<(string Admin, HttpClient Pro, Guid Id, Place Place)> Setup(string iso2, string name)
    {
        var admin = await api.Admin($"admin-{name}@agenda.test");
        var place = await api.Place(admin, iso2);
        var (token, id) = await api.Professional($"{name}@agenda.test", place);
        return (admin, api.As(token), id, place);
    }

    /// <summary>
    /// Creates a catalog service as admin in category 1 with the given i18n entries and returns its
    /// int id.
    /// </summary>
    private async Task<int> CatalogService(string admin, string slug, params object[] i18n)
    {
        var service = await api.As(admin).Post("/services", new { categoryId = 1, slug, defaultDurationMin = 30, isActive = true, i18n }).Json(201);
        return service.GetProperty("id").GetInt32();
    }

    private async Task<int> Zone(string admin, int cityId, string name)
        => (await api.As(admin).Post($"/admin/geo/cities/{cityId}/zones", new { name, isActive = true }).Json(201)).GetProperty("id").GetInt32();

    /// <summary>
    /// Builds a UTC instant on the given day of the fixed test month, so Utc(14, 15, 30) is 15:30
    /// on day 14.
    /// </summary>
    private static DateTime Utc(int day, int hour, int minute) => new(2026, 12, day, hour, minute, 0, DateTimeKind.Utc);

    /// <summary>
    /// Formats each slot as HH:mm-HH:mm, so a slot from 9 to 10 reads 09:00-10:00. The date is
    /// dropped, so slots on different days with the same times look alike.
    /// </summary>
    private static string[] Slots(JsonElement slots) => slots.EnumerateArray()
        .Select(s => $"{s.GetProperty("startUtc").GetDateTime():HH:mm}-{s.GetProperty("endUtc").GetDateTime():HH:mm}").ToArray();

    /// <summary>
    /// Fills every currency field with the place's currency and a rate of 1, uses a random customer
    /// id and sets both timestamps to now; being static, it needs no test instance.
    /// </summary>
    internal static Booking Booking(Guid professionalId, Place place, BookingStatus status, DateTime start, DateTime end) => new()
    {
        Id = Guid.NewGuid(), CountryId = place.CountryId, CityId = place.CityId, CustomerId = Guid.NewGuid(), ProfessionalId = professionalId,
        Status = status, ServiceLocationType = ServiceLocationType.customer_address, ScheduledStartUtc = start, ScheduledEndUtc = end,
        Timezone = "UTC", SubtotalCurrencyId = place.CurrencyId, FeePlatformCurrencyId = place.CurrencyId, TotalCurrencyId = place.CurrencyId,
        BaseCurrencyId = place.CurrencyId, FxRateToBase = 1, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
    };
}
