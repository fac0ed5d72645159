/*
 * Tests the customer self-service endpoints for profile, photo upload and addresses, and the admin
 * endpoints that list, read and deactivate customers. Each test builds its own place through an
 * admin token for valid country, region, city and currency ids, then acts through HttpClients
 * bound to customer or admin tokens. Address posts an address and returns its id. Form builds the
 * multipart upload with a name field and a file part whose content type the caller picks. Booking
 * counts are seeded directly through api.Db with AgendaTests.Booking, because no endpoint call
 * here creates them.
 */
using Elvilia.Domain.Entities;
using Elvilia.Domain.Enums;
using Xunit;

namespace Elvilia.Tests;

[Collection("api")]
public class CustomersTests(ApiFactory api)
{
    [Fact]
    public async Task My_profile_is_read_and_updated_as_json_and_with_a_photo()
    {
        // The admin-made place gives the profile update real foreign keys. The city id 999999 at
        // the end of the test is the invalid counterpart.
        var place = await api.Place(await api.Admin("perfil-admin@cli.test"), "IA");
        var me = api.As(await api.Customer("perfil@cli.test"));
        Assert.Equal("perfil@cli.test", (await me.GetAsync("/customers/me").Json()).GetProperty("email").GetString());

        // Sends every profile field at once. The birthdate is read back as the same date-only
        // string.
        var updated = await me.Put("/customers/me", new
        {
            fullName = "Eva Luna", phoneNumber = "999", countryId = place.CountryId, cityId = place.CityId,
            defaultCityId = place.CityId, preferredCurrencyId = place.CurrencyId, preferredLocale = "es", birthdate = "1990-05-01"
        }).Json();
        Assert.Equal(place.CityId, updated.GetProperty("cityId").GetInt32());
        Assert.Equal("1990-05-01", (await me.GetAsync("/customers/me").Json()).GetProperty("birthdate").GetString());
        // An unknown city id fails validation with 400.
        await me.Put("/customers/me", new { cityId = 999999 }).Json(400);

        // The upload also applies the FullName form field, so the returned fullName is the form
        // value.
        var photo = await me.PutAsync("/customers/me/upload", Form("image/png")).Json();
        Assert.Equal("Eva L", photo.GetProperty("fullName").GetString());
        var url = photo.GetProperty("profilePhotoUrl").GetString()!;
        Assert.Contains("profiles/customers", url);
        // The stored photo is fetched from the returned URL, with https replaced by http, and must
        // equal the uploaded Http.Png bytes exactly.
        using var s3 = new HttpClient();
        Assert.Equal(Http.Png, await s3.GetByteArrayAsync(url.Replace("https://", "http://")));
        // The same upload sent as text/plain is refused with 400.
        await me.PutAsync("/customers/me/upload", Form("text/plain")).Json(400);
    }

    [Fact]
    public async Task My_addresses_keep_one_default_and_stay_mine()
    {
        var place = await api.Place(await api.Admin("dir-admin@cli.test"), "IB");
        var me = api.As(await api.Customer("dir@cli.test"));
        var other = api.As(await api.Customer("dir-otro@cli.test"));
        // Both addresses ask to be default. The second one takes the flag, and the first loses it.
        var home = await Address(me, new { addressLine1 = "Calle 1", countryId = place.CountryId, regionId = place.RegionId, cityId = place.CityId, isDefault = true });
        var work = await Address(me, new { addressLine1 = "Calle 2", countryId = place.CountryId, isDefault = true });

        var list = await me.GetAsync("/customers/me/addresses").Json();
        // The list comes back as work then home, with home (index 1) no longer default.
        Assert.Equal(new[] { work, home }, list.EnumerateArray().Select(a => a.GetProperty("id").GetInt64()).ToArray());
        Assert.False(list[1].GetProperty("isDefault").GetBoolean());
        // Addresses are scoped to the caller: a second customer sees an empty list.
        Assert.Empty((await other.GetAsync("/customers/me/addresses").Json()).EnumerateArray());

        // A PUT that only carries postalCode updates that field and returns the address.
        Assert.Equal("15001", (await me.Put($"/customers/me/addresses/{home}", new { postalCode = "15001" }).Json()).GetProperty("postalCode").GetString());
        // Unknown region, country or city ids are all rejected with 400, on update as well as on
        // create.
        await me.Put($"/customers/me/addresses/{home}", new { regionId = 999999 }).Json(400);
        await me.Post("/customers/me/addresses", new { addressLine1 = "X", countryId = 999999 }).Json(400);
        await me.Post("/customers/me/addresses", new { addressLine1 = "X", countryId = place.CountryId, cityId = 999999 }).Json(400);
        // Setting home as default again must leave exactly one default among the addresses.
        Assert.True((await me.Patch($"/customers/me/addresses/{home}/default", new { isDefault = true })).IsSuccessStatusCode);
        var defaults = (await me.GetAsync("/customers/me/addresses").Json()).EnumerateArray().Where(a => a.GetProperty("isDefault").GetBoolean());
        Assert.Equal(home, Assert.Single(defaults).GetProperty("id").GetInt64());

        // Another customer's update or default change on this address answers 404, as if it did
        // not exist.
        await other.Put($"/customers/me/addresses/{home}", new { postalCode = "1" }).Json(404);
        await other.Patch($"/customers/me/addresses/{home}/default", new { isDefault = true }).Json(404);
        await other.DeleteAsync($"/customers/me/addresses/{home}").Json(204);

        // Once the default home address is deleted, the single remaining address (work) is default
        // again.
        await me.DeleteAsync($"/customers/me/addresses/{home}").Json(204);
        var left = Assert.Single((await me.GetAsync("/customers/me/addresses").Json()).EnumerateArray());
        Assert.True(left.GetProperty("isDefault").GetBoolean());
    }

    [Fact]
    public async Task Admin_lists_customers_with_filters_and_pages()
    {
        var token = await api.Admin("lista-admin@cli.test");
        var admin = api.As(token);
        var place = await api.Place(token, "IC");
        // Three customers share the new country and default city, so filters on them count exactly
        // 3.
        foreach (var name in new[] { "lista1", "lista2", "lista3" })
            await api.As(await api.Customer(name + "@cli.test")).Put("/customers/me", new { countryId = place.CountryId, defaultCityId = place.CityId }).Json();

        // Page 2 of size 2 holds the third of 3 matches. The ordering puts lista1, created first,
        // last.
        var page = await admin.GetAsync($"/admin/customers?countryId={place.CountryId}&page=2&pageSize=2").Json();
        Assert.Equal(3, page.GetProperty("total").GetInt32());
        Assert.Equal("lista1@cli.test", Assert.Single(page.GetProperty("items").EnumerateArray()).GetProperty("email").GetString());
        // The cityId filter matches the default city set above. All three are active, so
        // isActive=false gives 0.
        Assert.Equal(3, (await admin.GetAsync($"/admin/customers?cityId={place.CityId}&isActive=true").Json()).GetProperty("total").GetInt32());
        Assert.Equal(0, (await admin.GetAsync($"/admin/customers?cityId={place.CityId}&isActive=false").Json()).GetProperty("total").GetInt32());
        // The q search finds an upper-case fragment of an email, so it matches without regard to
        // case.
        var found = await admin.GetAsync("/admin/customers?q=LISTA2@").Json();
        Assert.Equal("lista2@cli.test", Assert.Single(found.GetProperty("items").EnumerateArray()).GetProperty("email").GetString());
    }

    [Fact]
    public async Task Admin_reads_a_customer_with_addresses_and_booking_counts()
    {
        var token = await api.Admin("detalle-admin@cli.test");
        var place = await api.Place(token, "ID");
        var customerToken = await api.Customer("detalle@cli.test");
        var id = api.UserId(customerToken);
        var address = await Address(api.As(customerToken), new { addressLine1 = "Calle 9", countryId = place.CountryId, cityId = place.CityId, isDefault = true });
        await api.As(customerToken).PutAsync("/customers/me/upload", Form("image/png")).Json();
        await api.As(customerToken).Put("/customers/me", new { fullName = "Ana M. Ruiz", phoneNumber = "987654321", phoneCountryCode = "+51" }).Json();
        api.Db(db =>
        {
            // Six bookings of 40 each: 1 pending, 2 completed, 1 cancelled, 1 cancelled_customer,
            // 1 no_show.
            foreach (var status in new[] { BookingStatus.pending, BookingStatus.completed, BookingStatus.completed, BookingStatus.cancelled, BookingStatus.cancelled_customer, BookingStatus.no_show })
            {
                var booking = AgendaTests.Booking(Guid.NewGuid(), place, status, DateTime.UtcNow, DateTime.UtcNow.AddHours(1));
                booking.CustomerId = id;
                booking.TotalAmount = 40;
                db.Bookings.Add(booking);
            }
            return db.SaveChanges();
        });
        var admin = api.As(token);

        var detail = await admin.GetAsync($"/admin/customers/{id}").Json();
        var summary = detail.GetProperty("bookingSummary");
        // The cancelled count of 2 takes in both cancelled and cancelled_customer. The no_show
        // booking adds only to the total of 6.
        Assert.Equal(6, summary.GetProperty("total").GetInt32());
        Assert.Equal(1, summary.GetProperty("pending").GetInt32());
        Assert.Equal(2, summary.GetProperty("completed").GetInt32());
        Assert.Equal(2, summary.GetProperty("cancelled").GetInt32());
        Assert.Equal(6, detail.GetProperty("recentBookings").GetArrayLength());
        // The currency code comes from the place built with "ID". The address carries that place's
        // city name.
        Assert.Equal("IDD", detail.GetProperty("recentBookings")[0].GetProperty("currencyCode").GetString());
        var listed = Assert.Single(detail.GetProperty("addresses").EnumerateArray());
        Assert.Equal("Ciudad ID", listed.GetProperty("cityName").GetString());
        // The q search also matches the phone number, and the list row must show the same name,
        // phone and photo fields as the detail.
        var row = Assert.Single((await admin.GetAsync("/admin/customers?q=987654321").Json()).GetProperty("items").EnumerateArray());
        foreach (var shown in new[] { detail, row })
        {
            Assert.Equal(new[] { "Ana M. Ruiz", "987654321", "+51" }, new[] { "fullName", "phoneNumber", "phoneCountryCode" }.Select(p => shown.GetProperty(p).GetString()));
            Assert.Contains("profiles/customers", shown.GetProperty("profilePhotoUrl").GetString());
        }

        Assert.Equal(address, Assert.Single((await admin.GetAsync($"/admin/customers/{id}/addresses").Json()).EnumerateArray()).GetProperty("id").GetInt64());
        // An unknown customer id answers 404.
        await admin.GetAsync($"/admin/customers/{Guid.NewGuid()}").Json(404);
    }

    [Fact]
    public async Task An_inactive_customer_can_no_longer_log_in()
    {
        var admin = api.As(await api.Admin("estado-admin@cli.test"));
        var id = api.UserId(await api.Customer("estado@cli.test"));
        // The credentials match what api.Customer registered, since the login after reactivation
        // succeeds with them.
        var login = new { email = "estado@cli.test", password = "Secreto123!" };

        // Deactivation is returned at once and makes the login give 401. Reactivating restores the
        // login.
        var off = await admin.Patch($"/admin/customers/{id}/user-status", new { isActive = false }).Json();
        Assert.False(off.GetProperty("isActive").GetBoolean());
        await api.CreateClient().Post("/auth/login", login).Json(401);

        await admin.Patch($"/admin/customers/{id}/user-status", new { isActive = true }).Json();
        await api.CreateClient().Post("/auth/login", login).Json();
        await admin.Patch($"/admin/customers/{Guid.NewGuid()}/user-status", new { isActive = false }).Json(404);
    }

    /// <summary>
    /// Posts the body as the given customer and returns the new address id, failing on any
    /// non-success status.
    /// </summary>
    private static async Task<long> Address(HttpClient client, object body)
        => (await client.Post("/customers/me/addresses", body).Json()).GetProperty("id").GetInt64();

    /// <summary>
    /// The file is named yo.png whatever content type is passed, so only the declared type
    /// separates the accepted and refused uploads.
    /// </summary>
    private static MultipartFormDataContent Form(string type)
    {
        return new MultipartFormDataContent { { new StringContent("Eva L"), "FullName" }, { Http.FileContent(type), "ProfilePhotoFile", "yo.png" } };
    }
}
