/*
 * Tests the admin dashboard summary and the geo heatmap. Every test here shares one database, so
 * the summary test reads the metrics and today's daily counts before seeding and asserts only the
 * differences afterwards. The data goes in through api.Db in dependency order, saving after
 * services and bookings so their generated ids can be referenced. The local Booking helper wraps
 * AgendaTests.Booking as a one-hour slot with an optional customer address. Points and Zones
 * flatten heatmap results into strings so the order and values of a whole array are compared in
 * one assertion.
 */
using System.Text.Json;
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Xunit;

namespace Elvilia.Tests;

[Collection("api")]
public class DashboardTests(ApiFactory api)
{
    [Fact]
    public async Task Summary_counts_lists_top_services_and_daily_bookings()
    {
        var adminToken = await api.Admin("admin-resumen@dash.test");
        var admin = api.As(adminToken);
        // The same URL is used before and after seeding, so the deltas compare like with like.
        // locale=en selects the English service name.
        const string url = "/admin/dashboard/summary?locale=en&windowDays=3&topServices=0&topServicesWindowDays=1";
        var before = (await admin.GetAsync(url).Json()).GetProperty("metrics");
        // Today's daily bucket is captured before seeding, so the new bookings can be added onto
        // it.
        var dayBefore = Today(await admin.GetAsync(url).Json());

        var place = await api.Place(adminToken, "DA");
        var (_, proId) = await api.Professional("pro-resumen@dash.test", place);
        await api.Customer("cli-resumen@dash.test");
        // All booking times are offsets from UTC midnight of the current day.
        var today = DateTime.UtcNow.Date;
        api.Db(db =>
        {
            // The services are saved first so their ids exist for the translations and the
            // ProfessionalService rows. Only the cut service gets names.
            var cut = new Service { Slug = "corte-da", IsActive = true };
            var dye = new Service { Slug = "tinte-da", IsActive = true };
            db.Services.AddRange(cut, dye);
            db.SaveChanges();
            db.ServicesI18n.AddRange(new ServiceI18n { ServiceId = cut.Id, Locale = "es", Name = "Corte" },
                new ServiceI18n { ServiceId = cut.Id, Locale = "en", Name = "Haircut" });
            var psCut = new ProfessionalService { ProfessionalId = proId, ServiceId = cut.Id, CountryId = place.CountryId, DurationMin = 30, PriceAmount = 10, IsActive = true };
            var psDye = new ProfessionalService { ProfessionalId = proId, ServiceId = dye.Id, CountryId = place.CountryId, DurationMin = 30, PriceAmount = 10, IsActive = true };
            db.ProfessionalServices.AddRange(psCut, psDye);

            // Bookings: three today (completed, cancelled, cancelled_customer), one yesterday, one
            // three days ago and one nine days ago.
            var completedToday = Booking(proId, place, BookingStatus.completed, today.AddHours(1));
            var old = Booking(proId, place, BookingStatus.completed, today.AddDays(-9));
            var threeDaysAgo = Booking(proId, place, BookingStatus.completed, today.AddDays(-3));
            db.Bookings.AddRange(old, threeDaysAgo, completedToday, Booking(proId, place, BookingStatus.cancelled, today.AddHours(2)),
                Booking(proId, place, BookingStatus.cancelled_customer, today.AddHours(3)),
                Booking(proId, place, BookingStatus.confirmed, today.AddDays(-1)));
            db.SaveChanges();
            // Cut sells 400 today and 400 three days ago. Dye sells 5000 on the nine-day-old
            // booking.
            db.BookingItems.AddRange(Item(completedToday.Id, psCut.Id, 400), Item(threeDaysAgo.Id, psCut.Id, 400), Item(old.Id, psDye.Id, 5000));
            db.ProfessionalKycDocuments.Add(new ProfessionalKycDocument { ProfessionalId = proId, StorageUrl = "k", Status = KycDocumentStatus.Pending, UploadedAt = DateTime.UtcNow });
            db.ProfessionalCertificates.Add(new ProfessionalCertificate { ProfessionalId = proId, CertificateName = "Curso", Status = "pending", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            return db.SaveChanges();
        });

        var summary = await admin.GetAsync(url).Json();
        var after = summary.GetProperty("metrics");
        int Delta(string name) => after.GetProperty(name).GetInt32() - before.GetProperty(name).GetInt32();
        // Expected deltas in order: one professional and one customer; 3 today; 5 this week (all
        // but the nine-day-old one); 1 yesterday; 1 in the previous week (the nine-day-old one); 2
        // completed and 2 cancelled this week, counting both cancel statuses; plus one pending KYC
        // document and one pending certificate.
        Assert.Equal([1, 1, 3, 5, 1, 1, 2, 2, 1, 1], new[]
        {
            "professionalsTotal", "customersTotal", "bookingsToday", "bookingsWeek", "bookingsYesterday", "bookingsPrevWeek",
            "bookingsCompletedWeek", "bookingsCancelledWeek", "pendingKycDocuments", "pendingCertificates"
        }.Select(Delta));

        // The latest lists put the newest registrations at index 0.
        Assert.Equal("pro-resumen@dash.test", summary.GetProperty("latestProfessionals")[0].GetProperty("email").GetString());
        Assert.Equal("cli-resumen@dash.test", summary.GetProperty("latestCustomers")[0].GetProperty("email").GetString());
        Assert.Contains(summary.GetProperty("latestBookings").EnumerateArray(), b => b.GetProperty("professionalId").GetGuid() == proId);

        // topServices 0 -> 1 item; the 7-day minimum window leaves out the 9-day-old booking.
        var top = Assert.Single(summary.GetProperty("topServices").EnumerateArray());
        // Haircut totals 400 + 400 = 800 over two items.
        Assert.Equal(("Haircut", 800, 2), (top.GetProperty("serviceName").GetString(), top.GetProperty("totalQuantity").GetInt32(), top.GetProperty("totalItems").GetInt32()));
        // Over 30 days the 5000 dye sale ranks first.
        var wide = await admin.GetAsync("/admin/dashboard/summary?topServices=1&topServicesWindowDays=30").Json();
        Assert.Equal(5000, wide.GetProperty("topServices")[0].GetProperty("totalQuantity").GetInt32());

        // windowDays 3 -> 7 days ending today; 200 -> 90.
        var daily = summary.GetProperty("dailyBookings");
        Assert.Equal(7, daily.GetArrayLength());
        // The last entry is today's date, which Today relies on.
        Assert.Equal(today, daily[6].GetProperty("dateUtc").GetDateTime());
        var dayAfter = Today(summary);
        // Today gains 3 bookings: 1 completed and 2 cancelled.
        Assert.Equal((dayBefore.Total + 3, dayBefore.Completed + 1, dayBefore.Cancelled + 2), dayAfter);
        Assert.Equal(90, (await admin.GetAsync("/admin/dashboard/summary?windowDays=200").Json()).GetProperty("dailyBookings").GetArrayLength());
    }

    [Fact]
    public async Task Geo_heatmap_by_metric_with_filters_and_top_zones()
    {
        var adminToken = await api.Admin("admin-mapa@dash.test");
        var admin = api.As(adminToken);
        var place = await api.Place(adminToken, "DB");
        // The second city sits at latitude -16.4, while the place's city shows as -12.05 in
        // Points.
        var city2 = (await admin.Post($"/admin/geo/regions/{place.RegionId}/cities",
            new { name = "Arequipa DB", lat = -16.4m, lng = -71.53m, isActive = true }).Json(201)).GetProperty("id").GetInt32();
        var zone1 = await Zone(admin, place.CityId, "Miraflores DB");
        var zone2 = await Zone(admin, city2, "Cayma DB");

        // Two professionals are in the place's city and one is in city2, through a copy of the
        // place with a different city.
        var (_, proId) = await api.Professional("pro1-mapa@dash.test", place);
        await api.Professional("pro2-mapa@dash.test", place);
        await api.Professional("pro3-mapa@dash.test", place with { CityId = city2 });
        var customers = new List<Guid>();
        // Customers are registered by city: one in the place's city and two in city2.
        foreach (var (email, city) in new[] { ("c1-mapa@dash.test", place.CityId), ("c2-mapa@dash.test", city2), ("c3-mapa@dash.test", city2) })
        {
            var auth = await api.CreateClient().Post("/auth/register-customer",
                new { email, password = "Secreto123!", countryId = place.CountryId, cityId = city }).Json();
            customers.Add(api.UserId(auth.GetProperty("accessToken").GetString()!));
        }

        api.Db(db =>
        {
            // The first customer's address is in zone1, and the others are in zone2 in city2.
            var addresses = customers.Select((id, i) => new UserAddress
            {
                UserId = id, AddressLine1 = "Calle 1", CountryId = place.CountryId, CityId = i == 0 ? place.CityId : city2, ZoneId = i == 0 ? zone1 : zone2
            }).ToList();
            db.UserAddresses.AddRange(addresses);
            db.SaveChanges();
            var day = new DateTime(2026, 3, 10, 10, 0, 0, DateTimeKind.Utc);
            // Two bookings use the zone1 address a day apart. One uses a city2 address.
            db.Bookings.AddRange(
                Booking(proId, place, BookingStatus.completed, day, addresses[0].Id),
                Booking(proId, place, BookingStatus.confirmed, day.AddDays(1), addresses[0].Id),
                Booking(proId, place with { CityId = city2 }, BookingStatus.confirmed, day.AddDays(5), addresses[1].Id));
            return db.SaveChanges();
        });

        var q = $"/admin/analytics/geo/heatmap?countryId={place.CountryId}&metric=";
        var bookings = await admin.GetAsync(q + "bookings").Json();
        // Three bookings in all, and 2 is the count of the busiest city.
        Assert.Equal((3, 2), (bookings.GetProperty("total").GetInt32(), bookings.GetProperty("maxCount").GetInt32()));
        // Points are ordered by count, highest first, as cityId:count:lat.
        Assert.Equal([$"{place.CityId}:2:-12.05", $"{city2}:1:-16.4"], Points(bookings));
        Assert.Equal([$"{zone1}:2", $"{zone2}:1"], Zones(bookings));

        // The from/to range keeps only the booking on the day after the first.
        var dated = await admin.GetAsync(q + "bookings&from=2026-03-11T00:00:00Z&to=2026-03-12T00:00:00Z").Json();
        Assert.Equal([$"{place.CityId}:1:-12.05"], Points(dated));
        // The cityId filter narrows both the points and the top zones to city2.
        var inCity = await admin.GetAsync(q + $"bookings&cityId={city2}").Json();
        Assert.Equal([$"{city2}:1:-16.4"], Points(inCity));
        Assert.Equal([$"{zone2}:1"], Zones(inCity));

        // The metric is matched without regard to case and echoed in lower case. Professionals
        // count 2 and 1 by city.
        var pros = await admin.GetAsync(q + "Professionals").Json();
        Assert.Equal("professionals", pros.GetProperty("metric").GetString());
        Assert.Equal([$"{place.CityId}:2:-12.05", $"{city2}:1:-16.4"], Points(pros));

        // Customers are counted by the city they registered with. Zones come from their addresses:
        // 2 in zone2, 1 in zone1.
        var clients = await admin.GetAsync(q + "customers").Json();
        Assert.Equal([$"{city2}:2:-16.4", $"{place.CityId}:1:-12.05"], Points(clients));
        Assert.Equal([$"{zone2}:2", $"{zone1}:1"], Zones(clients));
        // The date range also filters customers, so a range before any test data gives 0 in total
        // and no points.
        var none = await admin.GetAsync(q + "customers&from=2000-01-01T00:00:00Z&to=2000-01-02T00:00:00Z").Json();
        Assert.Equal((0, 0), (none.GetProperty("total").GetInt32(), none.GetProperty("points").GetArrayLength()));

        // Adding an address for one professional makes zone1 appear once under the professionals
        // metric. The past-only range then removes it.
        api.Db(db => db.UserAddresses.Add(new UserAddress { UserId = proId, AddressLine1 = "Salón", CountryId = place.CountryId, CityId = place.CityId, ZoneId = zone1 }).Context.SaveChanges());
        Assert.Equal([$"{zone1}:1"], Zones(await admin.GetAsync(q + "professionals").Json()));
        Assert.Empty(Zones(await admin.GetAsync(q + "professionals&from=2000-01-01T00:00:00Z&to=2000-01-02T00:00:00Z").Json()));
        // The new customer's default city is the place's city, but the filtered count there stays
        // 1, so the default city does not move the customer.
        await api.CreateClient().Post("/auth/register-customer",
            new { email = "c4-mapa@dash.test", password = "Secreto123!", countryId = place.CountryId, cityId = city2, defaultCityId = place.CityId }).Json();
        Assert.Equal([$"{place.CityId}:1:-12.05"], Points(await admin.GetAsync(q + $"customers&cityId={place.CityId}").Json()));

        // An unknown metric answers 400.
        Assert.Equal(400, (int)(await admin.GetAsync(q + "ventas")).StatusCode);
    }

    /// <summary>
    /// Reads the last dailyBookings entry, which the summary test shows is today.
    /// </summary>
    private static (int Total, int Completed, int Cancelled) Today(JsonElement summary)
    {
        var day = summary.GetProperty("dailyBookings").EnumerateArray().Last();
        return (day.GetProperty("total").GetInt32(), day.GetProperty("completed").GetInt32(), day.GetProperty("cancelled").GetInt32());
    }

    /// <summary>
    /// Makes a one-hour booking starting at start and optionally links the customer address it
    /// uses.
    /// </summary>
    private static Booking Booking(Guid proId, Place place, BookingStatus status, DateTime start, long? addressId = null)
    {
        var booking = AgendaTests.Booking(proId, place, status, start, start.AddHours(1));
        booking.CustomerAddressId = addressId;
        return booking;
    }

    private static BookingItem Item(Guid bookingId, long professionalServiceId, int quantity)
        => new() { BookingId = bookingId, ProfessionalServiceId = professionalServiceId, Quantity = quantity };

    /// <summary>
    /// Creates a zone in the city, expects 201 and returns the zone's id.
    /// </summary>
    private static async Task<int> Zone(HttpClient admin, int cityId, string name)
        => (await admin.Post($"/admin/geo/cities/{cityId}/zones", new { name, isActive = true }).Json(201)).GetProperty("id").GetInt32();

    /// <summary>
    /// The format 0.## turns latitudes into short strings such as -12.05 and -16.4, and the
    /// response order of the points is kept.
    /// </summary>
    private static string[] Points(JsonElement heatmap) => heatmap.GetProperty("points").EnumerateArray()
        .Select(p => $"{p.GetProperty("cityId")}:{p.GetProperty("count")}:{p.GetProperty("lat").GetDecimal():0.##}").ToArray();

    private static string[] Zones(JsonElement heatmap) => heatmap.GetProperty("topZones").EnumerateArray()
        .Select(z => $"{z.GetProperty("zoneId")}:{z.GetProperty("count")}").ToArray();
}
